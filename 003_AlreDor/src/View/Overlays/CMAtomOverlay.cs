/*
 * Highlights one or two atoms and draws a dashed line from atom one to the mouse point, or to atom
 * two once it is set, labelled with a length the caller supplies. SetAtomOne, SetAtomTwo and
 * SetMouseLocation store the state that Draw reads, and ClearMouseLocation hides the line while
 * keeping the atoms. Update moves atom one after the view changes and drops it when it is missing
 * from the point map, which IsPresent then reports.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

using AlreDor.Model;

namespace AlreDor.View.Overlays
{
    class CMAtomOverlay : CMScreenToolOverlay
    {
        /// <summary>
        /// Static, so every instance shares it; each constructor call replaces it with a new bold
        /// Helvetica typeface.
        /// </summary>
        public static Typeface AtomLabelTypeface;

        public List<CMBondOverlay> Bonds { get; set; }
        public override List<CMAtom> Atoms
        {
            get
            {
                List<CMAtom> result = new List<CMAtom>();

                if (AtomOne != null) result.Add(AtomOne);

                if (AtomTwo != null) result.Add(AtomTwo);

                return result;
            }
        }

        public CMAtom AtomOne { get; private set; }

        public Point CentreOne { get; private set; }
        public double RadiusOne { get; private set; }

        CMAtom AtomTwo;
        Point CentreTwo;
        double RadiusTwo;

        public Point MouseLocation { get; private set; }
        public double BondLength { get; private set; }
        bool DrawBondLine;

        FormattedText LabelOne;
        FormattedText LabelTwo;

        public CMAtomOverlay(UIElement adornedElement) : base(adornedElement)
        {
            AtomLabelTypeface = new Typeface(new FontFamily("Helvetica"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

            IsHitTestVisible = false;

            Bonds = new List<CMBondOverlay>();
        }

        public void SetAtomOne(CMAtom atom, Point centre, double radius)
        {
            AtomOne = atom;
            RadiusOne = radius;
            CentreOne = centre;

            // Uses the site's label when the atom belongs to a site, otherwise the atom's own
            // label.
            LabelOne = new FormattedText(atom.Site == null ? atom.Label : atom.Site.Label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, AtomLabelTypeface, 16, CMOverlayUtils.LabelBrush);
        }

        public void SetAtomTwo(CMAtom atom, Point centre, double radius)
        {
            AtomTwo = atom;

            // Passing null leaves the old centre and label in place, but Draw skips them while
            // AtomTwo is null.
            if (atom != null)
            {
                RadiusTwo = radius;
                CentreTwo = centre;

                LabelTwo = new FormattedText(atom.Site == null ? atom.Label : atom.Site.Label, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, AtomLabelTypeface, 16, CMOverlayUtils.LabelBrush);
            }
        }

        public void SetMouseLocation(Point pt, double length)
        {
            MouseLocation = pt;
            // The length is only stored for display; it is not computed from the points.
            BondLength = length;

            DrawBondLine = true;
        }

        public void ClearMouseLocation()
        {
            DrawBondLine = false;
        }
        
        protected override void Draw(DrawingContext drawingContext)
        {
            if (AtomOne != null) CMOverlayUtils.DrawAtomHighlight(drawingContext, CentreOne, RadiusOne, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, LabelOne, CMOverlayUtils.LabelOutlinePen);

            if (AtomTwo != null)
            {
                CMOverlayUtils.DrawAtomHighlight(drawingContext, CentreTwo, RadiusTwo, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, LabelTwo, CMOverlayUtils.LabelOutlinePen);

                // Replacing the mouse point with atom two's centre makes the line end on that
                // atom.
                MouseLocation = CentreTwo;
            }
            
            if (DrawBondLine)
            {
                CMOverlayUtils.DrawDashedLine(drawingContext, CentreOne, MouseLocation, CMOverlayUtils.BondOutlinePen, CMOverlayUtils.InnerPen);

                Vector dir = Point.Subtract(CentreOne, MouseLocation);
                double length = dir.Length;

                // The length label is drawn only when the on-screen line is longer than 64 pixels.
                if (length > 64)
                {
                    FormattedText label = new FormattedText(string.Format("{0:F3} Å", BondLength), System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
                    label.SetFontWeight(FontWeights.Bold);

                    dir.Normalize();

                    // After this flip dir always has X ≥ 0, which keeps the angle below between
                    // -π/2 and π/2.
                    if (MouseLocation.X > CentreOne.X)
                    {
                        dir = Vector.Multiply(-1, dir);
                    }

                    // Screen angle of the line in radians: for dir (0.6, 0.8), acos(-0.8) - π/2 ≈
                    // 0.927, the same as atan2(0.8, 0.6).
                    double angle = Math.Acos(-dir.Y) - (Math.PI * 0.5);

                    // Draw it the correct way up

                    Vector perp = new Vector(dir.Y, -dir.X);
                    perp.Normalize();

                    // The label is centred on the midpoint, moved along (dir.Y, -dir.X) by one
                    // label height; for a horizontal dir (1, 0) that is straight up.
                    Point pt = Point.Add(CentreOne, Vector.Divide(Point.Subtract(MouseLocation, CentreOne), 2));

                    perp = Vector.Multiply(perp, label.Height);

                    pt = Point.Add(pt, perp);

                    CMOverlayUtils.DrawRotatedOutlineText(drawingContext, label, angle, pt, CMOverlayUtils.LabelOutlinePen);
                }
            }
        }

        public void Clear()
        {
            AtomOne = null;
            AtomTwo = null;

            foreach (CMBondOverlay b in Bonds)
            {
                // Each bond overlay is cleared before the list itself is emptied.
                b.Clear();
            }

            Bonds.Clear();
        }

        public override void Update(Dictionary<CMAtom, Point> pointsForAtoms, double deltaScale)
        {
            if (AtomOne != null)
            {
                if (pointsForAtoms.TryGetValue(AtomOne, out Point pt))
                {
                    CentreOne = pt;
                    // The radius is scaled by the zoom change rather than recomputed, e.g. 20 ×
                    // 1.5 = 30.
                    RadiusOne *= deltaScale;
                }
                else
                {
                    // Dropping atom one makes IsPresent false and stops Draw highlighting it.
                    AtomOne = null;
                }
            }
        }

        public override bool IsPresent()
        {
            return AtomOne != null;
        }
    }
}
