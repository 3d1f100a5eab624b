/*
 * Code-behind for a user control that does nothing beyond building its XAML content when it is
 * constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMDuplicateSelectionControl.xaml
    /// </summary>
    public partial class CMDuplicateSelectionControl : UserControl
    {
        public CMDuplicateSelectionControl()
        {
            InitializeComponent();
        }
    }
}
