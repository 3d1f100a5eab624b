using System.Windows.Controls;

namespace AlreDor.View
{
    /// <summary>
    /// The tool strip that ToolStripAdorner hosts over the graph view: a toggle button per tool of
    /// its VMToolStrip, and a thumb that drags it to a dock.
    /// </summary>
    public partial class ToolStrip : UserControl
    {
        public ToolStrip()
        {
            InitializeComponent();
        }
    }
}
