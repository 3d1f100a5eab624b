using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for RevertControl.xaml
    /// </summary>
    public partial class RevertControl : UserControl {
        /// <summary>
        /// InitializeComponent must run before any named element from the XAML is used.
        /// </summary>
        public RevertControl() {
            InitializeComponent();
        }
    }
}
