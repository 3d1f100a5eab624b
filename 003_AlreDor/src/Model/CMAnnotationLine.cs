/*
 * Line annotation with optional arrowheads, stored twice: PointA/PointB in view pixels and
 * TipA/TipB as fractional -1..1 positions derived from them. Move drags one endpoint if the base
 * hit test flagged a handle, and otherwise shifts both endpoints. It then clamps both points into
 * the view and recomputes the tips. Hit-testing tries the handles first, then a 4-pixel box
 * rejection, then a point-to-line distance test.
 */
using CMUtils;
using System;
using System.Windows;

namespace AlreDor.Model
{
    public class CMAnnotationLine : CMAnnotation
    {
        public Point TipA { get; set; }
        public Point TipB { get; set; }
        public double LineWidth { get; set; }
        public bool HasArrowA { get; set; }
        public bool HasArrowB { get; set; }
        public Point PointA { get; set; }
        public Point PointB { get; set; }

        public CMAnnotationLine()
        {
            PointA = new Point();
            PointB = new Point();
            // Default tips describe a short horizontal line centred in the view; the pixel points
            // stay at the origin until the first Move.
            TipA = new Point(-0.2, 0.0);
            TipB = new Point(0.2, 0.0);
            HasArrowA = false;
            HasArrowB = false;
            LineWidth = 2.0;
        }

        public override void Move(CMVector deltaV, Rect viewFrame)
        {
            Point newPointA;
            Point newPointB;

            // Handle A takes precedence if both flags are set. Y is subtracted so a positive
            // deltaV.Y moves up on screen: deltaV (10, 5) takes (100, 100) to (110, 95).
            if (ClickedHandleA || ClickedHandleB)
            {
                if (ClickedHandleA)
                {
                    PointA = new Point(PointA.X + deltaV.X, PointA.Y - deltaV.Y);
                }
                else if (ClickedHandleB)
                {
                    PointB = new Point(PointB.X + deltaV.X, PointB.Y - deltaV.Y);
                }
            }
            else
            {
                newPointA = new Point(PointA.X + deltaV.X, PointA.Y - deltaV.Y);
                newPointB = new Point(PointB.X + deltaV.X, PointB.Y - deltaV.Y);

                // A whole-line move is accepted only if both new endpoints lie in the view;
                // otherwise the line stays where it is rather than being squashed against an edge.
                if (viewFrame.Contains(newPointA) && viewFrame.Contains(newPointB))
                {
                    PointA = newPointA;
                    PointB = newPointB;
                }
            }

            // Clamping also bounds the handle drags above, which had no containment check.
            PointA = CheckPosition(PointA, viewFrame);
            PointB = CheckPosition(PointB, viewFrame);

            TipA = FractionalPointForScreenPoint(PointA, viewFrame);
            TipB = FractionalPointForScreenPoint(PointB, viewFrame);
        }

        public override bool ContainsPoint(Point pt)
        {
            if (base.ContainsPoint(pt))
            {
                return true;
            }
            else
            {
                // Fast rejection: if both endpoints lie more than 4 px on the same side of pt in X
                // or Y, pt lies outside the padded bounding box. For example A=(0,0), B=(100,0)
                // and pt=(50,10) fails the last Y test.
                double dist = 4;

                if (PointA.X - pt.X > dist && PointB.X - pt.X > dist)
                {
                    return false;
                }
                if (pt.X - PointA.X > dist && pt.X - PointB.X > dist)
                {
                    return false;
                }
                if (PointA.Y - pt.Y > dist && PointB.Y - pt.Y > dist)
                {
                    return false;
                }
                if (pt.Y - PointA.Y > dist && pt.Y - PointB.Y > dist)
                {
                    return false;
                }

                CMVector a = new CMVector(PointA.X, PointA.Y, 0.0);
                CMVector b = new CMVector(PointB.X, PointB.Y, 0.0);
                CMVector c = new CMVector(pt.X, pt.Y, 0.0);
                double distance = CMVectorMath.DistanceToLine(a, b, c);

                // The 4-pixel threshold is strict, so a point exactly 4 px away is not a hit.
                return (distance < 4.0);
            }
        }

        public override bool IsInRectangle(Rect rect)
        {
            // One endpoint inside is enough; a line crossing the rectangle with both ends outside
            // does not count.
            return (rect.Contains(PointA) || rect.Contains(PointB));
        }

        public override bool IsInPolygon(Point[] points)
        {
            return (CMVectorMath.PolygonContainsPoint(points, PointA) || CMVectorMath.PolygonContainsPoint(points, PointB));
        }

        public override CMAnnotation Clone()
        {
            CMAnnotationLine clone = new CMAnnotationLine();

            // Maps onto a freshly constructed line, so constructor defaults remain for any member
            // the map does not set.
            AutoMapper.Mapper.Map<CMAnnotation, CMAnnotationLine>(this, clone);

            return clone;
        }
    }
}
