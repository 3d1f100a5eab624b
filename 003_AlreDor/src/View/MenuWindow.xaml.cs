using System.Windows;

namespace AlreDor.View
{
    /// <summary>
    /// Dialog that shows a menu view model (VMMenuBase) through its control; OK closes it with a
    /// true result.
    /// </summary>
    public partial class MenuWindow : Window
    {
        public MenuWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
