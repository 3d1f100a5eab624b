/*
 * Draws a length measurement between two screen points: a doubled line, optional arrowheads, and
 * the atom vector's length in Å as rotated outlined text beside the line. SetAtomVector must be
 * called first to build the label. Draw does nothing while the label is null, and Clear returns
 * the overlay to that state. The callers set StartPoint and EndPoint.
 */
using System;
using CMUtils;
using AlreDor.Model;
using AlreDor.ViewModel;
using System.Windows;
using System.Windows.Media;

namespace AlreDor.View.Overlays
{
    using VelriRia;

    class CMAtomVectorOverlay : CMScreenToolOverlay
    {
        public CMAtomVector AtomVector { get; private set; }
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }

        double Length;
        /// <summary>
        /// Null means nothing is drawn; it is built by SetAtomVector and dropped by Clear.
        /// </summary>
        FormattedText Label;

        public CMAtomVectorOverlay(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
        }

        public void Clear()
        {
            Label = null;
        }

        public void SetAtomVector(CMAtomVector vector)
        {
            AtomVector = vector;
            Length = AtomVector.Length;

            // Three decimals in the current culture; for example a length of 1.23456 reads "1.235
            // Å" where the decimal separator is a dot.
            Label = new FormattedText(string.Format("{0:F3} Å", Length), System.Globalization.CultureInfo.CurrentCulture, 
                                      FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
        }

        protected override void Draw(DrawingContext drawingContext)
        {
            if (Label == null) return;

            Vector v = Point.Subtract(EndPoint, StartPoint);
            double length = v.Length;
            // Scaled to 5.4 pixels so the line stops that far short of both end points.
            v.Normalize();
            v = Vector.Multiply(v, 5.4);

            Point arrowTip = Point.Subtract(EndPoint, v);
            Point arrowBase = Point.Add(StartPoint, v);

            drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, arrowBase, arrowTip);
            drawingContext.DrawLine(CMOverlayUtils.InnerPen, arrowBase, arrowTip);

            // Arrowheads are drawn only when the points are more than 75 pixels apart, leaving
            // shorter vectors as a bare line.
            if (length > 75)
            {
                // arrow at start
                CMOverlayUtils.DrawArrowhead(
                    drawingContext,
                    StartPoint,
                    v,
                    2.4,
                    CMOverlayUtils.ArrowFillBrush,
                    CMOverlayUtils.ThinOutlinePen
                );

                // arrow at end
                Vector negated = Vector.Multiply(-1, v);
                CMOverlayUtils.DrawArrowhead(
                    drawingContext,
                    EndPoint,
                    negated,
                    2.4,
                    CMOverlayUtils.ArrowFillBrush,
                    CMOverlayUtils.ThinOutlinePen
                );
            }

            v.Normalize();

            // Flipping v when the end lies to the right changes which side the normal, and so the
            // label, falls on. Atan keeps the angle between −π/2 and π/2, so the label rotation
            // stays within a quarter turn either way.
            if (EndPoint.X > StartPoint.X)
            {
                v = Vector.Multiply(-1, v);
            }

            double angle = Math.Atan(v.Y / v.X);

            // Draw length string (annotation) outside vector
            var vnml = new Vector(v.Y, -v.X);
            vnml.Normalize();

            // Midpoint of the vector, which is then pushed 20 pixels along the normal. For
            // example, start (0,0) and end (100,0) give v=(−1,0) and a normal of (0,1), so the
            // label sits at (50,−20), above the line.
            Point lp = Point.Add(StartPoint, Vector.Divide(Point.Subtract(EndPoint, StartPoint), 2));

            const float annoOffset = 20f;
            vnml = Vector.Multiply(vnml, -annoOffset);
            lp = Point.Add(lp, vnml);

            CMOverlayUtils.DrawRotatedOutlineText(drawingContext, Label, angle, lp, CMOverlayUtils.BondOutlinePen);
        }
    }
}
