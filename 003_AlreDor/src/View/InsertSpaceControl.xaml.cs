using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View {
    /// <summary>
    /// Interaction logic for InsertSpaceControl.xaml
    /// </summary>
    public partial class InsertSpaceControl: UserControl {
        /// <summary>
        /// Only loads the XAML; this class adds no logic of its own.
        /// </summary>
        public InsertSpaceControl() {
            InitializeComponent(); }
    }
}
