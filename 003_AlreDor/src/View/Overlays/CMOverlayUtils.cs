/*
 * Shared drawing helpers plus the frozen pens, brushes and label typeface used by the overlays.
 * The routines draw arrowheads, atom highlights, arcs, dashed lines and rotated, outlined text.
 * The rotation helpers push a transform and pop it before returning. SetClipRegion pushes a clip
 * that the caller must pop.
 */
namespace AlreDor.View.Overlays
{
	using System;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Media3D;

	public static class CMOverlayUtils
	{
		public static Typeface LabelTypeface = new Typeface("Helvetica");
		public static Brush LabelBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));
		public static Pen LabelOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(196, 255, 255, 255)), 2.0);

		public static Brush FillBrush = new SolidColorBrush(Color.FromArgb(196, 255, 255, 255));
		public static Pen InnerPen = new Pen(new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)), 2.0);
		public static Pen OutlinePen = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 1.0);
		public static Pen InnerOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), 3);
		public static Pen ThinOutlinePen= new Pen(new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), 1);
		public static Pen BondOutlinePen = new Pen(new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)), 4.0);
		public static Pen BondInnerSolidPen = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 2.0);
		public static Pen BondInnerDashedPen = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 2.0);
		public static Brush ArrowFillBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));

		/// <summary>
		/// Freezing makes these shared objects unmodifiable, so any thread can use them and they
		/// render faster. The dash style has to be set before the pen is frozen, because a frozen
		/// pen can't be changed.
		/// </summary>
		static CMOverlayUtils()
		{
			LabelBrush.Freeze();
			LabelOutlinePen.Freeze();
			FillBrush.Freeze();
			InnerPen.Freeze();
			OutlinePen.Freeze();
			InnerOutlinePen.Freeze();
			ThinOutlinePen.Freeze();
			BondOutlinePen.Freeze();
			BondInnerSolidPen.Freeze();
			BondInnerDashedPen.DashStyle = DashStyles.Dash;
			BondInnerDashedPen.Freeze();
			ArrowFillBrush.Freeze();
		}

		public const double kArrowheadShortLength = 16.0;
		public const double kArrowheadWidth = 8.0;
		public const double kBondLabelOffset = 4.0;
		public const double kLabelFontSize = 16.0;

		/// <summary>
		/// The outline is stroked before the text so the glyphs sit on top and only the outer half
		/// of the stroke shows, as a halo. With centered set, origin is the text's centre rather
		/// than its top-left corner.
		/// </summary>
		public static void DrawOutlinedText(DrawingContext drawingContext,  FormattedText text, Point origin, Pen outlinePen, bool centered)
		{
			Point ptCentre = centered ? new Point(origin.X - text.Width/2.0, origin.Y - text.Height/2.0) : origin;
			Geometry g = text.BuildGeometry(ptCentre);
			drawingContext.DrawGeometry(null, outlinePen, g);
			drawingContext.DrawText(text, ptCentre);
		}

		/// <summary>
		/// angle is in radians, as the callers compute it, and RotateTransform takes degrees. The
		/// text is rotated about textCentre and shifted left by half its width, so it is centred
		/// horizontally on that point with its top edge there.
		/// </summary>
		public static void DrawRotatedOutlineText(DrawingContext drawingContext, FormattedText text, double angle, Point textCentre, Pen outlinePen)
		{
			RotateTransform rot = new RotateTransform(angle * CMUtils.CMMath.RadToDeg, textCentre.X, textCentre.Y);
			drawingContext.PushTransform(rot);
			Point ptCentre = new Point(textCentre.X, textCentre.Y);
			ptCentre.X -= text.Width / 2.0;
			DrawOutlinedText(drawingContext, text, ptCentre, outlinePen, false);
			drawingContext.Pop();
		}

		/// <summary>
		/// The rotation is about centre, which need not be the centre of rect.
		/// </summary>
		public static void DrawRotatedRoundedRectangle(DrawingContext drawingContext, Rect rect, double radius, double angle, Point centre, Pen outlinePen, Brush fillBrush)
		{
			RotateTransform rot = new RotateTransform(angle * CMUtils.CMMath.RadToDeg, centre.X, centre.Y);
			drawingContext.PushTransform(rot);
			drawingContext.DrawRoundedRectangle(fillBrush, outlinePen, rect, radius, radius);
			drawingContext.Pop();
		}

		/// <summary>
		/// lineDir should be a unit vector pointing from the tip back along the line. At width 8
		/// the shape is the tip, two corners 24 px back and 8 px to each side, and a notch 18 px
		/// back.
		/// </summary>
		public static void DrawArrowhead(DrawingContext drawingContext, Point tip, Vector lineDir, double width, Brush fillBrush, Pen outlinePen)
		{
			Vector paraVec = new Vector(lineDir.Y, -lineDir.X);
			StreamGeometry geometry = new StreamGeometry();
			using (StreamGeometryContext ctx = geometry.Open())
			{
				ctx.BeginFigure(tip, true, true);
				Point tip2 = Point.Add(tip, Vector.Multiply(lineDir, width * 2.25));
				Point centre = Point.Add(tip, Vector.Multiply(lineDir, width * 3.0));
				Point pt1 = Point.Add(centre, Vector.Multiply(paraVec, -width));
				Point pt2 = Point.Add(centre, Vector.Multiply(paraVec, width));
				ctx.PolyLineTo(new Point[] { pt1, tip2, pt2 }, true, true);
				ctx.Close();
			}
			drawingContext.DrawGeometry(fillBrush, outlinePen, geometry);
		}

		/// <summary>
		/// fillBrush and outlinePen draw first, then highlightPen strokes the same circle on top. A
		/// label narrower than 70% of the radius sits inside the circle; otherwise its box is
		/// centred above it, with its bottom edge on the circle's top. For example, a radius of 10
		/// keeps only labels under 7 px wide inside.
		/// </summary>
		public static void DrawAtomHighlight(DrawingContext drawingContext, Point location, double radius, Brush fillBrush, Pen outlinePen, Pen highlightPen, FormattedText label, Pen labelPen)
		{
			drawingContext.DrawEllipse(fillBrush, outlinePen, location, radius, radius);
			drawingContext.DrawEllipse(null, highlightPen, location, radius, radius);
			if (label != null)
			{
				if(label.Width < radius * 0.7)
				{
					DrawOutlinedText(drawingContext, label, location, labelPen, true);
				}
				else
				{
					Point origin = new Point(location.X, location.Y - (radius+ label.Height/2.0));
					DrawOutlinedText(drawingContext, label, origin, labelPen, true);
				}
			}
		}

		/// <summary>
		/// The sweep direction depends on whether the two angles are less than π apart. With equal
		/// radii, the rotation argument has no visible effect.
		/// </summary>
		public static void DrawArc(DrawingContext drawingContext, Point origin, Point start, Point end, double radius, double angleStart, double angleEnd, Pen arcPen)
		{
			Vector xStart = new Vector(radius * Math.Cos(angleStart), radius * Math.Sin(angleStart));
			Vector xEnd = new Vector(radius * Math.Cos(angleEnd), radius * Math.Sin(angleEnd));

			StreamGeometry pathGeometry = new StreamGeometry();
			using (StreamGeometryContext ctx = pathGeometry.Open())
			{
				ctx.BeginFigure(start, false, false);
				double delta = Math.Abs(angleStart - angleEnd);
				ctx.ArcTo(end, new Size(radius, radius), angleStart - angleEnd, false, delta < Math.PI ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, true);
				ctx.Close();
			}
			drawingContext.DrawGeometry(null, arcPen, pathGeometry);
		}

		/// <summary>
		/// The label goes at the line's midpoint, moved one text height to the side, which is above
		/// a horizontal line. The direction is flipped so X isn't negative, keeping the text
		/// upright. The angle then matches the direction's slope: (0.6, 0.8) gives acos(-0.8) - π/2
		/// ≈ 0.927 rad, about 53°.
		/// </summary>
		public static void DrawTextAlongLine(DrawingContext drawingContext, Point lineStart, Point lineEnd, FormattedText text, Pen outlinePen)
		{
			Vector lineVec = Point.Subtract(lineEnd, lineStart);
			double length = lineVec.Length;
			lineVec.Normalize();
			Point labelCentre = Point.Add(lineStart, Vector.Multiply(length / 2.0, lineVec));
			if (lineVec.X < 0)
			{
				lineVec = Vector.Multiply(-1.0, lineVec);
			}
			Vector perpendicularVec = new Vector(lineVec.Y, -lineVec.X);
			labelCentre = Point.Add(labelCentre, Vector.Multiply(perpendicularVec, text.Height));
			double angle = Math.Acos(-lineVec.Y) - Math.PI/2.0;
			DrawRotatedOutlineText(drawingContext, text, angle, labelCentre, outlinePen);
		}

		private const double kSegmentSize = 6.0;
		/// <summary>
		/// Splits the line into an odd number of segments of about 6 px and draws every other one,
		/// so both ends get a dash. For example, length 60 gives 10, raised to 11 segments of about
		/// 5.45 px and 6 dashes; under 6 px, num is 0, raised to 1, and one dash spans the whole
		/// line. Each dash is stroked with outlinePen, then with innerPen 1 px shorter at each end
		/// so the outline caps it. step2 then skips the following gap.
		/// </summary>
		public static void DrawDashedLine(DrawingContext drawingContext, Point lineStart, Point lineEnd, Pen outlinePen, Pen innerPen)
		{
			Vector lineVec = Point.Subtract(lineEnd, lineStart);
			double length = lineVec.Length;
			int num = (int)(length / kSegmentSize);
			if (num % 2 == 0) num++;
			lineVec = Vector.Divide(lineVec, num);
			Vector step = new Vector(lineVec.X, lineVec.Y);
			step.Normalize();
			Vector step2 = new Vector(2.0 * lineVec.X - step.X, 2.0 * lineVec.Y - step.Y);
			Point start = new Point(lineStart.X, lineStart.Y);
			for (int i = 0; i < num; i += 2)
			{
				Point end = Point.Add(start, lineVec);
				drawingContext.DrawLine(outlinePen, start, end);
				start = Point.Add(start, step);
				end = Point.Subtract(end, step);
				drawingContext.DrawLine(innerPen, start, end);
				start = Point.Add(start, step2);
			}
		}

		/// <summary>
		/// Clips to the element's render size; the caller must Pop once drawing is done.
		/// </summary>
		public static void SetClipRegion(DrawingContext drawingContext, UIElement adornerElement)
		{
			RectangleGeometry clip = new RectangleGeometry(new Rect(0, 0, adornerElement.RenderSize.Width, adornerElement.RenderSize.Height));
			drawingContext.PushClip(clip);
		}
	}
}
