using System.Windows;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	public partial class About : Window
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public About()
		{
			InitializeComponent();
		}
	}
}
