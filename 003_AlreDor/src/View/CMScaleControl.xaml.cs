/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    public partial class CMScaleControl: UserControl {
        public CMScaleControl() {
            InitializeComponent(); }
    }
}
