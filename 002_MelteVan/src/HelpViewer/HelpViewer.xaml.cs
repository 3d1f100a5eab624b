using System.Windows;
using System.Windows.Controls;

namespace MelteVan.HelpViewer
{
    /// <summary>
    /// Interaction logic for HelpViewer.xaml
    /// </summary>
    public partial class HelpViewer : Window
    {        
        public HelpViewer()
        {
            InitializeComponent();
        }
    }
}
