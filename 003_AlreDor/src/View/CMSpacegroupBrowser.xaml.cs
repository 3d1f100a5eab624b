/*
 * Code-behind for a user control that only initializes its XAML components when it is constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMSpacegroupBrowser.xaml
    /// </summary>
    public partial class CMSpacegroupBrowser : UserControl
    {
        public CMSpacegroupBrowser()
        {
            InitializeComponent();
        }
    }
}
