/*
 * Code-behind that only loads the XAML layout of a phonon view-direction control.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for CMPhononsViewDirectionControl.xaml
    /// </summary>
    public partial class CMPhononsViewDirectionControl : UserControl {
        public CMPhononsViewDirectionControl() {
            InitializeComponent();
        }
    }
}
