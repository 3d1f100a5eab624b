/*
 * Code-behind for a dialog whose OK button closes it with a true DialogResult.
 */
using System.Windows;

namespace MelteVan
{
  /// <summary>
  /// Interaction logic for FileAssociationsWindow.xaml
  /// </summary>
  public partial class FileAssociationsWindow : Window
  {
    public FileAssociationsWindow()
    {
      InitializeComponent();
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = true;
    }
  }
}
