using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    /// <summary>
    /// Three-click tool that measures the angle on the screen at the second point, between the
    /// first and the third. Angle is in radians.
    /// </summary>
    class CMScreenAngleOverlay : CMScreenToolOverlay, CMIMeasurementOverlay, CMIScreenToolOverlay
    {
        const double kAngleRadius = 32;

        readonly Point[] Points = new Point[3];
        FormattedText AngleLabel;

        public int NumberOfClicks { get; private set; }
        public double Angle { get; private set; }
        public bool Visible => NumberOfClicks > 0;

        public CMScreenAngleOverlay(UIElement adornedElement) : base(adornedElement)
        {
            NumberOfClicks = 0;
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Each click sets the next point; a click after a finished measurement starts a new one.
        /// With constrain, the new point is kept on the horizontal or vertical through the
        /// previous one.
        /// </summary>
        public void Click(Point location, double scale, bool constrain)
        {
            if (NumberOfClicks == 3)
                NumberOfClicks = 0;

            if (constrain && NumberOfClicks > 0)
                location = CMScreenDistanceOverlay.ConstrainToAxis(Points[NumberOfClicks - 1], location);

            Points[NumberOfClicks] = location;
            NumberOfClicks++;

            if (NumberOfClicks == 3)
            {
                Vector v1 = Point.Subtract(Points[0], Points[1]);
                Vector v2 = Point.Subtract(Points[2], Points[1]);
                Angle = Math.Abs(Vector.AngleBetween(v1, v2)) * Math.PI / 180.0;
                AngleLabel = new FormattedText(string.Format("{0:F3}°", Angle * 180.0 / Math.PI), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
                AngleLabel.SetFontWeight(FontWeights.Bold);
            }
        }

        public void Clear()
        {
            NumberOfClicks = 0;
            Angle = 0;
        }

        protected override void Draw(DrawingContext drawingContext)
        {
            if (NumberOfClicks == 0) return;

            CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);

            for (int i = 0; i < NumberOfClicks; i++)
            {
                drawingContext.DrawEllipse(CMOverlayUtils.FillBrush, CMOverlayUtils.OutlinePen, Points[i], 3, 3);
                if (i > 0)
                {
                    drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, Points[i - 1], Points[i]);
                    drawingContext.DrawLine(CMOverlayUtils.BondInnerSolidPen, Points[i - 1], Points[i]);
                }
            }

            if (NumberOfClicks == 3)
            {
                Vector v1 = Point.Subtract(Points[0], Points[1]);
                Vector v2 = Point.Subtract(Points[2], Points[1]);
                if (v1.Length > 0 && v2.Length > 0)
                {
                    v1.Normalize();
                    v2.Normalize();
                    Vector dir = Vector.Add(v1, v2);
                    if (dir.Length > 0) dir.Normalize();
                    Point p1 = Point.Add(Points[1], Vector.Multiply(dir, kAngleRadius + AngleLabel.Width / 2));
                    CMOverlayUtils.DrawOutlinedText(drawingContext, AngleLabel, p1, CMOverlayUtils.LabelOutlinePen, true);
                }
            }

            drawingContext.Pop();
        }

        /// <summary>
        /// Screen points follow no atoms, and an angle does not change with the scale.
        /// </summary>
        public void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale)
        {
        }

        public override bool IsPresent()
        {
            return NumberOfClicks > 0;
        }
    }
}
