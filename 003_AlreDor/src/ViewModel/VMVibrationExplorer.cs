/*
 * Backs a window that animates one molecule's vibrational modes and draws its simulated infrared
 * spectrum. Init clones the chosen structure, takes its mode list, builds the spectrum plot and
 * starts the frame animation. After that, each property setter calls a matching On...Changed
 * handler that recomputes the spectrum with LoadSpectrum, rebuilds the animation frames with
 * StartAnimation, or restyles the first plot. Mode frequencies are stored in whatever units are
 * selected, so every width or margin kept in wavenumbers is converted before it is compared with
 * them. The Updating flag makes the handlers do nothing while the constructor assigns defaults,
 * before the plot data, graph view frames and molecule exist. Toolbar entries and ICommand
 * properties route buttons to these handlers and to exports of a text data file and an AVI movie.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using AutoMapper;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using System.IO.Compression;
using System.ComponentModel;
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Timers;
using System.Collections.Concurrent;
using System.Windows.Xps.Packaging;
using System.Globalization;


using Xceed.Wpf.Toolkit;

using SharpAvi;
using CMUtils;
using CMUtils.Internal;

using AlreDor.Model;
using AlreDor.Utils;

using Prism.Ioc;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;

using MelteVan;
using AlreDor.Services;
using System.Windows.Threading;

namespace AlreDor.ViewModel
{
	public partial class VMVibrationExplorer : INotifyPropertyChanged, IDisposable
	{
		#region CONSTANTS
		/// <summary>
		/// Multiplying a frequency in wavenumbers by this gives milli-electronvolts; 1600 cm⁻¹
		/// becomes about 198.37 meV.
		/// </summary>
		const double kWavenumbersToMilliEV = 0.123984193;
		/// <summary>
		/// Multiplying a frequency in wavenumbers by this gives terahertz; 1000 cm⁻¹ becomes about
		/// 29.98 THz.
		/// </summary>
		const double kWavenumbersToTerahertz = 0.0299792458;

		const double kGraphViewMinHeight = 100.0;
		const double kGraphViewMinWidth = 200.0;
		const double kPlotViewMinHeight = 150.0;

		/// <summary>
		/// Unit suffixes shown on the plot axis, in peak labels and in UnitFormat; the wavenumber
		/// one is "cm" followed by a superscript minus and a superscript one.
		/// </summary>
		const string CMWavenumbersSuffix = "cm\u207B\u00B9";
		const string CMTerahertzSuffix = "THz";
		const string CMMilliEVSuffix = "meV";
		
		/// <summary>
		/// Number of evenly spaced samples in every computed spectrum curve.
		/// </summary>
		const int kNumProfilePoints = 2000;
		/// <summary>
		/// How far either side of a peak centre its shape is evaluated, in multiples of the peak
		/// width; pseudo-Voigt peaks use the Lorentzian reach too.
		/// </summary>
		const double kLorentzianTail = 20;
		const double kGaussianTail = 5;
		#endregion

		#region VVMVibrationExplorer
		/// <summary>
		/// The clone built by Init; every animation frame is cloned from it, and its mode list is
		/// the one plotted.
		/// </summary>
		CMMolecule molecule;
		public CMMolecule SourceMolecule 
		{
			get { return molecule; }
			set
			{
				if( Object.Equals( molecule, value ) )
					return;
				molecule = value;
				OnPropertyChanged( CMObservableProperties.SourceMoleculeProperty );
			}
		}
		
		List<CMVibration> vibs;
		/// <summary>
		/// After Init this list holds the same CMVibration objects as SourceMolecule.Vibrations, so
		/// the in-place unit conversion changes the molecule's modes as well.
		/// </summary>
		public List<CMVibration> Vibrations
		{
			get { return vibs; }
			set
			{
				if( Object.Equals( Vibrations, value ) )
					return;
				vibs = value;
				OnPropertyChanged( CMObservableProperties.VibrationsProperty );
			}
		}
		
		double rotAngle;
		public double RotatorAngle
		{
			get { return rotAngle; }
			set {
				if( rotAngle == value )
					return;
				rotAngle = value;
				OnPropertyChanged( CMObservableProperties.RotatorAngleProperty );
			}
		}
		
		/// <summary>
		/// Multiplier applied to every eigenvector displacement when frames are built; changing it
		/// rebuilds the animation.
		/// </summary>
		double scaleFactor;
		public double ScaleFactor
		{
			get { return scaleFactor; }
			set
			{
				if( scaleFactor == value )
					return;
				scaleFactor = value;
				OnScaleFactorChanged();
				OnPropertyChanged( CMObservableProperties.ScaleFactorProperty );
			}
		}
		
		/// <summary>
		/// Frames per second, both for the on-screen animation and for exported movies;
		/// OnAnimationSpeedChanged turns it into a per-frame delay.
		/// </summary>
		double animationSpeed;
		public double AnimationSpeed
		{
			get { return animationSpeed; }
			set
			{
				if( animationSpeed == value )
					return;
				animationSpeed = value;
				OnAnimationSpeedChanged();
				OnPropertyChanged( CMObservableProperties.AnimationSpeedProperty );
			}
		}
		
		CMFrequencyUnits frequencyUnits;
		public CMFrequencyUnits FrequencyUnits
		{
			get { return frequencyUnits; }
			set
			{
				if( frequencyUnits == value )
					return;
				frequencyUnits = value;
				// These two notifications go out before OnFrequencyUnitsChanged converts the
				// frequencies; the conversion then assigns a fresh Vibrations list, which notifies
				// again.
				OnPropertyChanged( CMObservableProperties.VibrationsProperty );
				OnPropertyChanged( CMObservableProperties.FrequencyUnitsStringProperty );				
				OnFrequencyUnitsChanged();
				OnPropertyChanged( CMObservableProperties.FrequencyUnitsProperty );
			}
		}
		
		/// <summary>
		/// Number of frames in one vibration cycle; 20 frames step the phase by 18 degrees each.
		/// </summary>
		int numFrames;
		public int NumFrames
		{
			get { return numFrames; }
			set
			{
				if( numFrames == value )
					return;
				numFrames = value;
				OnNumFramesChanged();
				OnPropertyChanged( CMObservableProperties.NumFramesProperty );
			}
		}
		
		CMPeakWidth peakWidth;
		public CMPeakWidth PeakWidth
		{
			get { return peakWidth; }
			set {
				if( peakWidth == value )
					return;
				peakWidth = value;
				OnPropertyChanged( CMObservableProperties.PeakWidthProperty );
			}
		}
		
		/// <summary>
		/// Peak width kept in wavenumbers whatever the display units; every use converts it with
		/// ConvertFrequencyInWavenumbersToCurrentUnits first.
		/// </summary>
		double peakWidthWavenumbers;
		public double PeakWidthWavenumbers
		{
			get { return peakWidthWavenumbers; }
			set
			{
				if( peakWidthWavenumbers == value )
					return;
				peakWidthWavenumbers = value;
				OnPeakWidthWavenumbersChanged();
				OnPropertyChanged( CMObservableProperties.PeakWidthWavenumbersProperty );
			}
		}
		
		bool invertXAxis;
		/// <summary>
		/// When true the spectrum's X axis runs from high to low frequency, and XMin holds the
		/// larger value throughout the plot code.
		/// </summary>
		public bool InvertSpectrumXAxis
		{
			get { return invertXAxis; }
			set
			{
				if( invertXAxis == value )
					return;
				invertXAxis = value;
				OnInvertSpectrumXAxisChanged();
				OnPropertyChanged( CMObservableProperties.InvertSpectrumXAxisProperty );
			}
		}
		
		bool invertYAxis;
		/// <summary>
		/// When true the spectrum is drawn as a normalised curve, 1 minus the scaled absorbance,
		/// labelled transmittance, instead of raw absorbance.
		/// </summary>
		public bool InvertSpectrumYAxis
		{
			get { return invertYAxis; }
			set
			{
				if( invertYAxis == value )
					return;
				invertYAxis = value;
				OnInvertSpectrumYAxisChanged();
				OnPropertyChanged( CMObservableProperties.InvertSpectrumYAxisProperty );
			}
		}
		
		/// <summary>
		/// Chooses the line shape and its reach in CalculateSpectrumForVibrations and
		/// PeakTailWidth.
		/// </summary>
		CMPeakType peakType;
		public CMPeakType PeakType
		{
			get { return peakType; }
			set
			{
				if( peakType == value )
					return;
				peakType = value;
				OnPeakTypeChanged();
				OnPropertyChanged( CMObservableProperties.PeakTypeProperty );
			}
		}

		MelteVan.CMDistancePlotView plotView;
		public MelteVan.CMDistancePlotView PlotView
		{
			get { return plotView; }
			set
			{
				if( Object.Equals( plotView, value ) )
					return;
				plotView = value;
				OnPropertyChanged( CMObservableProperties.PlotViewProperty );
			}
		}
		/// <summary>
		/// Init sets it to a one-item list; LoadSpectrum highlights SelectedVibration, not the
		/// items of this list.
		/// </summary>
		IList toDisplay;
		public IList SelectedVibrations
		{
			get { return toDisplay; }
			set
			{
				if( Object.Equals( toDisplay, value ) )
					return;
				toDisplay = value;
				OnPropertyChanged( CMObservableProperties.SelectedVibrationsProperty );
			}
		}
		CMVibration currentVibration;
		/// <summary>
		/// Changing it redraws the spectrum with the new highlighted peak and rebuilds the
		/// animation frames for that mode.
		/// </summary>
		public CMVibration SelectedVibration
		{
			get { return currentVibration; }
			set
			{
				if( Object.Equals( currentVibration, value ) )
					return;
				currentVibration = value;
				OnSelectedVibrationChanged();
				OnPropertyChanged( CMObservableProperties.SelectedVibrationProperty );
			}
		}
		/// <summary>
		/// Only widens the mode list column from 120 to 180 pixels; the spectrum is not touched.
		/// </summary>
		bool showTabulatedIntensities;
		public bool ShowTabulatedIntensities
		{
			get { return showTabulatedIntensities; }
			set
			{
				if( showTabulatedIntensities == value )
					return;
				showTabulatedIntensities = value;
				OnShowTabulatedIntensitiesChanged();
				OnPropertyChanged( CMObservableProperties.ShowTabulatedIntensitiesProperty );
			}
		}
		/// <summary>
		/// Composite format string for mode frequencies, such as "{0:0.00} cm⁻¹", built by
		/// SetFrequencyTitleString.
		/// </summary>
		string uf;
		public string UnitFormat
		{
			get { return uf; }
			private set
			{
				if( string.Equals( uf, value, StringComparison.Ordinal ) )
					return;
				uf = value;
				OnPropertyChanged( CMObservableProperties.UnitFormatProperty );
			}
		}
		
		/// <summary>
		/// Width, colour and fill are applied to the first plot, the full spectrum; LoadSpectrum
		/// also copies the width onto the highlighted peak.
		/// </summary>
		double graphLineWidth;
		public double GraphLineWidth
		{
			get { return graphLineWidth; }
			set
			{
				if( graphLineWidth == value )
					return;
				graphLineWidth = value;
				OnGraphLineWidthChanged();
				OnPropertyChanged( CMObservableProperties.GraphLineWidthProperty );
			}
		}
		
		/// <summary>
		/// Compared with object.Equals, so assigning a CMColor that compares equal does not restyle
		/// the plot.
		/// </summary>
		CMColor graphColour;
		public CMColor GraphColour
		{
			get { return graphColour; }
			set
			{
				if( object.Equals( graphColour, value ) )
					return;
				graphColour = value;
				OnGraphColourChanged();
				OnPropertyChanged( CMObservableProperties.GraphColourProperty );
			}
		}
		
		bool fill;
		public bool GraphFillFromZero
		{
			get { return fill; }
			set
			{
				if( fill == value )
					return;
				fill = value;
				OnGraphFillFromZeroChanged();
				OnPropertyChanged( CMObservableProperties.GraphFillFromZeroProperty );
			}
		}

		ICommand legend;
		public ICommand LegendCommand
		{
			get { return legend; }
			private set
			{
				if( Object.Equals( legend, value ) )
					return;
				legend = value;
				OnPropertyChanged( CMObservableProperties.LegendCommandProperty );
			}
		}

		ICommand movie;
		public ICommand SaveVibrationsMovieCommand
		{
			get { return movie; }
			private set
			{
				if( Object.Equals( movie, value ) )
					return;
				movie = value;
				OnPropertyChanged( CMObservableProperties.SaveVibrationsMovieCommandProperty );
			}
		}
		
		ICommand scaleToFit;
		public ICommand ScaleToFitCommand
		{
			get { return scaleToFit; }
			private set
			{
				if( Object.Equals( scaleToFit, value ) )
					return;
				scaleToFit = value;
				OnPropertyChanged( CMObservableProperties.ScaleToFitCommandProperty );
			}
		}
		
		ICommand zoomOut;
		public ICommand ZoomOutCommand
		{
			get { return zoomOut; }
			private set
			{
				if( Object.Equals( zoomOut, value ) )
					return;
				zoomOut = value;
				OnPropertyChanged( CMObservableProperties.ZoomOutCommandProperty );
			}
		}
		
		ICommand zoomIn;
		public ICommand ZoomInCommand
		{
			get { return zoomIn; }
			private set
			{
				if( Object.Equals( zoomIn, value ) )
					return;
				zoomIn = value;
				OnPropertyChanged( CMObservableProperties.ZoomInCommandProperty );
			}
		}
		
		ICommand axesCommand;
		public ICommand AxesCommand
		{
			get { return axesCommand; }
			private set
			{
				if( Object.Equals( axesCommand, value ) )
					return;
				axesCommand = value;
				OnPropertyChanged( CMObservableProperties.AxesCommandProperty );
			}
		}
		
		ICommand gridCommand;
		public ICommand GridCommand
		{
			get { return gridCommand; }
			private set
			{
				if( Object.Equals( gridCommand, value ) )
					return;
				gridCommand = value;
				OnPropertyChanged( CMObservableProperties.GridCommandProperty );
			}
		}

		ICommand modelCommand;
		public ICommand ModelCommand
		{
			get { return modelCommand; }
			private set
			{
				if( Object.Equals( modelCommand, value ) )
					return;
				modelCommand = value;
				OnPropertyChanged( CMObservableProperties.ModelCommandProperty );
			}
		}

		ICommand spectrum;
		public ICommand SpectrumCommand
		{
			get { return spectrum; }
			private set
			{
				if( Object.Equals( spectrum, value ) )
					return;
				spectrum = value;
				OnPropertyChanged( CMObservableProperties.SpectrumCommandProperty );
			}
		}
		
		ICommand xpsCommand;
		public ICommand SaveAsXPSCommand
		{
			get { return xpsCommand; }
			private set
			{
				if( Object.Equals( xpsCommand, value ) )
					return;
				xpsCommand = value;
				OnPropertyChanged( CMObservableProperties.SaveAsXPSCommandProperty );
			}
		}
		
		ICommand copyCommand;
		public ICommand CopyGraphicsCommand
		{
			get { return copyCommand; }
			private set
			{
				if( Object.Equals( copyCommand, value ) )
					return;
				copyCommand = value;
				OnPropertyChanged( CMObservableProperties.CopyGraphicsCommandProperty );
			}
		}
		
		ICommand plotTitle;
		public ICommand TitleCommand
		{
			get { return plotTitle; }
			private set
			{
				if( Object.Equals( plotTitle, value ) )
					return;
				plotTitle = value;
				OnPropertyChanged( CMObservableProperties.TitleCommandProperty );
			}
		}
		
		ICommand gridLinesCommand;
		public ICommand GridLinesCommand
		{
			get { return gridLinesCommand; }
			private set
			{
				if( Object.Equals( gridLinesCommand, value ) )
					return;
				gridLinesCommand = value;
				OnPropertyChanged( CMObservableProperties.GridLinesCommandProperty );
			}
		}
		
		ICommand cursorCommand;
		public ICommand CursorCommand
		{
			get { return cursorCommand; }
			private set
			{
				if( Object.Equals( cursorCommand, value ) )
					return;
				cursorCommand = value;
				OnPropertyChanged( CMObservableProperties.CursorCommandProperty );
			}
		}
		
		ICommand exportCommand;
		public ICommand ExportDataCommand
		{
			get { return exportCommand; }
			private set
			{
				if( Object.Equals( exportCommand, value ) )
					return;
				exportCommand = value;
				OnPropertyChanged( CMObservableProperties.ExportDataCommandProperty );
			}
		}

		ICommand spin;
		public ICommand SpinCommand
		{
			get { return spin; }
			private set
			{
				if( Object.Equals( spin, value ) )
					return;
				spin = value;
				OnPropertyChanged( CMObservableProperties.SpinCommandProperty );
			}
		}

		/// <summary>
		/// Toggled by OnSpinCommand to track whether this class has turned graph view auto-rotation
		/// on.
		/// </summary>
		bool autoRotate;
		public bool AutoRotate
		{
			get { return autoRotate; }
			set
			{
				if( autoRotate == value )
					return;
				autoRotate = value;
				OnPropertyChanged( CMObservableProperties.AutoRotateProperty );
			}
		}
		
		bool showSpin;
		public bool ShowSpinPopup
		{
			get { return showSpin; }
			set
			{
				if( showSpin == value )
					return;
				showSpin = value;
				OnPropertyChanged( CMObservableProperties.ShowSpinPopupProperty );
			}
		}

		bool showList;
		public bool ShowVibrations
		{
			get { return showList; }
			set
			{
				if( showList == value )
					return;
				showList = value;
				OnPropertyChanged( CMObservableProperties.ShowVibrationsProperty );
			}
		}

		/// <summary>
		/// Width of the mode list column; OnShowTabulatedIntensitiesChanged switches it between 120
		/// and 180.
		/// </summary>
		GridLength modesWidth;
		public GridLength ModesWidth
		{
			get { return modesWidth; }
			set
			{
				if( modesWidth == value )
					return;
				modesWidth = value;
				OnPropertyChanged( CMObservableProperties.ModesWidthProperty );
			}
		}
		
		bool showSpectrum;
		public bool ShowSpectrum
		{
			get { return showSpectrum; }
			set
			{
				if( showSpectrum == value )
					return;
				showSpectrum = value;
				OnPropertyChanged( CMObservableProperties.ShowSpectrumProperty );
			}
		}

		bool showInspector;
		public bool ShowInspector
		{
			get { return showInspector; }
			set
			{
				if( showInspector == value )
					return;
				showInspector = value;
				OnPropertyChanged( CMObservableProperties.ShowInspectorProperty );
			}
		}
		
		bool showLegend;
		public bool ShowLegend
		{
			get { return showLegend; }
			set
			{
				if( showLegend == value )
					return;
				showLegend = value;
				OnPropertyChanged( CMObservableProperties.ShowLegendProperty );
			}
		}
		
		bool showRotator;
		public bool ShowRotator
		{
			get { return showRotator; }
			set
			{
				if( showRotator == value )
					return;
				showRotator = value;
				OnPropertyChanged( CMObservableProperties.ShowRotatorProperty );
			}
		}
		
		bool showView;
		public bool ShowViewDirection
		{
			get { return showView; }
			set
			{
				if( showView == value )
					return;
				showView = value;
				OnPropertyChanged( CMObservableProperties.ShowViewDirectionProperty );
			}
		}
		#endregion
		
		/// <summary>
		/// Also notifies CurrentCrystalProperty because CurrentCrystal is read through
		/// GraphView.PrimarySelection.
		/// </summary>
		VMGraphView graphView;
		public VMGraphView GraphView
		{
			get { return graphView; }
			private set
			{
				if( Object.Equals( graphView, value ) )
					return;
				graphView = value;
				OnPropertyChanged( CMObservableProperties.CurrentCrystalProperty );
				OnPropertyChanged( CMObservableProperties.GraphViewProperty );
			}
		}
		
		MelteVan.CMToolbar toolbar;
		public MelteVan.CMToolbar Toolbar
		{
			get { return toolbar; }
			private set
			{
				if( Object.Equals( toolbar, value ) )
					return;
				toolbar = value;
				OnPropertyChanged( CMObservableProperties.ToolbarProperty );
			}
		}
		
		/// <summary>
		/// Same object as SourceMolecule after Init; the Axes and Grid commands can execute only
		/// once it is set.
		/// </summary>
		CMStructure primarySelection;
		public CMStructure PrimarySelection
		{
			get { return primarySelection; }
			private set
			{
				if( Object.Equals( primarySelection, value ) )
					return;
				primarySelection = value;
				OnPropertyChanged( CMObservableProperties.PrimarySelectionProperty );
			}
		}

		VMRotator rotator;
		public VMRotator VMRotator
		{
			get { return rotator; }
			private set
			{
				if( Object.Equals( rotator, value ) )
					return;
				rotator = value;
				OnPropertyChanged( CMObservableProperties.VMRotatorProperty );
			}
		}
		
		VMSpin vmSpin;
		public VMSpin VMSpin
		{
			get { return vmSpin; }
			private set
			{
				if( Object.Equals( vmSpin, value ) )
					return;
				vmSpin = value;
				OnPropertyChanged( CMObservableProperties.VMSpinProperty );
			}
		}

		VMVibrationsViewDirection viewDirection;
		public VMVibrationsViewDirection VMViewDirection
		{
			get { return viewDirection; }
			private set
			{
				if( Object.Equals( viewDirection, value ) )
					return;
				viewDirection = value;
				OnPropertyChanged( CMObservableProperties.VMViewDirectionProperty );
			}
		}

		private CMCrystal CurrentCrystal { get { return GraphView.PrimarySelection as CMCrystal; } }
		/// <summary>
		/// While true the On...Changed handlers return at once, which lets the constructor assign
		/// defaults before the plot data, frames and molecule exist;
		/// OnShowTabulatedIntensitiesChanged does not check it.
		/// </summary>
		private bool Updating;
		private IDisplayMessage DisplayMessage;
		private INavigationService NavigationService;
		/// <summary>
		/// Units the stored frequencies are currently expressed in; OnFrequencyUnitsChanged
		/// converts from these to the new units and then updates this field.
		/// </summary>
		private CMFrequencyUnits OldFrequencyUnits;
		/// <summary>
		/// The animation frames from the latest GenerateStructuresForVibration; null until frames
		/// are first built.
		/// </summary>
		private List<CMStructure> Structures;
		private IEventAggregator EventAggregator;
		private LegendEvent LegendEvent;
		private VMStructure SourceStructure;
		private VMLegend Legend;
		private string FrequencyUnitsString { get { return StringForFrequencyUnits( FrequencyUnits ); } }

		/// <summary>
		/// Loaded once on first use and shared by every instance of this class.
		/// </summary>
		readonly static Lazy<CMUtils.Preferences<CMPreferences>> LazyPreferences = new Lazy<CMUtils.Preferences<CMPreferences>>( () => Preferences<CMPreferences>.Load( false ) );
		
		private static Preferences<CMPreferences> Preferences { get { return LazyPreferences.Value; } }

		private static CMPreferences UserPreferences { get { return Preferences.UserPreferences; } }

		public VMVibrationExplorer()
		{
			// At design time the services are not resolved from the container.
			if( !System.ComponentModel.DesignerProperties.GetIsInDesignMode( new DependencyObject() ) )
			{
				DisplayMessage = ContainerLocator.Container.Resolve<IDisplayMessage>();
				NavigationService = ContainerLocator.Container.Resolve<INavigationService>();
				EventAggregator = ContainerLocator.Container.Resolve<IEventAggregator>();
			}
			// The lambdas read PlotView, GraphView and PrimarySelection only when run, so the
			// commands can be created before those objects exist.
			LegendCommand = new DelegateCommand( () => GraphView.Legend.ShowLegend = !GraphView.Legend.ShowLegend );
			SaveVibrationsMovieCommand = new DelegateCommand( () => VMUtils.CheckCommandDemoVersion( OnExportVibrationMovieCommand ) );
			ScaleToFitCommand = new DelegateCommand( () => { AutoScaleSpectrumXY(); } );
			ZoomOutCommand = new DelegateCommand( () => { PlotView.ZoomOut(); } );
			ZoomInCommand = new DelegateCommand( () => { PlotView.ZoomIn(); } );
			// The second delegate is the can-execute check, so the axes and grid toggles stay
			// disabled until Init sets PrimarySelection.
			AxesCommand = new DelegateCommand( () => PrimarySelection.Axes.Show = !PrimarySelection.Axes.Show, () => PrimarySelection != null );
			GridCommand = new DelegateCommand( () => PrimarySelection.PlotSpecs.ShowGrid = !PrimarySelection.PlotSpecs.ShowGrid, () => PrimarySelection != null );
			ModelCommand = new DelegateCommand<CMModelType?>( OnModelCommand );
			LegendEvent = EventAggregator.GetEvent<LegendEvent>();
			SpectrumCommand = new DelegateCommand( () => ShowSpectrum = false );
			SaveAsXPSCommand = new DelegateCommand( () => PlotView.SaveAsXPS() );
			CopyGraphicsCommand = new DelegateCommand( () => PlotView.CopyToClipboard() );
			TitleCommand = new DelegateCommand( () => { PlotView.ShowPlotTitle = !PlotView.ShowPlotTitle; PlotView.InvalidateVisual(); } );
			GridLinesCommand = new DelegateCommand( () => { PlotView.ShowGrid = !PlotView.ShowGrid; PlotView.InvalidateVisual(); } );
			CursorCommand = new DelegateCommand( () => { PlotView.ShowCursor = !PlotView.ShowCursor; PlotView.InvalidateVisual();  } );
			ExportDataCommand = new DelegateCommand( () => PlotView.ExportData() );

			// The defaults below go through the public setters; with Updating true their handlers
			// skip work that needs a loaded molecule.
			this.Updating = true;
			
			PlotView = new MelteVan.CMDistancePlotView();
			PlotView.DoubleClickAtPointEvent += PlotView_DoubleClickAtPointEvent;

			ScaleFactor = 0.5;
			AnimationSpeed = 30;
			// OldFrequencyUnits starts in wavenumbers and Init converts nothing, so Init expects
			// the molecule's frequencies in wavenumbers.
			FrequencyUnits = OldFrequencyUnits = CMFrequencyUnits.kFrequencyUnitsWavenumbers;
			NumFrames = 20;
			PeakWidthWavenumbers = UserPreferences.VibrationalSpectraPeakWidth;
			InvertSpectrumXAxis = UserPreferences.VibrationalSpectraInvertXAxis;
			InvertSpectrumYAxis = UserPreferences.VibrationalSpectraInvertYAxis; 
			PeakType = UserPreferences.VibrationalSpectraPeakType;
			ShowTabulatedIntensities = false;
			GraphLineWidth = 1;
			GraphFillFromZero = false;
			GraphColour = new CMUtils.CMColor( 1, 0, 0, 1 );
			RotatorAngle = 90;
			SpinCommand = new DelegateCommand<bool?>( OnSpinCommand );
			
			// Built after SaveVibrationsMovieCommand is assigned, because the Output menu reuses
			// that command object.
			BuildToolbar();

			// Default UI settings
			ShowVibrations = true;
			ModesWidth = new GridLength( 120 );
			ShowSpectrum = true;
			AutoRotate = false;
			ShowInspector = true;
			// VMRotator and VMSpin are bound to this graph view, and the view direction object
			// calls back into SetViewDirection.
			GraphView = new VMGraphView();
			VMRotator = new VMRotator( GraphView );
			VMSpin = new VMSpin( GraphView );
			VMViewDirection = new VMVibrationsViewDirection( SetViewDirection );

			// From here on every setter runs its handler, so later changes need SourceMolecule,
			// Vibrations and the frames to be in place.
			this.Updating = false;
		}
		
		/// <summary>
		/// Requires a structure that is a CMMolecule with at least one vibration, since the clone
		/// is cast and Vibrations.Last() is called. legend may be null; it is wrapped in a new
		/// VMLegend either way.
		/// </summary>
		public void Init( VMStructure selectedStructure, VMLegend legend = null )
		{
			// Works on a clone of the caller's structure; PrimarySelection and SourceMolecule are
			// the same object afterwards.
			PrimarySelection = SourceMolecule = (CMMolecule)selectedStructure.Structure.Clone();
			SourceStructure = new VMStructure( PrimarySelection );
			SourceStructure.Selected = true;
			SourceStructure.Structure.ShowSurface = false;
			GraphView.SetLegend( Legend = new VMLegend( legend ) );

			Vibrations = SourceMolecule.Vibrations;
			VMViewDirection.Structure = SourceMolecule;
			
			// UnitFormat is set before the selection below so the mode list is formatted in the
			// right units from the start.
			SetFrequencyTitleString();
			// The last mode is selected first; with Updating false the SelectedVibration setter
			// already runs LoadSpectrum and StartAnimation here.
			SelectedVibrations = new List<CMVibration>() { Vibrations.Last() };
			SelectedVibration = Vibrations.Last();
			// Then sets the title and the axis ranges and reloads the spectrum within them.
			CreateSpectrumPlot();
			// Clears the source molecule's plot scale; StartAnimation falls back to it only when
			// no frame from the previous build is visible.
			SourceMolecule.PlotSpecs.Scale = 0;

			StartAnimation();
		}

		/// <summary>
		/// Order matters: frequencies are converted and OldFrequencyUnits moved before the title
		/// string and spectrum, which read the new units, and the autoscale then fits the axes to
		/// the rescaled x values.
		/// </summary>
		void OnFrequencyUnitsChanged()
		{
			if( Updating )
				return;
			ConvertModeFrequenciesFrom( OldFrequencyUnits, FrequencyUnits );
			OldFrequencyUnits = FrequencyUnits;
			SetFrequencyTitleString();
			LoadSpectrum();
			AutoScaleSpectrumXY();
		}

		void OnSelectedVibrationChanged()
		{
			if( Updating )
				return;
			LoadSpectrum();
			StartAnimation();
		}

		/// <summary>
		/// Selects the mode whose frequency is nearest the double-clicked X value, in the current
		/// units. Example: with modes at 1000 and 1030, a click at 1012 gives a nearest gap of 12,
		/// which is not under 10, so nothing changes; a click at 1005 selects the mode at 1000.
		/// </summary>
		void PlotView_DoubleClickAtPointEvent( object sender, Point e )
		{
			Point pt = e;
			CMVibration nearvib = null;
			double mindiff = double.MaxValue;
			foreach( CMVibration vib in Vibrations )
			{
				double diff = Math.Abs( vib.Frequency - pt.X );
				if( diff < mindiff )
				{
					mindiff = diff;
					nearvib = vib;
				}
			}
			if( mindiff < 10.0 )
			{
				// The cursor is hidden before the selection change, which reloads the spectrum and
				// restarts the animation.
				PlotView.ShowCursor = false;
				SelectedVibration = nearvib;
			}
		}
		
		void OnScaleFactorChanged()
		{
			if( Updating )
				return;
			StartAnimation();
		}

		void OnNumFramesChanged()
		{
			if( Updating )
				return;
			StartAnimation();
		}
		
		void OnAnimationSpeedChanged()
		{
			if( Updating )
				return;
			// Seconds per frame; 30 frames per second gives about 0.0333 s.
			var delay = 1.0 / AnimationSpeed;
			GraphView.SetAnimationFrameDelay( delay );
			StartAnimation();
		}
		
		void OnInvertSpectrumXAxisChanged()
		{
			if( Updating )
				return;
			
			// Swaps the view range and its limits so the zoomed region stays the same but reads in
			// the other direction; LoadSpectrum then resets the limits from FrequencyRange in the
			// new order.
			double max = PlotView.XMax;
			PlotView.XMax = PlotView.XMin;
			PlotView.XMin = max;
			
			max = PlotView.XMaxLimit;
			PlotView.XMaxLimit = PlotView.XMinLimit;
			PlotView.XMinLimit = max;
			
			LoadSpectrum();
			
			PlotView.InvalidateVisual();
		}
		
		void OnInvertSpectrumYAxisChanged()
		{
			if( Updating )
				return;
			// Rescales only Y, since the normalised curve and the raw absorbance curve have
			// different heights.
			LoadSpectrum();
			AutoScaleSpectrumY();
			PlotView.InvalidateVisual();
		}
		
		void OnPeakWidthWavenumbersChanged()
		{
			if( Updating )
				return;
			LoadSpectrum();
			PlotView.InvalidateVisual();
		}
		
		void OnPeakTypeChanged()
		{
			if( Updating )
				return;
			LoadSpectrum();
			PlotView.InvalidateVisual();
		}
		
		void OnGraphLineWidthChanged()
		{
			if( Updating )
				return;
			
			// Only the first plot, the full spectrum, is restyled; the highlighted peak keeps the
			// colour LoadSpectrum gives it. No plot exists before the first LoadSpectrum, hence
			// the null check.
			CMPlot plot = PlotView.Plots.FirstOrDefault();
			if( plot != null )
			{
				plot.LineWidth = GraphLineWidth;
				PlotView.InvalidateVisual();
			}
		}
		
		void OnGraphColourChanged()
		{
			if( Updating )
				return;
			
			CMPlot plot = PlotView.Plots.FirstOrDefault();
			if( plot != null )
			{
				plot.Color = GraphColour.Clone();
				// The full spectrum's labels follow the plot colour, as LoadSpectrum sets them.
				foreach( CMPlotLabel lbl in plot.Labels )
				{
					lbl.Color = GraphColour.Clone();
				}
				PlotView.InvalidateVisual();
			}
		}
		
		void OnGraphFillFromZeroChanged()
		{
			if( Updating )
				return;
			
			CMPlot plot = PlotView.Plots.FirstOrDefault();
			if( plot != null )
			{
				plot.FillFromZero = GraphFillFromZero;
				PlotView.InvalidateVisual();
			}
		}
		
		void OnShowTabulatedIntensitiesChanged()
		{
			if( ShowTabulatedIntensities )
				ModesWidth = new GridLength( 180 );
			else
				ModesWidth = new GridLength( 120 );
		}
		
		void BuildToolbar()
		{
			Toolbar = new MelteVan.CMToolbar();
			// Static settings on CMToolbarItem, set before any item is created and applying to
			// every toolbar item.
			MelteVan.CMToolbarItem.ImageRoot = "/AlreDor;component";
			MelteVan.CMToolbarItem.ImagePrefix = "CM";
			
			Toolbar.AddItem( new MelteVan.CMToolbarItem() { Text = "Modes", ImagePath = "Sidebar",
				ExecuteCommand = new DelegateCommand( () => ShowVibrations = !ShowVibrations ), Alignment = HorizontalAlignment.Left } );
			
			Toolbar.AddItem( new MelteVan.CMToolbarItem() { Text = "Spectrum", ImagePath = "Log", Alignment = HorizontalAlignment.Left,
				ExecuteCommand = new DelegateCommand( () => ShowSpectrum = !ShowSpectrum ) } );
			
			Toolbar.AddItem( new CMToolbarViewDirectionItem() { IsGrouped = false, ExecuteCommand = new DelegateCommand( () => ShowViewDirection = !ShowViewDirection ) } );
			Toolbar.AddItem( new CMToolbarRotatorItem() { IsGrouped = false, ExecuteCommand = new DelegateCommand( () => ShowRotator = !ShowRotator ) } );
			Toolbar.AddItem( new CMToolbarSpinItem() { IsGrouped = false } );			
			
			// The Output menu sends the data and movie exports through
			// VMUtils.CheckCommandDemoVersion, while the spectrum image and data entries call the
			// plot directly.
			var mo = new MelteVan.CMToolbarContextualItem() { Text = "Output", Alignment = HorizontalAlignment.Right };
			mo.AddItem( "Vibration Movie...", SaveVibrationsMovieCommand );
			mo.AddItem( "Vibrations Data...", new DelegateCommand( () => VMUtils.CheckCommandDemoVersion( OnWriteVibrationsCommand ) ) );
			mo.AddItem( "Spectrum Image", new DelegateCommand( () => PlotView.SaveAsXPS() ) );
			mo.AddItem( "Spectrum Data", new DelegateCommand( () => PlotView.ExportData() ) );
			Toolbar.AddItem( mo );
			
			Toolbar.AddItem( new MelteVan.CMToolbarItem() { Text = "Inspector", ImagePath = "Inspector",
				Alignment = HorizontalAlignment.Right,
				ExecuteCommand = new DelegateCommand( () => ShowInspector = !ShowInspector ) } );
			// Called once all items have been added.
			Toolbar.CommitDefaultToolbar();
		}

		/// <summary>
		/// Returns the spectrum's x span in current units, from the lower end found below up to the
		/// last mode plus ten peak widths and a 50 cm⁻¹ margin. Example in wavenumbers with width
		/// 10: a last mode at 3000 gives xmax 3150, and a mode at index 6 with frequency 400 gives
		/// xmin 250. The last mode sets the upper end, so the list is expected in ascending
		/// frequency order, and it must not be empty.
		/// </summary>
		CMUtils.CMRange FrequencyRange()
		{
			double del = ConvertFrequencyInWavenumbersToCurrentUnits( 50.0 );
			double width = ConvertFrequencyInWavenumbersToCurrentUnits( PeakWidthWavenumbers );
			CMVibration vib = Vibrations.Last();
			double xmax = vib.Frequency + 10 * width + del;
			double xmin = 0;
			// The first six modes are skipped when looking for the lower end; with six or fewer
			// modes, or none from index 6 on with positive frequency, xmin stays 0. A lower end
			// below 0 is clamped to 0.
			for( int i = 6; i < Vibrations.Count; i++ )
			{
				CMVibration v = Vibrations[i];
				if( v.Frequency > 0 )
				{
					xmin = v.Frequency - 10 * width - del;
					if( xmin < 0 ) xmin = 0;
					break;
				}
			}
			
			return new CMRange( xmin, xmax );
		}
		
		/// <summary>
		/// Sets the title, plot type and initial view range from FrequencyRange, swapped when the X
		/// axis is inverted; the limits start equal to that view, and AutoScaleSpectrumXY then fits
		/// it to the computed curve.
		/// </summary>
		void CreateSpectrumPlot()
		{
			if( Vibrations == null || Vibrations.Count == 0 )
				return;
			
			PlotView.ShowGrid = true;
			PlotView.PlotTitle = string.Format( CultureInfo.InvariantCulture, "Vibrational Spectrum for {0}", SourceMolecule.Name );
			PlotView.ShowPlotTitle = false;
			PlotView.PlotType = CMPlotType.kPlotTypeArea;
			PlotView.ShowXAxisLabels = true;
			
			CMRange rng = FrequencyRange();
			if( InvertSpectrumXAxis )
			{
				PlotView.XMin = rng.Max;
				PlotView.XMax = rng.Min;
			}
			else
			{
				PlotView.XMin = rng.Min;
				PlotView.XMax = rng.Max;
			}
			PlotView.XMinLimit = PlotView.XMin;
			PlotView.XMaxLimit = PlotView.XMax;
			
			// Provisional Y range, replaced by the autoscale after loading.
			PlotView.YMin = 0.0;
			PlotView.YMax = 1.5;
			
			LoadSpectrum();
			AutoScaleSpectrumXY();
		}
		
		/// <summary>
		/// Rebuilds the plot list from scratch: the full spectrum of every mode, plus, when a mode
		/// with positive frequency is selected, a second curve for that mode alone over its own
		/// tail span with an arrowed label. In transmittance mode both curves are normalised with
		/// the full spectrum's extremes, so the highlighted peak lines up with the main curve.
		/// </summary>
		void LoadSpectrum()
		{
			if( Vibrations.Count == 0 )
				return;
			
			CMRange range = FrequencyRange();
			double xmin = 0;
			double xmax = 0;
			double yminn = 0;
			double ymaxx = 0;
			
			// When inverted, xmin holds the range maximum, so sampling runs from high to low
			// frequency with a negative step.
			if( InvertSpectrumXAxis )
			{
				xmin = range.Max;
				xmax = range.Min;
			}
			else
			{
				xmin = range.Min;
				xmax = range.Max;
			}
			// Limits are reset on every reload, so width or unit changes widen or narrow the
			// scrollable range.
			PlotView.XMinLimit = xmin;
			PlotView.XMaxLimit = xmax;
			PlotView.XAxisLabel = "Frequency";
			PlotView.XAxisUnits = FrequencyUnitsString;
			
			if( InvertSpectrumYAxis )
				PlotView.YAxisLabel = "Transmittance";
			else
				PlotView.YAxisLabel = "Absorbance";
			
			CMPlot infrared = new CMPlot();
			infrared.Title = SourceMolecule.Name;
			infrared.Visible = true;
			infrared.LineWidth = GraphLineWidth;
			infrared.Color = GraphColour;
			infrared.FillFromZero = GraphFillFromZero;
			infrared.FillFromBaseline = false;
			infrared.Opacity = 0.25;
			// yminn and ymaxx receive the curve's extremes, used below to normalise both curves in
			// transmittance mode.
			infrared.Points = CalculateSpectrumForVibrations( Vibrations, xmin, xmax, ref yminn, ref ymaxx );
			
			if( InvertSpectrumYAxis )
			{
				List<Point> xaxispoints = new List<Point>();
				foreach( Point point in infrared.Points )
				{
					// Example: with yminn 0 and ymaxx 4, a sample of 1 maps to 0.75 and the
					// tallest point to 0, so peaks dip from a baseline at 1.
					double relative = ( point.Y - yminn ) / ( ymaxx - yminn );
					xaxispoints.Add( new Point( point.X, 1.0 - relative ) );
				}
				infrared.Points = xaxispoints;
			}
			
			// Make sure there are no labels for vibrations with 0 frequency
			List<CMPlotLabel> labels = new List<CMPlotLabel>();
			foreach( CMVibration vib in Vibrations )
			{
				// 0.0001 is the cut-off for treating a frequency as zero; each remaining mode gets
				// an unlabelled marker at the curve's height there.
				if( vib.Frequency > 0.0001 )
				{
					CMPlotLabel lab = new CMPlotLabel();
					lab.DataPoint = new DataPoint( vib.Frequency, infrared.YValueAtX( vib.Frequency ) );
					lab.ShowArrowHead = false;
					lab.Alignment = CMLabelAlignment.Float;
					lab.Color = GraphColour.Clone();
					labels.Add( lab );
				}
			}
			infrared.Labels = labels;
			


			// Don't show peak unless we have to
			bool show = false;
			// A one-item list, so firstvib and lastvib below are the same mode and the span is its
			// frequency plus or minus one tail width.
			var vibs = new List<CMVibration>(){ SelectedVibration };
			foreach( CMVibration vib in vibs )
			{
				if( vib != null && vib.Frequency > 0.0001 )
				{
					show = true;
					break;
				}
			}
			if( show )
			{
			
			CMPlot threshold = new CMPlot();
			var firstvib = vibs.First();
			var lastvib = vibs.Last();
			double thxmin = firstvib.Frequency - PeakTailWidth();
			double thxmax = lastvib.Frequency + PeakTailWidth();
			// Title such as "1234.568 cm⁻¹", formatted with invariant culture and three decimals.
			threshold.Title = string.Format( CultureInfo.InvariantCulture, "{0:F3} {1}", firstvib.Frequency, FrequencyUnitsString );
				
			threshold.Visible = true;
			threshold.Color = new CMColor( 0, 0, 1, 1 );
			threshold.LineWidth = GraphLineWidth;
			threshold.FillFromBaseline = true;
			double thyminn = 0;
			double thymaxx = 0;
			// The normalisation below uses the full spectrum's yminn and ymaxx, not this curve's
			// extremes, so both curves share one scale.
			threshold.Points = CalculateSpectrumForVibrations( vibs, thxmin, thxmax, ref thyminn, ref thymaxx );
				
			labels = new List<CMPlotLabel>();
			foreach( CMVibration vib in vibs )
			{
				var lab = new CMPlotLabel();
				lab.Color = threshold.Color.Clone();
				lab.DataPoint = new DataPoint( vib.Frequency, threshold.YValueAtX( vib.Frequency ) );
				lab.Text = string.Format( CultureInfo.InvariantCulture, "{0:F1} {1}", vib.Frequency, FrequencyUnitsString );
				lab.ShowArrowHead = true;
				lab.Alignment = CMLabelAlignment.Top;
				// In transmittance mode the label point moves to the normalised height and the
				// label sits below it, where the peak dips.
				if( InvertSpectrumYAxis )
				{
					var relative = ( lab.DataPoint.Y - yminn ) / ( ymaxx - yminn );
					lab.DataPoint.Y = 1.0 - relative;
					lab.Alignment = CMLabelAlignment.Bottom;
				}
				else
				{
					lab.Alignment = CMLabelAlignment.Top;
				}
				labels.Add( lab );
			}
			threshold.Labels = labels;
				
			if( InvertSpectrumYAxis )
			{
				List<Point> xaxispoints = new List<Point>();
				foreach( Point point in threshold.Points )
				{
					double relative = ( point.Y - yminn ) / ( ymaxx - yminn );
					xaxispoints.Add( new Point( point.X, 1.0 - relative ) );
				}
				threshold.Points = xaxispoints;
			}
			
			// The highlighted peak is second, so FirstOrDefault in the style handlers still finds
			// the full spectrum.
			PlotView.Plots = new List<CMPlot>() { infrared, threshold };
			
			}
			else
			{
				PlotView.Plots = new List<CMPlot>() { infrared };
			}
			
			PlotView.InvalidateVisual();			
		}
		
		/// <summary>
		/// Unit-area Lorentzian centred on peakCentre with half width halfWidth; at the centre it
		/// gives 1/(π·halfWidth). eta is not read here; the parameter lets all three shapes fit the
		/// same delegate type.
		/// </summary>
		static double LorentzianBlock( double x, double peakCentre, double halfWidth, double eta )
		{
			return 1.0 / ( Math.PI * halfWidth * ( 1.0 + Math.Pow( ( x - peakCentre ) / halfWidth, 2.0 ) ) );
		}
		
		static double GaussianBlock( double x, double peakCentre, double halfWidth, double eta )
		{
			// arg is never positive, since the square is non-negative; values below -30 are
			// returned as 0 before Exp is called. At the centre the result is 0.4697186/halfWidth.
			var arg = -0.6931472 * Math.Pow( ( x - peakCentre ) / halfWidth, 2.0 );
			if( arg < -30 )
				return 0;
			if( arg > 40 )
				return 3E20;
			return 0.4697186 * Math.Exp( arg ) / halfWidth;
		}
		
		/// <summary>
		/// Weighted sum of the two shapes; CalculateSpectrumForVibrations passes eta 0.5, an even
		/// mix.
		/// </summary>
		static double PseudoVoigtBlock( double x, double peakCentre, double halfWidth, double eta )
		{
			return eta * LorentzianBlock( x, peakCentre, halfWidth, eta ) + ( 1.0 - eta ) * GaussianBlock( x, peakCentre, halfWidth, eta );
		}
		
		/// <summary>
		/// Distance from a peak centre beyond which its shape is not added, in current units.
		/// Example: width 10 cm⁻¹ gives 200 cm⁻¹ for Lorentzian or pseudo-Voigt peaks and 50 cm⁻¹
		/// for Gaussian; in terahertz the same width gives about 5.996 THz for Lorentzian.
		/// </summary>
		double PeakTailWidth()
		{
			double tail;
			if( PeakType == CMPeakType.kPeakTypeLorentzian || PeakType == CMPeakType.kPeakTypePseudoVoigt )
				tail = kLorentzianTail;
			else
				tail = kGaussianTail;
			double width = ConvertFrequencyInWavenumbersToCurrentUnits( PeakWidthWavenumbers );
			return width * tail;
		}
		
		/// <summary>
		/// Samples kNumProfilePoints points from xMin in steps of (xMax-xMin)/kNumProfilePoints,
		/// adds each mode's intensity times the chosen line shape within its tail span, and reports
		/// the curve's lowest and highest y through the ref parameters. xMin may exceed xMax, which
		/// gives a negative step.
		/// </summary>
		List<Point> CalculateSpectrumForVibrations( List<CMVibration> theVibrations, double xMin, double xMax, ref double yMinPtr, ref double yMaxPtr )
		{
			// Wavenumbers
			var step = ( xMax - xMin ) / kNumProfilePoints;
			double tail;
			// Any peak type not listed falls back to Gaussian.
			Func<double,double,double,double,double> blockf;
			switch( PeakType )
			{
				case CMPeakType.kPeakTypeLorentzian:
					tail = kLorentzianTail;
					blockf = LorentzianBlock;
					break;
				case CMPeakType.kPeakTypePseudoVoigt:
					tail = kLorentzianTail;
					blockf = PseudoVoigtBlock;
					break;
				case CMPeakType.kPeakTypeGaussian:
				default:
					tail = kGaussianTail;
					blockf = GaussianBlock;
					break;
			}
			double width = ConvertFrequencyInWavenumbersToCurrentUnits( PeakWidthWavenumbers );
			
			Point[] profile = new Point[2000];
			var x = xMin;
			for( int i = 0; i < kNumProfilePoints; i++ )
			{
				profile[i] = new Point( x, 0.0 );
				x += step;
			}
			
			double eta = 0.5f;
			foreach( CMVibration peak in theVibrations )
			{
				double xMinusWidth = peak.Frequency - width * tail;
				double xPlusWidth = peak.Frequency + width * tail;
				// Converts the tail span to sample indices. Example: xMin 250 and xMax 3150 give
				// step 1.45; a Gaussian peak at 1000 with width 10 spans 950 to 1050, so start is
				// 482 and end 551. With the axis inverted (xMin 3150, step -1.45) the indices come
				// out as 1517 and 1448, which the swap puts back in order.
				int start = (int)( ( xMinusWidth - xMin ) / step );
				int end = (int)( ( xPlusWidth - xMin ) / step );
				if( end < start )
				{
					int tmp = start;
					start = end;
					end = tmp;
				}
				// Indices are clamped to the array, so a peak partly outside the range adds only
				// the part inside, and one wholly outside adds nothing.
				if( end >= kNumProfilePoints )
					end = 1999;
				if( start < 0 )
					start = 0;
				for( int i = start; i < end; i++ )
				{
					// The mode's intensity scales the shape; a mode with zero intensity adds
					// nothing.
					double value = peak.InfraredIntensity * blockf( profile[i].X, peak.Frequency, width, eta );
					profile[i].Y += value;
				}
			}
			
			// All kNumProfilePoints samples are scanned, so both extremes are always set.
			double yMin = double.MaxValue;
			double yMax = double.MinValue;
			List<Point> retval = new List<Point>( kNumProfilePoints );
			for( int i = 0; i < kNumProfilePoints; i++ )
			{
				if( profile[i].Y < yMin )
					yMin = profile[i].Y;
				if( profile[i].Y > yMax )
					yMax = profile[i].Y;
				retval.Add( profile[i] );
			}
			yMinPtr = yMin;
			yMaxPtr = yMax;
			
			return retval;
		}
		
		/// <summary>
		/// Units not listed give "?".
		/// </summary>
		public static string StringForFrequencyUnits( CMFrequencyUnits theUnits )
		{
			string retval;
			switch( theUnits )
			{
				case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
					retval = CMWavenumbersSuffix;
					break;
				case CMFrequencyUnits.kFrequencyUnitsTerahertz:
					retval = CMTerahertzSuffix;
					break;
				case CMFrequencyUnits.kFrequencyUnitsMilliEV:
					retval = CMMilliEVSuffix;
					break;
				default:
					retval = "?";
					break;
			}
			return retval;
		}
		
		/// <summary>
		/// Decimal places are 2 for wavenumbers, 4 for terahertz and 3 for meV.
		/// </summary>
		void SetFrequencyTitleString()
		{
			string frequnitstr = FrequencyUnitsString;
			int precision = 2;
			switch( FrequencyUnits )
			{
				case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
					precision = 2;
					break;
				case CMFrequencyUnits.kFrequencyUnitsTerahertz:
					precision = 4;
					break;
				case CMFrequencyUnits.kFrequencyUnitsMilliEV:
					precision = 3;
					break;
			}
			// Example: terahertz gives "{0:0.0000} THz"; the doubled braces come out as single
			// ones.
			UnitFormat = string.Format( "{{0:0.{0}}} {1}", new string( '0', precision ), frequnitstr );
		}
		
		double ConvertFrequencyInWavenumbersToCurrentUnits( double frequency )
		{
			return ConvertFrequencyInWavenumbers( frequency, FrequencyUnits );
		}
		
		/// <summary>
		/// Factor 1 for wavenumbers and for any unit not listed.
		/// </summary>
		public static double ConvertFrequencyInWavenumbers( double frequency, CMFrequencyUnits theUnits )
		{
			double factor;
			switch( theUnits )
			{
				case CMFrequencyUnits.kFrequencyUnitsTerahertz:
					factor = kWavenumbersToTerahertz;
					break;
				case CMFrequencyUnits.kFrequencyUnitsMilliEV:
					factor = kWavenumbersToMilliEV;
					break;
				case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
				default:
					factor = 1.0;
					break;
			}
			
			return frequency * factor;
		}
		
		/// <summary>
		/// Returns the multiplier taking a value from oldUnits to newUnits, or 0 when the units are
		/// equal or the pair is not listed; ConvertModeFrequenciesFrom treats 0 as leave unchanged.
		/// Example: 1000 cm⁻¹ to meV uses 0.123984193, giving about 123.98 meV.
		/// </summary>
		public static double FactorToConvertFrequencyFromUnits( CMFrequencyUnits oldUnits, CMFrequencyUnits newUnits )
		{
			if( newUnits ==  oldUnits )
				return 0.0;
			double factor = 0;
			switch( oldUnits )
			{
				case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
					if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsMilliEV )
					{
						// Wavenumbers to milli eV
						factor = kWavenumbersToMilliEV;
					}
					else if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsTerahertz )
					{
						// Wavenumbers to terahertz
						factor = kWavenumbersToTerahertz;
					}
					break;
				case CMFrequencyUnits.kFrequencyUnitsTerahertz:
					if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsWavenumbers )
					{
						// Terahertz to wavenumbers
						factor = 33.356409519815204;
					}
					else if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsMilliEV )
					{
						// Terahertz to milli eV
						factor = 4.1356675156918057;
					}
					break;
				case CMFrequencyUnits.kFrequencyUnitsMilliEV:
					if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsWavenumbers )
					{
						// Milli eV to wavenumbers
						factor = 8.0655442907951989;
					}
					else if( newUnits ==  CMFrequencyUnits.kFrequencyUnitsTerahertz )
					{
						// Milli eV to terahertz
						factor = 0.24179893480453589;
					}
					break;
			}
			
			return factor;
		}
		
		/// <summary>
		/// Multiplies each mode's frequency in place, then assigns a new list of the same objects
		/// so the Vibrations setter sees a different reference and notifies.
		/// </summary>
		void ConvertModeFrequenciesFrom( CMFrequencyUnits oldUnits, CMFrequencyUnits newUnits )
		{
			double factor = FactorToConvertFrequencyFromUnits( oldUnits, newUnits );
			if( factor > 0.0 )
			{
				List<CMVibration> cmvibrations = Vibrations.ToList();
				foreach( CMVibration vib in cmvibrations )
				{
					vib.Frequency *= factor;
				}
				Vibrations = cmvibrations;
			}
		}

		void AutoScaleSpectrumY()
		{
			PlotView.AutoScaleY();
			PlotView.YMin = 0;
			PlotView.InvalidateVisual();
		}

		/// <summary>
		/// YMin is pinned to 0 after autoscaling, and in transmittance mode YMax is fixed at 1.2 so
		/// the 0 to 1 curve has headroom.
		/// </summary>
		void AutoScaleSpectrumXY()
		{
			PlotView.AutoScaleXY();
			PlotView.YMin = 0;
			if( InvertSpectrumYAxis )
			{
				PlotView.YMax = 1.2;
			}
			PlotView.InvalidateVisual();
		}
		
		/// <summary>
		/// Stops the running animation and rebuilds its frames for SelectedVibration, keeping the
		/// orientation and scale of the first visible old frame so a rebuild keeps the current
		/// view. Before any frames exist these come from SourceMolecule. With no selection the
		/// animation stays stopped.
		/// </summary>
		void StartAnimation()
		{
			CMMatrix origMatrix = SourceMolecule.OriMat.Clone();
			double defaultScale = SourceMolecule.PlotSpecs.Scale;
			
			GraphView.StopAnimation();
			if( Structures != null && Structures.Count > 0)
			{
				foreach (CMStructure structure in Structures)
				{
					if (structure.Visible) {
						origMatrix = structure.OriMat.Clone ();
						defaultScale = structure.PlotSpecs.Scale;
						break;
					}
				}
			}

			CMVibration theVibration = SelectedVibration;
			if( theVibration != null )
			{
				GenerateStructuresForVibration( theVibration, origMatrix, defaultScale );
				// Same per-frame delay that OnAnimationSpeedChanged sets; 30 gives about 0.0333 s.
				GraphView.AnimationTimerPerStructure = 1.0 / AnimationSpeed;
				GraphView.AnimationLoopBackAndForth = false;
				GraphView.AnimationAutoRotate = false;
				GraphView.AnimationSyncRotation = true;
				GraphView.AnimationSyncScale = true;
				GraphView.StartAnimation();
			}
		}
		/// <summary>
		/// Builds the NumFrames frames of one cycle of the vibration in place of the old ones: each
		/// is a copy of the source molecule whose atoms are moved along their eigenvectors by
		/// ScaleFactor times the real part of e^(iφ), φ stepping round the cycle, shown with the
		/// given orientation and scale. Only the first frame starts visible.
		/// </summary>
		void GenerateStructuresForVibration( CMVibration vibration, CMMatrix oriMatrix, double scale )
		{
			// Replaces the frame list; each frame is a full clone, so the work grows with
			// NumFrames times the atom count.
			Structures = new List<CMStructure>();
			for( int i = 0; i < NumFrames; i++ )
			{
				// Example: with 20 frames, frame 5 has phi π/2, so its displacement is minus the
				// imaginary part; frame 10 has phi π, the real part reversed.
				double phi = 2.0 * Math.PI * i / NumFrames;
				var frame = (CMMolecule)SourceMolecule.Clone();
				// Atoms and eigenvectors pair by index; entries beyond the shorter list are
				// skipped.
				for( int j = 0; j < frame.Atoms.Count && j < vibration.Eigenvectors.Count; j++ )
				{
					var e = vibration.Eigenvectors[j];
					var displacement = e.Real.CopyWithScale( Math.Cos( phi ) ).SubtractVector( e.Imag.CopyWithScale( Math.Sin( phi ) ) );
					frame.Atoms[j].FracCoordinates = frame.Atoms[j].FracCoordinates.Add( displacement.CopyWithScale( ScaleFactor ) );
				}
				// A fresh clone of oriMatrix is passed to each frame.
				frame.ApplyOrientationMatrix( oriMatrix.Clone(), true, false );
				frame.PlotSpecs.Scale = scale;
				frame.Visible = i == 0;
				Structures.Add( frame );
			}
			// The primary selection is the first frame, so commands acting through GraphView see a
			// frame rather than SourceMolecule.
			GraphView.SetStructures( Structures );
			GraphView.PrimarySelection = Structures[0];
		}

		/// <summary>
		/// Sets the drawing model on the primary selection, every frame and SourceStructure, then
		/// refreshes atom previews and the legend. The thermal ellipsoid model is ignored for
		/// molecules and for structures without ellipsoids. Frames must already exist.
		/// </summary>
		void OnModelCommand( CMModelType? model )
		{
			if (PrimarySelection == null)
				return;
			
			if( model == CMModelType.kModelTypeThermalEllipsoid )
			{
				if( !PrimarySelection.IsMolecule )
				{
					if( !PrimarySelection.HasEllipsoids )
						return;
				}
				else
					return;
			}
			CMModelType val = PrimarySelection.ModelType = model.Value;
			
			foreach( CMStructure structure in Structures )
			{
				structure.ModelType = val;	
			}
			SourceStructure.Structure.ModelType = model.Value;
			SourceStructure.UpdateAtomPreviews();
			Legend.SetStructure( SourceStructure );
		}
		
		/// <summary>
		/// Toggles auto-rotation; turning it on also opens the spin popup when showPopup is true.
		/// It passes itself to GraphView.AutoRotate as the callback, so whenever the graph view
		/// invokes it the toggle repeats with the same flag.
		/// </summary>
		void OnSpinCommand( bool? showPopup )
		{
			VMSpin.Update();
			if ( AutoRotate )
			{
				AutoRotate = false;
			}
			else
			{
				AutoRotate = true;
				
				if (showPopup == true)
					ShowSpinPopup = true;
			}
			GraphView.AutoRotate(() => OnSpinCommand(showPopup));
		}
		
		/// <summary>
		/// Writes a plain text report: a header, a frequency and intensity table, the atoms'
		/// FracCoordinates, and each mode's eigenvectors with real parts only, all frequencies in
		/// the current units. Any exception is shown in an alert.
		/// </summary>
		void OnWriteVibrationsCommand()
		{
			// Although this is a secondary window, the save file doesn't need a parent
			string fileName = DisplayMessage.SaveFile( new[] { new FileInformation( "Export file", "txt" ) }, SourceMolecule.Name );
			if( string.IsNullOrEmpty( fileName ) )
				return;

			try
			{
				// FileMode.Create overwrites an existing file of that name.
				FileStream stream = new FileStream( fileName, FileMode.Create );
				using( CMStreamWriter writer = new CMStreamWriter( stream ) )
				{
					string frequencyUnitString = string.Empty;
					switch( FrequencyUnits )
					{
						case CMFrequencyUnits.kFrequencyUnitsWavenumbers:
							// Plain ASCII spelling here, unlike the superscript suffix used on
							// screen.
							frequencyUnitString = "cm^-1";
							break;
						case CMFrequencyUnits.kFrequencyUnitsMilliEV:
							frequencyUnitString = CMMilliEVSuffix;
							break;
						case CMFrequencyUnits.kFrequencyUnitsTerahertz:
							frequencyUnitString = CMTerahertzSuffix;
							break;
						default:
							// Units not listed end the export before any line is written.
							return;
					}
					
					string versionString = AppData.Version;
					string timeString = string.Format( CultureInfo.InvariantCulture, "{0}, {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString() );
					
					writer.WriteLine( "Vibrational data for {0}", SourceMolecule.Name.ToUTF8( true ) );
					writer.WriteLine( "Data generated by ZalsaTor {0} for Windows on {1}", versionString.ToUTF8( true ), timeString.ToUTF8( true ) );
					writer.WriteLine( "" );
					writer.WriteLine( "----------------------------");
					writer.WriteLine( "   Frequency      Intensity ");
					writer.WriteLine( "   {0}", frequencyUnitString );
					writer.WriteLine( "----------------------------");
					foreach( CMVibration vib in Vibrations )
					{
						// Right-aligned columns: frequency 12 wide with 6 decimals, intensity 9
						// wide with 5.
						writer.WriteLine( "{0,12:F6}   {1,9:F5}", vib.Frequency, vib.InfraredIntensity );
					}
					writer.WriteLine( "----------------------------");
					writer.WriteLine( "" );

					writer.WriteLine( "Atomic coordinates\n" );
					writer.WriteLine( "" );
					writer.WriteLine( "-------------------------------------------------------" );
					writer.WriteLine( "No.    Label         x [A]        y [A]        z [A] " );
					writer.WriteLine( "-------------------------------------------------------" );
					int i = 0;
					foreach( CMAtom atom in SourceMolecule.Atoms )
					{
						// Atoms are numbered from 1; labels are left-aligned in 9 characters.
						writer.WriteLine( "{0,-6} {1,-9} {2,12:F6} {3,12:F6} {4,12:F6}", ++i, atom.Label.ToUTF8( true ), atom.FracCoordinates.X, atom.FracCoordinates.Y, atom.FracCoordinates.Z );
					}
					writer.WriteLine( "-------------------------------------------------------" );
					writer.WriteLine( "" );

					writer.WriteLine( "Vibrational Modes and their Eigenvectors" );
					writer.WriteLine( "" );
					foreach( CMVibration vib in Vibrations )
					{
						writer.WriteLine( "Frequency: {0:F3} {1}; Intensity: {2:F3}", vib.Frequency, frequencyUnitString, vib.InfraredIntensity );
						writer.WriteLine( "---------------------------------------------" );
						writer.WriteLine( "No.        x            y            z       " );
						writer.WriteLine( "---------------------------------------------" );
						
						// Numbering restarts for each mode.
						i = 0;
						foreach( CMComplexVector vec in vib.Eigenvectors )
						{
							writer.WriteLine( "{0,-6} {1,12:F6} {2,12:F6} {3,12:F6}", ++i, vec.Real.X, vec.Real.Y, vec.Real.Z );
						}
						writer.WriteLine( "---------------------------------------------" );
						writer.WriteLine( "" );
					}
				}
			}
			catch( Exception ex )
			{
				DisplayMessage.ShowAlert( "Error exporting vibrations: ", ex.ToString() );
			}
		}

		/// <summary>
		/// Asks for an AVI file name, takes encoder and quality from the video export dialog, then
		/// renders every current frame once at the viewport size rounded up to a multiple of 4 and
		/// writes it at AnimationSpeed frames per second. The finally block restores the viewport
		/// size and cursor however the export ends.
		/// </summary>
		void OnExportVibrationMovieCommand()
		{
			string type = "avi";
			// Although this is a secondary window, the save file doesn't need a parent
			string initialFileName = string.Format( "Vibrations Explorer ({0})", PrimarySelection.Name );
			string fileName = DisplayMessage.SaveFile( new[] { new FileInformation( String.Format( "{0} Files", type.ToString().ToUpper() ), type.ToString().ToLower() ) }, initialFileName );
			if( string.IsNullOrEmpty( fileName ) )
				return;

			int numframes = NumFrames;
			// Saved so the finally block can undo the rounding below.
			var width = GraphView.GraphicsEngine.ViewportWidth;
			var height = GraphView.GraphicsEngine.ViewportHeight;

			try
			{

			var p = new NavigationParameters();
			var confirmed = NavigationService.ShowVideoExport(null, p);
			if (confirmed == true)
			{
				int quality = Convert.ToInt32(p["Quality"]);
				// A missing or wrongly typed encoder becomes null and is reported through the
				// catch below.
				var encoder = p["Encoder"] as Nullable<SharpAvi.FourCC>;
				if (encoder == null)
				{
					throw new Exception("Codec not valid");
				}
				Mouse.OverrideCursor = Cursors.Wait;

				// Round up dimensions to a multiple of 4 for formats that don't support odd dimensions
				GraphView.GraphicsEngine.ViewportWidth = VMUtils.RoundUp(GraphView.GraphicsEngine.ViewportWidth, 4);
				// Example: a height of 641 becomes 644.
				GraphView.GraphicsEngine.ViewportHeight = VMUtils.RoundUp(GraphView.GraphicsEngine.ViewportHeight, 4);

				using( var recorder = new SharpAviRecorder( fileName, encoder.Value, quality, GraphView.GraphicsEngine.ViewportWidth, GraphView.GraphicsEngine.ViewportHeight, Convert.ToDecimal( AnimationSpeed ) ) )
				{
					GraphView.PauseAnimation();
					var structures = Structures;
					var oldSelection = GraphView.PrimarySelection;
					// Each frame is made visible only for its render, then its visibility is put
					// back so the on-screen animation state is kept.
					foreach( var structure in structures )
					{
						bool vis = structure.Visible;
						structure.Visible = true;
						var image = GraphView.GraphicsEngine.ImageForExport( new[] { structure }, structure.PlotSpecs, 1, false );
						structure.Visible = vis;
						recorder.WriteFrame( image );
					}
					GraphView.PauseAnimation();
					GraphView.DrawAnnotations();
				}
			}

			}
			catch( Exception ex )
			{
				// The full exception goes to the log; the user sees a short alert.
				Logger.Instance.ErrorFormat( "OnExportVibrationMovieCommand Exception: {0}", ex );
				DisplayMessage.ShowAlert( "Error", "There was an unexpected error exporting the movie, check the log for more information." );
			}
			finally
			{
				GraphView.GraphicsEngine.ViewportWidth = width;
				GraphView.GraphicsEngine.ViewportHeight = height;
				Mouse.OverrideCursor =  null;
			}
		}
		
		/// <summary>
		/// Builds one orientation from the identity with the given viewing and vertical directions,
		/// applies it to every frame and redraws. Frames must already have been built by
		/// StartAnimation.
		/// </summary>
		void SetViewDirection( CMVector viewDirection, CMVector vertDirection )
		{
			CMMatrix identity = CMMatrixMath.Identity();
			CMMatrix newOrientation = CMMatrixMath.OrientationMatrixWithVertical( identity, viewDirection, vertDirection );
			
			foreach( CMStructure structure in Structures )
			{
				structure.ApplyOrientationMatrix( newOrientation, true, true );
			}
			
			GraphView.Draw( false );
		}
		
		/// <summary>
		/// Stops the frame animation and, if the view is auto-rotating, turns rotation off by
		/// passing a null callback.
		/// </summary>
		public void Dispose()
		{
			GraphView.StopAnimation();
			if( GraphView.IsAutoRotating )
					GraphView.AutoRotate( null );
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged( PropertyChangedEventArgs eventArgs )
		{
			// Copying the handler first means an unsubscribe between the null check and the call
			// cannot lead to a call on null.
			PropertyChangedEventHandler handler = PropertyChanged;
			if( handler != null )
				handler( this, eventArgs );
		}
	}
}
