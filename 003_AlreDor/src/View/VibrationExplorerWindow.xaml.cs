using System.ComponentModel;
using System.Windows;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Window that shows the VMVibrationExplorer its XAML creates.
    /// </summary>
    public partial class VibrationExplorerWindow : Window
    {
        public VibrationExplorerWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            (DataContext as VMVibrationExplorer)?.Dispose();
        }
    }
}
