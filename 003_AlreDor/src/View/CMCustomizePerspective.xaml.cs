using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for CMCustomizePerspective.xaml
    /// </summary>
    public partial class CMCustomizePerspective : UserControl {
        public CMCustomizePerspective() {
            // InitializeComponent builds the XAML tree; named elements stay null before this call.
            InitializeComponent();
        }
    }
}
