/*
 * Measures and draws the distance between two atoms picked in the view. AtomClicked works through
 * a click count. The first click picks atom one, the second fixes atom two and turns the dashed
 * line solid, and a later click on a third atom starts over from that atom. SetAtom sets the same
 * atoms without changing the count. SetAtomTwo reads FromStructure and AtomOne, which SetAtomOne
 * sets, so atom one must be set first. Update and UpdateWithPointsForAtoms keep screen positions
 * in step with the view, and Draw paints the highlights, a double-arrowed line and the length
 * label.
 */
namespace AlreDor.View.Overlays
{
	using AlreDor.Model;
	using CMUtils;
	using Prism;
	using Prism.Ioc;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Documents;
	using System.Windows.Media;

	internal class CMBondDistanceOverlay : CMScreenToolOverlay, CMIMeasurementOverlay, CMIBondOverlay
	{
		private CMStructure FromStructure;
		private double AtomOneRadius;
		private Point AtomOneLocation;
		private FormattedText AtomOneLabel;
		private CMStructure ToStructure;
		private double AtomTwoRadius;
		private Point AtomTwoLocation;
		private FormattedText AtomTwoLabel;
		private double Length;
		private FormattedText BondLabel;

		/// <summary>
		/// True until a second click fixes the measurement; Draw picks the dashed inner pen while
		/// it holds, and Clear sets it back to true.
		/// </summary>
		private bool DashedLine;
		public int Clicks { get; private set; }
		public CMAtom AtomOne { get; private set; }
		public CMAtom AtomTwo { get; private set; }
		public bool Visible => AtomOne != null;

		/// <summary>
		/// Holds zero, one or two entries, atom one first, and is built anew on each read.
		/// </summary>
		public override List<CMAtom> Atoms
		{
			get
			{
				var atoms = new List<CMAtom>();
				if (AtomOne != null) atoms.Add(AtomOne);
				if (AtomTwo != null) atoms.Add(AtomTwo);
				return atoms;
			}
		}
		public bool DrawAtoms { get; set; }

		private Services.IDisplayMessage DisplayMessage;

		public CMBondDistanceOverlay(UIElement adornedElement) : base(adornedElement)
		{
			// Outside the designer the message service comes from the Prism container; in design
			// mode it stays null.
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				DisplayMessage = ContainerLocator.Container.Resolve<Services.IDisplayMessage>();
			}
			DashedLine = true;
			IsHitTestVisible = false;
			Clicks = 0;
			DrawAtoms = true;
		}

		private void SetAtomOne(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			AtomOne = atom;
			// The radius is kept in screen units; Update later multiplies it by each scale change
			// rather than recomputing it.
			AtomOneRadius = AtomOne.PlotRadius * scale;
			AtomOneLocation = location;
			FromStructure = structure;
			AtomOneLabel = new FormattedText(atom.LabelForAtomOrSite(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
		}

		private void SetAtomTwo(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			AtomTwo = atom;
			AtomTwoRadius = atom.PlotRadius * scale;
			AtomTwoLocation = location;
			ToStructure = structure;
			AtomTwoLabel = new FormattedText(atom.LabelForAtomOrSite(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);

			// The distance comes from each structure's relative coordinates, not from screen
			// points, so zoom doesn't change it. For example, 1.23456 formats as "1.235 Å", using
			// the current culture's decimal separator.
			CMVector from = FromStructure.RelativeCoordinatesForAtom(AtomOne);
			CMVector to = ToStructure.RelativeCoordinatesForAtom(AtomTwo);
			Length = CMVectorMath.VectorDistance(from, to);
			BondLabel = new FormattedText(String.Format("{0:F3} Å", Length), CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16, CMOverlayUtils.LabelBrush);
		}

		/// <summary>
		/// While no atom is picked this sets atom one, and while one is picked it sets atom two;
		/// Clicks and DashedLine stay as they are. Once the count reaches two it does nothing.
		/// </summary>
		public void SetAtom(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			if (Clicks == 0)
			{
				SetAtomOne(atom, structure, location, scale);
			}
			else if (Clicks == 1)
			{
				SetAtomTwo(atom, structure, location, scale);
			}
		}

		public void Clear()
		{
			AtomOne = null;
			AtomTwo = null;
			DashedLine = true;
			Clicks = 0;
		}

		/// <summary>
		/// A repeat click on an atom already chosen changes nothing.
		/// </summary>
		public void AtomClicked(CMAtom atom, CMStructure structure, Point location, double scale)
		{
			if (Clicks == 0)
			{
				SetAtomOne(atom, structure, location, scale);
				Clicks = 1;
				DisplayMessage.ShowSubtitle("Click on a second atom to freeze the measurement", true);
			}
			else if (Clicks == 1 && DashedLine && atom != AtomOne)
			{
				// Reached only while the line is still dashed and the atom is not atom one; it
				// fixes the pair and makes the line solid.
				SetAtomTwo(atom, structure, location, scale);
				Clicks = 2;
				DashedLine = false;
			}
			else if (atom != AtomOne && atom != AtomTwo)
			{
				// Any other new atom, such as a third one after the pair is fixed, starts a fresh
				// measurement with it as atom one; no subtitle is shown this time.
				Clear();
				SetAtomOne(atom, structure, location, scale);
				Clicks = 1;
			}
		}

		/// <summary>
		/// Rebuilds each atom's radius, location and label from its entry, taking that entry's own
		/// Scale; the SetAtomTwo call also recomputes the length and its label.
		/// </summary>
		public void UpdateWithPointsForAtoms(Dictionary<CMAtom, CMAtomOverlayData> atomData, double scale)
		{
			if (atomData.ContainsKey(AtomOne))
			{
				SetAtomOne(AtomOne, FromStructure, atomData[AtomOne].Location, atomData[AtomOne].Scale );
			}
			if (AtomTwo != null && atomData.ContainsKey(AtomTwo))
			{
				SetAtomTwo(AtomTwo, ToStructure, atomData[AtomTwo].Location, atomData[AtomTwo].Scale );
			}
		}

		protected override void Draw(DrawingContext drawingContext)
		{
			if (AtomOne == null) return;
			// The clip pushed here is popped on both return paths below, which keeps pushes and
			// pops balanced.
			CMOverlayUtils.SetClipRegion(drawingContext, AdornedElement);
			if (AtomTwo == null)
			{
				if(DrawAtoms) CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomOneLocation, AtomOneRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomOneLabel, CMOverlayUtils.LabelOutlinePen);
				drawingContext.Pop(); // for clip region
				return;
			}
			// One and two atoms
			if (DrawAtoms) CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomOneLocation, AtomOneRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomOneLabel, CMOverlayUtils.LabelOutlinePen);
			if (DrawAtoms) CMOverlayUtils.DrawAtomHighlight(drawingContext, AtomTwoLocation, AtomTwoRadius, CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, CMOverlayUtils.OutlinePen, AtomTwoLabel, CMOverlayUtils.LabelOutlinePen);
			// dir points from atom two to atom one. The line is pulled in 16 px at each end so it
			// stops inside the arrowheads, which reach 24 px back from each tip at width 8.
			Vector dir = Point.Subtract(AtomOneLocation, AtomTwoLocation);
			dir.Normalize();
			Point start = Point.Add(AtomOneLocation, Vector.Multiply(-16.0, dir));
			Point end = Point.Add(AtomTwoLocation, Vector.Multiply(16.0, dir));
			drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, start, end);
			Pen innerLinePen = DashedLine ? CMOverlayUtils.BondInnerDashedPen : CMOverlayUtils.BondInnerSolidPen;
			drawingContext.DrawLine(innerLinePen, start, end);
			CMOverlayUtils.DrawArrowhead(drawingContext, AtomTwoLocation, dir, 8.0, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);
			// Reversed so the second arrowhead, tipped at atom one, extends back toward atom two.
			dir = Vector.Multiply(-1.0, dir);
			CMOverlayUtils.DrawArrowhead(drawingContext, AtomOneLocation, dir, 8.0, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);
			CMOverlayUtils.DrawTextAlongLine(drawingContext, AtomOneLocation, AtomTwoLocation, BondLabel, CMOverlayUtils.BondOutlinePen);
			drawingContext.Pop(); // for clip region
		}

		/// <summary>
		/// Positions are replaced and radii scaled by deltaScale. An atom missing from the map is
		/// dropped, and losing atom one hides the overlay.
		/// </summary>
		public override void Update(Dictionary<CMAtom, Point> pointsForAtoms, double deltaScale)
		{
			if (AtomOne != null)
			{
				Point pt;
				if (pointsForAtoms.TryGetValue(AtomOne, out pt))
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
				Point pt;
				if (pointsForAtoms.TryGetValue(AtomTwo, out pt))
				{
					AtomTwoRadius *= deltaScale;
					AtomTwoLocation = pt;
				}
				else
				{
					AtomTwo = null;
				}
			}
		}

		public override bool IsPresent()
		{
			return AtomOne != null;
		}
	}
}
