/*
 * Draws a labelled bond line between two screen points, with optional arrowheads and a dashed
 * style. Callers set the points, atoms and flags, and SetLength builds the label. Draw paints
 * nothing until a label exists. Update moves the points to the atoms' new screen positions.
 */
namespace AlreDor.View.Overlays
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Media;

	internal class CMBondOverlay : CMScreenToolOverlay
	{
		public AlreDor.Model.CMAtom AtomOne { get; set; }
		public AlreDor.Model.CMAtom AtomTwo { get; set; }
		public Point StartPoint { get; set; }
		public Point EndPoint { get; set; }
		public bool AtomOneArrowHead { get; set; }
		public bool AtomTwoArrowHead { get; set; }
		public bool Dashed { get; set; }
		public override List<AlreDor.Model.CMAtom> Atoms
		{
			get
			{
				var atoms = new List<AlreDor.Model.CMAtom>();
				if (AtomOne != null) atoms.Add(AtomOne);
				if (AtomTwo != null) atoms.Add(AtomTwo);
				return atoms;
			}
		}
		public FormattedText Label { get; set; }

		public CMBondOverlay(UIElement adornedElement) : base(adornedElement)
		{
			IsHitTestVisible = false;
		}

		public void SetLength(double length)
		{
			Label = new FormattedText( String.Format("{0:F3} Å", length), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16.0, CMOverlayUtils.LabelBrush);
		}

		protected override void Draw(DrawingContext drawingContext)
		{
			if (Label == null) return;
			// mainVec becomes a 16 px step along the line. Arrows show only when the line is
			// longer than 64 px, and each arrow shown trims 16 px off its end of the line.
			Vector mainVec = Point.Subtract(EndPoint, StartPoint);
			double fullLength = mainVec.Length;
			mainVec.Normalize();
			mainVec = Vector.Multiply(mainVec, 16.0);
			bool atomOneArrow = AtomOneArrowHead && fullLength > 64.0;
			bool atomTwoArrow = AtomTwoArrowHead && fullLength > 64.0;
			Point end = atomTwoArrow ? Point.Subtract(EndPoint, mainVec) : EndPoint;
			Point start = atomOneArrow ? Point.Add(StartPoint, mainVec) : StartPoint;
			if (!Dashed)
			{
				drawingContext.DrawLine(CMOverlayUtils.BondOutlinePen, start, end);
				drawingContext.DrawLine(CMOverlayUtils.InnerPen, start, end);
			}
			else
			{
				CMOverlayUtils.DrawDashedLine(drawingContext, start, end, CMOverlayUtils.BondOutlinePen, CMOverlayUtils.InnerPen);
			}
			// Back to a unit vector, which DrawArrowhead expects. The start arrowhead points along
			// the line, so its body trails toward the end point.
			mainVec.Normalize();
			if (atomOneArrow)
			{
				CMOverlayUtils.DrawArrowhead(drawingContext, StartPoint, mainVec, 8.0, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);
			}
			if (atomTwoArrow)
			{
				Vector revMainVec = Vector.Multiply(-1.0, mainVec);
				CMOverlayUtils.DrawArrowhead(drawingContext, EndPoint, revMainVec, 8.0, CMOverlayUtils.ArrowFillBrush, CMOverlayUtils.ThinOutlinePen);
			}
			mainVec.Normalize();
			// The label is drawn only if the line is at least as long as the label is wide.
			if (fullLength >= Label.Width)
			{
				// Flipping makes mainVec point left so the text is never upside down. For example,
				// with start (0,0) and end (100,0), mainVec is (-1,0) and angle is 0. The centre
				// (50,0) then moves by -20 times (0,1) to (50,-20), above the line.
				if (EndPoint.X > StartPoint.X)
				{
					mainVec = Vector.Multiply(-1.0, mainVec);
				}
				double angle = Math.Atan(mainVec.Y / mainVec.X);
				Vector paraVec = new Vector(mainVec.Y, -mainVec.X);
				paraVec.Normalize();
				Point centre = Point.Add(StartPoint, Vector.Divide(Point.Subtract(EndPoint, StartPoint), 2.0));
				paraVec = Vector.Multiply(paraVec, -20.0);
				centre = Point.Add(centre, paraVec);
				CMOverlayUtils.DrawRotatedOutlineText(drawingContext, Label, angle, centre, CMOverlayUtils.BondOutlinePen);
			}
		}

		public void Clear()
		{
			Label = null;
			AtomOne = AtomTwo = null;
		}

		public override void Update(Dictionary<AlreDor.Model.CMAtom, Point> pointsForAtoms, double deltaScale)
		{
			if (AtomOne != null)
			{
				Point pt;
				if(pointsForAtoms.TryGetValue(AtomOne, out pt))
				{
					StartPoint = pt;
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
					EndPoint = pt;
				}
				else
				{
					AtomTwo = null;
				}
			}
		}

		/// <summary>
		/// Presence depends only on the label, not on the atoms.
		/// </summary>
		public override bool IsPresent()
		{
			return Label != null;
		}
	}
}
