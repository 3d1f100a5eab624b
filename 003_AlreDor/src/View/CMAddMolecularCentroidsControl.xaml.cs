/*
 * Code-behind for a user control whose constructor builds the visual tree from its XAML; the class
 * adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAddMolecularCentroidsControl.xaml
    /// </summary>
    public partial class CMAddMolecularCentroidsControl : UserControl
    {
        public CMAddMolecularCentroidsControl()
        {
            InitializeComponent();
        }
    }
}
