using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Controls;

namespace MelteVan
{
	public static class DrawExtensions
	{
		/// <summary>
		/// Angles are in degrees, with 0 at the right and positive angles clockwise on screen. The
		/// arc ends at startDegrees + sweepDegrees, and a negative sweep draws counterclockwise.
		/// For rect (0,0,100,100), start 0 and sweep -90, the arc runs from (100,50) to (50,0). A
		/// sweep of ±360 makes the end equal the start, and WPF draws no arc.
		/// </summary>
		public static StreamGeometry CreateArcDrawingGeometry(Rect rect, double startDegrees, double sweepDegrees)
		{
			var startAngle = startDegrees * CMUtils.CMMath.DegToRad; // Convert to radians
            var stopAngle = sweepDegrees * CMUtils.CMMath.DegToRad; // Convert to radians
            var xRadius = rect.Width / 2;
            var yRadius = rect.Height / 2;

            var startX = rect.X + xRadius + (Math.Cos(startAngle) * xRadius);
            var startY = rect.Y + yRadius + (Math.Sin(startAngle) * yRadius);
            var endX = rect.X + xRadius + (Math.Cos(startAngle + stopAngle) * xRadius);
            var endY = rect.Y + yRadius + (Math.Sin(startAngle + stopAngle) * yRadius);

            var geo = new StreamGeometry();
            using (var context = geo.Open())
            {
                var isLargeArc = Math.Abs(sweepDegrees) > 180;
                var drawingDirection = sweepDegrees < 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;

                context.BeginFigure(new Point(startX, startY), false/* is filled */, false/* is closed */);
                context.ArcTo(new Point(endX, endY), new Size(xRadius, yRadius), 0, isLargeArc, drawingDirection, true/* is stroked */, false /* is smooth join */);
            }

            return geo;
        }
		
		/// <summary>
		/// Interpolates between two wpf colors.
		/// This is different to ScRgb in that the interpolation is linear between the strength in two self-contained colours.
		/// There will be no contribution from any third colour (e.g. white at the halfway point) - by definition
		/// </summary>
		/// <param name="color1"></param>
		/// <param name="color2"></param>
		/// <param name="percentage"></param>
		/// <returns></returns>
		public static Color InterpolateColors(Color color1, Color color2, float percentage)
		{
			double a1, b1, g1, r1;
			double a2, b2, g2, r2;
			a1 = color1.A/255.0;
			r1 = color1.R/255.0;
			g1 = color1.G/255.0;
			b1 = color1.B/255.0;
			a2 = color2.A/255.0;
			r2 = color2.R/255.0;
			g2 = color2.G/255.0;
			b2 = color2.B/255.0;

			byte a = Convert.ToByte((((double)a1) + ((double)(a2 - a1))*percentage) * 255);
			byte r = Convert.ToByte((((double)r1) + ((double)(r2 - r1)) * percentage) * 255);
			byte g = Convert.ToByte((((double)g1) + ((double)(g2 - g1)) * percentage) * 255);
			byte b = Convert.ToByte((((double)b1) + ((double)(b2 - b1)) * percentage) * 255);
			Color color = Color.FromArgb(a, r, g, b);
			return color;
		}
	}
}
