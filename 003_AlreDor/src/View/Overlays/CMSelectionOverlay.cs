/*
 * Keeps an ordered list of WPF points and renders it as a closed, unfilled dashed outline over the
 * adorned element, clipped to it, with an optional square on the first point. Clear empties the
 * list and turns the square back on, and IsPresent reports whether any point is present.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace AlreDor.View.Overlays
{
    /// <summary>
    /// Draws the outline of a rectangle, lasso or polygon selection from the points the graph view
    /// adds in WPF coordinates. The starter square marks the first point, where a click closes a
    /// polygon.
    /// </summary>
    class CMSelectionOverlay : CMScreenToolOverlay, CMIScreenToolOverlay
    {
        const double kStarterSquareSize = 8;

        public List<Point> Points { get; } = new List<Point>();
        public bool DrawStarterSquare { get; set; }

        public CMSelectionOverlay(UIElement adornedElement) : base(adornedElement)
        {
            DrawStarterSquare = true;
            IsHitTestVisible = false;
        }

        public void Clear()
        {
            Points.Clear();
            DrawStarterSquare = true;
        }

        protected override void Draw(DrawingContext drawingContext)
        {
            if (Points.Count == 0) return;

            CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);

            // A single point has no segment, so only the starter square is drawn for it.
            if (Points.Count > 1)
            {
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    // isClosed true joins the last point back to the first, so an unfinished lasso
                    // or polygon already shows as a closed outline.
                    ctx.BeginFigure(Points[0], false, true);
                    ctx.PolyLineTo(Points.GetRange(1, Points.Count - 1), true, true);
                }
                drawingContext.DrawGeometry(null, CMOverlayUtils.BondOutlinePen, geometry);
                drawingContext.DrawGeometry(null, CMOverlayUtils.BondInnerDashedPen, geometry);
            }

            if (DrawStarterSquare)
            {
                // The square is centred on the first point: with size 8 it spans from X − 4 to X +
                // 4, and likewise in Y.
                Rect square = new Rect(Points[0].X - kStarterSquareSize / 2, Points[0].Y - kStarterSquareSize / 2, kStarterSquareSize, kStarterSquareSize);
                drawingContext.DrawRectangle(CMOverlayUtils.FillBrush, CMOverlayUtils.OutlinePen, square);
            }

            drawingContext.Pop();
        }

        public override bool IsPresent()
        {
            return Points.Count > 0;
        }
    }
}
