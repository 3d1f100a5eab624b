/*
 * Presents one volumetric dataset of a crystal for editing. It copies the dataset's display
 * settings into bindable properties and keeps a working threshold range as fractions of the data
 * range, shown as fractions, percentages and absolute values. Any change to a bound passes through
 * OnMinInputPercentageChanged or OnMaxInputPercentageChanged, which keep the bounds ordered or
 * slide a locked window. OnThresholdChanged then pushes the range to the dataset and regenerates
 * the volume. While a slider moves, oversampling is switched off, and a one-second timer restores
 * it once the slider stops. It also builds a histogram plot, a colour-scale image and a table of
 * dataset statistics.
 */
using AlreDor.Model;
using AlreDor.Utils;
using VelriRia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Prism.Mvvm;
using Prism.Commands;
using CMUtils;
using MelteVan;
using AlreDor.View.Utils;

namespace AlreDor.ViewModel
{
    /// <summary>
    /// Most settings live in private fields and raise change notifications. IsRangeLocked,
    /// RescaleTrackImage, UseAbsoluteValues, ShowSaturation and ShowExpandedView instead read and
    /// write the wrapped dataset directly. Only the getters of RescaleTrackImage and
    /// UseAbsoluteValues fall back to false when VolumetricDataset is null.
    /// </summary>
    public class VMVolumetricDataset : BindableBase
    {
        string title;
        public string Title
        {
            get { return title; }
            set
            {
                if (String.Equals(title, value)) return;
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        bool visible;
        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value) return;
                visible = value;
                RaisePropertyChanged("Visible");
            }
        }

        CMVolumeDisplayMode displayMode;
        public CMVolumeDisplayMode DisplayMode
        {
            get { return displayMode; }
            set
            {
                if (displayMode == value) return;
                displayMode = value;
                // UsesGradient and UsesOpacity are computed from DisplayMode, so they are notified
                // with it, and the range image is rebuilt because it depends on the mode.
                RaisePropertyChanged("UsesGradient");
                RaisePropertyChanged("UsesOpacity");
                OnDisplayModeChanged();
                RaisePropertyChanged("DisplayMode");
            }
        }

        CMVolumeColorScale colorScale;
        public CMVolumeColorScale ColorScale
        {
            get { return colorScale; }
            set
            {
                if (colorScale == value) return;
                colorScale = value;
                OnColorScaleChanged();
                RaisePropertyChanged("ColorScale");
            }
        }

        double pointSize;
        public double PointSize
        {
            get { return pointSize; }
            set
            {
                // PointSizeString is derived from this value, so it is notified before PointSize
                // itself.
                if (pointSize == value) return;
                pointSize = value;
                RaisePropertyChanged("PointSizeString");
                RaisePropertyChanged("PointSize");
            }
        }

        double opacity;
        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (opacity == value) return;
                opacity = value;
                RaisePropertyChanged("Opacity");
            }
        }

        /// <summary>
        /// Lower bound as a fraction of the data range, stored in Threshold.Min. The range object
        /// is edited in place, so the Threshold setter does not run and every dependent property is
        /// notified here by hand.
        /// </summary>
        public double MinInput
        {
            get
            {
                return Threshold.Min;
            }
            set
            {
                if (MinInput == value) return;
                Threshold.Min = value;
                // Runs the ordering or lock rule and pushes the range to the dataset before the
                // percentage, text and absolute views are notified.
                OnMinInputPercentageChanged();
                RaisePropertyChanged("MinInputPercentage");
                RaisePropertyChanged("ThresholdString");
                RaisePropertyChanged("MinInputAbsolute");
                RaisePropertyChanged("MinInput");
            }
        }
        public double MaxInput
        {
            get
            {
                return Threshold.Max;
            }
            set
            {
                if (MaxInput == value) return;
                Threshold.Max = value;
                OnMaxInputPercentageChanged();
                RaisePropertyChanged("MaxInputPercentage");
                RaisePropertyChanged("ThresholdString");
                RaisePropertyChanged("MaxInputAbsolute");
                RaisePropertyChanged("MaxInput");
            }
        }

        /// <summary>
        /// Same bound scaled to percent. Setting 25 stores 0.25, and a stored 0.25 reads back as
        /// 25.
        /// </summary>
        public double MinInputPercentage
        {
            get
            {
                return Threshold.Min * 100.0;
            }
            set
            {
                // Runs the same range rule as MinInput, but notifies the fraction and absolute
                // views before the rule runs.
                if (MinInputPercentage == value) return;
                Threshold.Min = value * 0.01;
                RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MinInputAbsolute");
                RaisePropertyChanged("ThresholdString");
                OnMinInputPercentageChanged();
                RaisePropertyChanged("MinInputPercentage");
            }
        }
        public double MaxInputPercentage
        {
            get
            {
                return Threshold.Max * 100.0;
            }
            set
            {
                if (MaxInputPercentage == value) return;
                Threshold.Max = value * 0.01;
                RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MaxInputAbsolute");
                RaisePropertyChanged("ThresholdString");
                OnMaxInputPercentageChanged();
                RaisePropertyChanged("MaxInputPercentage");
            }
        }

        /// <summary>
        /// Working range, which the bound setters edit in place; the dataset receives it only in
        /// OnThresholdChanged. Assigning a new range object runs both range rules and then
        /// OnThresholdChanged. An equal value returns before any of that.
        /// </summary>
        CMRange threshold;
        public CMRange Threshold
        {
            get { return threshold; }
            set
            {
                if (Object.Equals(threshold, value)) return;
                threshold = value;
                RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MinInputAbsolute");
                RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MaxInputAbsolute");
                OnMinInputPercentageChanged();
                RaisePropertyChanged("MinInputPercentage");
                RaisePropertyChanged("ThresholdString");
                OnMaxInputPercentageChanged();
                RaisePropertyChanged("MaxInputPercentage");
                OnThresholdChanged();
                RaisePropertyChanged("Threshold");
            }
        }

        /// <summary>
        /// True only inside the two-argument constructor. While it is set, OnThresholdChanged and
        /// OnCalculateRangeColors return at once, so copying settings from the dataset does not
        /// write back to it, regenerate the volume or build images.
        /// </summary>
        bool updating = false;
        /// <summary>
        /// Sets up the preset commands and defaults only: relative unit display and fast replot
        /// during drags. VolumetricDataset stays null here.
        /// </summary>
        public VMVolumetricDataset(CMCrystal crystal)
        {
            Crystal = crystal;
            VolumetricDataUnitDisplay = VolumetricDataUnitDisplay.Relative;
            ModalRangeCommand = new DelegateCommand(OnModalRangeCommand);
            MedianRangeCommand = new DelegateCommand(OnMedianRangeCommand);
            MiddleRangeCommand = new DelegateCommand(OnMiddleRangeCommand);
            MidRangeCommand = new DelegateCommand(OnMidRangeCommand);
            FullRangeCommand = new DelegateCommand(OnFullRangeCommand);
            UseFastDatasetReplot = true;

            // Only in the WPF designer, where both surface colours get fixed values.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                MinSurfaceColor = new CMColor(1.0, 0.0, 0.0, 0.0);
                MaxSurfaceColor = new CMColor(1.0, 0.0, 0.0, 0.0);
            }
        }
        public VMVolumetricDataset(CMCrystal crystal, CMVolumetricDataset volumetricDataset) : this(crystal)
        {
            // VolumetricDataset is assigned first because later steps read it, such as the lock
            // check and DeltaRange run by the Threshold setter. Its setter also calls
            // OnUseAbsoluteValuesChanged, which returns early because DatasetPlotView is not built
            // yet.
            updating = true;

            VolumetricDataset = volumetricDataset;
            Title = volumetricDataset.Title;
            Visible = volumetricDataset.Visible;
            DisplayMode = volumetricDataset.DisplayMode;
            ColorScale = volumetricDataset.ColorScale;
            PointSize = volumetricDataset.PointSize;
            Opacity = volumetricDataset.Opacity;
            // The working range is taken through Clone rather than by sharing the dataset's
            // object. The lock logic compares it with VolumetricDataset.Threshold, which this
            // class assigns only in OnThresholdChanged.
            Threshold = volumetricDataset.Threshold.Clone();
            MaxSurfaceColor = VolumetricDataset.MaxSurfaceColor;
            MinSurfaceColor = VolumetricDataset.MinSurfaceColor;
            TruncationColor = VolumetricDataset.TruncationColor;

            // Cleared before the range image is built, since OnCalculateRangeColors returns while
            // the flag is set.
            updating = false;
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new DependencyObject()))
            {
                MinSurfaceColor = new CMColor(1.0, 0.0, 0.0, 0.0);
                MaxSurfaceColor = new CMColor(1.0, 0.0, 0.0, 0.0);
                TruncationColor = new CMColor(1.0, 0.0, 0.0, 0.0);
            }
            OnCalculateRangeColors();
            // The histogram is a static backdrop for the range sliders. Its x axis runs 0 to 100
            // to match the percentage scale of the bounds, the y axis is autoscaled to the counts,
            // and the view is disabled with labels, cursor and grid hidden.
            DatasetPlotView = new CMPlotView();
            HistogramPlot = new CMPlot();
            HistogramPlot.Title = Title;
            // Black outline at 25% opacity, filled down to zero.
            HistogramPlot.Color = new CMColor(0, 0, 0, 1);
            HistogramPlot.FillFromZero = true;
            HistogramPlot.Opacity = 0.25;
            HistogramPlot.LineStyle = CMLineStyle.kLineStyleSolid;
            HistogramPlot.Points = VolumetricDataset.Histogram();

            DatasetPlotView.ShowGrid = true;
            DatasetPlotView.PlotTitle = "Histogram";
            DatasetPlotView.ShowPlotTitle = false;
            DatasetPlotView.PlotType = CMPlotType.kPlotTypeHistogram;
            DatasetPlotView.XAxisLabel = "Relative Value";
            DatasetPlotView.XAxisUnits = "%";
            DatasetPlotView.YAxisLabel = "N";
            DatasetPlotView.XMin = 0.0;
            DatasetPlotView.XMax = 100.0;
            DatasetPlotView.YMin = 0.0;
            DatasetPlotView.ShowGrid = false;
            DatasetPlotView.ShowXAxisLabels = false;
            DatasetPlotView.ShowYAxisLabels = false;
            DatasetPlotView.ShowCursor = false;
            DatasetPlotView.Enabled = false;
            DatasetPlotView.ShowZeroLines = false;
            DatasetPlotView.PlotType = CMPlotType.kPlotTypeHistogram;
            DatasetPlotView.Plots = new List<CMPlot>(new[] { HistogramPlot });
            DatasetPlotView.AutoScaleY();
            DatasetPlotView.InvalidateVisual();
        }

        /// <summary>
        /// Same object as the single entry of DatasetPlotView.Plots; OnUseAbsoluteValuesChanged
        /// reaches it through Plots.FirstOrDefault instead.
        /// </summary>
        CMPlot HistogramPlot;
        MelteVan.CMPlotView datasetPlotView;
        public MelteVan.CMPlotView DatasetPlotView
        {
            get { return datasetPlotView; }
            private set
            {
                if (object.Equals(datasetPlotView, value)) return;
                datasetPlotView = value;
                RaisePropertyChanged("DatasetPlotView");
            }
        }

        /// <summary>
        /// Colour-scale bar used only for gradient display modes; OnCalculateRangeColors sets it,
        /// or clears it to null.
        /// </summary>
        BitmapImage rangeImage;
        public BitmapImage RangeImage
        {
            get { return rangeImage; }
            private set
            {
                if (object.Equals(rangeImage, value)) return;
                rangeImage = value;
                RaisePropertyChanged("RangeImage");
            }
        }


        /// <summary>
        /// Each surface or truncation colour change rebuilds the range image through
        /// OnCalculateRangeColors. These colours are kept here; no code in this class writes them
        /// back to the dataset.
        /// </summary>
        public CMColor MinSurfaceColor
        {
            get { return minSurfaceColor; }
            set
            {
                if (Object.Equals(minSurfaceColor, value)) return;
                minSurfaceColor = value;
                OnMinSurfaceColorChanged();
                RaisePropertyChanged("MinSurfaceColor");
            }
        }
        CMColor minSurfaceColor;

        public CMColor MaxSurfaceColor
        {
            get { return maxSurfaceColor; }
            set
            {
                if (Object.Equals(maxSurfaceColor, value)) return;
                maxSurfaceColor = value;
                OnMaxSurfaceColorChanged();
                RaisePropertyChanged("MaxSurfaceColor");
            }
        }
        CMColor maxSurfaceColor;

        public CMColor TruncationColor
        {
            get { return truncationColor; }
            set
            {
                if (Object.Equals(truncationColor, value)) return;
                truncationColor = value;
                OnTruncationColorChanged();
                RaisePropertyChanged("TruncationColor");
            }
        }
        CMColor truncationColor;

        #region Computed Properties
        /// <summary>
        /// Shows a span when Min is below Max and a single value when they meet, each with one or
        /// two decimals. For example, 12.5 and 40 give "12.5 - 40.0%", and a modal pick at 50 gives
        /// "50.0%".
        /// </summary>
        public string ThresholdString
        {
            get
            {
                if (MinInputPercentage < MaxInputPercentage)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0#} - {1:0.0#}%", MinInputPercentage, MaxInputPercentage);
                }
                else
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0:0.0#}%", MinInputPercentage);
                }
            }
        }
        /// <summary>
        /// Uses the current culture and no decimals, so 3.6 shows as "4 pt".
        /// </summary>
        public string PointSizeString
        {
            get
            {
                return string.Format("{0:F0} pt", PointSize);
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds the statistics table on every read, which sums the whole input grid each time.
        /// </summary>
        public IEnumerable<Block> DatasetInfoLines
        {
            get
            {
                return DatasetInfoString();
            }
        }

        /// <summary>
        /// The modes listed here colour by value; only for them does OnCalculateRangeColors build a
        /// range image.
        /// </summary>
        public bool UsesGradient
        {
            get
            {
                switch (DisplayMode)
                {
                    case CMVolumeDisplayMode.kVolumeDisplayModePointCloudGradient:
                    case CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient:
                    case CMVolumeDisplayMode.kVolumeDisplayModeProjection:
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// When true, moving one bound drags the other so the range keeps the width currently
        /// stored in the dataset (DeltaRange). The flag lives on the dataset and has no change hook
        /// here.
        /// </summary>
        public bool IsRangeLocked
        {
            get
            {
                return VolumetricDataset.LockDataRange;
            }
            set
            {
                if (IsRangeLocked == value) return;
                VolumetricDataset.LockDataRange = value;
                RaisePropertyChanged("IsRangeLocked");
            }
        }
        /// <summary>
        /// Stored on the dataset; a change rebuilds the range image.
        /// </summary>
        public bool RescaleTrackImage
        {
            get
            {
                return VolumetricDataset != null ? VolumetricDataset.RemapColourScale : false;
            }
            set
            {
                if (RescaleTrackImage == value) return;
                VolumetricDataset.RemapColourScale = value;
                OnRescaleTrackImageChanged();
                RaisePropertyChanged("RescaleTrackImage");
            }
        }

        /// <summary>
        /// Stored on the dataset; a change reloads the histogram points and recreates the graphics
        /// surface through OnUseAbsoluteValuesChanged.
        /// </summary>
        public bool UseAbsoluteValues
        {
            get
            {
                return VolumetricDataset != null ? VolumetricDataset.ShowAbsoluteValues : false;
            }
            set
            {
                if (UseAbsoluteValues == value) return;
                VolumetricDataset.ShowAbsoluteValues = value;
                OnUseAbsoluteValuesChanged();
                RaisePropertyChanged("UseAbsoluteValues");
            }
        }
        /// <summary>
        /// Stored on the dataset; a change rebuilds the range image.
        /// </summary>
        public bool ShowSaturation
        {
            get
            {
                return VolumetricDataset.ShowSaturation;
            }
            set
            {
                if (ShowSaturation == value) return;
                VolumetricDataset.ShowSaturation = value;
                OnShowSaturationChanged();
                RaisePropertyChanged("ShowSaturation");
            }
        }

        /// <summary>
        /// Applies the range rule after the lower bound moved, then pushes the range. Locked: the
        /// upper bound follows at the stored width, and if it would pass 1 the lower bound is set
        /// back through MinInputPercentage, which re-enters this method. Example: a stored range of
        /// 0.2 to 0.5 has width 0.3; dragging the lower bound to 0.8 gives an upper bound near 1.1,
        /// so the lower becomes 70% and the window settles at 0.7 to 1.0. Unlocked: a lower bound
        /// above the upper pulls the upper up, so 0.6 over 0.4 gives 0.6 to 0.6.
        /// </summary>
        public void OnMinInputPercentageChanged()
        {
            bool forceUpdateMax = false;
            bool updateOtherOnMaxChange = false;
            if (IsRangeLocked)
            {
                var delta = DeltaRange;
                Threshold.Max = (MinInputPercentage + 100.0 * delta) * 0.01;
                if (Threshold.Max > 1.0)
                {
                    MinInputPercentage = 100.0 - 100.0 * delta;
                }

                // These flags compare the new bounds with the range last pushed to the dataset.
                // They only decide which extra notifications are raised and in what order;
                // MaxInput and MaxInputPercentage are raised on every path.
                if (Threshold.Max >= VolumetricDataset.Threshold.Min) updateOtherOnMaxChange = true;
                if (Threshold.Min <= VolumetricDataset.Threshold.Max) forceUpdateMax = true;
            }
            else
            {
                if (Threshold.Min > Threshold.Max)
                {
                    Threshold.Max = Threshold.Min;
                    forceUpdateMax = true;
                }
            }
            if (forceUpdateMax)
            {
                if (updateOtherOnMaxChange) RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MaxInputPercentage");
            }
            else
            {
                RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MaxInputPercentage");

                if (updateOtherOnMaxChange) RaisePropertyChanged("MinInput");
            }
            // Runs even when no bound was adjusted, so every lower-bound change reaches the
            // dataset.
            OnThresholdChanged();
        }
        /// <summary>
        /// Mirror of OnMinInputPercentageChanged for the upper bound. Locked: the lower bound
        /// follows at the stored width, and if it drops below 0, MinInput is set to 0, whose setter
        /// runs the lower-bound rule and moves the upper bound to the width. Example: with width
        /// 0.3, dragging the upper bound to 0.1 gives a lower bound of -0.2, so the window becomes
        /// 0 to 0.3. Unlocked: an upper bound below the lower pulls the lower bound down to it.
        /// </summary>
        public void OnMaxInputPercentageChanged()
        {
            bool forceUpdateMin = false;
            bool updateOtherOnMinChange = false;
            if (IsRangeLocked)
            {
                var delta = DeltaRange;
                Threshold.Min = (MaxInputPercentage - 100.0 * delta) * 0.01;
                if (Threshold.Min < 0)
                {
                    MinInput = 0;
                }

                if (Threshold.Min <= VolumetricDataset.Threshold.Max) updateOtherOnMinChange = true;
                if (Threshold.Max >= VolumetricDataset.Threshold.Min) forceUpdateMin = true;
            }
            else
            {
                if (Threshold.Max < Threshold.Min)
                {
                    Threshold.Min = Threshold.Max;
                    forceUpdateMin = true;
                }
            }

            if (forceUpdateMin)
            {
                if (updateOtherOnMinChange) RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MinInputPercentage");
            }
            else
            {
                RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MinInputPercentage");

                if (updateOtherOnMinChange) RaisePropertyChanged("MaxInput");
            }
            OnThresholdChanged();
        }
        /// <summary>
        /// Non-null only while oversampling is switched off for a drag. OnThresholdChanged creates
        /// it, and OnFastReplotTimer disposes and clears it.
        /// </summary>
        Timer FastReplotTimer;
        bool useFastDatasetReplot;
        /// <summary>
        /// True by default from the constructor. When false, drags regenerate the volume with
        /// oversampling left as it is.
        /// </summary>
        public bool UseFastDatasetReplot
        {
            get { return useFastDatasetReplot; }
            set
            {
                if (useFastDatasetReplot == value) return;
                useFastDatasetReplot = value;
                RaisePropertyChanged("UseFastDatasetReplot");
            }
        }

        /// <summary>
        /// Read by OnThresholdChanged and OnFastReplotTimer to decide whether full-quality
        /// regeneration is deferred.
        /// </summary>
        public bool IsSliderMoving
        {
            get { return isSliderMoving; }
            set
            {
                if (isSliderMoving == value) return;
                isSliderMoving = value;
                RaisePropertyChanged("IsSliderMoving");
            }
        }
        bool isSliderMoving;

        /// <summary>
        /// Pushes the working range to the dataset and regenerates the volume; it returns at once
        /// during construction. The first change of a drag, when the dataset oversamples more than
        /// once, switches oversampling off and starts a one-shot one-second timer. Later changes of
        /// the same drag find the timer already set and skip this, so they regenerate without
        /// oversampling.
        /// </summary>
        public void OnThresholdChanged()
        {
            if (updating) return;

            bool delayed = false;
            if (IsSliderMoving && UseFastDatasetReplot)
            {
                if (VolumetricDataset.OversamplingAmount() > 1 && FastReplotTimer == null) delayed = true;
            }

            if (delayed)
            {
                VolumetricDataset.EnableOversampling(false);
                FastReplotTimer = new Timer(1000.0);
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the handler is
                // marshalled onto the WPF dispatcher. It is skipped when no Application exists.
                FastReplotTimer.Elapsed += (s, ev) =>
                {
                    if (Application.Current != null) Application.Current.Dispatcher.Invoke(() => OnFastReplotTimer());
                };
                FastReplotTimer.AutoReset = false;
                FastReplotTimer.Start();
            }
            // Assigns a clone, not the working object itself. The dataset's range is what
            // DeltaRange measures for the lock.
            VolumetricDataset.Threshold = Threshold.Clone();
            VolumetricDataset.RegenerateVolume();
            RaisePropertyChanged("Threshold");
            RaisePropertyChanged("ThresholdString");

            OnCalculateRangeColors();
        }
        /// <summary>
        /// Polls once a second until the slider is released, restarting the timer while it still
        /// moves. Once the slider stops, the timer is disposed and cleared so the next drag can
        /// start a new one, and oversampling is restored with a full regeneration.
        /// </summary>
        void OnFastReplotTimer()
        {
            if (!IsSliderMoving)
            {
                if (FastReplotTimer != null)
                {
                    FastReplotTimer.Stop();
                    FastReplotTimer.Dispose();
                    FastReplotTimer = null;
                }
                Logger.Instance.DebugFormat("OnFastReplotTimer:Enter", IsSliderMoving);
                VolumetricDataset.EnableOversampling(true);
                VolumetricDataset.RegenerateVolume();
                RaisePropertyChanged("Threshold");
                Logger.Instance.DebugFormat("OnFastReplotTimer:Exit", IsSliderMoving);
            }
            else FastReplotTimer.Start();
        }

        void OnColorScaleChanged()
        {
            OnCalculateRangeColors();
        }

        void OnDisplayModeChanged()
        {
            OnCalculateRangeColors();
        }

        void OnRescaleTrackImageChanged()
        {
            OnCalculateRangeColors();
        }

        /// <summary>
        /// Returns early until the constructor has built the plot view, so the call made from the
        /// VolumetricDataset setter during construction does nothing.
        /// </summary>
        void OnUseAbsoluteValuesChanged()
        {
            if (DatasetPlotView == null) return;
            CMPlot dataPlot = DatasetPlotView.Plots.FirstOrDefault();
            if (dataPlot == null) return;
            dataPlot.Points = VolumetricDataset.Histogram();
            DatasetPlotView.AutoScaleY();
            VolumetricDataset.CreateGraphicsSurface();
        }
        void OnShowSaturationChanged()
        {
            OnCalculateRangeColors();
        }

        void OnMinSurfaceColorChanged()
        {
            OnCalculateRangeColors();
        }

        void OnMaxSurfaceColorChanged()
        {
            OnCalculateRangeColors();
        }
        void OnTruncationColorChanged()
        {
            OnCalculateRangeColors();
        }

        /// <summary>
        /// Relative by default; IsRawMode is derived from it and notified with it.
        /// </summary>
        public VolumetricDataUnitDisplay VolumetricDataUnitDisplay
        {
            get { return volumetricDataUnitDisplay; }
            set
            {
                if (volumetricDataUnitDisplay == value) return;
                volumetricDataUnitDisplay = value;
                RaisePropertyChanged("IsRawMode");
                RaisePropertyChanged("VolumetricDataUnitDisplay");
            }
        }
        VolumetricDataUnitDisplay volumetricDataUnitDisplay;

        public bool IsRawMode
        {
            get
            {
                return this.VolumetricDataUnitDisplay == VolumetricDataUnitDisplay.Raw;
            }
        }


        /// <summary>
        /// Maps the fractional bound onto the dataset's adjusted data range. With a range of -2 to
        /// 6 and Min 0.25, this reads -2 + 0.25 x 8 = 0. The setter inverts the mapping, (0 + 2) /
        /// 8 = 0.25, and stores the result through MinInput, so the range rule and the push still
        /// run.
        /// </summary>
        public double MinInputAbsolute
        {
            get
            {
                var range = VolumetricDataset.AdjustedInputDataRange();
                return range.Min + Threshold.Min * (range.Max - range.Min);
            }
            set
            {
                if (MinInputAbsolute == value) return;
                var range = VolumetricDataset.AdjustedInputDataRange();
                MinInput = (value - range.Min) / (range.Max - range.Min);
                RaisePropertyChanged("MinInput");
                RaisePropertyChanged("MinInputAbsolute");
            }
        }
        /// <summary>
        /// Same mapping for the upper bound: a range of -2 to 6 with Max 0.75 reads -2 + 0.75 x 8 =
        /// 4.
        /// </summary>
        public double MaxInputAbsolute
        {
            get
            {
                var range = VolumetricDataset.AdjustedInputDataRange();
                return range.Min + Threshold.Max * (range.Max - range.Min);
            }
            set
            {
                if (MaxInputAbsolute == value) return;
                var range = VolumetricDataset.AdjustedInputDataRange();
                MaxInput = (value - range.Min) / (range.Max - range.Min);
                RaisePropertyChanged("MaxInput");
                RaisePropertyChanged("MaxInputAbsolute");
            }
        }
        /// <summary>
        /// Ends of the adjusted range used by the absolute bounds, not InputDataRange, which the
        /// preset commands and the info table use.
        /// </summary>
        public double MinRawValue
        {
            get
            {
                var range = VolumetricDataset.AdjustedInputDataRange();
                return range.Min;
            }
        }
        public double MaxRawValue
        {
            get
            {
                var range = VolumetricDataset.AdjustedInputDataRange();
                return range.Max;
            }
        }

        /// <summary>
        /// Private and set only by the two-argument constructor. Many properties read through to
        /// the dataset, so assigning it notifies all of them. The change hooks called here return
        /// early during construction, because updating is set and no plot view exists yet.
        /// </summary>
        public CMVolumetricDataset VolumetricDataset
        {
            get { return volumetricDataset; }
            private set
            {
                if (Object.Equals(volumetricDataset, value)) return;
                volumetricDataset = value;
                RaisePropertyChanged("DatasetInfoLines");
                RaisePropertyChanged("IsRangeLocked");
                OnRescaleTrackImageChanged();
                RaisePropertyChanged("RescaleTrackImage");
                OnUseAbsoluteValuesChanged();
                RaisePropertyChanged("UseAbsoluteValues");
                OnShowSaturationChanged();
                RaisePropertyChanged("ShowSaturation");
                RaisePropertyChanged("MinInputAbsolute");
                RaisePropertyChanged("MaxInputAbsolute");
                RaisePropertyChanged("MinRawValue");
                RaisePropertyChanged("MaxRawValue");
                RaisePropertyChanged("ShowExpandedView");
                RaisePropertyChanged("DeltaRange");
                RaisePropertyChanged("VolumetricDataset");
            }
        }
        CMVolumetricDataset volumetricDataset;

        /// <summary>
        /// Preset ranges for the view. Each handler below sets both bounds through UpdateDataset
        /// with the lock turned off.
        /// </summary>
        public ICommand ModalRangeCommand
        {
            get { return modalRangeCommand; }
            private set
            {
                if (Object.Equals(modalRangeCommand, value)) return;
                modalRangeCommand = value;
                RaisePropertyChanged("ModalRangeCommand");
            }
        }
        ICommand modalRangeCommand;
        public ICommand MedianRangeCommand
        {
            get { return medianRangeCommand; }
            private set
            {
                if (Object.Equals(medianRangeCommand, value)) return;
                medianRangeCommand = value;
                RaisePropertyChanged("MedianRangeCommand");
            }
        }
        ICommand medianRangeCommand;
        public ICommand MiddleRangeCommand
        {
            get { return middleRangeCommand; }
            private set
            {
                if (Object.Equals(middleRangeCommand, value)) return;
                middleRangeCommand = value;
                RaisePropertyChanged("MiddleRangeCommand");
            }
        }
        ICommand middleRangeCommand;
        public ICommand MidRangeCommand
        {
            get { return midRangeCommand; }
            private set
            {
                if (Object.Equals(midRangeCommand, value)) return;
                midRangeCommand = value;
                RaisePropertyChanged("MidRangeCommand");
            }
        }
        ICommand midRangeCommand;
        public ICommand FullRangeCommand
        {
            get { return fullRangeCommand; }
            private set
            {
                if (Object.Equals(fullRangeCommand, value)) return;
                fullRangeCommand = value;
                RaisePropertyChanged("FullRangeCommand");
            }
        }
        ICommand fullRangeCommand;
        /// <summary>
        /// Converts the dataset's mode to a fraction of InputDataRange and collapses the range onto
        /// it. With a range of 0 to 10 and mode 2.5, the threshold becomes 0.25 to 0.25. The lock
        /// is turned off so setting one bound does not drag the other. It is turned back on
        /// afterwards, so later drags keep the new zero width stored in the dataset.
        /// </summary>
        void OnModalRangeCommand()
        {
            var mode = VolumetricDataset.Mode();
            var rangeValue = (mode - VolumetricDataset.InputDataRange.Min) / (VolumetricDataset.InputDataRange.Max - VolumetricDataset.InputDataRange.Min);
            IsRangeLocked = false;
            UpdateDataset(rangeValue, rangeValue);
            IsRangeLocked = true;
        }
        /// <summary>
        /// Same as the modal preset, centred on the median.
        /// </summary>
        void OnMedianRangeCommand()
        {
            var median = VolumetricDataset.Median();
            var rangeValue = (median - VolumetricDataset.InputDataRange.Min) / (VolumetricDataset.InputDataRange.Max - VolumetricDataset.InputDataRange.Min);
            IsRangeLocked = false;
            UpdateDataset(rangeValue, rangeValue);
            IsRangeLocked = true;
        }
        /// <summary>
        /// Collapses the range to the midpoint and relocks at zero width.
        /// </summary>
        void OnMiddleRangeCommand()
        {
            IsRangeLocked = false;
            UpdateDataset(0.5, 0.5);
            IsRangeLocked = true;
        }
        /// <summary>
        /// Fixed window from 45% to 55%, relocked so drags keep width 0.1.
        /// </summary>
        void OnMidRangeCommand()
        {
            IsRangeLocked = false;
            UpdateDataset(0.45, 0.55);
            IsRangeLocked = true;
        }
        /// <summary>
        /// Covers the whole range and leaves the lock off, so both bounds then move freely.
        /// </summary>
        void OnFullRangeCommand()
        {
            IsRangeLocked = false;
            UpdateDataset(0.0, 1.0);
        }
        /// <summary>
        /// Sets the lower bound before the upper. Each assignment runs the unlocked range rule and
        /// pushes to the dataset, so the volume is regenerated once for each bound that changes.
        /// Example: from 0.1 to 0.2, setting 0.45 first pulls the upper bound to 0.45, and it then
        /// becomes 0.55.
        /// </summary>
        void UpdateDataset(double minValue, double maxValue)
        {
            MinInput = minValue;
            MaxInput = maxValue;
        }
        /// <summary>
        /// Supplies the cell lengths and volume for the voxel size rows of the info table.
        /// </summary>
        CMCrystal Crystal;

        /// <summary>
        /// For gradient modes, asks the converter for an image URI string for ColorScale and loads
        /// it as a bitmap; if no string comes back, the previous image is kept. Non-gradient modes
        /// clear RangeImage. Skipped during construction, and the constructor calls it once when
        /// done.
        /// </summary>
        private void OnCalculateRangeColors()
        {
            if (updating) return;
            if (UsesGradient)
            {
                VolumeColorScaleToImageConverter c = new VolumeColorScaleToImageConverter();
                string str = c.Convert(ColorScale, null, null, CultureInfo.CurrentUICulture) as string;
                if (str == null) return;
                BitmapImage aImage = new BitmapImage();

                aImage.BeginInit();
                aImage.UriSource = new Uri(str, UriKind.RelativeOrAbsolute);
                aImage.EndInit();

                RangeImage = aImage;
            }
            else
            {
                RangeImage = null;
            }
        }

        /// <summary>
        /// Isosurface gradient, isosurface colour and projection modes use opacity; any other mode
        /// does not.
        /// </summary>
        public bool UsesOpacity
        {
            get
            {
                if (DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceGradient ||
                    DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeIsosurfaceColor ||
                    DisplayMode == CMVolumeDisplayMode.kVolumeDisplayModeProjection) return true;
                return false;
            }
        }
        /// <summary>
        /// Stored on the dataset with no hook here; the VolumetricDataset setter notifies it as
        /// well.
        /// </summary>
        public bool ShowExpandedView
        {
            get { return VolumetricDataset.ShowExpandedView; }
            set
            {
                if (ShowExpandedView == value) return;
                VolumetricDataset.ShowExpandedView = value;
                RaisePropertyChanged("ShowExpandedView");
            }
        }

        /// <summary>
        /// Width of the range last pushed to the dataset, not of the working Threshold, so a locked
        /// drag keeps the width last stored.
        /// </summary>
        double DeltaRange
        {
            get
            {
                return VolumetricDataset.Threshold.Max - VolumetricDataset.Threshold.Min;
            }
        }

        /// <summary>
        /// Builds a two-column table, with an 80-pixel label column and values in the rest. It is
        /// headed by the dataset title in italic grey across both columns, followed by a thin
        /// spacer row and label/value rows. Returns an empty sequence when there is no dataset.
        /// </summary>
        public IEnumerable<Block> DatasetInfoString()
        {
            if (VolumetricDataset == null) return Enumerable.Empty<Block>();
            // Voxel count of the grid. The mean is the sum of that many InputData entries divided
            // by the count.
            int size = VolumetricDataset.NumInputData.X * VolumetricDataset.NumInputData.Y * VolumetricDataset.NumInputData.Z;
            double avg = 0;
            for (int i = 0; i < size; i++)
            {
                avg += VolumetricDataset.InputData[i];
            }
            avg /= size;
            var font = new CMFont("Segoe UI") { Size = 12 };

            Table table = new Table()
            {
                FontFamily = font.Typeface.FontFamily,
                FontSize = font.Size,
                FontStyle = font.Typeface.Style,
                FontWeight = font.Typeface.Weight,
                FontStretch = font.Typeface.Stretch,
                BorderThickness = new Thickness(0),
            };

            TableColumn tx = new TableColumn()
            {

                Width = new GridLength(80, GridUnitType.Pixel),

            };
            table.Columns.Add(tx);
            table.Columns.Add(new TableColumn());
            table.RowGroups.Add(new TableRowGroup());
            // StringFormatting.ConvertTags turns the grey tag into formatting.
            string str = string.Format(CultureInfo.InvariantCulture, "<grey>{0}</grey>", VolumetricDataset.Title);
            var tt = StringFormatting.ConvertTags(str, font, null);
            TableRow r = new TableRow();
            table.RowGroups[0].Rows.Add(r);
            Paragraph pp = StringFormatting.DataParagraph(tt);
            pp.TextAlignment = TextAlignment.Center;
            pp.FontStyle = FontStyles.Italic;
            r.Cells.Add(StringFormatting.DataTableCell(pp, 2));

            r = new TableRow();
            table.RowGroups[0].Rows.Add(r);
            // Spacer row: a 5-unit line height with block line stacking keeps it a small fixed
            // gap.
            r.Cells.Add(
           new TableCell()
           {
               LineHeight = 5,
               ColumnSpan = 2,
               LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
               Padding = new Thickness(0)
           });
            str = string.Format(CultureInfo.InvariantCulture, "{0} x {1} x {2} voxels", VolumetricDataset.NumInputData.X, VolumetricDataset.NumInputData.Y, VolumetricDataset.NumInputData.Z);
            StringFormatting.CreateNewLabelValue(table, "Dimensions:", str);
            // Periodic grids add the voxel count per unit cell under the dimensions.
            if (VolumetricDataset.IsPeriodic())
            {
                str = string.Format(CultureInfo.InvariantCulture, "({0}/unit cell)", size);
                StringFormatting.CreateNewLabelValue(table, "", str);
            }
            // The oversampling row appears only when the dataset reports an amount above 0.
            int os = VolumetricDataset.OversamplingAmount();
            if (os > 0)
            {
                str = string.Format(CultureInfo.InvariantCulture, "@ {0}x oversampling", os);
                StringFormatting.CreateNewLabelValue(table, "", str);
            }

            // Voxel edge lengths are the cell lengths divided by the grid counts, so A = 10 Å over
            // 50 voxels gives 0.20 Å. The voxel volume below is the cell volume divided by the
            // voxel count.
            str = string.Format(CultureInfo.InvariantCulture, "{0:F2} x {1:F2} x {2:F2} Å", Crystal.A / VolumetricDataset.NumInputData.X, Crystal.B / VolumetricDataset.NumInputData.Y, Crystal.C / VolumetricDataset.NumInputData.Z);
            StringFormatting.CreateNewLabelValue(table, "Voxel Size:", str);
            double vol = Crystal.Volume / size;
            str = string.Format(CultureInfo.InvariantCulture, "({0:E5} Å³)", vol);
            StringFormatting.CreateNewLabelValue(table, "", str);

            // Min and max come from InputDataRange, not the adjusted range used by the absolute
            // bounds.
            str = string.Format(CultureInfo.InvariantCulture, "{0:E}", VolumetricDataset.InputDataRange.Min);
            StringFormatting.CreateNewLabelValue(table, "Min Value:", str);
            str = string.Format(CultureInfo.InvariantCulture, "{0:E}", VolumetricDataset.InputDataRange.Max);
            StringFormatting.CreateNewLabelValue(table, "Max Value:", str);
            str = string.Format(CultureInfo.InvariantCulture, "{0:E}", avg);
            StringFormatting.CreateNewLabelValue(table, "Mean:", str);
            str = string.Format(CultureInfo.InvariantCulture, "{0:E}", VolumetricDataset.Median());
            StringFormatting.CreateNewLabelValue(table, "Median:", str);
            str = string.Format(CultureInfo.InvariantCulture, "{0:E}", VolumetricDataset.Mode());
            StringFormatting.CreateNewLabelValue(table, "Mode:", str);
            return new List<Block>() { table };
        }
    }
}
