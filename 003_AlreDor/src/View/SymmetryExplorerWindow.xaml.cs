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
    }
}
