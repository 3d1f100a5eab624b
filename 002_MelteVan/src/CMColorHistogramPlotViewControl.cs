/*
 * Renders a histogram as a stepped outline that shows the view's background image through its
 * bars. Quarter grid lines sit behind the outline, and shaded bands plus dashed lines mark the x
 * thresholds. Thresholds, image and enabled state are all read from the paired
 * CMColorHistogramPlotView, so PlotView must be of that type when these draw methods run.
 * DrawHistogramForPlot draws in a fixed order: grid, threshold faders, clipped image and outline,
 * then threshold lines on top. Left-button presses are marked handled and go no further.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using CMUtils;

namespace MelteVan
{
  public class CMColorHistogramPlotViewControl : CMPlotViewControl
    {
        /// <summary>
        /// Casts the base PlotView; the threshold accessors and histogram drawing below rely on
        /// this cast succeeding.
        /// </summary>
        private CMColorHistogramPlotView ColorHistogramPlotView
        {
            get { return PlotView as CMColorHistogramPlotView; }
        }
        public BitmapSource BackgroundImage { get; set; }
        /// <summary>
        /// Thresholds pass straight through to the view, so setting them here raises the view's own
        /// change notifications.
        /// </summary>
        protected double XMinThreshold
        {
            get { return ColorHistogramPlotView.XMinThreshold; }
            set {ColorHistogramPlotView.XMinThreshold = value;}
        }
        protected double XMaxThreshold
        {
            get { return ColorHistogramPlotView.XMaxThreshold; }
            set {ColorHistogramPlotView.XMaxThreshold = value;}
        }
        
        public CMColorHistogramPlotViewControl() : base()
        {
        }

        /// <summary>
        /// Draws the plot as an unfilled outline. The figure starts at the YMin height just left of
        /// XMinPlot, runs through every point in order, and closes back to that start.
        /// </summary>
        protected override void DrawGraphForPlot(DrawingContext context, CMPlot plot)
        {
            if (plot == null || plot.Points.Count == 0)
            {
                return;
            }
            if (!plot.Visible) { return; }

            var gb = GraphBounds;
            DrawQuarterLines(context, gb);

            // The step used to place the start is the x span divided by the point count: 11 points
            // from 0 to 1 give 1/11, about 0.091.
            var p = plot.Points.Last().X;
            p -= plot.Points.First().X;
            p /= plot.Points.Count;
            var xmin = XMinPlot - Math.Abs(p);
            var xmax = XMaxPlot;
            var dx = Math.Abs(p);
            var startPoint = PointForXValue(xmin, YMin);

            StreamGeometry rgn = new StreamGeometry();

            using (StreamGeometryContext ctx = rgn.Open())
            {
                ctx.BeginFigure(startPoint, true /* is filled */, true /* is closed */);
                foreach (Point pp in plot.Points)
                {
                    var pt = PointForXValue(pp.X, pp.Y);
                    ctx.LineTo(pt, true /* is stroked */, true /* is smooth join */);
                }
            };
            // ScRgb with alpha 1 and zero color channels is opaque black, and a null brush leaves
            // the geometry unfilled even though the figure is flagged filled.
            var b = new SolidColorBrush(Color.FromScRgb(1f, 0f,0f,0f));
            context.DrawGeometry(null, new Pen(b, 0.5), rgn);
        }
        protected override void DrawHistogramForPlot(DrawingContext context, CMPlot plot)
        {
            if (plot == null || plot.Points.Count == 0)
            {
                return;
            }
            if (!plot.Visible) { return; }

            var gb = GraphBounds;
            DrawQuarterLines(context, gb);
            DrawThresholdFaders(context, gb);
            
            var bottomPoint = new Point(0,0);
            var p = new Point(0, 0);
            var first = true;
            // Each bar is one HistogramInterval wide and centered on its point's x. A point is
            // kept only if its center lies strictly inside the plotted range widened by half a bar
            // on each side. With an interval of 0.1 on a 0 to 1 plot, centers strictly between
            // -0.05 and 1.05 pass.
            var hBW = 0.5 * HistogramInterval;
            var xmin = XMinPlot - hBW;
            var xmax = XMaxPlot + hBW;
            StreamGeometry rgn = new StreamGeometry();

            using (StreamGeometryContext ctx = rgn.Open())
            {
                for (var i =0; i < plot.Points.Count; i++)
                {
                    Point pp = plot.Points[i];
                    if (pp.X > xmin && pp.X < xmax)
                    {
                        // Each kept point adds a flat top from its bar's left corner to its right
                        // corner. The first left corner opens the figure and is saved so the
                        // outline can later drop to the axis beneath it.
                        p = PointForXValue(pp.X - hBW, pp.Y);
                        if (first) 
                        {
                            ctx.BeginFigure(p, true /* is filled */, true /* is closed */);
                            bottomPoint = p;
                            first = false;
                        }
                        else
                        {
                            ctx.LineTo(p, true /* is stroked */, true /* is smooth join */);
                        }
                        p = PointForXValue(pp.X + hBW, pp.Y);
                        ctx.LineTo(p, true /* is stroked */, true /* is smooth join */);
                    }
                }
                // Once at least one bar exists, the outline runs down from the last right corner
                // to the graph bottom. It then runs unstroked along the bottom to below the first
                // corner, and closing the figure returns it to the start.
                if (!first)
                {
                    p.Y = GraphBounds.Bottom;
                    ctx.LineTo(p, true /* is stroked */, true /* is smooth join */);
                    bottomPoint.Y = GraphBounds.Bottom;
                    ctx.LineTo(bottomPoint, false /* is stroked */, true /* is smooth join */);
                }
            };
            // Clipping to the step outline lets the image, stretched over the whole graph bounds,
            // show only inside the bars.
            context.PushClip(rgn);
            if (ColorHistogramPlotView.BackgroundImage != null && ColorHistogramPlotView.Enabled)
            {
                context.DrawImage(ColorHistogramPlotView.BackgroundImage, GraphBounds);
            }
            
            var b = new SolidColorBrush(Color.FromScRgb(1f, 0f,0f,0f));
            Pen p1 = new Pen(b,0.5);
            context.DrawGeometry(null, p1, rgn);
            // Pop removes the clip, so the threshold lines drawn next span the full graph height
            // rather than just the bars.
            context.Pop();
            DrawThresholdLines(context, gb);
            
        }

      /// <summary>
      /// Draws three vertical and three horizontal faint lines (black at 15% alpha) that split the
      /// graph into quarters; the outer edges are not drawn.
      /// </summary>
      private void DrawQuarterLines(DrawingContext context, Rect graphBounds)
      {
        var linesColor = new SolidColorBrush(Color.FromScRgb(0.15f, 0f,0f,0f));
        Pen p = new Pen(linesColor, 0.5);
        // Draw interior vertical quarter-lines.
        var qw = 0.25 * graphBounds.Width; // quarter horiontal line spacing
        var qh = 0.25 * graphBounds.Height; // quarter vertical line spacing
        var left = graphBounds.Left;
        var right = graphBounds.Right;
        var bottom = graphBounds.Bottom;
        var top = graphBounds.Top;
        context.DrawLine(p, new Point(left + qw, top), new Point(left + qw, bottom));
        context.DrawLine(p, new Point(left + 2.0 * qw, top), new Point(left + 2.0 * qw, top + graphBounds.Height));
        context.DrawLine(p, new Point(left + 3.0 * qw, top), new Point(left + 3.0 * qw, top + graphBounds.Height));
        // Draw interior horiontal quarter-lines.
        context.DrawLine(p, new Point(left, bottom - qh), new Point(right, bottom - qh));
        context.DrawLine(p, new Point(left, bottom - 2.0 * qh), new Point(right, bottom - 2.0 * qh));
        context.DrawLine(p, new Point(left, bottom - 3.0 * qh), new Point(right, bottom - 3.0 * qh));
      }

      /// <summary>
      /// Shades the parts of the graph outside the thresholds with the text color at 10% alpha.
      /// Band widths are fractions of the XMin to XMax span, so a threshold at or beyond its axis
      /// end draws no band.
      /// </summary>
      private void DrawThresholdFaders(DrawingContext context, Rect graphBounds)
       {
           // Used for drawing threshold limits on histograms.
            if ((XMinThreshold > XMin) || (XMaxThreshold < XMax))
            {
                var fadeColor = TextColor.Clone();
                fadeColor.Alpha = 0.1;

                if (XMinThreshold > XMin)
                {
                    var rthreshold = graphBounds;
                    // Example: with XMin 0, XMax 1 and XMinThreshold 0.2, f is 0.2 and the band
                    // covers the left fifth of the graph.
                    var f = (XMinThreshold - XMin) / (XMax - XMin);
                    rthreshold.Width *= f;
                    context.DrawRectangle(fadeColor.ToBrush(), null, rthreshold);
                }
                if (XMaxThreshold < XMax)
                {
                    var rthreshold = graphBounds;
                    // The upper band is sized the same way, then moved flush to the right edge:
                    // XMaxThreshold 0.75 on 0 to 1 gives f = 0.25, covering the right quarter.
                    var f = (XMax - XMaxThreshold) / (XMax - XMin);
                    rthreshold.Width *= f;
                    rthreshold.X = graphBounds.Right - rthreshold.Width;
                    context.DrawRectangle(fadeColor.ToBrush(), null, rthreshold);
                }
            }
       }

       /// <summary>
       /// Draws a dashed vertical line (2 on, 2 off, width 1) at each active threshold. Each line
       /// uses the same fraction as its fader, so it sits on the inner edge of the shaded band.
       /// </summary>
       private void DrawThresholdLines(DrawingContext context, Rect graphBounds)
       {
           // Used for drawing threshold limits on histograms.
            if ((XMinThreshold > XMin) || (XMaxThreshold < XMax))
            {
                Pen myPen = new Pen(TextColor.Clone().ToBrush(), 1.0);
                myPen.DashStyle = new DashStyle(new double[] { 2, 2 }, 0);
                
                if (XMinThreshold > XMin)
                {
                    var f = (XMinThreshold - XMin) / (XMax - XMin);
                    Point p1 = new Point();
                    p1.X = graphBounds.Left + f * graphBounds.Width;
                    p1.Y = graphBounds.Top;
                    var p2 = p1;
                    p2.Y = graphBounds.Bottom;
                    context.DrawLine(myPen, p2, p1);
                }
                if (XMaxThreshold < XMax)
                {
                    var f = (XMax - XMaxThreshold) / (XMax - XMin);
                    Point p1 = new Point();
                    p1.X = graphBounds.Right - f * graphBounds.Width;
                    p1.Y = graphBounds.Top;
                    var p2 = p1;
                    p2.Y = graphBounds.Bottom;
                    context.DrawLine(myPen, p2, p1);
                }
            }
       }
       

       /// <summary>
       /// The base handler is not called, so left-button presses stop here and do nothing on this
       /// plot.
       /// </summary>
       protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
       {
           e.Handled = true;
       }

       
    }
}
