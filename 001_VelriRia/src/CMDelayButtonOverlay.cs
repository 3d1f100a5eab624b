using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelriRia
{
    /// <summary>
    /// The arrow that ToggleButtonExtension.HasArrowIndicator shows over a button while the mouse is
    /// on it: a small downward triangle in the bottom-right corner, telling that the button has a menu.
    /// It takes no mouse input, so clicks reach the button.
    /// </summary>
    public class CMDelayButtonOverlay : Adorner
    {
        private const double ArrowSize = 5.0;

        public CMDelayButtonOverlay(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = AdornedElement.RenderSize;
            double right = size.Width - 2.0;
            double bottom = size.Height - 2.0;

            var arrow = new StreamGeometry();
            using (StreamGeometryContext context = arrow.Open())
            {
                context.BeginFigure(new Point(right - ArrowSize, bottom - ArrowSize), true, true);
                context.LineTo(new Point(right, bottom - ArrowSize), true, false);
                context.LineTo(new Point(right - ArrowSize / 2.0, bottom), true, false);
            }
            arrow.Freeze();
            drawingContext.DrawGeometry(Brushes.Black, null, arrow);
        }
    }
}
