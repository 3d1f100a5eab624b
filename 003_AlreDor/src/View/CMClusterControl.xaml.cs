using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for CMClusterControl.xaml
    /// </summary>
    public partial class CMClusterControl : UserControl
    {
        /// <summary>
        /// Builds the cluster panel from its XAML; this control adds no code-behind logic.
        /// </summary>
        public CMClusterControl()
        {
            InitializeComponent();
        }
    }
}
