using System.Windows;

namespace AlreDor.View
{
	/// <summary>
	/// Interaction logic for MessageWindow.xaml
	/// </summary>
	public partial class MessageWindow : Window
	{
		/// <summary>
		/// Only loads the XAML-defined content; no code-behind logic here.
		/// </summary>
		public MessageWindow()
		{
			InitializeComponent();
		}
	}
}
