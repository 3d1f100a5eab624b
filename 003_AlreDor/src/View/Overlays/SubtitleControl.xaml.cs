using System.Windows.Controls;
using System.Windows;

namespace AlreDor.View.Overlays
{
    /// <summary>
    /// Interaction logic for SubtitleControl.xaml
    /// </summary>
    public partial class SubtitleControl : UserControl
    {
        public SubtitleControl()
        {
            // InitializeComponent loads the markup, which holds one TextBlock named text.
            InitializeComponent();
        }
    }
}
