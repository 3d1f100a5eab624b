/*
 * Code-behind for a user control whose constructor only builds its XAML content; the class keeps
 * no state of its own.
 */
using System.Windows;
using System.Windows.Controls;
using AlreDor.ViewModel;
using Xceed.Wpf.Toolkit;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMRotatorControl.xaml
    /// </summary>
    public partial class CMRotatorControl : UserControl
    {
        public CMRotatorControl()
        {
            InitializeComponent();
        }
    }
}
