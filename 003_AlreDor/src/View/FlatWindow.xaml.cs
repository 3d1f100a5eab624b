using System.Windows;
using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// Interaction logic for FlatWindow.xaml
    /// </summary>
    public partial class FlatWindow : Window
    {
        /// <summary>
        /// Builds the flat window from its XAML; this window adds no code-behind logic.
        /// </summary>
        public FlatWindow()
        {
            InitializeComponent();
        }
    }
}
