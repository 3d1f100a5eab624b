using System.Windows.Controls;

namespace VelriRia
{
    /// <summary>
    /// Items panel of the gallery and library browser: lays items out left to right in cells of
    /// ItemWidth by ItemHeight, wrapping to a new row when one is full. It creates every item's
    /// container (no virtualization), so the ScrollViewer around it scrolls by pixels: row n
    /// starts at n × ItemHeight.
    /// </summary>
    public class VirtualizingWrapPanel : WrapPanel
    {
    }
}
