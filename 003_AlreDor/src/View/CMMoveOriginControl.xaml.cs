/*
 * Code-behind for a user control; construction only loads the XAML layout, with no added logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMMoveOriginControl.xaml
    /// </summary>
    public partial class CMMoveOriginControl : UserControl
    {
        public CMMoveOriginControl()
        {
            InitializeComponent();
        }
    }
}
