/*
 * Measures the angle at a middle atom from three clicked atoms and draws the highlights, both
 * bonds, an arc at the vertex and a degree label. NumberOfClicks (0 to 3) is the shared state:
 * AtomClicked advances it, the private setters and SetNextAtom check it, and Draw uses it to pick
 * dashed pens for any bond whose far atom is not yet clicked. The angle is computed from the
 * atoms' 3D orthogonal coordinates, while the arc and label come from 2D screen positions. Update
 * and UpdateWithPointsForAtoms refresh those positions after the view changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

using AlreDor.Model;
using AlreDor.Services;
using CMUtils;
using Prism.Ioc;

namespace AlreDor.View.Overlays
{
    class CMBondAngleOverlay : CMScreenToolOverlay, CMIMeasurementOverlay, CMIBondOverlay
    {
		Point AtomOneLocation;
		double AtomOneRadius;
		FormattedText AtomOneLabel;

		Point AtomTwoLocation;
		double AtomTwoRadius;
		FormattedText AtomTwoLabel;

		Point AtomThreeLocation;
		double AtomThreeRadius;
		FormattedText AtomThreeLabel;

		FormattedText AngleLabel;

		public CMAtom AtomOne { get; private set; }
		public CMAtom AtomTwo { get; private set; }
		public CMAtom AtomThree { get; private set; }
        /// <summary>
        /// Angle at atom two between the bonds to atoms one and three, in radians from 0 to π.
        /// </summary>
        public double Angle { get; private set; }
        public bool Visible
        {
            get
            {
                return AtomOne != null;
            }
        }

        public override List<CMAtom> Atoms
        {
            get
            {
                List<CMAtom> result = new List<CMAtom>();

                if (AtomOne != null) result.Add(AtomOne);

                if (AtomTwo != null) result.Add(AtomTwo);

                if (AtomThree != null) result.Add(AtomThree);

                return result;
            }
        }

        /// <summary>
        /// 0 = nothing picked, 1 = atom one fixed, 2 = atoms one and two fixed, 3 = all three
        /// fixed.
        /// </summary>
        public int NumberOfClicks { get; private set; }
        public bool ShowAtoms { get; set; }
        public bool ShowBonds { get; set; }

        IDisplayMessage DisplayMessage;

        /// <summary>
        /// Arc radius in pixels; the arc's ends lie this far along each bond from atom two.
        /// </summary>
        const double kAngleRadius = 32;

        public CMBondAngleOverlay(UIElement adornedElement) : base(adornedElement)
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                DisplayMessage = Prism.Ioc.ContainerLocator.Container.Resolve<IDisplayMessage>();
            }

            ShowAtoms = true;
            ShowBonds = true;

            NumberOfClicks = 0;

            IsHitTestVisible = false;
        }
        
        void SetAtomOne(CMAtom atom, Point location, double scale)
        {
            AtomOne = atom;
            AtomOneLocation = location;

            AtomOneRadius = atom.PlotRadius * scale;

            AtomOneLabel = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
        }

        void SetAtomTwo(CMAtom atom, Point location, double scale)
        {
            // Refused before any click has fixed atom one, or when it repeats atom one.
            if (AtomOne == null || NumberOfClicks == 0 || atom == AtomOne) return;

            AtomTwo = atom;
            AtomTwoLocation = location;

            AtomTwoRadius = atom.PlotRadius * scale;

            AtomTwoLabel = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
        }

        void SetAtomThree(CMAtom atom, Point location, double scale)
        {
            // Refused while only atom one is fixed, while atom one or two is missing, or when it
            // repeats either.
            if (AtomOne == null || atom == AtomOne || AtomTwo == null || atom == AtomTwo || NumberOfClicks == 1) return;

            AtomThree = atom;
            AtomThreeLocation = location;

            AtomThreeRadius = atom.PlotRadius * scale;

            AtomThreeLabel = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);

            // Both vectors start at atom two and are normalised, so their dot product is the
            // cosine of the angle; clamping stops rounding from pushing it just past ±1, where
            // acos would return NaN. For (1,0,0) and (0,1,0) the dot is 0 and the angle π/2.
            CMVector v1 = CMVectorMath.SubtractVector(AtomOne.OrthoCoordinates, AtomTwo.OrthoCoordinates);
            CMVectorMath.NormalizeInPlace(v1);

            CMVector v2 = CMVectorMath.SubtractVector(AtomThree.OrthoCoordinates, AtomTwo.OrthoCoordinates);
            CMVectorMath.NormalizeInPlace(v2);

            Angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, CMVectorMath.Dot(v1, v2))));

            // Converted with CMMath.RadToDeg and shown with three decimals and a degree sign.
            AngleLabel = new FormattedText(string.Format("{0:F3}°", Angle * CMMath.RadToDeg),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
            AngleLabel.SetFontWeight(FontWeights.Bold);
        }

        /// <summary>
        /// Fills whichever slot the click count leaves open without changing NumberOfClicks or
        /// showing a message; once three clicks have fixed the atoms, no branch matches and the
        /// measurement stays as it is.
        /// </summary>
        public void SetNextAtom(CMAtom atom, Point location, double scale)
        {
            if (AtomOne == null || (AtomOne != null && NumberOfClicks == 0))
            {
                SetAtomOne(atom, location, scale);
            }
            else if (AtomTwo == null || NumberOfClicks == 1)
            {
                SetAtomTwo(atom, location, scale);
            }
            else if (AtomThree == null || NumberOfClicks == 2)
            {
                SetAtomThree(atom, location, scale);
            }
        }

        /// <summary>
        /// Accepts one step per click and shows the next prompt; a repeated atom, or any click
        /// after the third, clears the tool and restarts with this atom as atom one.
        /// </summary>
        public void AtomClicked(CMAtom atom, CMStructure structure, Point location, double scale)
        {
            if (NumberOfClicks == 0)
            {
                SetAtomOne(atom, location, scale);

                NumberOfClicks = 1;

                DisplayMessage.ShowSubtitle("Click on a second atom...", true);
            }
            else if (NumberOfClicks == 1 && atom != AtomOne)
            {
                SetAtomTwo(atom, location, scale);

                NumberOfClicks = 2;

                DisplayMessage.ShowSubtitle("Click on a third atom...", true);
            }
            else if (NumberOfClicks == 2 && atom != AtomOne && atom != AtomTwo)
            {
                // Runs while the count is still 2, which SetAtomThree's guard requires.
                SetAtomThree(atom, location, scale);

                NumberOfClicks = 3;

                DisplayMessage.ShowSubtitle("Click to resume measurement", true);
            }
            else
            {
                // Clear drops all three atoms and resets the count, so no stale atom two or three
                // is drawn after the restart.
                Clear();

                SetAtomOne(atom, location, scale);

                NumberOfClicks = 1;

                DisplayMessage.ShowSubtitle("Click on a second atom...", true);
            }
        }

        public void Clear()
        {
            AtomOne = null;
            AtomTwo = null;
            AtomThree = null;

            NumberOfClicks = 0;
        }
        
        protected override void Draw(DrawingContext drawingContext)
        {
            if (AtomOne == null) return;

            // Each exit after this call runs Pop exactly once, pairing with it; any new early
            // return must do the same.
            CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);

            if (ShowAtoms)
                CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomOneLocation, AtomOneRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomOneLabel, CMOverlayUtils.LabelOutlinePen);

            if (AtomTwo == null)
            {
                drawingContext.Pop();
                return;
            }

            if (ShowAtoms)
                CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomTwoLocation, AtomTwoRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomTwoLabel, CMOverlayUtils.LabelOutlinePen);

            // The bond to atom two is dashed while the count is 1, since atom two is then only a
            // preview; the outline pen is drawn first so the inner pen sits on top.
            Pen p = (NumberOfClicks == 1) ? CMOverlayUtils.BondInnerDashedPen : CMOverlayUtils.BondInnerSolidPen;

            if (ShowBonds)
            {
                drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, AtomOneLocation, AtomTwoLocation);
                drawingContext.DrawLine(p, AtomOneLocation, AtomTwoLocation);
            }

            if (AtomThree == null)
            {
                drawingContext.Pop();
                return;
            }

            if (ShowAtoms)
                CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomThreeLocation, AtomThreeRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomThreeLabel, CMOverlayUtils.LabelOutlinePen);

            // Likewise the bond to atom three stays dashed until the third click.
            p = (NumberOfClicks == 2) ? CMOverlayUtils.BondInnerDashedPen : CMOverlayUtils.BondInnerSolidPen;

            if (ShowBonds)
            {
                drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, AtomTwoLocation, AtomThreeLocation);
                drawingContext.DrawLine(p, AtomTwoLocation, AtomThreeLocation);
            }

            // Draw the angle

            Vector v1 = Point.Subtract(AtomOneLocation, AtomTwoLocation);
            v1.Normalize();

            Vector v2 = Point.Subtract(AtomThreeLocation, AtomTwoLocation);
            v2.Normalize();

            // Turns each direction into an angle clockwise from screen-up, 0 to 2π, with Y growing
            // downward: (0,-1) gives 0, (1,0) gives π/2, (0,1) gives π and (-1,0) gives 3π/2.
            double bondOneAngle = Math.Acos(v1.Y);
            if (v1.X < 0) bondOneAngle += Math.PI;
            else bondOneAngle = Math.PI - bondOneAngle;

            double bondTwoAngle = Math.Acos(v2.Y);
            if (v2.X < 0) bondTwoAngle += Math.PI;
            else bondTwoAngle = Math.PI - bondTwoAngle;

            // p1 and p2 are where the arc meets the two bonds.
            Point p1 = Point.Add(AtomTwoLocation, Vector.Multiply(kAngleRadius, v1));
            Point p2 = Point.Add(AtomTwoLocation, Vector.Multiply(kAngleRadius, v2));

            // Slightly roundabout reduction of angles, but it works

            if (bondOneAngle < bondTwoAngle)
            {
                // The smaller bond angle and its end point go first, so DrawArc always runs from
                // the lower to the higher angle; it is drawn with the outline pen, then the inner
                // pen.
                CMOverlayUtils.DrawArc(drawingContext, AtomTwoLocation, p1, p2, kAngleRadius, bondOneAngle, bondTwoAngle, CMOverlayUtils.BondOutlinePen);
                CMOverlayUtils.DrawArc(drawingContext, AtomTwoLocation, p1, p2, kAngleRadius, bondOneAngle, bondTwoAngle, CMOverlayUtils.BondInnerSolidPen);
            }
            else
            {
                CMOverlayUtils.DrawArc(drawingContext, AtomTwoLocation, p2, p1, kAngleRadius, bondTwoAngle, bondOneAngle, CMOverlayUtils.BondOutlinePen);
                CMOverlayUtils.DrawArc(drawingContext, AtomTwoLocation, p2, p1, kAngleRadius, bondTwoAngle, bondOneAngle, CMOverlayUtils.BondInnerSolidPen);
            }

            // Angle label

            // Draw it the correct way up

            double rotAngle = (bondTwoAngle - bondOneAngle) * 0.5;
            // The mid-angle minus π/2 gives the rotation, so a bisector pointing right (π/2) gives
            // level text; bonds at 0 and π/2 give π/4 - π/2 = -π/4. The result is then folded by π
            // into -π/2 to π/2.
            rotAngle += bondOneAngle;
            rotAngle -= Math.PI * 0.5;

            // The label follows the bisector of the two screen bond directions.
            Vector dir = Vector.Add(v1, v2);
            dir.Normalize();

            if (rotAngle > (Math.PI * 0.5)) rotAngle -= Math.PI;
            else if (rotAngle < -(Math.PI * 0.5)) rotAngle += Math.PI;

            // The label point sits along the bisector at the arc radius plus half the label width,
            // then moves up by half the label height: a 60 × 20 label goes 62 pixels out and 10
            // up.
            p1 = Point.Add(AtomTwoLocation, Vector.Multiply(dir, kAngleRadius + AngleLabel.Width / 2));
            p1.Y -= AngleLabel.Height / 2;

            CMOverlayUtils.DrawRotatedOutlineText(drawingContext, AngleLabel, rotAngle, p1, CMOverlayUtils.LabelOutlinePen);

            drawingContext.Pop();
        }

        /// <summary>
        /// Re-runs the setters with each atom's new location and scale, rebuilding radii, labels
        /// and, through SetAtomThree, the angle; the setters' click-count guards still apply, and
        /// atoms missing from the map keep their old values.
        /// </summary>
        public void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale)
        {
            if (AtomOne != null && atomData.ContainsKey(AtomOne))
            {
                var atomOverlay = atomData[AtomOne];
                SetAtomOne(AtomOne, atomOverlay.Location, atomOverlay.Scale);
            }

            if (AtomTwo != null && atomData.ContainsKey(AtomTwo))
            {
                var atomOverlay = atomData[AtomTwo];
                SetAtomTwo(AtomTwo, atomOverlay.Location, atomOverlay.Scale);
            }

            if (AtomThree != null && atomData.ContainsKey(AtomThree))
            {
                var atomOverlay = atomData[AtomThree];
                SetAtomThree(AtomThree, atomOverlay.Location, atomOverlay.Scale);
            }
        }

        /// <summary>
        /// Moves each atom to its new screen point and multiplies its radius by the zoom change,
        /// e.g. 20 × 0.5 = 10; an atom missing from the map becomes null. Draw stops at the first
        /// missing atom, so losing atom two also hides atom three.
        /// </summary>
        public override void Update(Dictionary<CMAtom, Point> pointsForAtoms, double deltaScale)
        {
            if (AtomOne != null)
            {
                if (pointsForAtoms.TryGetValue(AtomOne, out Point pt))
                {
                    AtomOneRadius *= deltaScale;
                    AtomOneLocation = pt;
                }
                else
                {
                    AtomOne = null;
                }
            }

            if (AtomTwo != null)
            {
                if (pointsForAtoms.TryGetValue(AtomTwo, out Point pt))
                {
                    AtomTwoRadius *= deltaScale;
                    AtomTwoLocation = pt;
                }
                else
                {
                    AtomTwo = null;
                }
            }

            if (AtomThree != null)
            {
                if (pointsForAtoms.TryGetValue(AtomThree, out Point pt))
                {
                    AtomThreeRadius *= deltaScale;
                    AtomThreeLocation = pt;
                }
                else
                {
                    AtomThree = null;
                }
            }
        }

        public override bool IsPresent()
        {
            return AtomOne != null;
        }
    }
}
