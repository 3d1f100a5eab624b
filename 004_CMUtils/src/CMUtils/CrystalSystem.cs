namespace CMUtils
{
    /// <summary>
    /// The crystal systems by the numbers that CMSpaceGroups.CheckSymmetry and GetCrystalSystem
    /// return and CrystalSystemStrings names; an R group is trigonal on hexagonal axes and
    /// rhombohedral on rhombohedral ones.
    /// </summary>
    public enum CrystalSystem
    {
        kCrystalSystemTriclinic = 1,
        kCrystalSystemMonoclinic = 2,
        kCrystalSystemOrthorhombic = 3,
        kCrystalSystemTetragonal = 4,
        kCrystalSystemTrigonal = 5,
        kCrystalSystemRhombohedral = 6,
        kCrystalSystemHexagonal = 7,
        kCrystalSystemCubic = 8,
    }
}
