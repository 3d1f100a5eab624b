/*
 * Holds option sets for the view models, most of which carry display text in a Description
 * attribute. Several sets reserve zero for a None, Default or Custom choice. Others start at one,
 * so an unset value of those enums matches no named member.
 */
namespace AlreDor.ViewModel
{
    /// <summary>
    /// Each Description shows the fractional coordinates of the preset position. The last member,
    /// Other..., covers any position outside the four presets.
    /// </summary>
    public enum CMCentroidPosition
    {
        [System.ComponentModel.Description("Origin - (0 0 0)")]
        kCentroidPositionOrigin = 0,
        [System.ComponentModel.Description("Eighth - (⅛ ⅛ ⅛)")]
        kCentroidPositionEighth = 1,
        [System.ComponentModel.Description("Quarter - (¼ ¼ ¼)")]
        kCentroidPositionQuarter = 2,
        [System.ComponentModel.Description("Centre - (½ ½ ½)")]
        kCentroidPositionCentre = 3,
        [System.ComponentModel.Description("Other...")]
        kCentroidPositionCustom = 4,
    }

    /// <summary>
    /// Numbering starts at 1, so default(CMEnsembleType) is 0 and names neither ensemble.
    /// </summary>
    public enum CMEnsembleType
    {
        [System.ComponentModel.Description("Constant Volume (NVT)")]
        kEnsembleTypeConstantVolume = 1,
        [System.ComponentModel.Description("Constant Pressure (NPT)")]
        kEnsembleTypeConstantPressure = 2,
    }

    /// <summary>
    /// Like the ensemble type, this starts at 1, so a zero value is not a valid unit.
    /// </summary>
    public enum CMFrequencyUnits
    {
        [System.ComponentModel.Description("cm⁻¹")]
        kFrequencyUnitsWavenumbers = 1,
        [System.ComponentModel.Description("THz")]
        kFrequencyUnitsTerahertz = 2,
        [System.ComponentModel.Description("meV")]
        kFrequencyUnitsMilliEV = 3,
    }

    /// <summary>
    /// Numbered from 1 and, unlike most enums here, it has no Description attributes.
    /// </summary>
    public enum CMPackingExplorerToolChoice
    {
        kPackingExplorerToolChoiceRotate = 1,
        kPackingExplorerToolChoiceRotateMolecule = 2,
        kPackingExplorerToolChoiceArrow = 3,
        kPackingExplorerToolChoiceMove = 4,
        kPackingExplorerToolChoiceBondDistance = 5,
    }

    /// <summary>
    /// Zero-based, so an unset value is XPS.
    /// </summary>
    public enum ExportFormat
    {
        XPS = 0,
        TIFF = 1,
        PNG = 2,
        JPEG = 3,
        BMP = 4,
        GIF = 5,
    }

    /// <summary>
    /// None is 0, so an unset value selects no collection.
    /// </summary>
    public enum GalleryCollection
    {
        None = 0,
        Example = 1,
        Tutorial = 2,
        VideoTutorials = 3,
        Recent = 4,
        Documentation = 5,
        Support = 6,
    }

    /// <summary>
    /// LinesMarkers is 3, which equals Lines | Markers (1 | 2) numerically. However, the enum
    /// carries no Flags attribute.
    /// </summary>
    public enum GraphStyle
    {
        None = 0,
        Lines = 1,
        Markers = 2,
        LinesMarkers = 3,
    }

    /// <summary>
    /// Default is 0, while One and Second have values 1 and 2, matching the labels shown.
    /// </summary>
    public enum OriginChoice
    {
        [System.ComponentModel.Description("Default")]
        Default = 0,
        [System.ComponentModel.Description("1")]
        One = 1,
        [System.ComponentModel.Description("2")]
        Second = 2,
    }

    /// <summary>
    /// Each Description names the screen axis the rotation uses. Custom is described as coming from
    /// the spin popover.
    /// </summary>
    public enum RotationAxis
    {
        [System.ComponentModel.Description("Vertical (Screen Y)")]
        Vertical = 0,
        [System.ComponentModel.Description("Horizontal (Screen X)")]
        Horizontal = 1,
        [System.ComponentModel.Description("Custom (From Spin Popover)")]
        Custom = 2,
    }

    /// <summary>
    /// None is 0, so an unset value selects neither Uiso nor Uij.
    /// </summary>
    public enum SiteType
    {
        None = 0,
        Uiso = 1,
        Uij = 2,
    }

    /// <summary>
    /// Apart from Custom = 0, each value equals the per-axis division in its label; for example,
    /// Subcell3x3x3 is 3.
    /// </summary>
    public enum SubcellPreset
    {
        [System.ComponentModel.Description("Custom")]
        Custom = 0,
        [System.ComponentModel.Description("1x1x1 Subcell (Merge Sites)")]
        Subcell1x1x1 = 1,
        [System.ComponentModel.Description("2x2x2 Subcells")]
        Subcell2x2x2 = 2,
        [System.ComponentModel.Description("3x3x3 Subcells")]
        Subcell3x3x3 = 3,
    }

    /// <summary>
    /// Unlike the subcell presets, the values here are one less than the multiplier: Supercell2x2x2
    /// is 1 and Supercell3x3x3 is 2.
    /// </summary>
    public enum SuperCellPreset
    {
        [System.ComponentModel.Description("Custom")]
        Custom = 0,
        [System.ComponentModel.Description("2x2x2 Supercell")]
        Supercell2x2x2 = 1,
        [System.ComponentModel.Description("3x3x3 Supercell")]
        Supercell3x3x3 = 2,
    }

    public enum SurfaceCellPreset
    {
        [System.ComponentModel.Description("Custom")]
        Custom = 0,
        [System.ComponentModel.Description("Project Onto (111)")]
        PrimitiveCell111 = 1,
        [System.ComponentModel.Description("Project Onto on (110)")]
        PrimitiveCell110 = 2,
    }

    /// <summary>
    /// The member None is shown as Primitive Cell. Values 2 to 7 are centred-cell choices and
    /// values 8 to 10 are reflections.
    /// </summary>
    public enum TransformCellPreset
    {
        [System.ComponentModel.Description("Custom")]
        Custom = 0,
        [System.ComponentModel.Description("Primitive Cell")]
        None = 1,
        [System.ComponentModel.Description("A-Face Centred Cell")]
        P2A = 2,
        [System.ComponentModel.Description("B-Face Centred Cell")]
        P2B = 3,
        [System.ComponentModel.Description("C-Face Centred Cell")]
        P2C = 4,
        [System.ComponentModel.Description("Body Centred Cell (I)")]
        P2I = 5,
        [System.ComponentModel.Description("Face Centred Cell (F)")]
        P2F = 6,
        [System.ComponentModel.Description("Rhombohedral Cell (R)")]
        P2R = 7,
        [System.ComponentModel.Description("(100) Reflection")]
        Reflection100 = 8,
        [System.ComponentModel.Description("(010) Reflection")]
        Reflection010 = 9,
        [System.ComponentModel.Description("(001) Reflection")]
        Reflection001 = 10,
    }

    /// <summary>
    /// Raw is shown as Raw and Relative as %.
    /// </summary>
    public enum VolumetricDataUnitDisplay
    {
        [System.ComponentModel.Description("Raw")]
        Raw = 0,
        [System.ComponentModel.Description("%")]
        Relative = 1,
    }
}
