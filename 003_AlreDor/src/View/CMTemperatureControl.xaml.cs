using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for CMTemperatureControl.xaml
    /// </summary>
    public partial class CMTemperatureControl : UserControl {
        /// <summary>
        /// InitializeComponent must run before any named element from the XAML is used.
        /// </summary>
        public CMTemperatureControl() {
            InitializeComponent();
        }
    }
}
