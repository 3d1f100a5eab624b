using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMSuperCellControl.xaml
    /// </summary>
    public partial class CMSuperCellControl : UserControl
    {
        /// <summary>
        /// Builds the supercell panel from its XAML; this control adds no code-behind logic.
        /// </summary>
        public CMSuperCellControl()
        {
            InitializeComponent();
        }
    }
}
