using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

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
			// Both lists drag and drop their items; the window's view model handles the drops.
			foreach (ListBox list in new[] { AllItemsList, VisibleItemsList })
			{
				list.SetValue(CMDragDrop.Wpf.DragDrop.IsDragSourceProperty, true);
				list.SetValue(CMDragDrop.Wpf.DragDrop.IsDropTargetProperty, true);
				list.SetBinding(CMDragDrop.Wpf.DragDrop.DropHandlerProperty, new Binding());
			}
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
