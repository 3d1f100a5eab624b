/*
 * Plots per-time-step energy values from a Prism SimulationEnergyEvent on a shared CMPlotView, as
 * one data series per run that StartDataCollection opens. StartDataCollection subscribes to the
 * event and creates the run's data plot, a dotted baseline and one overlay plot. AddEnergyValue
 * appends each value to the data plot and updates the baseline at the running minimum and the
 * overlay, which holds either a moving average or a moving minimum. The CurrentPlot,
 * CurrentBaseline and CurrentAverage fields always refer to the latest run, and the menu commands
 * act on that state. StopDataCollection ends the subscription by disposing the token that
 * Subscribe stored.
 */
using MelteVan;
using CMUtils;
using AlreDor.Utils;
using PropertyChanged;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// instance only used to display simulation energy data...
    /// </summary>
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    [AddINotifyPropertyChangedInterface]
    public class VMSimulationEnergy : INotifyPropertyChanged
    {
        /// <summary>
        /// Window length for the moving average; both AddEnergyValue and RecalculateMovingAverage
        /// produce the first average point only once a run has more than this many values.
        /// </summary>
        private const int kNumPointsInMovingAverage = 30;
        /// <summary>
        /// Marker and line styles given to data plots when the current graph style turns markers or
        /// lines on; baseline and overlay plots keep their own styles.
        /// </summary>
        private const CMMarkerStyle kMarkerStyle = CMMarkerStyle.kMarkerStyleCircleSolid;
        private const CMLineStyle kLineStyle = CMLineStyle.kLineStyleSolid;        
        /// <summary>
        /// Set while the constructor and the two overlay toggle commands run; those commands return
        /// at once when it is already set, so a re-entrant call changes nothing.
        /// </summary>
        private bool Updating;
        /// <summary>
        /// Created eagerly and reached only through Instance, because the constructor is private.
        /// </summary>
        private static readonly VMSimulationEnergy instance = new VMSimulationEnergy();
        public static VMSimulationEnergy Instance => instance;

        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Palette cycled one color per run; StartDataCollection wraps ColorIndex back to 0 past
        /// the last entry, and clearing the graph resets it.
        /// </summary>
        private List<CMColor> PlotColors;
        private int ColorIndex;
        /// <summary>
        /// Derived from GraphStyle in OnGraphStyleCommand and used for plots created afterwards.
        /// </summary>
        private bool ShowMarkers;
        private bool ShowLines;
        
        private GraphStyle GraphStyle;
        
        public CMPlotView PlotView { get; private set; }
        /// <summary>
        /// The dispatcher of the energy window's own thread, set by NavigationService when it
        /// shows the window.
        /// </summary>
        public System.Windows.Threading.Dispatcher WindowDispatcher;
        public bool ShowAverage { get; set; }
        public bool ShowBaseLine { get; set; }
        public bool UseMovingMinimum { get; set; }
        
        /// <summary>
        /// Lowest energy of the current run; double.MaxValue means no value yet, so the run's first
        /// value always becomes the minimum.
        /// </summary>
        private double CurrentBaselineValue;
        private CMPlot CurrentPlot;
        /// <summary>
        /// The baseline is a two-point horizontal line at CurrentBaselineValue, and the overlay
        /// holds either moving-average or moving-minimum points depending on UseMovingMinimum.
        /// </summary>
        private CMPlot CurrentBaseline;
        private CMPlot CurrentAverage;

        public ICommand ShowAverageCommand { get; private set; }
        public ICommand UseMovingMinimumCommand { get; private set; }
        
        /// <summary>
        /// The two headers encode three overlay states: off (both read "Show"), average shown
        /// (ShowAverage true, UseMovingMinimum false) and minimum shown (both flags true, so only
        /// the minimum entry reads "Hide").
        /// </summary>
        public string ShowAverageHeader => 
            ShowAverage && !UseMovingMinimum ? "Hide Moving Average" : "Show Moving Average";
        
        public string UseMovingMinimumHeader => 
            ShowAverage && UseMovingMinimum ? "Hide Moving Minimum" : "Show Moving Minimum";
        
        public ICommand GridCommand { get; private set; }
        public ICommand LegendCommand { get; private set; }
        public ICommand CopyGraphicsCommand { get; private set; }
        public ICommand ClearGraphCommand { get; private set; }

        public ICommand GraphStyleCommand { get; private set; }
        /// <summary>
        /// Exactly one of these four flags is true, matching the current GraphStyle, so menu items
        /// can show it as checked.
        /// </summary>
        public bool IsNoneGraphStyle => GraphStyle == GraphStyle.None;
        public bool IsLinesGraphStyle => GraphStyle == GraphStyle.Lines;
        public bool IsMarkersGraphStyle => GraphStyle == GraphStyle.Markers;
        public bool IsLinesMarkersGraphStyle => GraphStyle == GraphStyle.LinesMarkers;
        
        private SimulationEnergyEvent SimulationEnergyEvent;
        private SubscriptionToken SimulationEnergyEventToken;
        
        private VMSimulationEnergy()
        {
            // Skipped in design mode so a designer can create the instance without a Prism
            // container; SimulationEnergyEvent then stays null.
            if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                var ea = ContainerLocator.Container.Resolve<IEventAggregator>();
                SimulationEnergyEvent = ea.GetEvent<SimulationEnergyEvent>();
            }

            // Raised during setup so toggle handlers do nothing while the initial values are
            // assigned.
            Updating = true;
            PlotColors = new List<CMColor>
            {
                new CMColor(1.0, 0.0, 0.0, 1.0),
                new CMColor(0.0, 0.75, 0.0, 1.0),
                new CMColor(0, 0, 1, 1),
                new CMColor(0.5, 0.5, 0.0, 1.0),
                new CMColor(0.5, 0.0, 0.5, 1.0),
                new CMColor(0.0, 0.5, 0.5, 1.0),
                new CMColor(0.2, 0.2, 0.2, 1.0)
            };
            ColorIndex = 0;
            
            ShowMarkers = false;
            ShowLines = true;

            GraphStyle = GraphStyle.Lines;

            ShowAverage = true;
            ShowBaseLine = true;
            UseMovingMinimum = false;
            
            CurrentPlot = null;
            CurrentBaseline = null;
            CurrentAverage = null;
            CurrentBaselineValue = double.MaxValue;
            
            // The single plot view this instance draws into; its Plots list is replaced or cleared
            // later, but the view itself is kept.
            PlotView = new CMPlotView();
            PlotView.Plots.Clear();
            PlotView.YAxisLabel = "Energy [eV]";
            PlotView.XAxisLabel = "Time Step";
            PlotView.XMin = 0;
            PlotView.XAxisUnits = null;
            PlotView.ShowGrid = true;
            PlotView.ShowLegend = true;

            ClearGraphCommand = new DelegateCommand(OnClearSimulationEnergyGraphCommand);
            GraphStyleCommand = new DelegateCommand<GraphStyle?>(OnGraphStyleCommand);
            // The grid and legend commands flip a view flag and invalidate the view so the change
            // is redrawn at once.
            CopyGraphicsCommand = new DelegateCommand(() => PlotView.CopyToClipboard());
            GridCommand = new DelegateCommand(() =>
                {
                    PlotView.ShowGrid = !PlotView.ShowGrid;
                    PlotView.InvalidateVisual();
                }
            );
            LegendCommand = new DelegateCommand(() =>
                {
                    PlotView.ShowLegend = !PlotView.ShowLegend;
                    PlotView.InvalidateVisual();
                }
            );
            ShowAverageCommand = new DelegateCommand(OnShowAverageCommand);
            UseMovingMinimumCommand = new DelegateCommand(OnUseMovingMinimumCommand);
            
            Updating = false;
        }
        
        public void StopDataCollection()
        {
            // Clearing the token also makes any callback already queued for the dispatcher drop
            // its value, because the callback checks the token before adding.
            SimulationEnergyEventToken.Dispose();
            SimulationEnergyEventToken = null;
        }

        /// <summary>
        /// PropertyChanged.Fody calls a method named On&lt;Property&gt;Changed when the
        /// ShowBaseLine setter changes the value; only the current run's baseline exists in the
        /// plot list, so only it needs updating.
        /// </summary>
        private void OnShowBaseLineChanged()
        {
            if (CurrentBaseline != null)
            {
                CurrentBaseline.Visible = ShowBaseLine;
            }
        }
        
        /// <summary>
        /// Menu transitions: minimum shown becomes average shown (recomputing the overlay from the
        /// run's data), average shown becomes off, and off becomes average shown.
        /// </summary>
        private void OnShowAverageCommand()
        {
            if (Updating)
                return;
            Updating = true;
            if (ShowAverage)
            {
                // If `UseMovingMinimum` is on, then it's still displaying something. So we turn
                //  it off, but leave ShowAverage on so that it draws the moving average ...
                if (UseMovingMinimum)
                {
                    UseMovingMinimum = false;
                    RecalculateMovingAverage();
                }
                // Otherwise, turn off everything related to ShowAverage ...
                else
                {
                    ShowAverage = false;
                }
            }
            else
            {
                if (UseMovingMinimum)
                {
                    UseMovingMinimum = false;
                    RecalculateMovingAverage();
                }
                ShowAverage = true;
            }
            // The overlay keeps its points while hidden, so showing it again needs no
            // recomputation unless the mode changed.
            if (CurrentAverage != null)
            {
                CurrentAverage.Visible = ShowAverage;
            }
            PlotView.InvalidateVisual();
            Updating = false;
        }
        
        /// <summary>
        /// Mirror of OnShowAverageCommand: average shown becomes minimum shown (recomputed),
        /// minimum shown becomes off, and off becomes minimum shown, recomputing if the mode was
        /// average.
        /// </summary>
        private void OnUseMovingMinimumCommand()
        {
            if (Updating)
                return;
            Updating = true;
            if (ShowAverage)
            {
                // If `UseMovingMinimum` is off, then the display shows the moving average
                //  and we switch it off to show the moving minimum ...
                if (!UseMovingMinimum)
                {
                    UseMovingMinimum = true;
                    RecalculateMovingMinimum();
                }
                // Otherwise, turn off everything related to ShowAverage ...
                else
                {
                    ShowAverage = false;
                }
            }
            else
            {
                if (!UseMovingMinimum)
                {
                    UseMovingMinimum = true;
                    RecalculateMovingMinimum();
                }
                ShowAverage = true;
            }
            if (CurrentAverage != null)
            {
                CurrentAverage.Visible = ShowAverage;
            }
            PlotView.InvalidateVisual();
            Updating = false;
        }

        private void Subscribe()
        {
           // A non-null token means a subscription already exists, so later runs reuse it instead
           // of adding a second handler.
           if (SimulationEnergyEventToken == null)
           {
              // Events are delivered on a background thread and plotted on the energy window's
              // own thread while it is open, where its commands also change the graph. The
              // subscriber reference is kept alive, so the subscription lasts until the token is
              // disposed.
              SimulationEnergyEventToken = SimulationEnergyEvent.Subscribe(o =>
              {
                 Action add = () =>
                 {
                    // Values that arrive after StopDataCollection has cleared the token are
                    // dropped, including ones already waiting on the dispatcher.
                    if (SimulationEnergyEventToken != null)
                    {
                       AddEnergyValue(o);
                    }
                 };
                 // Read once into a local so the null and shutdown checks and the Invoke all use
                 // the same dispatcher; with no window or a closing one, the value is plotted
                 // directly on the event's background thread.
                 var dispatcher = WindowDispatcher;
                 if (dispatcher != null && !dispatcher.HasShutdownStarted)
                    dispatcher.Invoke(add);
                 else
                    add();
              }, ThreadOption.BackgroundThread, true);
           }
        }

        /// <summary>
        /// Starts a new run: earlier data plots stay on the graph, but the previous run's baseline
        /// and overlay are replaced by new empty ones that follow the new data.
        /// </summary>
        public void StartDataCollection(string dataName)
        {
            Subscribe();
            var plot = new CMPlot();
            if (ColorIndex >= PlotColors.Count)
                ColorIndex = 0;
            // The post-increment moves to the next palette color for the following run; e.g. the
            // 8th run with 7 colors wraps to index 0 and gets red again.
            plot.Color = PlotColors[ColorIndex++];
            plot.MarkerStyle = ShowMarkers ? kMarkerStyle : CMMarkerStyle.kMarkerStyleNone;
            plot.LineStyle = ShowLines ? kLineStyle : CMLineStyle.kLineStyleNone;
            plot.LineWidth = 1.0;
            plot.Title = dataName;

            var baseline = new CMPlot
            {
                Color = new CMColor(0.5, 0.5, 0.5, 1.0),
                LineStyle = CMLineStyle.kLineStyleDotted,
                MarkerStyle = CMMarkerStyle.kMarkerStyleNone,
                Visible = ShowBaseLine,
                Title = "Baseline"
            };
            // Reset so the new run's baseline starts from its own first value and does not carry
            // over the previous run's minimum.
            CurrentBaselineValue = double.MaxValue;
            
            var average = new CMPlot
            {
                Color = new CMColor(0.2, 0.2, 0.8, 1.0),
                LineStyle = CMLineStyle.kLineStyleSolid,
                MarkerStyle = CMMarkerStyle.kMarkerStyleNone,
                LineWidth = 3.0,
                Visible = ShowAverage,
                Title = UseMovingMinimum ? "Moving Minimum" : string.Format(CultureInfo.InvariantCulture, "{0}-Point Moving Average", kNumPointsInMovingAverage)
            };

            if (PlotView != null)
            {
                var plots = PlotView.Plots;
                if (plots == null)
                {
                    plots = new List<CMPlot> {plot, baseline, average};
                }
                else
                {
                    // Works on a copy and assigns a new list back to the view, removing the old
                    // baseline and overlay so only one of each is on the graph.
                    var newPlots = plots.ToList();
                    newPlots.Add(plot);
                    newPlots.Add(baseline);
                    newPlots.Add(average);
                    if (CurrentBaseline != null)
                        newPlots.Remove(CurrentBaseline);
                    if (CurrentAverage != null)
                        newPlots.Remove(CurrentAverage);
                    plots = newPlots.ToList();
                }
                PlotView.Plots = plots;
            }
            // Switched only after the plot list is updated, so from here AddEnergyValue writes
            // into the new run.
            CurrentPlot = plot;
            CurrentBaseline = baseline;
            CurrentAverage = average;
        }
        
        /// <summary>
        /// NaN values are rejected before a point is added, so they leave no gap and take no X
        /// position.
        /// </summary>
        public void AddEnergyValue(double energy)
        {
            if (CurrentPlot == null)
            {
                Logger.Instance.ErrorFormat("addDataPoint called but no plot object exists");
                return;
            }
            
            if (double.IsNaN(energy))
                return;
            
            var points = CurrentPlot.Points.ToList();
            // X is the point's index within the run: the first value gets X = 0 and the n-th value
            // gets X = n - 1.
            var point = new Point(points.Count, energy);
            points.Add(point);
            CurrentPlot.Points = points;
            // Plot points are replaced with a new list, which hands the view a fresh collection
            // rather than changing the one it already holds.
            CurrentPlot.Visible = true;
            PlotView.AutoScaleXY();

            if (point.Y < CurrentBaselineValue)
            {
                CurrentBaselineValue = point.Y;
            }
            
            if (CurrentBaseline != null)
            {
                // The baseline runs from X = 0 to the newest X, so it grows with the data at the
                // lowest energy seen so far.
                var basePoint1 = new Point(0, CurrentBaselineValue);
                var basePoint2 = new Point(point.X, CurrentBaselineValue);
                CurrentBaseline.Points = new List<Point> { basePoint1, basePoint2 };
            }
            
            if (CurrentAverage != null)
            {
                Point? value = null;
                if (UseMovingMinimum)
                {
                    // In minimum mode every value adds one overlay point at the running minimum,
                    // matching what RecalculateMovingMinimum builds.
                    value = new Point(point.X, CurrentBaselineValue);
                }
                else
                {
                    var numPoints = CurrentPlot.Points.Count;
                    // Averages the last 30 points in X and Y; e.g. with 31 points it takes indices
                    // 1 to 30, giving X = 15.5, so each average sits at the mean position of its
                    // window and no point appears until the 31st value.
                    if (numPoints > kNumPointsInMovingAverage)
                    {
                        var pts = CurrentPlot.Points.ToList();
                        var sumPoint = new Point();
                        for (int i = 1; i <= kNumPointsInMovingAverage; i++)
                        {
                            var p = pts[numPoints - i];
                            sumPoint.X += p.X;
                            sumPoint.Y += p.Y;
                        }

                        sumPoint.X = sumPoint.X / kNumPointsInMovingAverage;
                        sumPoint.Y = sumPoint.Y / kNumPointsInMovingAverage;
                        value = sumPoint;
                    }
                }

                if (value.HasValue)
                {
                    var avePt = CurrentAverage.Points.ToList();
                    avePt.Add(value.Value);
                    CurrentAverage.Points = avePt;
                }
            }
            
            if (PlotView != null)
            {
                // When the view has no plot list, a new one is built from the current run's three
                // plots.
                if (PlotView.Plots == null)
                {
                    PlotView.Plots = new List<CMPlot> {CurrentPlot, CurrentBaseline, CurrentAverage};
                }
            }
        }

        private void OnClearSimulationEnergyGraphCommand()
        {
            // Removes every plot, including earlier runs; if a run was in progress,
            // StartDataCollection rebuilds empty plots under the same title with the first palette
            // color, and the existing subscription keeps feeding them.
            PlotView.Plots.Clear();
            ColorIndex = 0;
            CurrentBaselineValue = double.MaxValue;
            if (CurrentPlot != null)
            {
                StartDataCollection(CurrentPlot.Title);
            }
            else
            {
                CurrentPlot = null;
                CurrentBaseline = null;
                CurrentAverage = null;
            }
            PlotView.InvalidateVisual();
        }

        private void OnGraphStyleCommand(GraphStyle? graphStyle)
        {
           // A command parameter that is not a GraphStyle arrives as null and is ignored.
           if (!graphStyle.HasValue)
              return;
           
           GraphStyle = graphStyle.Value;
           ShowLines = GraphStyle == GraphStyle.Lines || GraphStyle == GraphStyle.LinesMarkers;
           ShowMarkers = GraphStyle == GraphStyle.Markers || GraphStyle == GraphStyle.LinesMarkers;
           // Restyles every data plot, earlier runs included, but skips the current baseline and
           // overlay so they keep their own styles.
           foreach (var plot in PlotView.Plots)
           {
              if (plot == CurrentBaseline || plot == CurrentAverage)
              {
                 continue;
              }
              plot.MarkerStyle = ShowMarkers ? kMarkerStyle : CMMarkerStyle.kMarkerStyleNone;
              plot.LineStyle = ShowLines ? kLineStyle : CMLineStyle.kLineStyleNone;
           }
        }

        /// <summary>
        /// Rebuilds the whole moving-average overlay from the current run so it matches what
        /// AddEnergyValue adds point by point: each value past the 30th produces one average of the
        /// 30 values ending at it.
        /// </summary>
        private void RecalculateMovingAverage()
        {
            if (CurrentAverage == null)
                return;
            var pts = CurrentPlot.Points;

            var numPts = pts.Count;
            var avePts = new List<Point>(numPts);
            var pointsCount = 0;
            var sum = new CMPoint();
            var oldPoints = new Point[kNumPointsInMovingAverage];

            foreach (var point in pts)
            {
                sum.X += point.X;
                sum.Y += point.Y;

                // The first 30 values only fill the window; e.g. at the 31st value the sum holds
                // 31 values, and subtracting oldPoints[0] leaves values 1 to 30, the same window
                // AddEnergyValue uses.
                if (pointsCount < kNumPointsInMovingAverage)
                {
                    oldPoints[pointsCount++] = point;
                }
                else
                {
                    sum.X -= oldPoints[0].X;
                    sum.Y -= oldPoints[0].Y;
                    var pt = new Point(sum.X / kNumPointsInMovingAverage, sum.Y / kNumPointsInMovingAverage);
                    avePts.Add(pt);

                    // Shifts the window left by one so oldPoints[0] is always the oldest value
                    // still in the sum.
                    for (int j = 0; j < (kNumPointsInMovingAverage - 1); j++)
                    {
                        oldPoints[j] = oldPoints[j + 1];
                    }

                    oldPoints[kNumPointsInMovingAverage - 1] = point;
                }
            }
            
            CurrentAverage.Points = avePts;
            CurrentAverage.Title = string.Format(CultureInfo.InvariantCulture, "{0}-Point Moving Average", kNumPointsInMovingAverage);
        }

        /// <summary>
        /// Rebuilds the overlay as the running minimum of the current run: one point per value, at
        /// that value's X and the lowest energy up to and including it.
        /// </summary>
        private void RecalculateMovingMinimum()
        {
            if (CurrentAverage == null)
                return;
            var pts = CurrentPlot.Points;
            var newPts = new List<Point>(pts.Count);
            var minValue = double.MaxValue;

            foreach (var point in pts)
            {
                if(point.Y < minValue)
                    minValue = point.Y;
                
                newPts.Add(new Point(point.X, minValue));
            }
            
            CurrentAverage.Points = newPts;
            CurrentAverage.Title = "Moving Minimum";
        }
    }
}
