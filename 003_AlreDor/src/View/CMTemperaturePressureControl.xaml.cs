/*
 * Code-behind that only loads the XAML layout of a temperature and pressure control.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for CMTemperaturePressureControl.xaml
    /// </summary>
    public partial class CMTemperaturePressureControl : UserControl {
        public CMTemperaturePressureControl() {
            InitializeComponent();
        }
    }
}
