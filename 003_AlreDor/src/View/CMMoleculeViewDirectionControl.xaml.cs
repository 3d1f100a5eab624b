/*
 * Code-behind for a user control whose constructor just loads the components declared in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMMoleculeViewDirectionControl.xaml
    /// </summary>
    public partial class CMMoleculeViewDirectionControl : UserControl
    {
        public CMMoleculeViewDirectionControl()
        {
            InitializeComponent();
        }
    }
}
