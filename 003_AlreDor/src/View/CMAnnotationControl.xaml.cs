/*
 * Code-behind for a user control that only loads its XAML markup in the constructor and adds
 * nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAnnotationControl.xaml
    /// </summary>
    public partial class CMAnnotationControl : UserControl
    {
        public CMAnnotationControl()
        {
            InitializeComponent();
        }
    }
}
