/*
 *	This is a subclass of MelteVan CMPlotView, designed specially for Phonon Analysis
 *	to show a plot of dispersion curves.
 *	When a plot is selected, it is highlighted and the cursor shows its point at the cursor position.
 *	Selecting the next higher or lower plot picks the curve above or below it at the cursor.
 */

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MelteVan;
using CMUtils;

namespace AlreDor.ViewModel
{
    public class CMDispersionPlotView : CMPlotView
    {
        private const double CMDispersionsPointHotRadius = 10d;
        private const double CMDispersionsSelectedLineWidth = 2d;
        private const double CMDispersionsDeselectedLineWidth = 1d;
        private const double CMDispersionsSelectedMarkerSize = 4d;
        private const double CMDispersionsDeselectedMarkerSize = 3d;

        /// <summary>
        /// Set once in the constructor. ColorForPlot returns SelectionColor for the selected plot
        /// and DeselectionColor for every other plot, but only while more than one plot exists.
        /// </summary>
        private CMColor SelectionColor;
        private CMColor DeselectionColor;

        public bool ShowMarkers { get; set; }

        public CMPlot SelectedPlot { get; set; }

        /// <summary>
        /// The arguments carry the cursor x and the selected plot's index in Plots, not its
        /// position in the y-sorted order used for stepping.
        /// </summary>
        public event EventHandler<Tuple<double, int>> PointSelectedEvent;
        public event EventHandler<EventArgs> PointDeselectedEvent;

        public double XMinLimit { get; set; }

        public double XMaxLimit { get; set; }

        public CMDispersionPlotView()
        {
            // Copied from the base range once, at construction, so later changes to XMin or XMax
            // do not move these limits. For example, XMax = 10 gives XMaxLimit = 20.
            XMinLimit = XMin;
            XMaxLimit = XMax * 2d;
            ShowYCursor = true;
            ShowMarkers = false;
            SelectedPlot = null;
            SelectionColor = new CMColor(0d, 0.5, 1d, 1d);
            DeselectionColor = new CMColor(0.75, 0.75, 0.75, 1d);
        }

        public void PointSelectedNotification()
        {
            // Listeners hear nothing unless a plot is selected and the cursor is visible.
            if (SelectedPlot != null && ShowCursor)
            {
                int plotIndex = Plots.IndexOf(SelectedPlot);
                PointSelectedEvent?.Invoke(this, new Tuple<double, int>(XCursor, plotIndex));
            }
        }

        public void PointDeselectedNotification()
        {
            // Raised with null arguments, so handlers must not read them.
            PointDeselectedEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Steps the selection to the neighbouring curve by height at the cursor. If the curves A,
        /// B and C have y values 1, 3 and 2, they sort to A, C, B. With C selected, going higher
        /// picks B and going lower picks A. Going higher from B runs out of range, so it beeps and
        /// keeps B.
        /// </summary>
        private void SelectHigherOrLowerPlot(bool requestHigher)
        {
            if (SelectedPlot == null || !ShowCursor)
                return;
            if (Plots == null || Plots.Count < 2)
                return;

            // The list is sorted again on each call because curves can cross, so the order depends
            // on x.
            List<CMPlot> sortedPlots = PlotsSortedByYValueForX(XCursor);
            int currentIndex = sortedPlots.IndexOf(SelectedPlot);
            if (currentIndex == -1)
                return;

            int newIndex;
            if (requestHigher)
                newIndex = currentIndex + 1;
            else
                newIndex = currentIndex - 1;

            // Plots.Count equals sortedPlots.Count, because the sorted list holds every plot.
            if (newIndex < Plots.Count && newIndex >= 0)
            {
                SelectedPlot = sortedPlots[newIndex];
                InvalidateVisual();
                PointSelectedNotification();
            }
            else
            {
                Console.Beep();
            }
        }

        private List<CMPlot> PlotsSortedByYValueForX(double x)
        {
            // OrderBy is a stable sort, so plots with equal y keep their order from Plots.
            return Plots.OrderBy(p => p.YValueAtX(x)).ToList();
        }

        public void SelectHigherPlot()
        {
            SelectHigherOrLowerPlot(true);
        }

        public void SelectLowerPlot()
        {
            SelectHigherOrLowerPlot(false);
        }

        public void ToggleMarkers()
        {
            ShowMarkers = !ShowMarkers;
            ShowMarkersChanged();
        }

        private void ShowMarkersChanged()
        {
            // If Plots is null, ShowMarkers has still been flipped, but no plot style changes.
            if (Plots == null)
                return;

            foreach (CMPlot plot in Plots)
            {
                if (ShowMarkers)
                    plot.MarkerStyle = CMMarkerStyle.kMarkerStyleCircleSolid;
                else
                    plot.MarkerStyle = CMMarkerStyle.kMarkerStyleNone;
            }
            InvalidateVisual();
        }

        public override CMColor ColorForPlot(CMPlot plot)
        {
            // A single plot, or no selection, keeps each plot's own color, with no highlighting.
            if (SelectedPlot != null && Plots != null && Plots.Count > 1)
            {
                if (plot == SelectedPlot)
                    return SelectionColor;
                else
                    return DeselectionColor;
            }
            else
            {
                return plot.Color;
            }
        }

        public override List<CMPlot> PlotsForCursor()
        {
            // The cursor follows only the selected plot. Without a selection it gets an empty
            // list.
            if (SelectedPlot != null)
                return new List<CMPlot>() { SelectedPlot };
            else
                return Enumerable.Empty<CMPlot>().ToList();
        }

        public void SelectFirstNonZeroPlotAtX(double x)
        {
            // Picks the lowest curve whose y at x is strictly positive. If no curve is above zero,
            // the selection, the cursor and the listeners stay untouched.
            List<CMPlot> sortedPlots = PlotsSortedByYValueForX(x);
            foreach (CMPlot plot in sortedPlots)
            {
                double y = plot.YValueAtX(x);
                if (y > 0d)
                {
                    SelectedPlot = plot;
                    XCursor = x;
                    // The cursor must be shown before notifying, because PointSelectedNotification
                    // does nothing while ShowCursor is false.
                    if (!ShowCursor)
                        ShowCursor = true;
                    InvalidateVisual();
                    PointSelectedNotification();
                    break;
                }
            }
        }

        protected override void WriteData(string path)
        {
            if (Plots == null || Plots.Count == 0)
                return;

            // Columns are ordered by each plot's first y value. Every plot needs at least one
            // point, and at least as many points as the first sorted plot, because rows are read
            // by index.
            List<CMPlot> sortedPlots = Plots.OrderBy(p => p.Points.First().Y).ToList();

            using (FileStream stream = File.Create(path))
            {
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    writer.WriteLine(PlotTitle);

                    string line = "     x";
                    CMPlot firstPlot;
                    int pointIndex;
                    for (int i = 0; i < Plots.Count; i++)
                    {
                        // The labels y0, y1 and so on number the columns left to right in sorted
                        // order, so y0 is the plot that starts lowest, not Plots[0].
                        line += string.Format("        y{0}", i);
                    }
                    writer.WriteLine(line);

                    firstPlot = sortedPlots.First();
                    pointIndex = 0;
                    foreach (Point point in firstPlot.Points)
                    {
                        double x = point.X;
                        // x is written four decimal places wide in six characters, and each y
                        // follows after a space in nine characters. For example, x 0.5 writes
                        // "0.5000" and y 12.3 writes "   12.3000".
                        line = string.Format("{0,6:F4}", x);
                        foreach (CMPlot plot in sortedPlots)
                        {
                            Point plotPoint = plot.Points[pointIndex];
                            line += string.Format(" {0,9:F4}", plotPoint.Y);
                        }
                        writer.WriteLine(line);
                        pointIndex++;
                    }
                }
            }
        }
    }
}
