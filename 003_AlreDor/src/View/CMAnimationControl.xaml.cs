using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMAnimationControl.xaml
    /// </summary>
    public partial class CMAnimationControl : UserControl
    {
        /// <summary>
        /// Builds the animation panel from its XAML; this control adds no code-behind logic.
        /// </summary>
        public CMAnimationControl()
        {
            InitializeComponent();
        }
    }
}
