/*
 * Draws a screen polygon, filled and outlined, with the host atom's label at its centre or above
 * it. The caller sets Polygon and calls SetLabelForPoly, and Draw expects the label to exist
 * whenever a polygon of three or more points is set. Any Update clears the polygon, so it has to
 * be supplied again after each view change.
 */
namespace AlreDor.View.Overlays
{
	using CMUtils;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Printing.IndexedProperties;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Documents;
	using System.Windows.Media;
	using System.Windows.Media.Media3D;

	internal class CMPolyhedronOverlay : CMScreenToolOverlay
	{
		public List<Point> Polygon { get; set; }
		private FormattedText Label;

		public CMPolyhedronOverlay( UIElement adornedElement) : base(adornedElement)
		{
		}

		public void SetLabelForPoly(AlreDor.Model.CMPolyhedron poly)
		{
			AlreDor.Model.CMAtom host = poly.HostAtom;
			// Uses the site label when the host atom has a site, otherwise the atom's own label.
			Label = new FormattedText(host.Site != null ? host.Site.Label : host.Label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, CMOverlayUtils.LabelTypeface, 16.0, CMOverlayUtils.LabelBrush);
		}

		protected override void Draw(DrawingContext drawingContext)
		{
			// Fewer than three points can't enclose an area, so nothing is drawn.
			if(Polygon == null || Polygon.Count < 3)
			{
				return;
			}
			StreamGeometry polyPath = new StreamGeometry();
			using (StreamGeometryContext ctx = polyPath.Open())
			{
				ctx.BeginFigure(Polygon.First(), true, true);
				for(int i = 1, num = Polygon.Count; i<num; i++)
				{
					ctx.LineTo(Polygon[i], true, true);
				}
				ctx.Close();
			}
			// Stroked twice, 3 px white and then 1 px black, to give a dark edge on a light rim.
			drawingContext.DrawGeometry(CMOverlayUtils.FillBrush, CMOverlayUtils.InnerOutlinePen, polyPath);
			drawingContext.DrawGeometry(null, CMOverlayUtils.OutlinePen, polyPath);
			Rect bounds = polyPath.Bounds;
			Point centre;
			// A label wider or taller than 70% of the bounds goes above them, with its bottom on
			// the top edge; otherwise it is centred in the bounds.
			if (Label.Width > bounds.Width * 0.7 || Label.Height > bounds.Height*0.7)
			{
				centre = new Point(bounds.X + bounds.Width / 2.0, bounds.Top - Label.Height / 2.0);
			}
			else
			{
				centre = new Point(bounds.X + bounds.Width / 2.0, bounds.Top + bounds.Height/2.0);
			}
			Point labelOrigin = new Point(centre.X - Label.Width/2.0, centre.Y - Label.Height/2.0);
			Geometry g = Label.BuildGeometry(labelOrigin);
			drawingContext.DrawGeometry(null, CMOverlayUtils.LabelOutlinePen, g);
			drawingContext.DrawText(Label, labelOrigin);
		}

		public void Clear()
		{
			Polygon = null;
		}

		public override void Update(Dictionary<AlreDor.Model.CMAtom, Point> pointsForAtoms, double deltaScale)
		{
			Clear();
		}

		public override bool IsPresent()
		{
			return Polygon != null;
		}
	}
}
