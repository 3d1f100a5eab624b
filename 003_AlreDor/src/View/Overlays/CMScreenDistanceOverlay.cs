using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    /// <summary>
    /// Two-click tool that measures the distance between two points on the screen, in Å at the
    /// current scale (screen length per Å).
    /// </summary>
    class CMScreenDistanceOverlay : CMScreenToolOverlay, CMIMeasurementOverlay, CMIScreenToolOverlay
    {
        Point PointOne;
        Point PointTwo;
        double Scale;
        FormattedText LengthLabel;

        public int NumberOfClicks { get; private set; }
        public double Length { get; private set; }
        public bool Visible => NumberOfClicks > 0;

        public CMScreenDistanceOverlay(UIElement adornedElement) : base(adornedElement)
        {
            NumberOfClicks = 0;
            IsHitTestVisible = false;
        }

        /// <summary>
        /// The first click sets the start, the second the end; a click after a finished
        /// measurement starts a new one. With constrain, the end is kept on the horizontal or
        /// vertical through the start, whichever is nearer.
        /// </summary>
        public void Click(Point location, double scale, bool constrain)
        {
            Scale = scale;
            if (NumberOfClicks == 0 || NumberOfClicks == 2)
            {
                PointOne = location;
                NumberOfClicks = 1;
                return;
            }

            if (constrain)
            {
                location = ConstrainToAxis(PointOne, location);
            }

            PointTwo = location;
            NumberOfClicks = 2;
            UpdateLength();
        }

        internal static Point ConstrainToAxis(Point origin, Point location)
        {
            Vector v = Point.Subtract(location, origin);
            return System.Math.Abs(v.X) >= System.Math.Abs(v.Y) ? new Point(location.X, origin.Y) : new Point(origin.X, location.Y);
        }

        void UpdateLength()
        {
            Length = Scale > 0 ? Point.Subtract(PointTwo, PointOne).Length / Scale : 0;
            LengthLabel = new FormattedText(string.Format("{0:F3} Å", Length), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
            LengthLabel.SetFontWeight(FontWeights.Bold);
        }

        public void Clear()
        {
            NumberOfClicks = 0;
            Length = 0;
        }

        protected override void Draw(DrawingContext drawingContext)
        {
            if (NumberOfClicks == 0) return;

            CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);

            drawingContext.DrawEllipse(CMOverlayUtils.FillBrush, CMOverlayUtils.OutlinePen, PointOne, 3, 3);
            if (NumberOfClicks == 2)
            {
                drawingContext.DrawEllipse(CMOverlayUtils.FillBrush, CMOverlayUtils.OutlinePen, PointTwo, 3, 3);
                drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, PointOne, PointTwo);
                drawingContext.DrawLine(CMOverlayUtils.BondInnerSolidPen, PointOne, PointTwo);
                if (Point.Subtract(PointTwo, PointOne).Length > 0)
                    CMOverlayUtils.DrawTextAlongLine(drawingContext, PointOne, PointTwo, LengthLabel, CMOverlayUtils.LabelOutlinePen);
            }

            drawingContext.Pop();
        }

        /// <summary>
        /// The points stay where they were clicked; a new scale changes the length they measure.
        /// </summary>
        public void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale)
        {
            Scale = scale;
            if (NumberOfClicks == 2) UpdateLength();
        }

        public override bool IsPresent()
        {
            return NumberOfClicks > 0;
        }
    }
}
