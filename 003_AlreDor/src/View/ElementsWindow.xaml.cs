/*
 * A window whose loaded handler makes the first row of its data grid the selected one.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for ElementsWindow.xaml
    /// </summary>
    public partial class ElementsWindow
    {
        public ElementsWindow()
        {
            InitializeComponent();
        }
 

        private void AtomicScatteringFactorsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Picks the first row once the window has loaded.
            this.DataGrid.SelectedIndex = 0;
        }

    }
}
