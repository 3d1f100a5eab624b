using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using MelteVan;
using CMUtils;
using VelriRia;

namespace AlreDor.Model
{
    /// <summary>
    /// Each settings group has three methods. Load…Factory resets the group to built-in values,
    /// Apply… copies it onto a structure, and Set…Defaults copies it back from one. A group's
    /// Apply… and Set…Defaults touch the same fields, so defaults taken from a structure and
    /// applied again come back unchanged. Keep those two lists in step when adding a field.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class CMPreferences
    {
        #region Fields
        public CMModelType ModelType;
        public CMDockChoice TitlePosition;
        public double MinBallAndStickSphereRadius;
        public double BallAndStickSphereRadiusFrac;
        public double BondRadiusFrac;
        public double StickRadiusFrac;
        public double ThinBondRadiusFrac;
        public double AtomBondLineWidth;
        public double LatticePlaneEdgeWidth;
        public double SphereTranslucency;
        public double EllipsoidProbability;
        public double EllipsoidSphereRadius;
        public bool UseEllipsoidsInPolyhedra;
        public CMAtomLabelType AtomLabelType;
        public CMAtomLabelPosition AtomLabelPosition;
        public bool AtomLabelAutoPosition;
        public string LabelFontName;
        public double LabelFontSize;
        public CMFontStyle LabelFontStyle;
        public bool ShowAxes;
        public bool ShowAxesCones;
        public CMAxialVectorType AxialVectorType;
        public CMAxialVectorPosition AxialVectorPosition;
        public CMColor AxialVectorXColor;
        public CMColor AxialVectorYColor;
        public CMColor AxialVectorZColor;
        public bool ShowAxesLabels;
        public bool FitAxesSnugly;
        public double AxesInsetAmount;
        public CMReflectivity AxesReflectivity;
        public double AxesScaleFactor;
        public string AxesFontName;
        public double AxesFontSize;
        public double AxesShaftLengthFactor;
        public double AxesWidthFactor;
        public CMFontStyle AxesFontStyle;
        public bool ShowUnitCellFrame;
        public bool SingleUnitCellFrame;
        public CMCellFrameStyle UnitCellFrameStyle;
        public bool UnitCellFrameOverlapCorrection;
        public bool UnitCellFrameEmphasizeFrontEdges;
        public bool UnitCellFrameShowLabels;
        public double UnitCellFrameWidth;
        public CMColor UnitCellFrameColor;
        public bool UnitCellFillFaces;
        public CMColor UnitCellFaceColor;
        public double UnitCellFaceOpacity;
        public CMBondStyle BondStyle;
        public CMColor BondColor1;
        public CMColor BondColor2;
        public CMReflectivity BondReflectivity;
        public bool BondShowLabel;
        public double BondRadius;
        public CMSphereStyle SphereStyle;
        public CMEllipsoidStyle EllipsoidStyle;
        public CMReflectivity AtomReflectivity;
        public CMPolyStyle PolyhedronStyle;
        public CMPolyFrameStyle PolyhedronFrameStyle;
        public double PolyhedronFrameWidth;
        public double PolyhedronTranslucency;
        public CMReflectivity PolyhedronReflectivity;
        public bool AllowConcavePolyhedra;
        public bool UseCurvatureShadingForPolyhedra;
        public double MaxPolyhedralOutOfPlaneTolerance;
        public CMPolyStyle AnionPolyhedraStyle;
        public CMReflectivity LatticePlaneReflectivity;
        public CMVector LatticePlaneIndices;
        public CMColor LatticePlaneColor;
        public double LatticePlaneOpacity;
        public bool ShowMultipleLatticePlanes;
        public CMReflectivity SurfaceReflectivity;
        public bool ShowSurface;
        public CMSurfaceStyle SurfaceStyle;
        public double SurfaceProbeRadius;
        public bool UseSurfaceColor;
        public CMSurfaceType SurfaceType;
        public CMColor SurfaceColor;
        public double SurfaceOpacity;
        public CMVolumeDisplayMode VolumeDisplayMode;
        public CMVolumeColorScale VolumeColorScale;
        public CMColor VolumeMinSurfaceColor;
        public CMColor VolumeMaxSurfaceColor;
        public CMColor VolumeTruncationColor;
        public double VolumeMinThreshold;
        public double VolumeMaxThreshold;
        public double VolumePointSize;
        public double VolumeOpacity;
        public bool LockDataRange;
        public bool RemapColorScale;
        public bool ShowAbsoluteValues;
        public bool ShowSaturation;
        public bool UseSpotlight1;
        public CMVector LightDirection1;
        public double PointIntensity1;
        public bool UseSpotlight2;
        public CMVector LightDirection2;
        public double PointIntensity2;
        public bool UseSpotlight3;
        public CMVector LightDirection3;
        public double PointIntensity3;
        public bool UseSpotlight4;
        public CMVector LightDirection4;
        public double PointIntensity4;
        public double AmbientIntensity;
        public bool UseAmbientLighting;
        public bool ShowGrid;
        public bool UseDepthFading;
        public double DepthOpacityLower;
        public double DepthOpacityUpper;
        public double DepthBaseLower;
        public double DepthBaseUpper;
        public double DepthPlateauLower;
        public double DepthPlateauUpper;
        public bool UsePerspective;
        public double ViewDistance;
        public bool AutoCalculateViewDistance;
        public double UserViewDistance;
        public CMStereoMode StereoMode;
        public bool UseStereo;
        public double StereoSeparation;
        public double StereoStandout;
        public bool UseRedBlueGreyscale;
        public bool UseBackGradient;
        public CMGradient BackGradient;
        public CMColor BackColor;
        public CMBackPictureLayout BackPictureLayout;
        public IEnumerable<CMElement> Elements;
        public string ElemensNote;
        public bool AutoCloseInspectorGroups;
        public bool ShowLegend;
        public bool ShowScaleBar;
        public bool ShowStructuresList;
        public CMStructuresListMode StructuresListMode;
        public double StructuresListWidth;
        public bool ShowInspector;
        public string InspectorTabChoice;
        public bool ShowLog;
        public bool UseVerticalLayout;
        public double LogRelativeHeight;
        public bool ShowToolstrip;
        public CMDockChoice ToolstripDockChoice;
        public bool ShowRuler;
        public Rect WindowFrame;
        public double AnimationTimePerStructure;
        public bool AnimationLoopBackAndForth;
        public CMColor ScaleBarColor;
        public double ScaleBarThickness;
        public double ScaleBarInsetAmount;
        public CMDockChoice ScaleBarDockChoice;
        public bool ScaleBarUseOutline;
        public bool ScaleBarUseShadow;
        public double ScaleBarFontSize;
        public string ScaleBarFontName;
        public double ScaleBarGuideLength;
        public CMDockChoice LegendDockChoice;
        public double LegendFontSize;
        public string LegendFontName;
        public bool LegendShowFrame;
        public bool LegendShowBackground;
        public float MonteCarloMinRatio;
        public float MonteCarloMaxRatio;
        public float LeastSquaresGradientConvergence;
        public float LeastSquaresDisplacementConvergence;
        public float MonteCarloMinAcceptanceRatio;
        public float MonteCarloMaxAcceptanceRatio;
        public bool AutoShowSimulationEnergyWindow;
        public bool VibrationalSpectraInvertXAxis;
        public bool VibrationalSpectraInvertYAxis;
        public double VibrationalSpectraPeakWidth;
        public CMPeakType VibrationalSpectraPeakType;
        public string CrystalDiffractPath;
        public string SingleCrystalPath;
        public bool ShowAutoGenerateBondsSheet;
        public bool AutoBondingIgnoreAnionAnionBonds;
        public bool AutoBondingIgnoreCationCationBonds;
        public bool AutoGenerateBondsOnFileImport;
        public bool UseUndoCommand;
        public double MaxUndoBufferSizePerWindow;
        public bool ConstrainCellParametersByCrystalSystem;
        public bool AutoCentreWindow;
        public CMWindowTool CurrentTool;
        public bool UseFastRotationMode;
        public bool UseLatestOpenGL;
        public double ExportGraphicsResolution;
        public object Toolbar;
        public bool HideSidebarsInFullScreenMode;
        public bool CheckIntelGraphicsCard;
        public bool TurnOffDepthFadingOnFastRotation;
        public bool AutoDetectHexagonalFractions;
        public bool UseGraphicsSafetyMode;
        public bool SetRangeUsesAutoScale;
        public double ExtendCloseContactsDistance;
        public bool ShowExportVectorGraphicsWarning;
        public bool ShowGalleryAtStartup;
        public double GalleryWindowWidth;
        public double GalleryWindowHeight;
        public double GalleryWindowLeft;
        public double GalleryWindowTop;
        public double GalleryPreviewHeight;
        public CMFileBrowserElement GallerySelectedCollection;
        public double FileBrowserPreviewHeight;
        public CMFileBrowserElement FileBrowserSelectionCollection;
        public double FileBrowserSidebarWidth;
        public bool FileBrowserSidebarVisible;
        public bool FileBrowserShowFolderNotes;
        public bool FileBrowserAllowPreviewGeneration;
        public int FileBrowserPreviewGenerationMaxSize;     // in kilobytes
        public List<CMFileBrowserElement> Favourites;
        public double DistanceExplorerBinSize;
        public CMPlotType DistanceExplorerPlotType;
        public CMDistanceExplorerColorMode DistanceExplorerColorMode;
        public double DistanceExplorerLineWidth;
        public bool DistanceExplorerFillFromZero;
        public double DistanceExplorerFillOpacity;
        public bool DistanceExplorerShowTitle;
        public bool DistanceExplorerShowLegend;
        public bool DistanceExplorerShowGrid;
        public string DistanceExplorerFontName;
        public double DistanceExplorerFontSize;
        public CMFontStyle DistanceExplorerFontStyle;
        public CMColor DistanceExplorerPDFColor;
        public bool DistanceExplorerScaleByShellVolume;
        public CMRadiationType DistanceExplorerRadiationType;
        public bool DistanceExplorerShowPartialPDFs;
        public CMDistanceExplorerDisplayMode DistanceExplorerDisplayMode;
        #endregion
        #region Constructors
        static CMPreferences()
        {
        }
        /// <summary>
        /// Protected, so only a derived type can create an instance.
        /// </summary>
        protected CMPreferences()
        {
            // Base constructors run first, so a derived constructor body already sees every
            // factory value in place.
            Init();
        }
        /// <summary>
        /// Set preferences to default values
        /// </summary>
        protected void Init()
        {
			// Fields assigned directly in Init, rather than through a Load…Factory call, have no
			// single-group reset of their own. Only a new instance or another call to Init
			// restores them, and that call also resets window layout and gallery size and
			// position.
			ModelType = CMModelType.kModelTypeBallAndStick;
            TitlePosition = CMDockChoice.kLegendDockChoiceTopLeft;
            AutoCloseInspectorGroups = true;
			ShowLegend = true;
			ShowScaleBar = true;

            ShowStructuresList = false;
			ShowInspector = true;
			ShowLog = false;
			UseVerticalLayout = false;
			ShowToolstrip = true;
			ToolstripDockChoice = CMDockChoice.kLegendDockChoiceBottomCentre;
			ShowRuler = true;

			StructuresListMode = CMStructuresListMode.kStructuresListModeThumbnail;
			StructuresListWidth = 210;
			LogRelativeHeight = 0.2;

        	InspectorTabChoice = "Info";
			WindowFrame = new Rect(new Point(0, 0), new Size(1280, 800));
        	AnimationTimePerStructure = 0.05;
			AnimationLoopBackAndForth = true;

            LegendDockChoice = CMDockChoice.kLegendDockChoiceTopRight;
            LegendShowFrame = false;
            LegendShowBackground = false;
            LegendFontSize = 10;
            LegendFontName = "Verdana";

            ScaleBarDockChoice = CMDockChoice.kLegendDockChoiceBottomRight;
            ScaleBarThickness = 10;
            ScaleBarInsetAmount = 20;
            ScaleBarGuideLength = 150;
            ScaleBarFontSize = 15;
            ScaleBarFontName = "Verdana";
            ScaleBarColor = new CMColor(1.0, 1.0, 1.0, 0.95);
        	ScaleBarUseOutline = true;
			ScaleBarUseShadow = true;

            // Starts null, so code reading Toolbar must handle that case. Binary serialization
            // writes this object-typed field too, so whatever it later holds must be serializable
            // or saving fails.
            Toolbar = null;
            MaxUndoBufferSizePerWindow = 500;
            CurrentTool = CMWindowTool.Rotate;
            AutoCentreWindow = false;

			// Each loader assigns only its own group's fields, and Init assigns none of those
			// directly, so these calls can be reordered without changing the result. If a field
			// ever ends up both here and in a loader, the assignment that runs last wins.
			LoadRadiiFactory();
			LoadGeneralFactory();
			LoadLabelsFactory();
			LoadAxesFactory();
			LoadUnitCellFactory();

            ConstrainCellParametersByCrystalSystem = true;

            BondStyle = CMBondStyle.kBondStyleRenderedCylinder;
            BondColor1 = new CMColor(0.5, 0.5, 0.5);
            BondColor2 = new CMColor(1.0, 0.2, 0.2);
            BondShowLabel = false;
            BondRadius = 0.2;
            SphereStyle = CMSphereStyle.kSphereStyleRendered;
            EllipsoidStyle = CMEllipsoidStyle.kEllipsoidStyleRendered;

            PolyhedronStyle = CMPolyStyle.kPolyStyleSolidShaded;
            AnionPolyhedraStyle = CMPolyStyle.kPolyStyleBlank;

            LatticePlaneOpacity = 0.5;
            ShowMultipleLatticePlanes = false;
            // Indices are held as doubles in a CMVector. (1, 1, 1) selects the (111) plane.
            LatticePlaneIndices = new CMVector(1.0, 1.0, 1.0);
            LatticePlaneColor = new CMColor(1.0, 0.0, 0.0);
			LoadPolyhedralFactory();
			LoadSurfaceFactory();

			VolumeDisplayMode = CMVolumeDisplayMode.kVolumeDisplayModePointCloudGradient;
			VolumeColorScale = CMVolumeColorScale.kVolumeColorScaleSpectrum;
			VolumeOpacity = 1.0;
			VolumePointSize = 8;
			VolumeMinThreshold = 0;
			VolumeMaxThreshold = 1;
			VolumeMinSurfaceColor = new CMColor(1, 1, 0);
		    VolumeMaxSurfaceColor = new CMColor(1, 0, 0);
		    VolumeTruncationColor = new CMColor(1, 1, 1);

		    LockDataRange = false;
		    RemapColorScale = true;
		    ShowAbsoluteValues = false;
		    ShowSaturation = false;

			LoadReflectanceFactory();
			LoadLightingFactory();
			LoadPerspectiveFactory();
			LoadStereoFactory();
			LoadBackgroundFactory();
            LoadDepthFadingFactory();
            ShowGrid = false;

			Elements = CMElements.kDefaultElements;
			ElemensNote = CMElements.kDefaultNote;

            //Monte Carlo
            MonteCarloMinRatio = 0.0045f;
			MonteCarloMaxRatio = 2.0f;
            // These limits are float, so 0.00001f holds only about seven significant digits.
            // Widened to double it reads about 9.99999974737875E-06, not exactly 1e-5, which
            // matters when comparing against double values.
            LeastSquaresGradientConvergence = 0.00001f;
            LeastSquaresDisplacementConvergence = 0.00001f;
			MonteCarloMinAcceptanceRatio = 5;
			MonteCarloMaxAcceptanceRatio = 20;
		    AutoShowSimulationEnergyWindow = true;

			ShowAutoGenerateBondsSheet = true;
			AutoBondingIgnoreAnionAnionBonds = false;
			AutoBondingIgnoreCationCationBonds = false;
			AutoGenerateBondsOnFileImport = true;
			AutoDetectHexagonalFractions = true;
			SetRangeUsesAutoScale = true;

			MaxPolyhedralOutOfPlaneTolerance = 0.025;
			ExtendCloseContactsDistance = 0;

			ExportGraphicsResolution = 300;
			ShowExportVectorGraphicsWarning = true;
			UseLatestOpenGL = true;
			HideSidebarsInFullScreenMode = true;

			CheckIntelGraphicsCard = true;
			UseGraphicsSafetyMode = false;
		    TurnOffDepthFadingOnFastRotation = false;
		    UseFastRotationMode = true;

			VibrationalSpectraInvertXAxis = false;
			VibrationalSpectraInvertYAxis = false;
			VibrationalSpectraPeakWidth = 5;
			VibrationalSpectraPeakType = CMPeakType.kPeakTypeGaussian;

			LoadDistanceExplorerFactory();

			ShowGalleryAtStartup = true;
			GalleryWindowWidth = 1024;
			GalleryWindowHeight = 768;
			// NaN compares false with every number, itself included. Code reading these must test
			// with double.IsNaN to tell this value from a real coordinate; a check such as Left <
			// 0 is false for it.
			GalleryWindowLeft = double.NaN;
			GalleryWindowTop = double.NaN;
			// Starts null, so code reading the selected collection must handle having none.
			GallerySelectedCollection = null;
			GalleryPreviewHeight = 90;
			LoadFileBrowserFactory();
        }
        #endregion
        #region Versioning support
        /// <summary>
        /// Binary deserialization runs no constructor, so Init's defaults never reach a
        /// deserialized instance. A field absent from an older stream keeps its type default (0,
        /// false or null) unless this hook assigns it. The hook runs before the stream's values are
        /// written, so any field the stream does hold overwrites what is set here.
        /// </summary>
        [OnDeserializing]
		// ReSharper disable once UnusedParameter.Local
		void SetVersionedDefault(StreamingContext sc) { LoadFileBrowserFactory(); }
		#endregion
        #region Library browser
        /// <summary>
        /// The library browser's settings, which older preference files do not hold.
        /// </summary>
        public void LoadFileBrowserFactory()
        {
            FileBrowserPreviewHeight = 90;
            FileBrowserSelectionCollection = null;
            FileBrowserSidebarWidth = 200;
            FileBrowserSidebarVisible = true;
            FileBrowserShowFolderNotes = true;
            FileBrowserAllowPreviewGeneration = true;
            FileBrowserPreviewGenerationMaxSize = 10240;
            Favourites = new List<CMFileBrowserElement>();
        }
        #endregion
        #region Backgrounds
        public void LoadBackgroundFactory()
        {
            BackColor = new CMColor(0, 0, 0);
            // Channels are written as 0–255 byte values divided into the 0–1 range the other
            // colors here use. For example, 26/255 ≈ 0.102, 46/255 ≈ 0.180, 24/255 ≈ 0.094 and
            // 1/255 ≈ 0.004.
            BackGradient = new CMGradient(
                new CMColor(26.0 / 255, 0, 46.0 / 255),
                new CMColor(24.0 / 255, 0, 1.0 / 255),
                1.0, 0.0, CMGradientStyle.kGradientStyleRadial);
            UseBackGradient = false;
            BackPictureLayout = CMBackPictureLayout.kBackPictureLayoutFill;
        }
        public void ApplyBackground(CMStructure structure)
        {
            structure.PlotSpecs.UseBackGradient = UseBackGradient;
            // PlotSpecs receives clones of the preference color and gradient rather than the
            // preference objects themselves.
            structure.PlotSpecs.BackColor = BackColor.Clone();
            structure.PlotSpecs.BackGradient = BackGradient.Clone();
            structure.PlotSpecs.BackPictureLayout = BackPictureLayout;
        }
        public void SetBackgroundDefaults(CMStructure structure)
        {
            UseBackGradient = structure.PlotSpecs.UseBackGradient;
            // Takes clones of the structure's color and gradient rather than the structure's own
            // objects.
            BackColor = structure.PlotSpecs.BackColor.Clone();
            BackGradient = structure.PlotSpecs.BackGradient.Clone();
            BackPictureLayout = structure.PlotSpecs.BackPictureLayout;
        }
        #endregion
        #region Lighting
        public void LoadLightingFactory()
        {
            // Only lights 1 and 2 start on, at intensities 1 and 0.3. Lights 3 and 4 still get a
            // direction and an intensity of 0.5, so switching one on needs no further setting.
            UseSpotlight1 = true;
            LightDirection1 = new CMVector(-1, 1, 1);
            PointIntensity1 = 1;

            UseSpotlight2 = true;
            LightDirection2 = new CMVector(1, -1, 1);
            PointIntensity2 = 0.3;

            UseSpotlight3 = false;
            LightDirection3 = new CMVector(-1, -1, -1.69);
            PointIntensity3 = 0.5;

            UseSpotlight4 = false;
            LightDirection4 = new CMVector(1, 1, -1.69);
            PointIntensity4 = 0.5;

            UseAmbientLighting = true;
            AmbientIntensity = 1;
        }
        public void ApplyLighting(CMStructure structure)
        {
            structure.PlotSpecs.UseSpotlight1 = UseSpotlight1;
            structure.PlotSpecs.LightDirection1 = LightDirection1.Clone();
            structure.PlotSpecs.PointIntensity1 = PointIntensity1;

            structure.PlotSpecs.UseSpotlight2 = UseSpotlight2;
            structure.PlotSpecs.LightDirection2 = LightDirection2.Clone();
            structure.PlotSpecs.PointIntensity2 = PointIntensity2;

            structure.PlotSpecs.UseSpotlight3 = UseSpotlight3;
            structure.PlotSpecs.LightDirection3 = LightDirection3.Clone();
            structure.PlotSpecs.PointIntensity3 = PointIntensity3;

            structure.PlotSpecs.UseSpotlight4 = UseSpotlight4;
            structure.PlotSpecs.LightDirection4 = LightDirection4.Clone();
            structure.PlotSpecs.PointIntensity4 = PointIntensity4;

            structure.PlotSpecs.AmbientIntensity = AmbientIntensity;
            structure.PlotSpecs.UseAmbientLighting = UseAmbientLighting;
        }
        public void SetLightingDefaults(CMStructure structure)
        {
            UseSpotlight1 = structure.PlotSpecs.UseSpotlight1;
            LightDirection1 = structure.PlotSpecs.LightDirection1.Clone();
            PointIntensity1 = structure.PlotSpecs.PointIntensity1;

            UseSpotlight2 = structure.PlotSpecs.UseSpotlight2;
            LightDirection2 = structure.PlotSpecs.LightDirection2.Clone();
            PointIntensity2 = structure.PlotSpecs.PointIntensity2;

            UseSpotlight3 = structure.PlotSpecs.UseSpotlight3;
            LightDirection3 = structure.PlotSpecs.LightDirection3.Clone();
            PointIntensity3 = structure.PlotSpecs.PointIntensity3;

            UseSpotlight4 = structure.PlotSpecs.UseSpotlight4;
            LightDirection4 = structure.PlotSpecs.LightDirection4.Clone();
            PointIntensity4 = structure.PlotSpecs.PointIntensity4;

            AmbientIntensity = structure.PlotSpecs.AmbientIntensity;
            UseAmbientLighting = structure.PlotSpecs.UseAmbientLighting;
        }
        #endregion
        #region Perspective
        public void LoadPerspectiveFactory()
        {
            UsePerspective = false;
            ViewDistance = 100;
            UserViewDistance = 0.610;
            AutoCalculateViewDistance = true;
        }
        public void ApplyPerspective(CMStructure structure)
        {
            structure.PlotSpecs.UsePerspective = UsePerspective;
            structure.PlotSpecs.ViewDistance = ViewDistance;
            structure.PlotSpecs.AutoCalculateViewDistance = AutoCalculateViewDistance;
        }
        public void SetPerspectiveDefaults(CMStructure structure)
        {
            UsePerspective = structure.PlotSpecs.UsePerspective;
            ViewDistance = structure.PlotSpecs.ViewDistance;
            AutoCalculateViewDistance = structure.PlotSpecs.AutoCalculateViewDistance;
        }
        #endregion
        #region Stereo
        public void LoadStereoFactory()
        {
            UseStereo = false;
            StereoMode = CMStereoMode.kStereoModeRedBlue;
            StereoSeparation = 4.0;
            StereoStandout = 0;
            UseRedBlueGreyscale = false;
        }
        public void ApplyStereo(CMStructure structure)
        {
            structure.PlotSpecs.UseStereo = UseStereo;
            structure.PlotSpecs.StereoMode = StereoMode;
            structure.PlotSpecs.StereoSeparation = StereoSeparation;
            structure.PlotSpecs.StereoStandout = StereoStandout;
            structure.PlotSpecs.UseRedBlueGreyscale = UseRedBlueGreyscale;
        }
        public void SetStereoDefaults(CMStructure structure)
        {
            UseStereo = structure.PlotSpecs.UseStereo;
            StereoMode = structure.PlotSpecs.StereoMode;
            StereoSeparation = structure.PlotSpecs.StereoSeparation;
            StereoStandout = structure.PlotSpecs.StereoStandout;
            UseRedBlueGreyscale = structure.PlotSpecs.UseRedBlueGreyscale;
        }
        #endregion
        #region Reflectance
        public void LoadReflectanceFactory()
        {
            BondReflectivity = new CMReflectivity(0.5, 0.9, 0.5, 30);
            AtomReflectivity = new CMReflectivity(0.25, 0.75, 1.0, 30);
            PolyhedronReflectivity = new CMReflectivity(0.5, 0.5, 0.0, 1);
            LatticePlaneReflectivity = new CMReflectivity(0.5, 0.5, 0.5, 1);
            SurfaceReflectivity = new CMReflectivity(0.5, 1.0, 0.0, 1);
            AxesReflectivity = new CMReflectivity(0.75, 0.0, 0.5, 1);
        }
        public void ApplyReflectance(CMStructure structure)
        {
            structure.AtomReflectivity = AtomReflectivity.Clone();
            structure.BondReflectivity = BondReflectivity.Clone();
            structure.PolyReflectivity = PolyhedronReflectivity.Clone();
            structure.PlaneReflectivity = LatticePlaneReflectivity.Clone();
            structure.SurfaceReflectivity = SurfaceReflectivity.Clone();
            // Axis reflectivity is written to structure.Axes here, not by ApplyAxes. Skipping this
            // call leaves the axes with whatever reflectivity they already had.
            structure.Axes.Reflectivity = AxesReflectivity.Clone();
        }
        public void SetReflectanceDefaults(CMStructure structure)
        {
            AtomReflectivity = structure.AtomReflectivity.Clone();
            BondReflectivity = structure.BondReflectivity.Clone();
            PolyhedronReflectivity = structure.PolyReflectivity.Clone();
            LatticePlaneReflectivity = structure.PlaneReflectivity.Clone();
            SurfaceReflectivity = structure.SurfaceReflectivity.Clone();
            AxesReflectivity = structure.Axes.Reflectivity.Clone();
        }
        #endregion
        #region Axes
        /// <summary>
        /// AxesReflectivity is not reset here; it belongs to the reflectance group and is restored
        /// by LoadReflectanceFactory.
        /// </summary>
        public void LoadAxesFactory()
        {
            ShowAxes = true;
            ShowAxesCones = true;
            AxialVectorPosition = CMAxialVectorPosition.kAxialVectorPositionBottomLeft;
            AxialVectorType = CMAxialVectorType.kAxialVectorTypeXYZ;
            AxialVectorXColor = new CMColor(1.0, 0.0, 0.0);
            AxialVectorYColor = new CMColor(0.0, 0.5, 0.0);
            AxialVectorZColor = new CMColor(0.0, 0.0, 1.0);
            ShowAxesLabels = true;
            FitAxesSnugly = false;
            AxesInsetAmount = 0;
            AxesScaleFactor = 1.0;
			AxesShaftLengthFactor = 1;
	        AxesWidthFactor = 1.0;
	        AxesFontName = "Verdana";
	        AxesFontSize = 14;
			AxesFontStyle = CMFontStyle.Default();
        }
        /// <summary>
        /// Covers the axes group only. The axes' reflectivity is set by ApplyReflectance, so
        /// applying axes alone leaves the structure's axis reflectivity as it was.
        /// </summary>
        public void ApplyAxes(CMStructure structure)
        {
            structure.Axes.XColor = AxialVectorXColor.Clone();
            structure.Axes.YColor = AxialVectorYColor.Clone();
            structure.Axes.ZColor = AxialVectorZColor.Clone();
            structure.Axes.Position = AxialVectorPosition;
            structure.Axes.Type = AxialVectorType;
            structure.Axes.Show = ShowAxes;
            structure.Axes.ShowCones = ShowAxesCones;
            structure.Axes.ShowLabels = ShowAxesLabels;
            structure.Axes.FitSnugly = FitAxesSnugly;
            structure.Axes.InsetAmount = AxesInsetAmount;
			structure.Axes.ShaftLengthFactor = AxesShaftLengthFactor;
			structure.Axes.WidthFactor = AxesWidthFactor;
			structure.Axes.FontName = AxesFontName;
			structure.Axes.FontSize = AxesFontSize;
			structure.Axes.FontStyle = AxesFontStyle;
        }
        public void SetAxesDefaults(CMStructure structure)
        {
            AxialVectorXColor = structure.Axes.XColor.Clone();
            AxialVectorYColor = structure.Axes.YColor.Clone();
            AxialVectorZColor = structure.Axes.ZColor.Clone();
            AxialVectorPosition = structure.Axes.Position;
            AxialVectorType = structure.Axes.Type;
            ShowAxes = structure.Axes.Show;
            ShowAxesCones = structure.Axes.ShowCones;
            ShowAxesLabels = structure.Axes.ShowLabels;
            FitAxesSnugly = structure.Axes.FitSnugly;
            AxesInsetAmount = structure.Axes.InsetAmount;
	        AxesShaftLengthFactor = structure.Axes.ShaftLengthFactor;
	        AxesWidthFactor = structure.Axes.WidthFactor;
	        AxesFontName = structure.Axes.FontName;
	        AxesFontSize = structure.Axes.FontSize;
			AxesFontStyle = structure.Axes.FontStyle;
        }
        #endregion
        #region Unit Cell
        public void LoadUnitCellFactory()
        {
            ShowUnitCellFrame = true;
            SingleUnitCellFrame = false;
            UnitCellFrameStyle = CMCellFrameStyle.kCellFrameStyleSolid;
            UnitCellFrameWidth = 1.0;
            UnitCellFrameColor = new CMColor(1.0, 1.0, 1.0);
            UnitCellFaceColor = new CMColor(1.0, 1.0, 1.0);
            UnitCellFaceOpacity = 0.25;
            UnitCellFillFaces = false;
            UnitCellFrameEmphasizeFrontEdges = true;
            UnitCellFrameOverlapCorrection = true;
            UnitCellFrameShowLabels = false;
        }
        public void ApplyUnitCell(CMStructure structure)
        {
            // "as" yields null both for a structure that is not a CMCrystal and for a null
            // structure. Either one leaves everything untouched with no error. Every other Apply…
            // method dereferences structure at once and throws NullReferenceException on null.
            CMCrystal crystal = structure as CMCrystal;
            if (crystal == null) return;
            crystal.CellFrame.Show = ShowUnitCellFrame;
            crystal.CellFrame.Single = SingleUnitCellFrame;
            crystal.CellFrame.Style = UnitCellFrameStyle;
            crystal.CellFrame.UseOverlapCorrection = UnitCellFrameOverlapCorrection;
            crystal.CellFrame.EmphasizeFrontEdges = UnitCellFrameEmphasizeFrontEdges;
            crystal.CellFrame.ShowLabels = UnitCellFrameShowLabels;
            crystal.CellFrame.LineWidth = UnitCellFrameWidth;
            crystal.CellFrame.LineColor = UnitCellFrameColor.Clone();
            crystal.CellFrame.FillFaces = UnitCellFillFaces;
            crystal.CellFrame.FaceColor = UnitCellFaceColor.Clone();
            crystal.CellFrame.FaceOpacity = UnitCellFaceOpacity;
        }
        public void SetUnitCellDefaults(CMStructure structure)
        {
            // A non-crystal or null structure returns here, so the current unit-cell defaults stay
            // as they were.
            CMCrystal crystal = structure as CMCrystal;
            if (crystal == null) return;
            ShowUnitCellFrame = crystal.CellFrame.Show;
            SingleUnitCellFrame = crystal.CellFrame.Single;
            UnitCellFrameStyle = crystal.CellFrame.Style;
            UnitCellFrameOverlapCorrection = crystal.CellFrame.UseOverlapCorrection;
            UnitCellFrameEmphasizeFrontEdges = crystal.CellFrame.EmphasizeFrontEdges;
            UnitCellFrameShowLabels = crystal.CellFrame.ShowLabels;
            UnitCellFrameWidth = crystal.CellFrame.LineWidth;
            UnitCellFrameColor = crystal.CellFrame.LineColor.Clone();
            UnitCellFillFaces = crystal.CellFrame.FillFaces;
            UnitCellFaceColor = crystal.CellFrame.FaceColor.Clone();
            UnitCellFaceOpacity = crystal.CellFrame.FaceOpacity;
        }
        #endregion
        #region Radii
        public void LoadRadiiFactory()
        {
            MinBallAndStickSphereRadius = 0.2;
            BallAndStickSphereRadiusFrac = 0.4;
            BondRadiusFrac = 0.25;
            StickRadiusFrac = 0.4;
            ThinBondRadiusFrac = 0.3;
            EllipsoidProbability = 0.5;
            EllipsoidSphereRadius = 0.2;
        }
        public void ApplyRadii(CMStructure structure)
        {
            structure.MinBSSphereRadius = MinBallAndStickSphereRadius;
            structure.BSSphereRadiusFrac = BallAndStickSphereRadiusFrac;
            structure.BondRadiusFrac = BondRadiusFrac;
            structure.StickRadiusFrac = StickRadiusFrac;
            structure.ThinBondRadiusFrac = ThinBondRadiusFrac;
            structure.EllipsoidProbability = EllipsoidProbability;
            structure.EllipsoidSphereRadius = EllipsoidSphereRadius;
        }
        public void SetRadiiDefaults(CMStructure structure)
        {
            MinBallAndStickSphereRadius = structure.MinBSSphereRadius;
            BallAndStickSphereRadiusFrac = structure.BSSphereRadiusFrac;
            BondRadiusFrac = structure.BondRadiusFrac;
            StickRadiusFrac = structure.StickRadiusFrac;
            ThinBondRadiusFrac = structure.ThinBondRadiusFrac;
            EllipsoidProbability = structure.EllipsoidProbability;
            EllipsoidSphereRadius = structure.EllipsoidSphereRadius;
        }
        #endregion
        #region Polyhedra
        public void LoadPolyhedralFactory()
        {
            PolyhedronFrameStyle = CMPolyFrameStyle.kPolyFrameStyleSubtle;
            PolyhedronFrameWidth = 1;
            PolyhedronTranslucency = 0.75;
            UseEllipsoidsInPolyhedra = false;
            AllowConcavePolyhedra = false;
            UseCurvatureShadingForPolyhedra = false;
        }
        public void ApplyPolyhedral(CMStructure structure)
        {
            structure.UseEllipsoidsInPolyhedra = UseEllipsoidsInPolyhedra;
            structure.AllowConcavePolyhedra = AllowConcavePolyhedra;
            structure.UseCurvatureShadingForPolyhedra = UseCurvatureShadingForPolyhedra;
            structure.PolyFrameWidth = PolyhedronFrameWidth;
            structure.PolyFrameStyle = PolyhedronFrameStyle;
            structure.PolyTranslucency = PolyhedronTranslucency;
        }
        public void SetPolyhedralDefaults(CMStructure structure)
        {
            PolyhedronFrameStyle = structure.PolyFrameStyle;
            PolyhedronFrameWidth = structure.PolyFrameWidth;
            PolyhedronTranslucency = structure.PolyTranslucency;
            UseEllipsoidsInPolyhedra = structure.UseEllipsoidsInPolyhedra;
            AllowConcavePolyhedra = structure.AllowConcavePolyhedra;
            UseCurvatureShadingForPolyhedra = structure.UseCurvatureShadingForPolyhedra;
        }
        #endregion
        #region Labels
        public void LoadLabelsFactory()
        {
            AtomLabelType = CMAtomLabelType.kAtomLabelTypeSite;
            AtomLabelPosition = CMAtomLabelPosition.kAtomLabelPositionTopRight;
            AtomLabelAutoPosition = false;

            LabelFontName = "Segoe UI";
            LabelFontSize = 12;
			LabelFontStyle = CMFontStyle.Default();
        }
        public void ApplyLabels(CMStructure structure)
        {
            structure.AtomLabelType = AtomLabelType;
            structure.AtomLabelPosition = AtomLabelPosition;
            structure.AtomLabelAutoPosition = AtomLabelAutoPosition;
            structure.LabelFontName = LabelFontName;
            structure.LabelFontSize = LabelFontSize;
			structure.LabelFontStyle = LabelFontStyle;
        }
        public void SetLabelsDefaults(CMStructure structure)
        {
            AtomLabelType = structure.AtomLabelType;
            AtomLabelPosition = structure.AtomLabelPosition;
            AtomLabelAutoPosition = structure.AtomLabelAutoPosition;
            LabelFontName = structure.LabelFontName;
            LabelFontSize = structure.LabelFontSize;
			LabelFontStyle = structure.LabelFontStyle;
        }
        #endregion
        #region Surface
        public void LoadSurfaceFactory()
        {
			ShowSurface = false;
            SurfaceStyle = CMSurfaceStyle.kSurfaceStyleSmooth;
            SurfaceProbeRadius = 1.0;
            UseSurfaceColor = true;
            SurfaceType = CMSurfaceType.kSurfaceTypeVanDerWaals;
            SurfaceColor = new CMColor(1.0, 1.0, 0.0);
            SurfaceOpacity = 0.95;
        }
        public void ApplySurface(CMStructure structure)
        {
			structure.ShowSurface = ShowSurface;
            structure.SurfaceStyle = SurfaceStyle;
            structure.SurfaceProbeRadius = SurfaceProbeRadius;
            structure.UseSurfaceColor = UseSurfaceColor;
            structure.SurfaceType = SurfaceType;
            structure.SurfaceColor = SurfaceColor.Clone();
            structure.SurfaceOpacity = SurfaceOpacity;
        }
        public void SetSurfaceDefaults(CMStructure structure)
        {
			ShowSurface = structure.ShowSurface;
			SurfaceStyle = structure.SurfaceStyle;
            SurfaceProbeRadius = structure.SurfaceProbeRadius;
            UseSurfaceColor = structure.UseSurfaceColor;
            SurfaceType = structure.SurfaceType;
            SurfaceColor = structure.SurfaceColor.Clone();
            SurfaceOpacity = structure.SurfaceOpacity;
        }
        #endregion
        #region Depth Fading
        public void LoadDepthFadingFactory()
        {
            UseDepthFading = false;
            DepthBaseLower = 0;
            DepthBaseUpper = 1;
            DepthOpacityLower = 0;
            DepthOpacityUpper = 1;
            // Base and opacity bounds default to the full span from 0 to 1. The plateau covers its
            // top fifth, 0.8 to 1.0.
            DepthPlateauLower = 0.8;
            DepthPlateauUpper = 1.0;
        }
        public void ApplyDepthFading(CMStructure structure)
        {
            structure.PlotSpecs.UseDepthFading = UseDepthFading;
            structure.PlotSpecs.DepthBaseLower = DepthBaseLower;
            structure.PlotSpecs.DepthBaseUpper = DepthBaseUpper;
            structure.PlotSpecs.DepthOpacityLower = DepthOpacityLower;
            structure.PlotSpecs.DepthOpacityUpper = DepthOpacityUpper;
            structure.PlotSpecs.DepthPlateauLower = DepthPlateauLower;
            structure.PlotSpecs.DepthPlateauUpper = DepthPlateauUpper;
        }
        public void SetDepthFadingDefaults(CMStructure structure)
        {
            UseDepthFading = structure.PlotSpecs.UseDepthFading;
            DepthOpacityLower = structure.PlotSpecs.DepthOpacityLower;
            DepthOpacityUpper = structure.PlotSpecs.DepthOpacityUpper;
            DepthBaseLower = structure.PlotSpecs.DepthBaseLower;
            DepthBaseUpper = structure.PlotSpecs.DepthBaseUpper;
            DepthPlateauLower = structure.PlotSpecs.DepthPlateauLower;
            DepthPlateauUpper = structure.PlotSpecs.DepthPlateauUpper;
        }
        #endregion

        /// <param name="symbol">atomic symbol</param>
        /// <returns>color and radius for that element</returns>
        public Tuple<CMColor, double> ColorAndRadiusForElement(string symbol)
        {
            // Returned for any symbol not found in Elements: mid grey with radius 1.0. A new color
            // is built on every call, so changing the returned color affects no later result.
            var col = new CMColor(0.5, 0.5, 0.5);
            double rad = 1.0;
            // A linear scan over the whole collection on every call. Elements must not be null, or
            // the foreach throws.
            foreach (CMElement e in Elements)
            {
                // string.Equals(string) compares ordinally and case-sensitively, so "Fe" does not
                // match "FE". A null symbol never matches and falls through to the default. An
                // element whose Symbol is null throws NullReferenceException.
                if (e.Symbol.Equals(symbol))
                {
                    rad = e.Radius;
                    col = e.Color.Clone();
                    // With duplicate symbols in Elements, the first one in enumeration order wins;
                    // later entries are never read.
                    break;
                }
            }
            return new Tuple<CMColor, double>(col, rad);
        }

        #region General
        public void LoadGeneralFactory()
        {
            AtomBondLineWidth = 1.0;
            LatticePlaneEdgeWidth = 2.0;
            SphereTranslucency = 0.5;
        }
        public void ApplyGeneral(CMStructure structure)
        {
            structure.AtomBondLineWidth = AtomBondLineWidth;
            structure.LatticePlaneEdgeWidth = LatticePlaneEdgeWidth;
            structure.SphereTranslucency = SphereTranslucency;
        }
        public void SetGeneralDefaults(CMStructure structure)
        {
            AtomBondLineWidth = structure.AtomBondLineWidth;
            LatticePlaneEdgeWidth = structure.LatticePlaneEdgeWidth;
            SphereTranslucency = structure.SphereTranslucency;
        }
        #endregion

        #region Distance Explorer
        public void LoadDistanceExplorerFactory()
        {
            // At 0.05 per bin, a span of 10 distance units splits into 10 / 0.05 = 200 bins.
            // Halving the bin size doubles the count and the work done per plot.
            DistanceExplorerBinSize = 0.05;
	        DistanceExplorerPlotType = CMPlotType.kPlotTypeArea;
            DistanceExplorerColorMode = CMDistanceExplorerColorMode.kDistanceExplorerColorByToElement;
            DistanceExplorerLineWidth = 1.0;
            DistanceExplorerFillFromZero = true;
            DistanceExplorerFillOpacity = 0.5;
            DistanceExplorerShowTitle = false;
            DistanceExplorerShowLegend = true;
            DistanceExplorerShowGrid = true;
            DistanceExplorerFontName = "Arial";
            DistanceExplorerFontSize = 11;
            DistanceExplorerFontStyle = CMFontStyle.Default();
	        DistanceExplorerPDFColor = new CMColor(0, 0, 0);
            DistanceExplorerScaleByShellVolume = true;
	        DistanceExplorerRadiationType = CMRadiationType.Neutrons;
	        DistanceExplorerShowPartialPDFs = false;
	        DistanceExplorerDisplayMode = CMDistanceExplorerDisplayMode.kDisplayModeDistances;
        }
        #endregion
    }
}
