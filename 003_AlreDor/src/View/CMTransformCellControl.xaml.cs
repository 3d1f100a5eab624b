/*
 * Code-behind for a user control that does nothing beyond initializing its XAML content when
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMTransformCellControl.xaml
    /// </summary>
    public partial class CMTransformCellControl : UserControl
    {
        public CMTransformCellControl()
        {
            InitializeComponent();
        }
    }
}
