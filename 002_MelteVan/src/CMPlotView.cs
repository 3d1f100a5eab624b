using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using CMUtils;
using VelriRia;

namespace MelteVan
{
    /// <summary>
    /// The model of a plot: its plots, axes, cursor and display options. A plot control
    /// (CMPlotViewControl, CMPlotViewControlBase) renders it and hands itself over with SetView;
    /// the view then redraws, copies, saves and prints through that control. Every property raises
    /// PropertyChanged (the MelteVan build weaves the auto-properties through PropertyChanged.Fody).
    /// </summary>
    public class CMPlotView : INotifyPropertyChanged
    {
        /// <summary>
        /// Gives the name of any member read from it, so subclasses write
        /// OnPropertyChanged(P.XMinLimit) for their own properties.
        /// </summary>
        protected static readonly dynamic P = new MemberNames();

        private class MemberNames : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = binder.Name;
                return true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the data point of a double click on the plot.
        /// </summary>
        public event EventHandler<Point> DoubleClickAtPointEvent;

        /// <summary>
        /// The control that renders this view, or null before one is set.
        /// </summary>
        protected FrameworkElement View { get; private set; }

        public List<CMPlot> Plots { get; set; }
        public CMPlotType PlotType { get; set; }

        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
        /// <summary>
        /// Pixels per X unit, set by the control while it draws; negative when the axis is reversed.
        /// </summary>
        public double XScale { get; set; }
        /// <summary>
        /// Pixels per Y unit, set by the control while it draws.
        /// </summary>
        public double YScale { get; set; }
        /// <summary>
        /// The height of the plot area, set by the control while it draws.
        /// </summary>
        public double Height { get; set; }
        /// <summary>
        /// True when XMin is greater than XMax, so X runs from right to left.
        /// </summary>
        public bool IsXAxisReversed { get; set; }
        /// <summary>
        /// The width of one column of a histogram plot, in X units.
        /// </summary>
        public double HistogramInterval { get; set; }
        /// <summary>
        /// The X value of the vertical cursor.
        /// </summary>
        public double XCursor { get; set; }

        public string PlotTitle { get; set; }
        public string XAxisLabel { get; set; }
        public string YAxisLabel { get; set; }
        public string XAxisUnits { get; set; }
        public CMFont Font { get; set; }
        public CMFont TitleFont { get; set; }

        public bool ShowPlotTitle { get; set; }
        public bool ShowLegend { get; set; }
        public bool ShowGrid { get; set; }
        public bool ShowCursor { get; set; }
        /// <summary>
        /// True to also show a horizontal line at the cursor's Y value.
        /// </summary>
        public bool ShowYCursor { get; set; }
        public bool ShowZeroLines { get; set; }
        public bool ShowXAxisLabels { get; set; }
        public bool ShowYAxisLabels { get; set; }
        public bool HideOverlappingLabels { get; set; }
        /// <summary>
        /// A disabled view ignores the mouse.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Creates an empty, enabled area plot from 0 to 1 on both axes with the grid, cursor,
        /// legend, title and axis labels shown.
        /// </summary>
        public CMPlotView()
        {
            Plots = new List<CMPlot>();
            PlotType = CMPlotType.kPlotTypeArea;
            XMin = 0;
            XMax = 1;
            YMin = 0;
            YMax = 1;
            HistogramInterval = 1;
            PlotTitle = string.Empty;
            XAxisLabel = string.Empty;
            YAxisLabel = string.Empty;
            XAxisUnits = string.Empty;
            Font = new CMFont("Segoe UI") { Size = 11 };
            TitleFont = new CMFont("Segoe UI") { Size = 14 };
            ShowPlotTitle = true;
            ShowLegend = true;
            ShowGrid = true;
            ShowCursor = true;
            ShowZeroLines = true;
            ShowXAxisLabels = true;
            ShowYAxisLabels = true;
            Enabled = true;
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The left end of the visible X range: XMin, or XMax when the axis is reversed.
        /// </summary>
        public double XMinPlot
        {
            get { return IsXAxisReversed ? XMax : XMin; }
            set { if (IsXAxisReversed) XMax = value; else XMin = value; }
        }
        /// <summary>
        /// The right end of the visible X range: XMax, or XMin when the axis is reversed.
        /// </summary>
        public double XMaxPlot
        {
            get { return IsXAxisReversed ? XMin : XMax; }
            set { if (IsXAxisReversed) XMin = value; else XMax = value; }
        }
        /// <summary>
        /// Pixels per X unit along the plot, positive whichever way the axis runs.
        /// </summary>
        public double XScalePlot
        {
            get { return IsXAxisReversed ? -XScale : XScale; }
        }

        /// <summary>
        /// The plots that are drawn, in order; empty when there are no plots.
        /// </summary>
        public IList<CMPlot> VisiblePlots
        {
            get { return Plots?.Where(p => p.Visible).ToList() ?? new List<CMPlot>(); }
        }

        /// <summary>
        /// Hands the view the control that renders it.
        /// </summary>
        /// <param name="view"></param>
        public void SetView(FrameworkElement view)
        {
            View = view;
        }

        /// <summary>
        /// Asks the control to redraw the plot.
        /// </summary>
        public void InvalidateVisual()
        {
            View?.InvalidateVisual();
        }

        /// <summary>
        /// The colour a plot is drawn in; subclasses colour by selection.
        /// </summary>
        /// <param name="plot"></param>
        /// <returns></returns>
        public virtual CMColor ColorForPlot(CMPlot plot)
        {
            return plot.Color;
        }

        /// <summary>
        /// The plots whose value is shown at the cursor.
        /// </summary>
        /// <returns></returns>
        public virtual List<CMPlot> PlotsForCursor()
        {
            return VisiblePlots.ToList();
        }

        /// <summary>
        /// Called by the control with the data point of a double click.
        /// </summary>
        /// <param name="point"></param>
        public void DoubleClickNotification(Point point)
        {
            DoubleClickAtPointEvent?.Invoke(this, point);
        }

        /// <summary>
        /// Finds the Y range of the visible plots between XMinPlot and XMaxPlot; stacked plot
        /// types add up the plots point by point. Returns false, leaving yRange alone, when no
        /// point lies in that range.
        /// </summary>
        /// <param name="yRange"></param>
        /// <returns></returns>
        public bool CalculateYRange(ref CMRange yRange)
        {
            bool stacked = PlotType == CMPlotType.kPlotTypeStackedArea || PlotType == CMPlotType.kPlotTypeStackedHistogram;
            double min = double.MaxValue;
            double max = double.MinValue;
            List<double> sums = new List<double>();
            foreach (CMPlot plot in VisiblePlots)
            {
                for (int i = 0; i < plot.Points.Count; i++)
                {
                    Point p = plot.Points[i];
                    if (p.X < XMinPlot || p.X > XMaxPlot)
                        continue;
                    double y = p.Y;
                    if (stacked)
                    {
                        // Stacking is by point index, as the control draws it.
                        while (sums.Count <= i)
                            sums.Add(0);
                        sums[i] += y;
                        y = sums[i];
                    }
                    min = Math.Min(min, y);
                    max = Math.Max(max, y);
                }
            }
            if (min > max)
                return false;
            yRange = new CMRange(min, max);
            return true;
        }

        /// <summary>
        /// Fits the Y axis to the visible plots. A flat curve gets a range of one unit above it.
        /// </summary>
        public void AutoScaleY()
        {
            CMRange yRange = new CMRange(0, 0);
            if (!CalculateYRange(ref yRange))
                return;
            YMin = yRange.Min;
            YMax = yRange.Max > yRange.Min ? yRange.Max : yRange.Min + 1;
            InvalidateVisual();
        }

        /// <summary>
        /// Fits the X axis to all points of the visible plots, keeping its direction, and then
        /// the Y axis.
        /// </summary>
        public void AutoScaleXY()
        {
            List<Point> points = VisiblePlots.SelectMany(p => p.Points).ToList();
            if (points.Count == 0)
                return;
            double min = points.Min(p => p.X);
            double max = points.Max(p => p.X);
            if (max <= min)
                max = min + 1;
            XMinPlot = min;
            XMaxPlot = max;
            AutoScaleY();
        }

        /// <summary>
        /// Renders the control into a bitmap at screen resolution.
        /// </summary>
        /// <returns></returns>
        private BitmapSource RenderView()
        {
            if (View == null || View.ActualWidth <= 0 || View.ActualHeight <= 0)
                return null;
            DpiScale dpi = VisualTreeHelper.GetDpi(View);
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(View.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(View.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(View);
            return bitmap;
        }

        /// <summary>
        /// Copies a picture of the plot to the clipboard.
        /// </summary>
        public void CopyToClipboard()
        {
            BitmapSource bitmap = RenderView();
            if (bitmap != null)
                Clipboard.SetImage(bitmap);
        }

        /// <summary>
        /// Asks for a file name and saves the plot there as an XPS document.
        /// </summary>
        public void SaveAsXPS()
        {
            if (View == null)
                return;
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = "XPS Document (*.xps)|*.xps",
                FileName = string.IsNullOrEmpty(PlotTitle) ? "Plot" : PlotTitle
            };
            if (dialog.ShowDialog() != true)
                return;
            if (File.Exists(dialog.FileName))
                File.Delete(dialog.FileName);
            using (XpsDocument document = new XpsDocument(dialog.FileName, FileAccess.ReadWrite))
            {
                XpsDocument.CreateXpsDocumentWriter(document).Write(View);
            }
        }

        /// <summary>
        /// Shows the print dialog and prints the plot.
        /// </summary>
        public void Print()
        {
            if (View == null)
                return;
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(View, string.IsNullOrEmpty(PlotTitle) ? "Plot" : PlotTitle);
        }

        /// <summary>
        /// Asks for a file name and writes the plotted data there as text.
        /// </summary>
        public void ExportData()
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = "Text File (*.txt)|*.txt",
                FileName = string.IsNullOrEmpty(PlotTitle) ? "Plot" : PlotTitle
            };
            if (dialog.ShowDialog() == true)
                WriteData(dialog.FileName);
        }

        /// <summary>
        /// Writes the title, then each visible plot as its title followed by one "x y" line per
        /// point.
        /// </summary>
        /// <param name="path"></param>
        protected virtual void WriteData(string path)
        {
            using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
            {
                writer.WriteLine(PlotTitle);
                foreach (CMPlot plot in VisiblePlots)
                {
                    writer.WriteLine();
                    writer.WriteLine(plot.Title);
                    writer.WriteLine("{0}\t{1}", XAxisLabel, YAxisLabel);
                    foreach (Point p in plot.Points)
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}", p.X, p.Y));
                }
            }
        }
    }
}
