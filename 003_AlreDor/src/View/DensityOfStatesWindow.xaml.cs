using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for DensityOfStatesWindow.xaml
    /// </summary>
    public partial class DensityOfStatesWindow : Window {
        /// <summary>
        /// InitializeComponent must run before any named element from the XAML is used.
        /// </summary>
        public DensityOfStatesWindow() {
            InitializeComponent();
        }
    }
}
