/*
 * Holds the display settings for a color-histogram plot: an optional background image plus a lower
 * and upper threshold on the x axis. Each setter raises a property-changed notification only when
 * the value actually changes. The constructor sets up a bare area plot over the x range 0 to 1,
 * with no grid, title, axis labels, cursor or zero lines. Its thresholds start at the ends of that
 * range, so nothing is marked as cut off at first.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using CMUtils;

namespace MelteVan
{
    public class CMColorHistogramPlotView : CMPlotView
    {
        private BitmapSource _backgroundImage;
        public BitmapSource BackgroundImage
        {
            get { return _backgroundImage; }
            set
            {
                // Returning early on an equal value keeps bound listeners from being notified when
                // nothing changed.
                if (Equals(_backgroundImage, value)) { return; }
                _backgroundImage = value;
                OnPropertyChanged(P.BackgroundImage);
            }
        }
        private double _xMinThreshold;
        public double XMinThreshold
        {
            get { return _xMinThreshold; }
            set
            {
                if (_xMinThreshold == value) { return; }
                _xMinThreshold = value;
                OnPropertyChanged(P.XMinThreshold);
            }
        }
        private double _xMaxThreshold;
        public double XMaxThreshold
        {
            get { return _xMaxThreshold; }
            set
            {
                if (_xMaxThreshold == value) { return; }
                _xMaxThreshold = value;
                OnPropertyChanged(P.XMaxThreshold);
            }
        }
        
        public CMColorHistogramPlotView() : base()
        {
            this.BackgroundImage = null;
            // The thresholds start equal to XMin and XMax below (0 and 1), which the control's
            // fader and threshold-line drawing treat as having no threshold.
            this.XMinThreshold = 0;
            this.XMaxThreshold = 1;
            this.ShowGrid = false;
            this.PlotTitle = "Histogram";
            this.ShowPlotTitle = false;
            this.PlotType = CMPlotType.kPlotTypeArea;
            this.XAxisLabel = "Relative Value";
            this.XAxisUnits = "Intensity";
            this.YAxisLabel = "N";
            this.XMin = 0;
            this.XMax = 1;
            this.YMin = 0;
            this.ShowXAxisLabels = false;
            this.ShowYAxisLabels = false;
            this.ShowCursor = false;
            // Enabled starts false, and the control paints the background image only while Enabled
            // is true.
            this.Enabled = false;
            this.ShowZeroLines = false;
        }

    }
}
