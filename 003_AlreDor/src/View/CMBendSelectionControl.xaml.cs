/*
 * Code-behind for a user control; the constructor loads the XAML layout, and the class holds no
 * fields or handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMBendSelectionControl.xaml
    /// </summary>
    public partial class CMBendSelectionControl : UserControl
    {
        public CMBendSelectionControl()
        {
            InitializeComponent();
        }
    }
}
