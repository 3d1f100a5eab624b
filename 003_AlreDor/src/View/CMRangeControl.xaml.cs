using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMRangeControl.xaml
    /// </summary>
    public partial class CMRangeControl : UserControl
    {
        /// <summary>
        /// Only builds the XAML content; this file adds no behaviour of its own.
        /// </summary>
        public CMRangeControl()
        {
            InitializeComponent();
        }
    }
}
