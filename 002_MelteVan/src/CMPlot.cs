using System.Collections.Generic;
using System.Windows;
using CMUtils;

namespace MelteVan
{
    /// <summary>
    /// One data series of a CMPlotView: its points in data units, ordered by X, and how they are
    /// drawn.
    /// </summary>
    public class CMPlot
    {
        /// <summary>
        /// The points in data units, in ascending X.
        /// </summary>
        public List<Point> Points { get; set; }
        /// <summary>
        /// The labels pinned to points of this plot.
        /// </summary>
        public List<CMPlotLabel> Labels { get; set; }
        /// <summary>
        /// The name shown in the legend.
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// Hidden plots are neither drawn nor scaled to.
        /// </summary>
        public bool Visible { get; set; }
        /// <summary>
        /// The colour of the line, the markers and the fill.
        /// </summary>
        public CMColor Color { get; set; }
        /// <summary>
        /// The opacity of the fill, from 0 to 1.
        /// </summary>
        public double Opacity { get; set; }
        /// <summary>
        /// True to fill the area between the curve and the bottom of the plot.
        /// </summary>
        public bool FillFromZero { get; set; }
        /// <summary>
        /// True to fill the area between the curve and the line joining its first and last points.
        /// </summary>
        public bool FillFromBaseline { get; set; }
        public CMLineStyle LineStyle { get; set; }
        public double LineWidth { get; set; }
        public CMMarkerStyle MarkerStyle { get; set; }
        public double MarkerSize { get; set; }

        /// <summary>
        /// Creates a visible, empty plot drawn as a solid black line without markers.
        /// </summary>
        public CMPlot()
        {
            Points = new List<Point>();
            Labels = new List<CMPlotLabel>();
            Title = string.Empty;
            Visible = true;
            Color = new CMColor(0, 0, 0, 1);
            Opacity = 1;
            LineStyle = CMLineStyle.kLineStyleSolid;
            LineWidth = 1;
            MarkerStyle = CMMarkerStyle.kMarkerStyleNone;
            MarkerSize = 4;
        }

        /// <summary>
        /// Returns the Y value of the curve at x, interpolated linearly between the two points
        /// either side of it. Outside the points the nearest end value is returned, and an empty
        /// plot gives 0.
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public double YValueAtX(double x)
        {
            if (Points == null || Points.Count == 0)
                return 0;
            if (x <= Points[0].X)
                return Points[0].Y;
            int last = Points.Count - 1;
            if (x >= Points[last].X)
                return Points[last].Y;
            // Binary search for the first point at or beyond x; the points are in ascending X.
            int lo = 0, hi = last;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (Points[mid].X < x)
                    lo = mid;
                else
                    hi = mid;
            }
            Point p1 = Points[lo];
            Point p2 = Points[hi];
            if (p2.X == p1.X)
                return p2.Y;
            // For example, (0, 0) and (2, 4) give 2 at x = 1.
            return p1.Y + (p2.Y - p1.Y) * (x - p1.X) / (p2.X - p1.X);
        }
    }
}
