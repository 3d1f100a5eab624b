using System.Windows.Controls;
using System.Windows.Input;

namespace MelteVan
{
  /// <summary>
  /// Interaction logic for CMExportGraphics.xaml
  /// </summary>
  public partial class CMExportGraphics : UserControl
  {
    public CMExportGraphics()
    {
      InitializeComponent();
    }

    IVMExportGraphics ViewModel => DataContext as IVMExportGraphics;

    private void TabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Only the Vector tab wires this handler. Because the click is always marked handled,
      // clicking never switches tabs by itself.
      if (sender == e.Source && sender is TabItem)
      {
        // Keep the first tab shown when it is already selected or vector graphics are used
        if (tab.SelectedIndex == 0 || ViewModel.UseVectorGraphics())
          tab.SelectedIndex = 0;
        e.Handled = true;
      }
    }
  }
}
