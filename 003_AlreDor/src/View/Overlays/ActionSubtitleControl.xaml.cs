/*
 * Code-behind for a WPF user control whose constructor only loads its markup-defined layout
 * through InitializeComponent.
 */
using System.Windows.Controls;
using System.Windows;

namespace AlreDor.View.Overlays
{
    /// <summary>
    /// Interaction logic for ActionSubtitleControl.xaml
    /// </summary>
    public partial class ActionSubtitleControl : UserControl
    {
        public ActionSubtitleControl()
        {
            InitializeComponent();
        }
    }
}
