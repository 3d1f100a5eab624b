/*
 * Base class for selectable annotations drawn over a view; line and text annotations derive from
 * it. When the annotation is selected, ContainsPoint records which of the two handle rectangles a
 * point hit, and Move overrides read those flags to choose between resizing and translating.
 * IsResizing reports the same flags and clears them on an unselected annotation. Two protected
 * helpers clamp a pixel point into the view and convert it to fractional coordinates. New
 * instances are unselected, with a black stroke and a white fill.
 */
using AutoMapper;
using CMUtils;
using System;
using System.Windows;

namespace AlreDor.Model
{
    public abstract class CMAnnotation : CMISelection, CMIClone<CMAnnotation>
    {
        public bool ClickedHandleA { get; set; }
        public bool ClickedHandleB { get; set; }
        public CMColor StrokeColor { get; set; }
        public CMColor FillColor { get; set; }
        public bool Selected { get; set; } // property of CMISelection
        public Rect SelectionHandleA { get; set; } // property of CMISelection
        public Rect SelectionHandleB { get; set; } // property of CMISelection

        public CMAnnotation()
        {
            Selected = false;
            StrokeColor = new CMColor(0.0, 0.0, 0.0, 1.0);
            FillColor = new CMColor(1.0, 1.0, 1.0, 1.0);
        }

        public double ZOrthoCoordinate()
        {
            return 0.0;
        }

        public CMVector Centroid()
        {
            return null;
        }

        // tests if [pt] is close to annotation.
        public virtual bool ContainsPoint(Point pt)
        {
            // Hit-testing has a side effect: when selected, it overwrites both handle flags, and
            // they stay set until the next call, where a subclass Move reads them; when not
            // selected, the flags are left untouched.
            if (Selected)
            {
                ClickedHandleA = SelectionHandleA.Contains(pt);
                ClickedHandleB = SelectionHandleB.Contains(pt);

                return (ClickedHandleA || ClickedHandleB);
            }
            else
            {
                return false;
            }
        }

        public bool IsVisible()
        {
            return true;
        }

        public bool IsResizing()
        {
            if (Selected)
            {
                return (ClickedHandleA || ClickedHandleB);
            }
            else
            {
                // Clears stale handle flags, so a Move after deselection translates instead of
                // resizing.
                ClickedHandleA = false;
                ClickedHandleB = false;
                return false;
            }
        }

        public virtual void Move(CMVector deltaV, Rect viewFrame)
        {

        }

        /// <summary>
        /// Maps 0..Width to -1..1 and 0..Height to -1..1 without flipping Y; for example x=300 in a
        /// width of 400 gives 2*300/400-1 = 0.5. A zero width or height yields an infinite or NaN
        /// value.
        /// </summary>
        protected Point FractionalPointForScreenPoint(Point pt, Rect viewFrame)
        {
            double xFrac = (2.0 * pt.X / viewFrame.Width) - 1.0;
            double yFrac = (2.0 * pt.Y / viewFrame.Height) - 1.0;

            return new Point(xFrac, yFrac);
        }

        /// <summary>
        /// Clamps each axis on its own to [0, Width] and [0, Height], measured from zero rather
        /// than from viewFrame.Left/Top; for example (-5, 900) in an 800x600 frame becomes (0,
        /// 600).
        /// </summary>
        protected Point CheckPosition(Point currentPosition, Rect viewFrame)
        {
            double x = currentPosition.X;
            double y = currentPosition.Y;

            if (x < 0)
            {
                x = 0;
            }
            else if (x > viewFrame.Width)
            {
                x = viewFrame.Width;
            }

            if (y < 0)
            {
                y = 0;
            }
            else if (y > viewFrame.Height)
            {
                y = viewFrame.Height;
            }

            return new Point(x, y);
        }

        public virtual CMAnnotation Clone()
        {
            return Mapper.Map<CMAnnotation>(this);
        }

        // Tests whether the given annotation is contained in (or touching)
        // a given rectangle, specified in same coords as annotation
        public virtual bool IsInRectangle(Rect rect)
        {
            return false;
        }

        // Tests whether the given annotation is contained in (or touching)
        // a polygon, specified by list of points
        public virtual bool IsInPolygon(Point[] points)
        {
            return false;
        }
    }
}
