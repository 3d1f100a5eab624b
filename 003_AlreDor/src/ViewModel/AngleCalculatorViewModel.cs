/*
 * Choices between a lattice vector and a plane normal, plus five numbered presets.
 */
namespace AlreDor.ViewModel
{
    public enum VectorType
    {
        LatticeVector = 0,
        PlaneNormal = 1,
    }

    public enum VecPreset
    {
        Preset0 = 0,
        Preset1 = 1,
        Preset2 = 2,
        Preset3 = 3,
        Preset4 = 4,
    }
}
