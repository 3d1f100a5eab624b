using System.Windows;

namespace MelteVan
{
	/// <summary>
	/// Interaction logic for ToolbarCustomization.xaml
	/// </summary>
	public partial class ToolbarCustomization : Window
	{
		public ToolbarCustomization()
		{
			InitializeComponent();
		}

		// OK button
		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			// With a CMToolbarCustomize context, the dialog closes with the result of
			// OkCommand.CanExecute(null); any other context always accepts.
			if( DataContext is CMToolbarCustomize )
				DialogResult = ( DataContext as CMToolbarCustomize).OkCommand.CanExecute( null ) ;
			else
				DialogResult = true ;
		}
	}
}
