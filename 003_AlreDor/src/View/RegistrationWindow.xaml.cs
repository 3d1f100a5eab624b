using System.Windows;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for RegistrationWindow.xaml
	/// </summary>
	public partial class RegistrationWindow : Window
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public RegistrationWindow()
		{
			InitializeComponent();
		}
	}
}
