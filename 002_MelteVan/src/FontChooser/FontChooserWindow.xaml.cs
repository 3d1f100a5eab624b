/*
 * Code-behind for the font chooser dialog, whose OK button sets its result from the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelteVan.FontChooser
{
    /// <summary>
    /// Interaction logic for FontChooserWindow.xaml
    /// </summary>
    public partial class FontChooserWindow : Window
    {
        public FontChooserWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is VMFontChooser)
            {
                // True or false, setting DialogResult closes a dialog that was opened with
                // ShowDialog.
                DialogResult = (DataContext as VMFontChooser).OkCommand.CanExecute(null);
            }
        }
    }
}
