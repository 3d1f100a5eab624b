/*
 * Defines the enums for display and tool options, plus the CMISelection interface and the
 * CMVoxelRec struct. Most members carry a System.ComponentModel Description attribute with a
 * readable name; members without one have no such text. Most enums start at 1, so the zero value
 * that default gives names no member, unless the enum declares a 0 member such as Blank, None,
 * Undefined or Rotate. Several enums assign values out of declaration order, so a member is
 * identified by its number, not its position.
 */
namespace AlreDor.Model
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;

    using CMUtils;

    /// <summary>
    /// Values run from 1 to 9 in three groups of three (centre, right, left), each ordered top,
    /// centre, bottom; 0 names no position.
    /// </summary>
    public enum CMAtomLabelPosition
    {
        [System.ComponentModel.Description("Top")]							kAtomLabelPositionTop = 1,
        [System.ComponentModel.Description("Centre")]						kAtomLabelPositionCentre,
        [System.ComponentModel.Description("Bottom")]						kAtomLabelPositionBottom,

        [System.ComponentModel.Description("Top Right")]					kAtomLabelPositionTopRight,
        [System.ComponentModel.Description("Centre Right")]					kAtomLabelPositionCentreRight,
        [System.ComponentModel.Description("Bottom Right")]					kAtomLabelPositionBottomRight,

        [System.ComponentModel.Description("Top Left")]						kAtomLabelPositionTopLeft,
        [System.ComponentModel.Description("Centre Left")]					kAtomLabelPositionCentreLeft,
        [System.ComponentModel.Description("Bottom Left")]					kAtomLabelPositionBottomLeft
    }

    /// <summary>
    /// Only the first five members have a Description. Counting on from 1, Element is 2, Number 3,
    /// Height 4 and FracCoordinates 5, then HeightFraction 6 through AxialHeight 10.
    /// </summary>
    public enum CMAtomLabelType
    {
        [System.ComponentModel.Description("Atom Label")]					kAtomLabelTypeSite = 1,
        [System.ComponentModel.Description("Chemical Element")]				kAtomLabelTypeElement,
        [System.ComponentModel.Description("Atom Number")]					kAtomLabelTypeNumber,
        [System.ComponentModel.Description("Height [Å]")]					kAtomLabelTypeHeight,
        [System.ComponentModel.Description("Fractional Coordinates")]		kAtomLabelTypeFracCoordinates,
        kAtomLabelTypeHeightFraction,
        kAtomLabelTypeFracXCoordinate,
        kAtomLabelTypeFracYCoordinate,
        kAtomLabelTypeFracZCoordinate,
        kAtomLabelTypeAxialHeight,
    }

	/// <summary>
	/// The members are 1 and 2 only, so a zeroed value of this type matches neither.
	/// </summary>
	public enum CMAtomVectorStyle
    {
        [System.ComponentModel.Description("From Atom")]					kAtomVectorStyleFromAtom = 1,
        [System.ComponentModel.Description("Through Atom")]					kAtomVectorStyleThroughAtom
    }

    /// <summary>
    /// The four corners are numbered 1 to 4, clockwise from top left, and Centre is 5.
    /// </summary>
    public enum CMAxialVectorPosition
    {
        [System.ComponentModel.Description("Top Left")]						kAxialVectorPositionTopLeft = 1,
        [System.ComponentModel.Description("Top Right")]					kAxialVectorPositionTopRight,
        [System.ComponentModel.Description("Bottom Right")]					kAxialVectorPositionBottomRight,
        [System.ComponentModel.Description("Bottom Left")]					kAxialVectorPositionBottomLeft,
        [System.ComponentModel.Description("Centre")]						kAxialVectorPositionCentre
    }

    /// <summary>
    /// xyz is 1 and abc is 2.
    /// </summary>
    public enum CMAxialVectorType
    {
        [System.ComponentModel.Description("xyz")]							kAxialVectorTypeXYZ = 1,
        [System.ComponentModel.Description("abc")]							kAxialVectorTypeABC
    }

    public enum CMBackPictureLayout
	{
        [System.ComponentModel.Description("Tile")]	                        kBackPictureLayoutTile = 1,
        [System.ComponentModel.Description("Centre")]	                    kBackPictureLayoutCentre,
        [System.ComponentModel.Description("Scale")]						kBackPictureLayoutScale,
        [System.ComponentModel.Description("Fill")]						    kBackPictureLayoutFill
    }

    /// <summary>
    /// Every member has an explicit value from 0 to 30, none repeated, so reordering the
    /// declarations keeps the numbers; Blank is 0 and is the default.
    /// </summary>
    public enum CMBondStyle
    {
        [System.ComponentModel.Description("Blank")]						kBondStyleBlank = 0,

        [System.ComponentModel.Description("Rendered Cylinder")]            kBondStyleRenderedCylinder = 1,
        [System.ComponentModel.Description("Line")]							kBondStyleLine = 2,

        [System.ComponentModel.Description("Rendered Dual-Band Cylinder")]  kBondStyleRenderedDualBandCylinder = 3,
        [System.ComponentModel.Description("Dashed Line")]					kBondStyleDashedLine = 4,

        [System.ComponentModel.Description("Rendered Multi-Band Cylinder")] kBondStyleRenderedMultiBandCylinder = 5,
        [System.ComponentModel.Description("Dotted Line")]					kBondStyleDottedLine = 6,
        [System.ComponentModel.Description("Dual-Band Line")]		        kBondStyleDualBandLine = 7,
		                                                                    /// <summary>
		                                                                    /// MultiBandLine (8), SegmentedCylinder (13) and
		                                                                    /// Spheres (14) have no Description attribute.
		                                                                    /// </summary>
		                                                                    kBondStyleMultiBandLine = 8,
        [System.ComponentModel.Description("Cylinder")]						kBondStyleCylinder = 9,
        [System.ComponentModel.Description("Dual-Band Cylinder")]			kBondStyleDualBandCylinder = 10,
        [System.ComponentModel.Description("Multi-Band Cylinder")]			kBondStyleMultiBandCylinder = 11,
        [System.ComponentModel.Description("Striated Cylinder")] 	        kBondStyleStriatedCylinder = 12,
                                                                            kBondStyleSegmentedCylinder = 13,
                                                                            kBondStyleSpheres = 14,
        [System.ComponentModel.Description("Double Cylinder")] 	            kBondStyleDoubleCylinder = 15,
        [System.ComponentModel.Description("Triple Cylinder")] 	            kBondStyleTripleCylinder = 16,

        /// <summary>
        /// The non-rendered thin styles take 17 to 21.
        /// </summary>
        [System.ComponentModel.Description("Thin Cylinder")]                kBondStyleThinCylinder = 17,
        [System.ComponentModel.Description("Thin Dual-Band Cylinder")]      kBondStyleThinDualBandCylinder = 18,
        [System.ComponentModel.Description("Thin Multi-Band Cylinder")]     kBondStyleThinMultiBandCylinder = 19,
        [System.ComponentModel.Description("Thin Segmented Cylinder")]      kBondStyleThinSegmentedCylinder = 20,
        [System.ComponentModel.Description("Thin Spheres")]                kBondStyleThinSpheres = 21,

        /// <summary>
        /// The Rendered Thin values 26 to 28 are declared ahead of 22 to 25; the explicit numbers,
        /// not this order, fix each value.
        /// </summary>
        [System.ComponentModel.Description("Rendered Thin Cylinder")]            kBondStyleRenderedThinCylinder = 26,
        [System.ComponentModel.Description("Rendered Thin Dual-Band Cylinder")]  kBondStyleRenderedThinDualBandCylinder = 27,
        [System.ComponentModel.Description("Rendered Thin Multi-Band Cylinder")] kBondStyleRenderedThinMultiBandCylinder = 28,

                                                                            /// <summary>
                                                                            /// RenderedSegmentedCylinder (22) and RenderedSpheres
                                                                            /// (23) carry no Description.
                                                                            /// </summary>
                                                                            kBondStyleRenderedSegmentedCylinder = 22,
                                                                            kBondStyleRenderedSpheres = 23,
        [System.ComponentModel.Description("Rendered Double Cylinder")]     kBondStyleRenderedDoubleCylinder = 24,
        [System.ComponentModel.Description("Rendered Triple Cylinder")]     kBondStyleRenderedTripleCylinder = 25,

        [System.ComponentModel.Description("Rendered Thin Segmented Cylinder")] kBondStyleRenderedThinSegmentedCylinder = 29,
        [System.ComponentModel.Description("Rendered Thin Spheres")]            kBondStyleRenderedThinSpheres = 30
	}

    /// <summary>
    /// Solid is 1, Dashed 2 and Dotted 3; zero is not a style.
    /// </summary>
    public enum CMCellFrameStyle
    {
        [System.ComponentModel.Description("Solid")]						kCellFrameStyleSolid = 1,
        [System.ComponentModel.Description("Dashed")]						kCellFrameStyleDashed,
        [System.ComponentModel.Description("Dotted")]						kCellFrameStyleDotted
    }

    /// <summary>
    /// No explicit values are set, so AllBonds is 0 and is what default gives; NoBonds is 3.
    /// </summary>
    public enum CMCentroidGeneration
    {
        AllBonds,
        SymmetryBonds,
        BondsToSelectedAtoms,
        NoBonds
    }

    /// <summary>
    /// Eight positions numbered 1 to 8 around the edge. There is no middle-centre choice, so Middle
    /// Left (4) is followed directly by Middle Right (5).
    /// </summary>
    public enum CMDockChoice
    {
        [System.ComponentModel.Description("Top Left")]						kLegendDockChoiceTopLeft = 1,
        [System.ComponentModel.Description("Top Centre")]					kLegendDockChoiceTopCentre,
        [System.ComponentModel.Description("Top Right")]					kLegendDockChoiceTopRight,
        [System.ComponentModel.Description("Middle Left")]					kLegendDockChoiceMiddleLeft,
        [System.ComponentModel.Description("Middle Right")]					kLegendDockChoiceMiddleRight,
        [System.ComponentModel.Description("Bottom Left")]					kLegendDockChoiceBottomLeft,
        [System.ComponentModel.Description("Bottom Centre")]				kLegendDockChoiceBottomCentre,
        [System.ComponentModel.Description("Bottom Right")]					kLegendDockChoiceBottomRight
    }

    /// <summary>
    /// Distances is 1 and PDF is 2; neither has a Description.
    /// </summary>
    public enum CMDistanceExplorerDisplayMode
    {
        kDisplayModeDistances = 1,
        kDisplayModePDF,
    }

	/// <summary>
	/// Values start at 0, so an unset value reads as None; the other three are 1 to 3.
	/// </summary>
	public enum CMDistanceExplorerColorMode
    {
        [System.ComponentModel.Description("None")]							kDistanceExplorerColorByNone = 0,
        [System.ComponentModel.Description("From Atom/Site")]				kDistanceExplorerColorByFromAtom = 1,
        [System.ComponentModel.Description("From Element")]					kDistanceExplorerColorByFromElement = 2,
        [System.ComponentModel.Description("To Element")]					kDistanceExplorerColorByToElement = 3
    }

    /// <summary>
    /// Values are set in two runs that do not overlap. The first is explicit 15 to 23, then
    /// implicit 24 to 26 for the remaining Translucent Frame members. The second runs implicitly
    /// from PlainWhite = 1 up to 14, and Diagnostics sits apart at 99.
    /// </summary>
    public enum CMEllipsoidStyle
    {
        [System.ComponentModel.Description("Blank")]						kEllipsoidStyleBlank = 0,
        [System.ComponentModel.Description("Rendered")]						kEllipsoidStyleRendered = 15,
        [System.ComponentModel.Description("Rendered Octant")]				kEllipsoidStyleRenderedOctant = 16,

        [System.ComponentModel.Description("Rendered Equatorial")]			kEllipsoidStyleRenderedEquatorial = 17,
        [System.ComponentModel.Description("Rendered Equatorial Octant")]	kEllipsoidStyleRenderedEquatorialOctant = 18,

        [System.ComponentModel.Description("Rendered Translucent")]			kEllipsoidStyleRenderedTranslucent = 19,
        [System.ComponentModel.Description("Rendered Translucent Axes")]	kEllipsoidStyleRenderedTranslucentAxes = 20,

        [System.ComponentModel.Description("Rendered Translucent Equatorial")]		kEllipsoidStyleRenderedTranslucentEquatorial = 21,
        [System.ComponentModel.Description("Rendered Translucent Equatorial Axes")]	kEllipsoidStyleRenderedTranslucentEquatorialAxes = 22,

        [System.ComponentModel.Description("Translucent Frame")]			kEllipsoidStyleTranslucentFrame = 23,
        /// <summary>
        /// These follow 23 implicitly, so Axes is 24, Equatorial 25 and Equatorial Axes 26.
        /// </summary>
        [System.ComponentModel.Description("Translucent Frame Axes")]		kEllipsoidStyleTranslucentFrameAxes,
        [System.ComponentModel.Description("Translucent Frame Equatorial")]	kEllipsoidStyleTranslucentFrameEquatorial,
        [System.ComponentModel.Description("Translucent Frame Equatorial Axes")]kEllipsoidStyleTranslucentFrameEquatorialAxes,

        /// <summary>
        /// Numbering restarts here: PlainBlack is 2, Hollow 3, Hollow Octant 4, and so on up to
        /// Filled Frame Equatorial Octant at 14, just below Rendered at 15. PlainWhite and
        /// PlainBlack have no Description.
        /// </summary>
        kEllipsoidStylePlainWhite = 1,
        kEllipsoidStylePlainBlack,
        [System.ComponentModel.Description("Hollow")]						kEllipsoidStyleHollow,
        [System.ComponentModel.Description("Hollow Octant")]				kEllipsoidStyleHollowOctant,
        [System.ComponentModel.Description("Hollow Equatorial")]			kEllipsoidStyleHollowEquatorial,
        [System.ComponentModel.Description("Hollow Equatorial Octant")]		kEllipsoidStyleHollowEquatorialOctant,
        [System.ComponentModel.Description("Filled")]						kEllipsoidStyleFilled,
        [System.ComponentModel.Description("Filled Octant")]				kEllipsoidStyleFilledOctant,
        [System.ComponentModel.Description("Filled Equatorial")]			kEllipsoidStyleFilledEquatorial,
        [System.ComponentModel.Description("Filled Equatorial Octant")]		kEllipsoidStyleFilledEquatorialOctant,
        [System.ComponentModel.Description("Filled Frame")]					kEllipsoidStyleFilledFrame,
        [System.ComponentModel.Description("Filled Frame Octant")]			kEllipsoidStyleFilledFrameOctant,
        [System.ComponentModel.Description("Filled Frame Equatorial")]		kEllipsoidStyleFilledFrameEquatorial,
        [System.ComponentModel.Description("Filled Frame Equatorial Octant")]kEllipsoidStyleFilledFrameEquatorialOctant,
        /// <summary>
        /// Diagnostics is set apart at 99 and has no Description.
        /// </summary>
        kEllipsoidStyleDiagnostics = 99
    }

	/// <summary>
	/// Undefined is 0 and is the default; Icons is 1 and List is 2.
	/// </summary>
	public enum CMFileBrowserViewMode
	{
		kFileBrowserViewModeUndefined = 0,
		kFileBrowserViewModeIcons,
		kFileBrowserViewModeList
	}
	
	/// <summary>
	/// Members a selectable item exposes: a ZOrthoCoordinate value, a centroid, a hit test on a WPF
	/// point, a settable Selected flag and a visibility check.
	/// </summary>
	public interface CMISelection
    {
        Double ZOrthoCoordinate();

        CMVector Centroid();

        /// <summary>
        /// System.Windows.Point is written in full because System.Windows isn't imported here, and
        /// System.Drawing, which is imported, has its own Point.
        /// </summary>
        Boolean ContainsPoint(System.Windows.Point pt);

        Boolean Selected { get; set; }

        Boolean IsVisible();
    }

    /// <summary>
    /// Six models numbered 1 to 6, none with a Description; ThermalEllipsoid is 6.
    /// </summary>
    public enum CMModelType
    {
        kModelTypeBallAndStick = 1,
        kModelTypeSpaceFilling,
        kModelTypePolyhedral,
        kModelTypeWireFrame,
        kModelTypeStick,
        kModelTypeThermalEllipsoid
    }

    /// <summary>
    /// Gaussian is 1, Lorentzian 2 and Pseudo-Voigt 3.
    /// </summary>
    public enum CMPeakType
	{
        [System.ComponentModel.Description("Gaussian")] kPeakTypeGaussian = 1,
        [System.ComponentModel.Description("Lorentzian")] kPeakTypeLorentzian,
        [System.ComponentModel.Description("Pseudo-Voigt")] kPeakTypePseudoVoigt
    }

    /// <summary>
    /// None is 1 here, not 0, so a zeroed value is not None.
    /// </summary>
    public enum CMPolyFrameStyle
    {
        [System.ComponentModel.Description("None")] kPolyFrameStyleNone = 1,
        [System.ComponentModel.Description("Subtle")] kPolyFrameStyleSubtle,
        [System.ComponentModel.Description("Light")] kPolyFrameStyleLight,
        [System.ComponentModel.Description("Dark")] kPolyFrameStyleDark,
    }

    /// <summary>
    /// Undefined (0) is the default and has no Description.
    /// </summary>
    public enum CMPolyStyle
    {
        kPolyStyleUndefined = 0,

        [System.ComponentModel.Description("Blank")] kPolyStyleBlank = 1,
        [System.ComponentModel.Description("Atom")] kPolyStyleAtom = 2,
        /// <summary>
        /// Members 3 to 6 and 11 are marked Obsolete, so any use of them draws a compiler warning.
        /// Their numbers stay taken, and the current members keep 1, 2, 7 to 10 and 12 to 15.
        /// </summary>
        [Obsolete] kPolyStyleOpen = 3,
        [Obsolete] kPolyStyleOpenAtom = 4,
        [Obsolete] kPolyStyleOpenAtomSticks = 5,
        [Obsolete] kPolyStyleAtomWires = 6,

        [System.ComponentModel.Description("Ball-and-Stick")] kPolyStyleAtomSticks = 7,

        [System.ComponentModel.Description("Translucent")] kPolyStyleTranslucent = 8,
        [System.ComponentModel.Description("Translucent Atom")] kPolyStyleTranslucentAtom = 9,
        [System.ComponentModel.Description("Translucent Ball-and-Stick")] kPolyStyleTranslucentAtomSticks = 10,
        [Obsolete] kPolyStyleWires = 11,

		[System.ComponentModel.Description("Sticks")] kPolyStyleSticks = 12,

		/// <summary>
		/// Solid (13) is described as Plain; Striped is 14 and Shaded 15.
		/// </summary>
		[System.ComponentModel.Description("Plain")] kPolyStyleSolid = 13,
		[System.ComponentModel.Description("Striped")] kPolyStyleSolidStriped = 14,
		[System.ComponentModel.Description("Shaded")] kPolyStyleSolidShaded = 15,
	}

    /// <summary>
    /// Undefined is 0 and is the default; Electrons is 1, XRays 2 and Neutrons 3.
    /// </summary>
    public enum CMRadiationType
    {
        Undefined = 0,
        Electrons,
        XRays,
        Neutrons,
    }

    /// <summary>
    /// With no access modifier, this enum is internal to its assembly; Unknown is 0.
    /// </summary>
    enum CMRulerUnits
    {
        kRulerUnitsUnknown = 0,
        kRulerUnitsAngstroms,
        kRulerUnitsNanometres
    }

    /// <summary>
    /// Every member except PlainBlack has an explicit value, all unique across 0 to 31, with 8, 9
    /// and 11 unused. Blank is 0 and is the default. The list is not in numeric order.
    /// </summary>
    public enum CMSphereStyle
	{
        [System.ComponentModel.Description("Blank")] kSphereStyleBlank = 0,
		[System.ComponentModel.Description("Rendered")] kSphereStyleRendered = 14,
		[System.ComponentModel.Description("Rendered Two Tone")] kSphereStyleRenderedTwoTone = 15,
        [System.ComponentModel.Description("Rendered Translucent")] kSphereStyleRenderedTranslucent = 13,
        [System.ComponentModel.Description("Filled")] kSphereStyleFilled = 6,
        [System.ComponentModel.Description("Filled Inset")] kSphereStyleFilledInset = 7,
        [System.ComponentModel.Description("Filled Equatorial")] kSphereStyleFilledEquatorial = 5,
        [System.ComponentModel.Description("Filled Fuzzy")] kSphereStyleFilledFuzzy = 28,
        [System.ComponentModel.Description("Filled Two Tone")] kSphereStyleFilledTwoTone = 10,
		[System.ComponentModel.Description("Filled Beachball")] kSphereStyleFilledBeachBall = 20,
        [System.ComponentModel.Description("Filled Vacancy")] kSphereStyleFilledVacancy = 25,
		[System.ComponentModel.Description("Hollow")] kSphereStyleHollow = 3,
		[System.ComponentModel.Description("Hollow Dashed")] kSphereStyleHollowDashed = 16,
		[System.ComponentModel.Description("Hollow Striped")] kSphereStyleHollowStriped = 17,
		[System.ComponentModel.Description("Hollow Hatched")] kSphereStyleHollowHatched = 18,
		[System.ComponentModel.Description("Hollow Equatorial")] kSphereStyleHollowEquatorial = 4,
		[System.ComponentModel.Description("Rendered Beachball")] kSphereStyleRenderedBeachBall = 19,
		[System.ComponentModel.Description("Rendered Fuzzy")] kSphereStyleRenderedFuzzy = 29,
        [System.ComponentModel.Description("Hollow Vacancy")] kSphereStyleHollowVacancy = 23,
        [System.ComponentModel.Description("Hollow Dashed Vacancy")] kSphereStyleHollowDashedVacancy = 24,
        [System.ComponentModel.Description("Smiley")] kSphereStyleFilledSmiley = 26,
        [System.ComponentModel.Description("Frowny")] kSphereStyleFilledFrowny = 27,
        [System.ComponentModel.Description("Random Fill")] kSphereStyleRandomFill = 12,
        [System.ComponentModel.Description("Filled Pie Chart")] kSphereStyleFilledPieChart = 30,
        [System.ComponentModel.Description("Rendered Pie Chart")] kSphereStyleRenderedPieChart = 31,
        /// <summary>
        /// PlainBlack follows PlainWhite = 1 and so is 2. These two and the plain vacancy members
        /// (21, 22) carry no Description.
        /// </summary>
        kSphereStylePlainWhite = 1,
        kSphereStylePlainBlack,
		kSphereStylePlainWhiteVacancy = 21,
		kSphereStylePlainBlackVacancy = 22,
	}
	
	/// <summary>
	/// List is 1 and Thumbnail is 2.
	/// </summary>
	public enum CMStructuresListMode
	{
		[System.ComponentModel.Description("List")]							kStructuresListModeList = 1,
		[System.ComponentModel.Description("Thumbnail")]					kStructuresListModeThumbnail
	}

    /// <summary>
    /// Red/Blue is 1 and Stereo Pair is 2; zero names no mode.
    /// </summary>
    public enum CMStereoMode
    {
        [System.ComponentModel.Description("Red/Blue")]						kStereoModeRedBlue = 1,
        [System.ComponentModel.Description("Stereo Pair")]					kStereoModeStereoPair
    }

    /// <summary>
    /// The Lines member (3) is described as Mesh.
    /// </summary>
    public enum CMSurfaceStyle
	{
        [System.ComponentModel.Description("Dots")]						    kSurfaceStyleDots = 1,
        [System.ComponentModel.Description("Smooth")]						kSurfaceStyleSmooth,
        [System.ComponentModel.Description("Mesh")]							kSurfaceStyleLines
    }

    /// <summary>
    /// Space-Filling is 1, Van-der-Waals 2 and Solvent-Excluded 3.
    /// </summary>
    public enum CMSurfaceType
    {
        [System.ComponentModel.Description("Space-Filling")]				kSurfaceTypeSpaceFilling = 1,
        [System.ComponentModel.Description("Van-der-Waals")]				kSurfaceTypeVanDerWaals,
        [System.ComponentModel.Description("Solvent-Excluded")]				kSurfaceTypeSolventExcluded
    }

    /// <summary>
    /// Each member has an EnumOrder Order that differs from its numeric value, for example Green
    /// Pink is 14 but Order 2, Heat is 15 but Order 3, and Spectrum is 2 but Order 4.
    /// </summary>
    public enum CMVolumeColorScale : int
    {
        [EnumOrder(Order = 1)]
        [System.ComponentModel.Description("Polar")]						kVolumeColorScalePolar = 1,

        [EnumOrder(Order = 2)]
        [System.ComponentModel.Description("Green Pink")]					kVolumeColorScaleGreenPink = 14,

        [EnumOrder(Order = 3)]
        [System.ComponentModel.Description("Heat")]							kVolumeColorScaleHeat = 15,

        [EnumOrder(Order = 4)]
        [System.ComponentModel.Description("Spectrum")]						kVolumeColorScaleSpectrum = 2,

        [EnumOrder(Order = 5)]
        [System.ComponentModel.Description("Spectrum Pastel")]				kVolumeColorScaleSpectrumPastel = 3,

        [EnumOrder(Order = 6)]
        [System.ComponentModel.Description("Greyscale")]					kVolumeColorScaleGreyscale = 4,

        [EnumOrder(Order = 7)]
        [System.ComponentModel.Description("GreyscaleReverse")]				kVolumeColorScaleGreyscaleReverse = 5,

        [EnumOrder(Order = 8)]
        [System.ComponentModel.Description("Fire")]							kVolumeColorScaleFire = 6,

        [EnumOrder(Order = 9)]
        [System.ComponentModel.Description("Ice")]							kVolumeColorScaleIce = 7,

        [EnumOrder(Order = 10)]
        [System.ComponentModel.Description("Blue")]						    kVolumeColorScalePlainBlue = 8,

        [EnumOrder(Order = 11)]
        [System.ComponentModel.Description("Orange")]						kVolumeColorScalePlainOrange = 9,

        [EnumOrder(Order = 12)]
        [System.ComponentModel.Description("Banded Black and White")]		kVolumeColorScaleBandedBlackWhite = 10,

        [EnumOrder(Order = 13)]
        [System.ComponentModel.Description("Banded Greyscale")]				kVolumeColorScaleBandedGreyscale = 11,

        [EnumOrder(Order = 14)]
        [System.ComponentModel.Description("Banded Fire")]					kVolumeColorScaleBandedFire = 12,

        [EnumOrder(Order = 14)]
        [System.ComponentModel.Description("Banded Spectrum")] 				kVolumeColorScaleBandedSpectrum = 13
    }

    /// <summary>
    /// Values run 1 to 5; Projection (3) is described as Lattice Plane Section.
    /// </summary>
    public enum CMVolumeDisplayMode
    {
        [System.ComponentModel.Description("Point Cloud (Gradient)")]		kVolumeDisplayModePointCloudGradient = 1,
        [System.ComponentModel.Description("Point Cloud (Size)")]			kVolumeDisplayModePointCloudSize,
        [System.ComponentModel.Description("Lattice Plane Section")]		kVolumeDisplayModeProjection,
        [System.ComponentModel.Description("Isosurface (Gradient)")]        kVolumeDisplayModeIsosurfaceGradient,
        [System.ComponentModel.Description("Isosurface (Colour)")]          kVolumeDisplayModeIsosurfaceColor
    }

    /// <summary>
    /// Undefined (0) is the default; Byte is 1 and Float is 2.
    /// </summary>
    public enum CMVolumeVoxelType
    {
        kVolumeVoxelTypeUndefined = 0,
        kVolumeVoxelTypeByte,
        kVolumeVoxelTypeFloat
    }

    /// <summary>
    /// A default CMVoxelRec has Value 0 and both flags false.
    /// </summary>
    public struct CMVoxelRec
    {
        public Single Value;
        public Boolean Visible;
        public Boolean Selected;
    }

    /// <summary>
    /// After Rotate = 0 no values are set, so members run 0 to 14: Arrow is 2, Lasso 5,
    /// AddDeleteBond 10 and AddAtom 14. The default is Rotate.
    /// </summary>
    public enum CMWindowTool
    {
        Rotate = 0,
		RotateSelection,
		Arrow,
		Move,
		Magnifier,
		Lasso,
		Polygon,
		Zapper,
		BondDistance,
		ScreenDistance,
		AddDeleteBond,
		BondAngle,
		TorsionAngle,
		ScreenAngle,
		AddAtom
	}
}
