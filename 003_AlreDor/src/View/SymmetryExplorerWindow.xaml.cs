using System.ComponentModel;
using System.Windows;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Window that shows a VMSymmetryExplorer, set as its DataContext by the navigation service.
    /// </summary>
    public partial class SymmetryExplorerWindow : Window
    {
        public SymmetryExplorerWindow()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            (DataContext as VMSymmetryExplorer)?.OnClose();
        }

        /// <summary>
        /// OK exists only while the window is a dialog (OkCommand is set then): it applies and closes with a true result.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var ok = (DataContext as VMSymmetryExplorer)?.OkCommand;
            if (ok == null)
                return;
            ok.Execute(null);
            DialogResult = true;
        }
    }
}
