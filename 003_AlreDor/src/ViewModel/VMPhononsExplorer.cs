/*
 * Runs a phonon explorer for one crystal. The user picks a start and end wave vector, and a
 * BackgroundWorker computes dispersion curves along that path. The curves are plotted with X
 * normalised to 0..1 and Y in the chosen frequency unit. Picking a point on a curve selects the
 * nearest vibration, and its frames are animated, recorded to a movie or written to a text file.
 * The Updating flag suppresses the On…Changed handlers while several values are assigned together.
 * Structures holds the current animation frames and is shared by the animation, model, orientation
 * and movie code. Init must run before any path or animation handler, since it creates the
 * crystals they read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using MelteVan;
using AlreDor.Model;
using AlreDor.Utils;
using AlreDor.Services;
using CMUtils;


namespace AlreDor.ViewModel
{
	public partial class VMPhononsExplorer : IDisposable, INotifyPropertyChanged
	{
		/// <summary>
		/// Multiplies a frequency in wavenumbers to give meV; only the vibrations text export uses
		/// it.
		/// </summary>
		private const double kWavenumbersToMilliEV = 0.123984193;
		/// <summary>
		/// Multiplies a frequency in wavenumbers to give THz in the vibrations text export, so 100
		/// cm⁻¹ is written as about 2.998 THz.
		/// </summary>
		private const double kWavenumbersToTerahertz = 0.0299792458;
		private const double kGraphViewMinHeight = 100, kGraphViewMinWidth = 200, kPlotViewMinHeight = 150;
		private const string CMWavenumbersSuffix = "cm⁻¹", CMTerahertzSuffix = "THz", CMMilliEVSuffix = "meV";
		private const int kNumProfilePoints = 2000;
		private const double kLorentzianTail = 20, kGaussianTail = 5;
		
		/// <summary>
		/// Static, so the preferences load once, on first access, and all explorer instances share
		/// them.
		/// </summary>
		private static Lazy<Preferences<CMPreferences>> LazyPreferences = new Lazy<Preferences<CMPreferences>>(() => Preferences<CMPreferences>.Load());
		private static Preferences<CMPreferences> Preferences => LazyPreferences.Value;
		private static CMPreferences UserPreferences => Preferences.UserPreferences;
		
		public event PropertyChangedEventHandler PropertyChanged;
		
		public CMCrystal SourceCrystal { get; set; }
		public CMCrystal SourceCrystalNoSymmetry { get; set; }
		public double RotatorAngle { get; set; }
		public double ScaleFactor { get; set; }
		public double AnimationSpeed { get; set; }
		public CMFrequencyUnits FrequencyUnits { get; set; }
		public int NumFrames { get; set; }
		public int SpectrumLineWidth { get; set; }
		public bool SpectrumFillFromZero { get; set; }
		public bool SpectrumUseShadow { get; set; }
		/// <summary>
		/// Fractional start of the wave-vector path. The On…Changed methods below are paired with
		/// these six coordinates by name, and each returns early while Updating is true.
		/// </summary>
		public double StartX { get; set; }
		public double StartY { get; set; }
		public double StartZ { get; set; }

		public double EndX { get; set; }
		public double EndY { get; set; }
		public double EndZ { get; set; }
		
		
		/// <summary>
		/// The getter builds a new vector from the three coordinates on every read. The setter
		/// raises Updating around the three assignments so the per-axis handlers do not start three
		/// recalculations; callers recalculate once themselves.
		/// </summary>
		private CMVector StartVec { get => new CMVector(StartX, StartY, StartZ); set { if (Equals(StartVec, value)) return; Updating = true; StartX = value.X; StartY = value.Y; StartZ = value.Z; Updating = false; } }
		private CMVector EndVec { get => new CMVector(EndX, EndY, EndZ); set { if (Equals(EndVec, value)) return; Updating = true; EndX = value.X; EndY = value.Y; EndZ = value.Z; Updating = false; } }
		
		
		/// <summary>
		/// True while values are set in bulk. Every change handler tests it first and does nothing
		/// while it is set.
		/// </summary>
		private bool Updating = false;
		private IDisplayMessage DisplayMessage;
		private INavigationService NavigationService;
		private IProgressBarService MessageSender;
		/// <summary>
		/// The unit the plotted Y values are currently in. OnFrequencyUnitsChanged rescales from it
		/// to the new unit and then updates it.
		/// </summary>
		private CMFrequencyUnits OldFrequencyUnits;
		/// <summary>
		/// Animation frames built by GenerateStructuresForVibration. It is null until the first
		/// vibration is animated.
		/// </summary>
		private List<CMStructure> Structures;
		private IEventAggregator EventAggregator;
		private LegendEvent LegendEvent;
		private VMStructure SourceStructure;
		private VMLegend Legend;
		private BackgroundWorker DispersionCurvesWorker;
		/// <summary>
		/// Set when a recalculation is requested while the worker is busy, so the completion
		/// handler starts a fresh run instead of plotting stale results.
		/// </summary>
		private bool DispersionCurvesPending;
		
		public CMDispersionPlotView PlotView { get; set; }
		
		public IList				SelectedVibrations { get; set; }
		public CMCrystalVibration	SelectedVibration { get; set; }

		public ICommand ApplyStartPresetCommand { get; private set; }
		public ICommand ApplyEndPresetCommand { get; private set; }
		public ICommand LegendCommand { get; private set; }
		public ICommand SaveVibrationsMovieCommand { get; private set; }
		public ICommand SelectHigherPlotCommand { get; private set; }
		public ICommand SelectLowerPlotCommand { get; private set; }
		
		public ICommand AxesCommand { get; private set; }
		public ICommand GridCommand { get; private set; }
		public ICommand ModelCommand { get; private set; }
		public ICommand AutoScaleCommand { get; private set; }
		public ICommand AutoScaleFromZeroCommand { get; private set; }
		public ICommand SaveAsXPSCommand { get; private set; }
		public ICommand CopyGraphicsCommand { get; private set; }
		public ICommand TitleCommand { get; private set; }
		public ICommand GridLinesCommand { get; private set; }
		public ICommand CursorCommand { get; private set; }
		public ICommand ExportDataCommand { get; private set; }
		public ICommand UnitsCommand { get; private set; }
		public ICommand MarkersCommand { get; private set; }
		public ICommand SpinCommand { get; private set; }
		public bool AutoRotate { get; set; }
		public bool ShowSpinPopup { get; set; }

		public bool ShowVibrations { get; set; }
		public bool ShowLegend { get; set; }
		public bool ShowRotator { get; set; }
		public bool ShowViewDirection { get; set; }
		public VMGraphView GraphView { get; private set; }
		
		public CMToolbar Toolbar { get; private set; }
		public CMStructure PrimarySelection { get; private set; }
		public VMRotator VMRotator { get; private set; }
		public VMSpin VMSpin { get; private set; }
		public VMPhononsViewDirection VMViewDirection { get; private set; }
		
		/// <summary>
		/// These flags let the view bind each unit choice to a boolean.
		/// </summary>
		public bool IsFrequencyUnitsWavenumbers => FrequencyUnits == CMFrequencyUnits.kFrequencyUnitsWavenumbers;
		public bool IsFrequencyUnitsTerahertz   => FrequencyUnits == CMFrequencyUnits.kFrequencyUnitsTerahertz;
		public bool IsFrequencyUnitsMilliEV     => FrequencyUnits == CMFrequencyUnits.kFrequencyUnitsMilliEV;
		
		private string FrequencyUnitsString => VMVibrationExplorer.StringForFrequencyUnits(FrequencyUnits);

		
		/// <summary>
		/// In design mode the services stay null. Updating is held true while the defaults are
		/// assigned, so no change handler recalculates or animates during construction.
		/// </summary>
		public VMPhononsExplorer()
		{
			if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
			{
				DisplayMessage    = IContainerProviderExtensions.Resolve<IDisplayMessage   >(ContainerLocator.Container);
				NavigationService = IContainerProviderExtensions.Resolve<INavigationService>(ContainerLocator.Container);
				EventAggregator   = IContainerProviderExtensions.Resolve<IEventAggregator  >(ContainerLocator.Container);
				MessageSender     = IContainerProviderExtensions.Resolve<IProgressBarService>(ContainerLocator.Container);
			}
			
			// Commands are created before BuildToolbar, because the toolbar reads
			// SelectHigherPlotCommand, SelectLowerPlotCommand and SaveVibrationsMovieCommand when
			// it is built.
			ApplyStartPresetCommand    = new DelegateCommand<VecPreset?>(OnApplyStartPresetCommand);
			ApplyEndPresetCommand      = new DelegateCommand<VecPreset?>(OnApplyEndPresetCommand);
			LegendCommand              = new DelegateCommand(() => GraphView.Legend.ShowLegend = !GraphView.Legend.ShowLegend);
			SaveVibrationsMovieCommand = new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnExportVibrationMovieCommand));
			AxesCommand                = new DelegateCommand(() => PrimarySelection.Axes.Show = !PrimarySelection.Axes.Show,             () => PrimarySelection != null);
			GridCommand                = new DelegateCommand(() => PrimarySelection.PlotSpecs.ShowGrid = !PrimarySelection.PlotSpecs.ShowGrid, () => PrimarySelection != null);
			ModelCommand               = new DelegateCommand<CMModelType?>(OnModelCommand);
			LegendEvent                = EventAggregator.GetEvent<LegendEvent>();
			
			SelectHigherPlotCommand    = new DelegateCommand(() => PlotView.SelectHigherPlot());
			SelectLowerPlotCommand     = new DelegateCommand(() => PlotView.SelectLowerPlot());
			AutoScaleCommand           = new DelegateCommand(OnAutoScaleCommand);
			AutoScaleFromZeroCommand   = new DelegateCommand(OnAutoScaleYFromZeroCommand);
			SaveAsXPSCommand           = new DelegateCommand(() => PlotView.SaveAsXPS());
			CopyGraphicsCommand        = new DelegateCommand(() => PlotView.CopyToClipboard());
			TitleCommand               = new DelegateCommand(() => { PlotView.ShowPlotTitle = !PlotView.ShowPlotTitle; PlotView.InvalidateVisual(); });
			GridLinesCommand           = new DelegateCommand(() => { PlotView.ShowGrid = !PlotView.ShowGrid; PlotView.InvalidateVisual(); });
			CursorCommand              = new DelegateCommand(() => { PlotView.ShowCursor = !PlotView.ShowCursor; PlotView.InvalidateVisual(); });
			ExportDataCommand          = new DelegateCommand(() => PlotView.ExportData());
			UnitsCommand               = new DelegateCommand<CMFrequencyUnits?>(OnFrequencyUnitsChanged);
			MarkersCommand             = new DelegateCommand(() => { PlotView.ToggleMarkers(); });

			Updating = true;
			
			PlotView						= new CMDispersionPlotView();
			PlotView.DoubleClickAtPointEvent += PlotView_DoubleClickAtPointEvent;
			PlotView.PointSelectedEvent		+= PlotView_PointSelectedEvent;
			PlotView.PointDeselectedEvent += PlotView_PointDeselectedEvent;
			
			ScaleFactor		= 1;
			AnimationSpeed	= 30;
			
			// Both the displayed unit and OldFrequencyUnits start as THz, so the first unit change
			// converts from the unit the plots really use.
			OldFrequencyUnits = FrequencyUnits = CMFrequencyUnits.kFrequencyUnitsTerahertz;
			NumFrames			= 20;
			StartX				= 0;
			StartY				= 0;
			StartZ				= 0;
			EndX				= 0;
			EndY				= 0;
			// Default path runs from (0,0,0) to (0,0,0.5). Init replaces it with the crystal's
			// stored path.
			EndZ				= 0.5;
			SpectrumLineWidth	= 1;
			SpectrumFillFromZero	= false;
			
			RotatorAngle		= 90;
			SpinCommand			= new DelegateCommand<bool?>(OnSpinCommand);
			
			BuildToolbar();

			ShowVibrations	= true;
			AutoRotate		= false;
						
			// VMRotator and VMSpin both receive this GraphView, so it must exist before they are
			// built.
			GraphView	= new VMGraphView { AdaptativeAnimation = true };
			VMRotator	= new VMRotator(GraphView);
			VMSpin		= new VMSpin(GraphView);
			VMViewDirection = new VMPhononsViewDirection(OnSetViewDirectionCommand);
			
			Updating = false;
		}

		/// <summary>
		/// Two clones are taken. SourceCrystal keeps its symmetry and holds the curves that are
		/// plotted and exported. SourceCrystalNoSymmetry has symmetry discarded and is the template
		/// for animation frames. PrimarySelection and SourceCrystal are the same object, and
		/// SourceStructure wraps it, so the background calculation works on the crystal that is
		/// later plotted.
		/// </summary>
		public void Init(VMStructure selectedStructure, VMLegend legend = null)
		{
			PrimarySelection		= SourceCrystal = (CMCrystal)selectedStructure.Structure.Clone();
			SourceCrystalNoSymmetry	= (CMCrystal)selectedStructure.Structure.Clone();
			SourceCrystalNoSymmetry.DiscardSymmetry();

			SourceStructure = new VMStructure(PrimarySelection);
			SourceStructure.Selected = true;
			SourceStructure.Structure.ShowSurface = false;
			
			GraphView.SetLegend(Legend = new VMLegend(legend));
			
			SourceCrystal.PlotSpecs.Scale			= 0;
			SourceCrystalNoSymmetry.PlotSpecs.Scale	= 0;
			
			// The path is copied under Updating so the six coordinate handlers do not each start a
			// recalculation; a single background run follows instead.
			Updating = true;
			StartX = SourceCrystal.DispersionCurvesStartVec.X;
			StartY = SourceCrystal.DispersionCurvesStartVec.Y;
			StartZ = SourceCrystal.DispersionCurvesStartVec.Z;
			EndX = SourceCrystal.DispersionCurvesEndVec.X;
			EndY = SourceCrystal.DispersionCurvesEndVec.Y;
			EndZ = SourceCrystal.DispersionCurvesEndVec.Z;
			Updating = false;
			
			SelectedVibration = null;
			
			RecalculateDispersionCurvesBackground();
		}

		/// <summary>
		/// Order matters: the plots are rescaled from OldFrequencyUnits to the new unit before
		/// OldFrequencyUnits is updated. Otherwise the next change would convert from the wrong
		/// unit.
		/// </summary>
		private void OnFrequencyUnitsChanged(CMFrequencyUnits? frequencyUnits)
		{
			if (Updating) return;
				FrequencyUnits = frequencyUnits.Value;
			ConvertModeFrequenciesFrom(OldFrequencyUnits, FrequencyUnits);
				OldFrequencyUnits = FrequencyUnits;
			UpdateDispersionsYAxisLabel();
			OnAutoScaleCommand();
		}
		
		private void PlotView_DoubleClickAtPointEvent(object sender, Point e)
		{
		}
		
		/// <summary>
		/// The tuple carries the clicked X, normalised to 0..1, and the plot index. Plot indices
		/// match DispersionCurves indices because PlotDispersionCurves adds one plot per curve in
		/// order.
		/// </summary>
		private void PlotView_PointSelectedEvent(object sender, Tuple<double, int> dict)
		{
			SelectedVibration = null;
			
			double xPoint		= dict.Item1;
			int plotIndex		= dict.Item2;
			var vibrations		= SourceCrystal.DispersionCurves[plotIndex];
			var numVibrations	= vibrations.Count;
			double minDist		= double.MaxValue;
			
			// Vibration i sits at i/(n−1) along the path. With 5 vibrations and X = 0.6, the
			// positions are 0, 0.25, 0.5, 0.75 and 1, so index 2 (dx 0.1) wins. Ties keep the
			// earlier index because the test is strict. With one vibration the position is 0/0 =
			// NaN, nothing is selected and no animation starts.
			for (int i = 0; i < numVibrations; i++)
			{
				var vibration	= vibrations[i];
				var x			= i / (double)(numVibrations - 1);
				var dx			= Math.Abs(x - xPoint);
				
				if (dx < minDist)
				{
					SelectedVibration = vibration;
					minDist = dx;
				}
			}
			
			if (SelectedVibration != null)
			{
				StartAnimation();
			}
		}
		
		/// <summary>
		/// Stops the animation and makes the first frame the primary selection again.
		/// </summary>
		private void PlotView_PointDeselectedEvent(object sender, EventArgs e)
		{
			SelectedVibration = null;
			GraphView.StopAnimation();
			GraphView.PrimarySelection = Structures[0];
		}

		private void OnScaleFactorChanged()
		{
			if (Updating) return;
			StartAnimation();
		}
		
		private void OnNumFramesChanged()
		{
			if (Updating) return;
			StartAnimation();
		}
		
		/// <summary>
		/// The speed is in frames per second, so 30 gives a delay of about 0.033 s per frame.
		/// </summary>
		private void OnAnimationSpeedChanged()
		{
			if (Updating) return;
			
			var secondsPerFrame = 1 / AnimationSpeed;
			GraphView.SetAnimationFrameDelay(secondsPerFrame);
			StartAnimation();
		}
		
		/// <summary>
		/// Only the first plot takes the new line width; the other curves keep the width they were
		/// created with.
		/// </summary>
		private void OnSpectrumLineWidthChanged()
		{
			if (Updating) return;
			var plot = PlotView.Plots.FirstOrDefault();
			
			if (plot != null)
			{
				plot.LineWidth		= SpectrumLineWidth;
				PlotView.InvalidateVisual();
			}
		}
		
		private void OnSpectrumFillFromZeroChanged()
		{
			if (Updating) return;
			var plot = PlotView.Plots.FirstOrDefault();
			
			if (plot != null)
			{
				plot.FillFromZero	= SpectrumFillFromZero;
				PlotView.InvalidateVisual();
			}
		}
		
		private void OnStartXChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		private void OnStartYChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		private void OnStartZChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		private void OnEndXChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		private void OnEndYChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		private void OnEndZChanged()
		{
			if (Updating) return;
			RecalculateDispersionCurves();
		}
		
		/// <summary>
		/// ImageRoot and ImagePrefix are static, so setting them affects every CMToolbarItem.
		/// </summary>
		private void BuildToolbar()
		{
			Toolbar = new CMToolbar();
			
			CMToolbarItem.ImageRoot	= "/AlreDor;component";
			CMToolbarItem.ImagePrefix	= "CM";
			
			// One double button pairs moving the plot selection up and down through the dispersion
			// curves.
			var dispersion = new CMToolbarDoubleItem
			{
				Text        = "Dispersion",
				ImagePath   = "ScrollUp",
				ExecuteCommand  = SelectHigherPlotCommand,
				Item1      = new CMToolbarItem
				{
					Text        = "Dispersion",
					ImagePath   = "ScrollDown",
					ExecuteCommand  = SelectLowerPlotCommand
				}
			};
			
			Toolbar.AddItem(dispersion);
			Toolbar.AddItem(new CMToolbarUnitsItem());
			Toolbar.AddItem(new CMToolbarViewDirectionItem	{ Text	= "Axis",			IsGrouped = false, ExecuteCommand = new DelegateCommand(() => ShowViewDirection = !ShowViewDirection) });
			Toolbar.AddItem(new CMToolbarRotatorItem		{ Text	= "Rotator",		IsGrouped = false, ExecuteCommand = new DelegateCommand(() => ShowRotator = !ShowRotator) });
			Toolbar.AddItem(new CMToolbarSpinItem			{ IsGrouped = false });
			Toolbar.AddItem(new CMToolbarAnimationItem());

			var output = new CMToolbarContextualItem		{ Text	= "Output", Alignment = System.Windows.HorizontalAlignment.Right };
			
			// The movie and vibrations-data entries go through the demo-version check; the image
			// and data entries do not.
			output.AddItem("Vibration Movie...",			SaveVibrationsMovieCommand);
			output.AddItem("Vibrations Data...",			new DelegateCommand(() => VMUtils.CheckCommandDemoVersion(OnWriteVibrationsCommand)));
			output.AddItem("Dispersions Image",		new DelegateCommand(() => PlotView.SaveAsXPS()));
			output.AddItem("Dispersions Data",		new DelegateCommand(() => PlotView.ExportData()));
			
			Toolbar.AddItem(output);
			Toolbar.CommitDefaultToolbar();
		}
		
		/// <summary>
		/// Rescales the plotted frequencies from one unit to the other; equal units give factor 0
		/// and leave them.
		/// </summary>
		private void ConvertModeFrequenciesFrom(CMFrequencyUnits oldUnits, CMFrequencyUnits newUnits)
		{
			double factor = VMVibrationExplorer.FactorToConvertFrequencyFromUnits(oldUnits, newUnits);
			if (factor > 0.0)
			{
				foreach (var plot in PlotView.Plots)
					plot.Points = plot.Points.Select(p => new Point(p.X, p.Y * factor)).ToList();
				PlotView.InvalidateVisual();
			}
		}

		/// <summary>
		/// Called after a unit change so the axis label matches the rescaled values.
		/// </summary>
		private void UpdateDispersionsYAxisLabel()
		{
			string units	= VMVibrationExplorer.StringForFrequencyUnits(FrequencyUnits);
			PlotView.YAxisLabel = $"Frequency [{units}]";
		}
		
		/// <summary>
		/// Each curve becomes one plot. X is the normalised position along the path and Y is the
		/// frequency multiplied by a wavenumber-to-terahertz factor, then converted to the units on
		/// show. Nothing is replaced when no curves exist, so the previous plots remain.
		/// </summary>
		private void PlotDispersionCurves()
		{
			if (SourceCrystal.DispersionCurves == null || SourceCrystal.DispersionCurves.Count == 0)
				return;
			
			var plots		= new List<CMPlot>();
			int index		= 0;
			
			foreach (var dispersion in SourceCrystal.DispersionCurves)
			{
				var plot = new CMPlot
				{
					Title			= $"Dispersion Curve {++index}",
					Visible			= true,
					LineWidth		= SpectrumLineWidth,
					FillFromZero	= SpectrumFillFromZero,
					FillFromBaseline = false,
					Opacity			= 1,
				};
				
				var points = new List<Point>();
				int i = 0;
				int n = dispersion.Count;
				var factor = VMVibrationExplorer.FactorToConvertFrequencyFromUnits(CMFrequencyUnits.kFrequencyUnitsWavenumbers, CMFrequencyUnits.kFrequencyUnitsTerahertz);
				foreach (var vibration in dispersion)
				{
					var point = new Point
					{
						X = i / (double)(n - 1),
						Y = factor * vibration.Frequency
					};
					
					points.Add(point);
					i++;
				}
				
				plot.Points	= points;
				plots.Add(plot);
			}
			
			PlotView.Plots	= plots;
			// When THz is already on show, the units are equal and the conversion leaves the
			// points as they are.
			ConvertModeFrequenciesFrom(CMFrequencyUnits.kFrequencyUnitsTerahertz, FrequencyUnits);
			PlotView.InvalidateVisual();
		}
		
		/// <summary>
		/// Writes the path to both crystals so plotting and animation frames agree. A zero-length
		/// path beeps and leaves everything unchanged.
		/// </summary>
		private void RecalculateDispersionCurves()
		{
			var start	= StartVec;
			var end		= EndVec;
			
			if (CMVectorMath.AreEqual(start, end))
			{
				System.Console.Beep();
				return;
			}
			
			SourceCrystalNoSymmetry.DispersionCurvesStartVec	= start;
			SourceCrystalNoSymmetry.DispersionCurvesEndVec		= end;
			
			SourceCrystal.DispersionCurvesStartVec				= start;
			SourceCrystal.DispersionCurvesEndVec				= end;
			
			RecalculateDispersionCurvesBackground();
		}
		
		
		/// <summary>
		/// A new worker is created for every request. While one still runs, it is cancelled instead
		/// and the next starts when it completes, so two never compute on the structure at once.
		/// Its completion handler runs back on the creating (UI) thread, where the plots and the 3D
		/// view can be touched. The progress bar is first shown with an unbounded maximum. Once the
		/// worker reports progress it switches to a 0..100 scale.
		/// </summary>
		private void RecalculateDispersionCurvesBackground()
		{
			if (DispersionCurvesWorker != null && DispersionCurvesWorker.IsBusy)
			{
				// The running worker is only asked to cancel. The pending flag makes its
				// completion handler start the new run.
				DispersionCurvesPending = true;
				DispersionCurvesWorker.CancelAsync();
				return;
			}
			var dispersionCurvesThread = DispersionCurvesWorker = new BackgroundWorker
			{
				WorkerReportsProgress = true,
				WorkerSupportsCancellation = true
			};
			
			dispersionCurvesThread.DoWork				+= DispersionCurvesThread_DoWork;
			dispersionCurvesThread.RunWorkerCompleted	+= DispersionCurvesThread_RunWorkerCompleted;
			dispersionCurvesThread.ProgressChanged		+= DispersionCurvesThread_ProgressChanged;
			
			// The cancel command captures this particular worker, so cancelling from the progress
			// bar never affects a later run.
			MessageSender.Show("Preparing to calculate dispersion curves...", new DelegateCommand(() => dispersionCurvesThread.CancelAsync()), double.MaxValue);
			dispersionCurvesThread.RunWorkerAsync();
		}
		
		/// <summary>
		/// Runs on the worker thread. The worker, its event args and the progress service are
		/// bundled into a ProgressManager for the calculation on SourceStructure.
		/// </summary>
		private void DispersionCurvesThread_DoWork(object sender, DoWorkEventArgs e)
		{
			var pm = new ProgressManager(sender as BackgroundWorker, e, MessageSender);
			SourceStructure.CalculateDispersionCurves(pm);
		}
		
		/// <summary>
		/// A run that a newer request cancelled or outdated only starts the next one. Otherwise a
		/// cancelled run leaves the plots untouched and only shows a notice. The progress bar is
		/// hidden in either case.
		/// </summary>
		private void DispersionCurvesThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (DispersionCurvesPending)
			{
				DispersionCurvesPending = false;
				RecalculateDispersionCurvesBackground();
				return;
			}
			if (!e.Cancelled)
			{
				PlotDispersionCurves();
				
				// An animation that is already running is left alone. Otherwise a plot is selected
				// at the middle of the path, and StartAnimation animates whatever
				// SelectedVibration holds, doing nothing when it is null.
				if (!GraphView.IsAnimating)
				{
					if (SourceCrystal.DispersionCurves != null && SourceCrystal.DispersionCurves.Count > 0)
					{
						PlotView.SelectFirstNonZeroPlotAtX(0.5);
					}
					
					StartAnimation();
				}
			}
			else
			{
				DisplayMessage.ShowSubtitle("Calculation cancelled");
			}
			
			MessageSender.Hide();
		}
		
		/// <summary>
		/// Each report re-shows the bar with a maximum of 100, replacing the unbounded "Preparing"
		/// state, and this time without a cancel command.
		/// </summary>
		private void DispersionCurvesThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			MessageSender.Show("Calculating dispersion curves...", null, 100);
			MessageSender.SetProgress(e.ProgressPercentage);
		}

		/// <summary>
		/// The orientation and scale fall back to the symmetry-free crystal. They are replaced by
		/// those of the first visible existing frame, so a rotation or zoom applied to the current
		/// frames carries over to the new ones.
		/// </summary>
		private void StartAnimation()
		{
			var oriMatrix	= SourceCrystalNoSymmetry.OriMat.Clone();
			var scale		= SourceCrystalNoSymmetry.PlotSpecs.Scale;
			
			// get rotation matrix and scale from the primary selection
			GraphView.StopAnimation();
			
			if (Structures != null && Structures.Count > 0)
			{
				foreach (var structure in Structures)
				{
					if (structure.Visible)
					{
						oriMatrix	= structure.OriMat.Clone();
						scale		= structure.PlotSpecs.Scale;
						break;
					}
				}
			}
			
			var selection = SelectedVibration;
			
			if (selection != null)
			{
				GenerateStructuresForVibration(selection, oriMatrix, scale);
				// The frame delay matches OnAnimationSpeedChanged, 1/AnimationSpeed seconds.
				// Orientation and scale are synchronised across frames.
				GraphView.AnimationTimerPerStructure	= 1 / AnimationSpeed;
				GraphView.AnimationLoopBackAndForth		= false;
				GraphView.AnimationAutoRotate			= false;
				GraphView.AnimationSyncRotation			= true;
				GraphView.AnimationSyncScale			= true;
					
				GraphView.StartAnimation(null);
			}
		}

		/// <summary>
		/// Builds the NumFrames frames of one cycle of the phonon in place of the old ones: each is
		/// a copy of the symmetry-free crystal whose atoms are moved along the eigenvector of the
		/// cell atom they repeat, by ScaleFactor times the real part of e^(iθ), where θ is the step
		/// round the cycle plus the atom's initial phase and 2π q·R for the lattice translation R.
		/// Only the first frame starts visible.
		/// </summary>
		private void GenerateStructuresForVibration(CMCrystalVibration vibration, CMMatrix oriMatrix, double scale)
		{
			var positions = SourceCrystal.DispersionCurvesAtomPositions ?? new List<CMVector>();
			// Fractional differences within 0.001 of an integer count as whole, so 1.0004 matches
			// and 0.998 does not.
			Func<double, bool> isWhole = d => Math.Abs(d - Math.Round(d)) < 1e-3;
			Structures = new List<CMStructure>();
			for (int i = 0; i < NumFrames; i++)
			{
				double phi = 2.0 * Math.PI * i / NumFrames;
				var frame = (CMCrystal)SourceCrystalNoSymmetry.Clone();
				foreach (CMAtom atom in frame.Atoms)
				{
					// An atom matches the first reference position that differs from it by whole
					// cells on every axis. An atom at (1.25, 0, 0.5) matches a position at (0.25,
					// 0, 0.5), with cell (1, 0, 0).
					int k = positions.FindIndex(p => { var r = atom.FracCoordinates.SubtractVector(p); return isWhole(r.X) && isWhole(r.Y) && isWhole(r.Z); });
					// Atoms with no matching position, or with no eigenvector for their index,
					// stay at their undisplaced place.
					if (k < 0 || k >= vibration.Eigenvectors.Count)
						continue;
					var cell = atom.FracCoordinates.SubtractVector(positions[k]);
					double theta = phi + 2.0 * Math.PI * CMVectorMath.Dot(vibration.WaveVector, cell)
						+ (vibration.InitialPhases != null && k < vibration.InitialPhases.Count ? vibration.InitialPhases[k] : 0.0);
					var e = vibration.Eigenvectors[k];
					// Real part of the complex eigenvector times e^(iθ): Re·cosθ − Im·sinθ. At θ =
					// π/2 the displacement is −Im.
					var displacement = e.Real.CopyWithScale(Math.Cos(theta)).SubtractVector(e.Imag.CopyWithScale(Math.Sin(theta)));
					// The displacement is added in fractional coordinates, scaled by ScaleFactor.
					atom.FracCoordinates = atom.FracCoordinates.Add(displacement.CopyWithScale(ScaleFactor));
				}
				// The orientation is applied after the atoms are moved, and each frame gets its
				// own clone of the matrix.
				frame.ApplyOrientationMatrix(oriMatrix.Clone(), true, false);
				frame.PlotSpecs.Scale = scale;
				frame.Visible = i == 0;
				Structures.Add(frame);
			}
			GraphView.SetStructures(Structures);
			GraphView.PrimarySelection = Structures[0];
		}

		/// <summary>
		/// StartVec is set under Updating, so only the explicit recalculation below runs. An
		/// unchanged preset does nothing.
		/// </summary>
		private void OnApplyStartPresetCommand(VecPreset? preset)
		{
			var currentStart	= StartVec;
			var newVec	= FromPreset(preset.Value);
			
			if (!CMVectorMath.AreEqual(currentStart, newVec))
			{
				StartVec	= newVec;
				RecalculateDispersionCurves();
			}
		}
		
		private void OnApplyEndPresetCommand(VecPreset? preset)
		{
			var currentEnd	= EndVec;
			var newVec	= FromPreset(preset.Value);
			
			if (!CMVectorMath.AreEqual(currentEnd, newVec))
			{
				EndVec	= newVec;
				RecalculateDispersionCurves();
			}
		}
		
		/// <summary>
		/// Presets are the origin, the three half-axis points and (0.5, 0.5, 0.5). Any other value
		/// yields null.
		/// </summary>
		private CMVector FromPreset(VecPreset preset)
		{
			switch (preset)
			{
				case VecPreset.Preset0:
					return new CMVector(0.0, 0.0, 0.0);
				case VecPreset.Preset1:
					return new CMVector(0.5, 0.0, 0.0);
				case VecPreset.Preset2:
					return new CMVector(0.0, 0.5, 0.0);
				case VecPreset.Preset3:
					return new CMVector(0.0, 0.0, 0.5);
				case VecPreset.Preset4:
					return new CMVector(0.5, 0.5, 0.5);
			}
			
			return null;
		}

		/// <summary>
		/// Y is auto-scaled and then its minimum is pinned to 0, which is the step every unit
		/// change ends with.
		/// </summary>
		private void OnAutoScaleCommand()
		{
			PlotView.AutoScaleY();
			PlotView.YMin = 0;
			PlotView.InvalidateVisual();
		}
		
		/// <summary>
		/// Unlike OnAutoScaleCommand, only the Y limits are set, and only when CalculateYRange
		/// reports a range.
		/// </summary>
		private void OnAutoScaleYFromZeroCommand()
		{
			var yRange	= new CMRange(0.0, 0.0);
			
			if (PlotView.CalculateYRange(ref yRange))
			{
				PlotView.YMin = 0;
				PlotView.YMax = yRange.Max;
				
				PlotView.InvalidateVisual();
			}
		}

		private void OnModelCommand(CMModelType? model)
		{
			if (PrimarySelection == null)
				return;
			
			// Thermal ellipsoids are refused for molecules and for structures without ellipsoid
			// data. The current model stays.
			if (model == CMModelType.kModelTypeThermalEllipsoid && (PrimarySelection.IsMolecule || !PrimarySelection.HasEllipsoids))
				return;
			
			var md = PrimarySelection.ModelType		= model.Value;
			
			// Every animation frame gets the same model type, so the movie and the animation show
			// one consistent model; frames generated later are cloned from the symmetry-free
			// crystal and take it from there.
			SourceCrystalNoSymmetry.ModelType = md;
			foreach (var structure in Structures ?? Enumerable.Empty<CMStructure>())
			{
				structure.ModelType	= md;
			}
			
			SourceStructure.Structure.ModelType = model.Value;
			// The atom previews and the legend are refreshed so they show the new model.
			SourceStructure.UpdateAtomPreviews();
			Legend.SetStructure(SourceStructure);
		}
		
		/// <summary>
		/// Each call toggles AutoRotate; the popup is shown only when turning on with showPopup
		/// true. GraphView.AutoRotate gets a callback that calls this method again with the same
		/// argument, which toggles AutoRotate back.
		/// </summary>
		private void OnSpinCommand(bool? showPopup)
		{
			VMSpin.Update();
			
			if (AutoRotate)
			{
				AutoRotate	= false;
			}
			else
			{
				AutoRotate = true;
				if (showPopup == true) ShowSpinPopup = true;
			}
			
			GraphView.AutoRotate(() => OnSpinCommand(showPopup));
		}
		
		private void OnWriteVibrationsCommand()
		{
			var files		= new[] { new FileInformation("Export file", "txt") };
			var fileName	= DisplayMessage.SaveFile(files, SourceCrystal.Name);
			
			// An empty name means the save dialog was dismissed.
			if (string.IsNullOrEmpty(fileName))
				return;
			
			try
			{
				FileStream fs			= new FileStream(fileName, FileMode.Create);
				using (CMStreamWriter sr	= new CMStreamWriter(fs))
				{
					string unitsString	= string.Empty;
					double factor		= 1.0;
					
					// Frequencies are written in the unit on show: wavenumbers unscaled, meV and
					// THz with the constants above. Any other unit returns after the file has been
					// created, leaving it empty.
					switch (FrequencyUnits)
					{
						case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
							unitsString	= "cm^-1";
							break;
						case CMFrequencyUnits.kFrequencyUnitsMilliEV:
							unitsString = CMMilliEVSuffix;
							factor		= kWavenumbersToMilliEV;
							break;
						case CMFrequencyUnits.kFrequencyUnitsTerahertz:
							unitsString	= CMTerahertzSuffix;
							factor		= kWavenumbersToTerahertz;
							break;
						default:
							return;
					}
					
					var appName		= AppData.Version;
					// The two parts are joined with InvariantCulture, but the date and time
					// strings themselves follow the current culture.
					var timestamp	= string.Format(CultureInfo.InvariantCulture, "{0}, {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
					
					sr.WriteLine("Vibrational data for {0}", StringUtils.ToUTF8(SourceCrystalNoSymmetry.Name, true));
					sr.WriteLine("Data generated by ZalsaTor {0} for Windows on {1}", StringUtils.ToUTF8(appName, true), StringUtils.ToUTF8(timestamp, true));
					sr.WriteLine("");
					sr.WriteLine("");
					sr.WriteLine("Vibrational Modes and their Eigenvectors");
					sr.WriteLine("");
					
					var curveIndex		= 1;
					
					foreach (var dispersion in SourceCrystal.DispersionCurves)
					{
						sr.WriteLine("\nDispersion Curve {0} of {1}", curveIndex++, SourceCrystal.DispersionCurves.Count);
						
						var i = 0;
						
						foreach (var vibration in dispersion)
						{
							// The frequency is stored in wavenumbers and written in the currently
							// selected unit.
							sr.WriteLine("\n    {0,-3:F0} Wave vector: [{1:F3}, {2:F3}, {3:F3}]; Frequency: {4:F3} {5}; Eigenvectors\n",
								++i,
								vibration.WaveVector.X,
								vibration.WaveVector.Y,
								vibration.WaveVector.Z,
								factor * vibration.Frequency,
								unitsString);
							
							// One line per eigenvector: the real x, y and z, then the imaginary x,
							// y and z, each 12 wide with 6 decimals.
							foreach (var eigenvector in vibration.Eigenvectors)
							{
								sr.WriteLine("    {0,12:F6} {1,12:F6} {2,12:F6} {3,12:F6} {4,12:F6} {5,12:F6}",
									eigenvector.Real.X,
									eigenvector.Real.Y,
									eigenvector.Real.Z,
									eigenvector.Imag.X,
									eigenvector.Imag.Y,
									eigenvector.Imag.Z);
							}
							
							sr.WriteLine("");
						}
					}
				}	
			}
			catch (Exception e)
			{
				DisplayMessage.ShowAlert("Error exporting vibrations: ", e.ToString());
			}
		}
		
		private void OnExportVibrationMovieCommand()
		{
			string ext				= "avi";
			var fileName			= $"Vibrations Explorer ({PrimarySelection.Name})";
			
			var files				= new[] { new FileInformation($"{ext.ToString().ToUpper()} Files", ext.ToString().ToLower()) };
			fileName				= DisplayMessage.SaveFile(files, fileName);
			
			if (string.IsNullOrEmpty(fileName))
				return;
			
			// The viewport size is saved so the finally block can restore it whether the export
			// succeeds, fails or the dialog is declined.
			var numFrames		= NumFrames;
			var width			= GraphView.GraphicsEngine.ViewportWidth;
			var height			= GraphView.GraphicsEngine.ViewportHeight;
			
			try
			{
				NavigationParameters parms = new NavigationParameters();
				if (NavigationService.ShowVideoExport(null, parms) == true)
				{
					var quality	= Convert.ToInt32(parms["Quality"]);
					// The dialog fills parms with Quality and Encoder. A missing or wrong-typed
					// encoder throws and ends in the logged alert below.
					var encoder	= parms["Encoder"] as System.Nullable<SharpAvi.FourCC> ?? throw new Exception("Codec not valid");
					
					Mouse.OverrideCursor = Cursors.Wait;
					
					// The viewport is adjusted with VMUtils.RoundUp(…, 4) before the recorder is
					// created with those dimensions. The movie frame rate is AnimationSpeed.
					GraphView.GraphicsEngine.ViewportWidth		= VMUtils.RoundUp(GraphView.GraphicsEngine.ViewportWidth, 4);
					GraphView.GraphicsEngine.ViewportHeight		= VMUtils.RoundUp(GraphView.GraphicsEngine.ViewportHeight, 4);
					
					using (SharpAviRecorder movieWriter	= new SharpAviRecorder(fileName, encoder, quality, GraphView.GraphicsEngine.ViewportWidth, GraphView.GraphicsEngine.ViewportHeight, Convert.ToDecimal(AnimationSpeed)))
					{
						GraphView.PauseAnimation();
						
						var structures	= Structures;
						var selection	= GraphView.PrimarySelection;
						// Each frame is rendered alone after being made visible for the capture.
						// Its previous visibility is then restored, so the on-screen animation
						// state is kept.
						foreach (var s in structures)
						{
							var visible	= s.Visible;
							s.Visible	= true;
							
							var img = GraphView.GraphicsEngine.ImageForExport(new[] { s }, s.PlotSpecs, 1, false);
							
							s.Visible	= visible;
							movieWriter.WriteFrame(img);
						}

						GraphView.PauseAnimation();
						GraphView.DrawAnnotations();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Instance.ErrorFormat("OnExportVibrationMovieCommand Exception: {0}", e);
				DisplayMessage.ShowAlert("Error", "There was an unexpected error exporting the movie, check the log for more information.");
			}
			finally
			{
				GraphView.GraphicsEngine.ViewportWidth	= width;
				GraphView.GraphicsEngine.ViewportHeight	= height;
				Mouse.OverrideCursor					= null;
			}
		}
		
		/// <summary>
		/// A plane normal is first turned into a lattice vector through the direct metric tensor.
		/// Both paths then build an orientation with the given vertical and apply it to all frames.
		/// </summary>
		private void OnSetViewDirectionCommand(CMVector viewDn, CMVector vertDn, bool normalPlane)
		{
			if (normalPlane)
			{
				ApplyViewDirectionWithPlaneNormal(viewDn, vertDn);
			}
			else
			{
				ApplyViewDirectionWithLatticeVector(viewDn, vertDn);
			}
		}

		private void ApplyViewDirectionWithLatticeVector(CMVector viewDn, CMVector vertDn)
		{
			var dm		= SourceCrystalNoSymmetry.DirectMetricTensor;
			var newOri	= CMMatrixMath.OrientationMatrixWithVertical(dm, viewDn, vertDn);
			
			SynchronizeOrientationMatrix(newOri);
		}

		private void ApplyViewDirectionWithPlaneNormal(CMVector norm, CMVector vertDn)
		{
			var dm		= SourceCrystalNoSymmetry.DirectMetricTensor;
			
			var viewDn	= CMVectorMath.LatticeVectorFromPlane(norm, dm);
			var newOri	= CMMatrixMath.OrientationMatrixWithVertical(dm, viewDn, vertDn);
			
			SynchronizeOrientationMatrix(newOri);
		}

		/// <summary>
		/// All frames get the same orientation so the animation does not jump between views.
		/// </summary>
		private void SynchronizeOrientationMatrix(CMMatrix newOriMat)
		{
			foreach (var structure in Structures ?? Enumerable.Empty<CMStructure>())
			{
				structure.ApplyOrientationMatrix(newOriMat, true, true);
			}

			GraphView.Draw(false);
		}
		
		
		// MARK: - IDisposable Support
		
		public void Dispose()
		{
			GraphView.StopAnimation();
			if (GraphView.IsAutoRotating) GraphView.AutoRotate();
		}
		
		/// <summary>
		/// Interpolates linearly along the path: start (0,0,0), end (0,0,0.5) and cursor 0.4 give
		/// (0,0,0.2). A cursor outside 0..1 is logged and gives the zero vector.
		/// </summary>
		private CMVector WaveVectorAtCursor()
		{
			var arrStart = new CMVector(StartX, StartY, StartZ);
			var arrEnd   = new CMVector(EndX, EndY, EndZ);
			
			var x = PlotView.XCursor;
			if (x < 0 || x > 1)
			{
				Logger.Instance.Debug("cursor out of range");
				return CMVectorMath.ZeroVector();
			}
			
			var v1 = CMVectorMath.CopyWithScale(arrStart, 1 - x);
			var v2 = CMVectorMath.CopyWithScale(arrEnd, x);
			return CMVectorMath.Add(v1, v2);
		}
	}
}
