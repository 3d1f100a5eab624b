/*
 * Carries the integer indices H, K and L, a multiplicity and five double values, with no behavior
 * or validation.
 */
namespace AlreDor.Model
{
    class CMReflexion
    {
        public int H { get; set; }
        public int K { get; set; }
        public int L { get; set; }
        public int Multiplicity { get; set; }
        public double DSpacing { get; set; }
        public double FMod { get; set; }
        public double PhaseAngle { get; set; }
        public double FReal { get; set; }
        public double FImag { get; set; }
    }
}
