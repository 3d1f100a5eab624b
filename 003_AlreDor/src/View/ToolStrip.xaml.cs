using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// The tool strip that ToolStripAdorner hosts over the graph view; its thumb drags it to a dock.
    /// </summary>
    public partial class ToolStrip : UserControl
    {
        public ToolStrip()
        {
            InitializeComponent();
        }
    }
}
