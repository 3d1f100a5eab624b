using System.Windows;
using CMUtils;

namespace MelteVan
{
    /// <summary>
    /// A text label pinned to a data point of a plot.
    /// Point and Frame are in view coordinates and are set by the control while it draws.
    /// </summary>
    public class CMPlotLabel
    {
        /// <summary>
        /// The point in data units the label points at.
        /// </summary>
        public DataPoint DataPoint { get; set; }
        /// <summary>
        /// The text of the label; it may hold the XAxisUnits placeholder.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Where the label sits relative to its point.
        /// </summary>
        public CMLabelAlignment Alignment { get; set; }
        /// <summary>
        /// The colour of the text, frame and arrow.
        /// </summary>
        public CMColor Color { get; set; }
        /// <summary>
        /// True to draw the text turned by 90 degrees.
        /// </summary>
        public bool Rotate { get; set; }
        /// <summary>
        /// True to draw a box round the text.
        /// </summary>
        public bool ShowFrame { get; set; }
        /// <summary>
        /// True to draw an arrow from the text to the point.
        /// </summary>
        public bool ShowArrowHead { get; set; }
        /// <summary>
        /// True to draw a light outline behind the text.
        /// </summary>
        public bool ShowOutline { get; set; }
        /// <summary>
        /// The data point in view coordinates, set while drawing.
        /// </summary>
        public Point Point { get; set; }
        /// <summary>
        /// The rectangle the label takes in view coordinates, set while drawing and used to hide
        /// overlapping labels.
        /// </summary>
        public Rect Frame { get; set; }

        /// <summary>
        /// Creates a black label above its point with an arrow and no text.
        /// </summary>
        public CMPlotLabel()
        {
            Text = string.Empty;
            Alignment = CMLabelAlignment.Top;
            Color = new CMColor(0, 0, 0, 1);
            ShowArrowHead = true;
        }
    }
}
