/*
 * Builds a view model that shows a density-of-states curve from the caller's list of points as a
 * single filled plot, and exposes commands for grid, cursor, frequency units, autoscaling, copying
 * and export. The caller's list is kept in Points and changed in place when the units change.
 * SaveFrequencyUnits tracks which units those x values are in.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using MelteVan;
using System.Windows;
using CMUtils;
using Prism.Mvvm;
using Prism.Commands;
using System.Drawing.Imaging;

namespace AlreDor.ViewModel
{
    public partial class VMDensityOfStates : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public CMPlotView PlotView { get; private set; }
        public CMFrequencyUnits FrequencyUnits { get; private set; }

        public ICommand GridCommand { get; private set; }
        public ICommand CursorCommand { get; private set; }
        public ICommand UnitsCommand { get; private set; }
        public ICommand AutoscaleYCommand { get; private set; }
        public ICommand AutoscaleXYCommand { get; private set; }
        public ICommand CopyGraphicsCommand { get; private set; }
        public ICommand ExportDataCommand { get; private set; }

        /// <summary>
        /// Set while the constructor builds the plot and commands, then cleared before the first
        /// autoscale.
        /// </summary>
        private bool Updating = false;

        /// <summary>
        /// These three flags are computed from SaveFrequencyUnits, so they change only when a units
        /// command runs.
        /// </summary>
        public bool IsFrequencyUnitsWavenumbers { get { return SaveFrequencyUnits == CMFrequencyUnits.kFrequencyUnitsWavenumbers; } }
        public bool IsFrequencyUnitsTerahertz { get { return SaveFrequencyUnits == CMFrequencyUnits.kFrequencyUnitsTerahertz; } }
        public bool IsFrequencyUnitsMilliEV { get { return SaveFrequencyUnits == CMFrequencyUnits.kFrequencyUnitsMilliEV; } }
        
        public List<Point> Points { get; private set; }
        /// <summary>
        /// Source units for the next conversion, so it must always match the current x values in
        /// Points.
        /// </summary>
        public CMFrequencyUnits SaveFrequencyUnits { get; private set; }

        private CMPlot CurrentPlot = null;

        public VMDensityOfStates(List<Point> points)
        {
            Updating = true;

            Points = points;

            // Incoming x values are treated as terahertz, which matches the "THz" axis label
            // below.
            FrequencyUnits = CMFrequencyUnits.kFrequencyUnitsTerahertz;
            SaveFrequencyUnits = FrequencyUnits;

            CurrentPlot = null;

            PlotView = new CMPlotView();

            PlotView.Plots.Clear();

            CMPlot p = new CMPlot();
            p.Visible = true;
            // The curve is drawn as a half-transparent red area filled down to zero, with a solid
            // line and no markers.
            p.FillFromZero = true;
            p.Opacity = 0.5;
            p.Color = new CMColor(1, 0, 0, 1);
            p.Points = points;

            p.LineWidth = 1;
            p.MarkerStyle = CMMarkerStyle.kMarkerStyleNone;
            p.LineStyle = CMLineStyle.kLineStyleSolid;
            PlotView.Plots = new List<CMPlot> { p };

            PlotView.XAxisLabel = "Frequency";
            PlotView.YAxisLabel = "N";
            PlotView.XAxisUnits = "THz";

            PlotView.XMin = 0;

            PlotView.ShowGrid = true;
            PlotView.ShowLegend = false;
            PlotView.ShowYCursor = true;


            GridCommand = new DelegateCommand(() =>
            {
                PlotView.ShowGrid = !PlotView.ShowGrid;
                PlotView.InvalidateVisual();
            });

            CursorCommand = new DelegateCommand(() =>
            {
                PlotView.ShowCursor = !PlotView.ShowCursor;
                PlotView.InvalidateVisual();
            });

            // The parameter is nullable, but OnUnitsCommand reads Value, so executing this command
            // with null throws.
            UnitsCommand = new DelegateCommand<CMFrequencyUnits?>(OnUnitsCommand);

            AutoscaleYCommand = new DelegateCommand(() =>
            {
                PlotView.AutoScaleY();
                // Autoscaling may choose a negative minimum, so the Y axis is pinned back to zero
                // to keep the filled area on its baseline.
                PlotView.YMin = 0;
                PlotView.InvalidateVisual();
            });

            AutoscaleXYCommand = new DelegateCommand(() =>
            {
                PlotView.AutoScaleXY();
                PlotView.YMin = 0;
                PlotView.InvalidateVisual();
            });


            CopyGraphicsCommand = new DelegateCommand(() => PlotView.CopyToClipboard());

            ExportDataCommand = new DelegateCommand(OnExportDataCommand);

            Updating = false;

            // Runs once the commands are built, so the first view fits the data.
            PlotView.AutoScaleXY();
            PlotView.InvalidateVisual();
        }

       private void OnUnitsCommand(CMFrequencyUnits? frequencyUnits)
        {
            // This must run before SaveFrequencyUnits is overwritten, because the old value is the
            // conversion source. With a factor of 2, a point (1.5, 7) becomes (3, 7).
            ConvertFrequencies(SaveFrequencyUnits, frequencyUnits.Value);

            FrequencyUnits = SaveFrequencyUnits = frequencyUnits.Value;
            PlotView.XAxisUnits = VMVibrationExplorer.StringForFrequencyUnits(frequencyUnits.Value);       

            // Reuses the command so the rescaled x range is refitted and Y stays pinned at zero.
            AutoscaleXYCommand.Execute(null);
        }

        /// <summary>
        /// Rescales the x value of every point in place; equal units give factor 0 and leave them.
        /// </summary>
        private void ConvertFrequencies(CMFrequencyUnits oldUnits, CMFrequencyUnits newUnits)
        {
            double factor = VMVibrationExplorer.FactorToConvertFrequencyFromUnits(oldUnits, newUnits);
            // A factor that is not positive leaves every point as it is.
            if (factor > 0.0)
            {
                // Each entry is replaced with a new Point holding the scaled X, and Y is kept as
                // it was.
                for (int i = 0; i < Points.Count; i++)
                    Points[i] = new Point(Points[i].X * factor, Points[i].Y);
            }
        }

        private void OnExportDataCommand()
        {
            // Export is handed entirely to the plot view.
            PlotView.ExportData();
        }  


    }
}
