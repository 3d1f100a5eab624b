/*
 * Code-behind for a user control whose constructor only loads the components declared in its XAML;
 * no state or handlers live here.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMSymmetryExplorerMoleculeViewDirectionControl.xaml
    /// </summary>
    public partial class CMSymmetryExplorerMoleculeViewDirectionControl : UserControl
    {
        public CMSymmetryExplorerMoleculeViewDirectionControl()
        {
            InitializeComponent();
        }
    }
}
