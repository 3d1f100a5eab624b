/*
 * Code-behind for a user control whose constructor only initializes the components declared in its
 * XAML; no state or handlers live here.
 */
using System.Windows;
using System.Windows.Controls;
using AlreDor.ViewModel;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMCrystalViewDirectionControl.xaml
    /// </summary>
    public partial class CMCrystalViewDirectionControl : UserControl
    {
        public CMCrystalViewDirectionControl()
        {
            InitializeComponent();
        }
    }
}
