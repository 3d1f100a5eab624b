/*
 * Code-behind for a user control whose constructor loads the XAML layout; the class adds no fields
 * or handlers.
 */
using System.Windows;
using System.Windows.Controls;
using AlreDor.ViewModel;
using Xceed.Wpf.Toolkit;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMSpinControl.xaml
    /// </summary>
    public partial class CMSpinControl : UserControl
    {
        public CMSpinControl()
        {
            InitializeComponent();
        }
    }
}
