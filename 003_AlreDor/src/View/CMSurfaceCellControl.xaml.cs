/*
 * Code-behind for a user control; the constructor builds the XAML-defined content and nothing
 * more.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMSurfaceCellControl.xaml
    /// </summary>
    public partial class CMSurfaceCellControl : UserControl
    {
        public CMSurfaceCellControl()
        {
            InitializeComponent();
        }
    }
}
