/*
 * Collects up to four clicked atoms in click order, storing each atom's screen location, highlight
 * radius and label. Once the fourth atom arrives, it computes the torsion angle from the atoms'
 * ortho coordinates rather than from screen points. AtomClicked drives the sequence and shows a
 * prompt through the resolved IDisplayMessage. Update and UpdateWithPointsForAtoms move the stored
 * points when the view changes, and Draw renders the highlights, the bonds and the angle label
 * along the middle bond.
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
    /// <summary>
    /// Four-click tool that measures the torsion angle about the bond from atom two to atom three.
    /// TorsionAngle is in degrees, from -180 to 180.
    /// </summary>
    class CMTorsionAngleOverlay : CMScreenToolOverlay, CMIMeasurementOverlay, CMIBondOverlay, CMIScreenToolOverlay
    {
        /// <summary>
        /// Indexed by NumberOfClicks − 1 after the increment: the first click shows the prompt for
        /// a second atom, and the fourth shows the prompt to resume.
        /// </summary>
        static readonly string[] kPrompts = { "Click on a second atom...", "Click on a third atom...", "Click on a fourth atom...", "Click to resume measurement" };

        /// <summary>
        /// These are parallel arrays indexed by click order; slot i of each one describes the same
        /// atom.
        /// </summary>
        readonly CMAtom[] AtomsPicked = new CMAtom[4];
        readonly Point[] Locations = new Point[4];
        readonly double[] Radii = new double[4];
        readonly FormattedText[] Labels = new FormattedText[4];
        FormattedText AngleLabel;

        public CMAtom AtomOne => AtomsPicked[0];
        public CMAtom AtomTwo => AtomsPicked[1];
        public CMAtom AtomThree => AtomsPicked[2];
        public CMAtom AtomFour => AtomsPicked[3];
        public double TorsionAngle { get; private set; }
        public int NumberOfClicks { get; private set; }
        public bool Visible => AtomOne != null;

        public override List<CMAtom> Atoms
        {
            get
            {
                List<CMAtom> result = new List<CMAtom>();
                foreach (var atom in AtomsPicked)
                    if (atom != null) result.Add(atom);
                return result;
            }
        }

        /// <summary>
        /// Resolved from the Prism container only outside the designer, so it stays null in design
        /// mode.
        /// </summary>
        IDisplayMessage DisplayMessage;

        public CMTorsionAngleOverlay(UIElement adornedElement) : base(adornedElement)
        {
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
            }

            NumberOfClicks = 0;
            IsHitTestVisible = false;
        }

        void SetAtom(int index, CMAtom atom, Point location, double scale)
        {
            AtomsPicked[index] = atom;
            Locations[index] = location;
            // The radius is in screen units: PlotRadius times the scale, so 0.5 at scale 40 gives
            // 20.
            Radii[index] = atom.PlotRadius * scale;
            Labels[index] = new FormattedText(atom.LabelForAtomOrSite(), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);

            // Only the fourth slot computes the angle, and it computes it again whenever
            // UpdateWithPointsForAtoms resets slot 3.
            if (index == 3)
            {
                TorsionAngle = Torsion(AtomOne.OrthoCoordinates, AtomTwo.OrthoCoordinates, AtomThree.OrthoCoordinates, AtomFour.OrthoCoordinates);
                AngleLabel = new FormattedText(string.Format("{0:F3}°", TorsionAngle), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
                AngleLabel.SetFontWeight(FontWeights.Bold);
            }
        }

        /// <summary>
        /// The signed angle between the planes (1,2,3) and (2,3,4), seen along 2→3.
        /// </summary>
        static double Torsion(CMVector p1, CMVector p2, CMVector p3, CMVector p4)
        {
            CMVector b1 = CMVectorMath.SubtractVector(p2, p1);
            CMVector b2 = CMVectorMath.SubtractVector(p3, p2);
            CMVector b3 = CMVectorMath.SubtractVector(p4, p3);
            CMVector n2 = CMVectorMath.Cross(b2, b3);
            // Atan2 of these two terms gives the sign and the full −180 to 180 range. For example,
            // with atom two at the origin, atom three at (0,0,1), atom one at (1,0,0) and atom
            // four at (1,0,1), y is 0 and x is 1, giving 0°. Moving atom four to (−1,0,1) makes x
            // −1 and gives 180°.
            double y = CMVectorMath.VectorDistance(p3, p2) * CMVectorMath.Dot(b1, n2);
            double x = CMVectorMath.Dot(CMVectorMath.Cross(b1, b2), n2);
            return Math.Atan2(y, x) * 180.0 / Math.PI;
        }

        public void AtomClicked(CMAtom atom, CMStructure structure, Point location, double scale)
        {
            // A repeated atom, or a click once the measurement is complete, starts a new
            // measurement with this atom as atom one.
            if (NumberOfClicks == 4 || Array.IndexOf(AtomsPicked, atom, 0, NumberOfClicks) >= 0)
                Clear();

            // IndexOf searches only the slots filled in this measurement, so atoms left beyond
            // NumberOfClicks never count as repeats. After a Clear, NumberOfClicks is 0, so the
            // atom lands in slot 0.
            SetAtom(NumberOfClicks, atom, location, scale);
            NumberOfClicks++;

            DisplayMessage.ShowSubtitle(kPrompts[NumberOfClicks - 1], true);
        }

        public void Clear()
        {
            // Only the atoms are cleared. Locations, radii and labels keep their old values, which
            // Draw skips because it stops at the first null atom.
            Array.Clear(AtomsPicked, 0, AtomsPicked.Length);
            NumberOfClicks = 0;
        }

        protected override void Draw(DrawingContext drawingContext)
        {
            if (AtomOne == null) return;

            CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);

            // The loop stops at the first empty slot, so an atom dropped by Update also hides
            // every atom after it.
            for (int i = 0; i < 4 && AtomsPicked[i] != null; i++)
            {
                CMOverlayUtils.DrawAtomHighlight(drawingContext, Locations[i], Radii[i], CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, Labels[i], CMOverlayUtils.LabelOutlinePen);
                if (i > 0)
                {
                    // The newest bond stays dashed until the next atom is picked.
                    Pen p = (NumberOfClicks == i) ? CMOverlayUtils.BondInnerDashedPen : CMOverlayUtils.BondInnerSolidPen;
                    drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, Locations[i - 1], Locations[i]);
                    drawingContext.DrawLine(p, Locations[i - 1], Locations[i]);
                }
            }

            // The angle label sits along the bond from atom two to atom three, and is drawn only
            // when that bond has a nonzero screen length.
            if (AtomFour != null && Point.Subtract(Locations[2], Locations[1]).Length > 0)
                CMOverlayUtils.DrawTextAlongLine(drawingContext, Locations[1], Locations[2], AngleLabel, CMOverlayUtils.LabelOutlinePen);

            drawingContext.Pop();
        }

        public void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale)
        {
            for (int i = 0; i < 4; i++)
            {
                // Each picked atom found in atomData gets its location, radius and label rebuilt
                // at the new scale; atoms not found keep their old values.
                if (AtomsPicked[i] != null && atomData.TryGetValue(AtomsPicked[i], out CMAtomOverlayData data))
                    SetAtom(i, AtomsPicked[i], data.Location, data.Scale);
            }
        }

        /// <summary>
        /// Any atom missing from pointsForAtoms is dropped; dropping atom one hides the overlay.
        /// </summary>
        public override void Update(Dictionary<CMAtom, Point> pointsForAtoms, double deltaScale)
        {
            for (int i = 0; i < 4; i++)
            {
                if (AtomsPicked[i] == null) continue;
                if (pointsForAtoms.TryGetValue(AtomsPicked[i], out Point pt))
                {
                    // deltaScale is a ratio: a radius of 20 with deltaScale 1.5 becomes 30.
                    Radii[i] *= deltaScale;
                    Locations[i] = pt;
                }
                else
                {
                    // NumberOfClicks is left unchanged, so AtomClicked still counts the dropped
                    // slot when placing the next atom.
                    AtomsPicked[i] = null;
                }
            }
        }

        public override bool IsPresent()
        {
            return AtomOne != null;
        }
    }
}
