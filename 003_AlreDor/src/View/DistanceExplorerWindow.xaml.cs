/*
 * Code-behind for a window that caps the height of a split grid row and swallows left mouse clicks
 * on its check boxes.
 */
using AlreDor.Model;
using AlreDor.ViewModel;
using CMUtils;
using System.CodeDom;
using System.Windows;

using System.Windows.Controls;
using System.Windows.Input;

namespace AlreDor.View {
    public partial class DistanceExplorerWindow: Window {
        public DistanceExplorerWindow() {
            InitializeComponent();
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Caps the lower row so row0 keeps its minimum height beside the splitter: a 500 grid
            // with row0 minimum 100 and a 5 splitter allows row1 at most 395.
            row1.MaxHeight = CenterGrid.ActualHeight - row0.MinHeight - gridSplitterRow.ActualHeight;
        }

        /// <summary>
        /// Marking the left button events handled keeps them from reaching handlers that skip
        /// handled events, so the check box click handling does not run.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        }

        private void CheckBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

        private void CheckBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }

    }
}
