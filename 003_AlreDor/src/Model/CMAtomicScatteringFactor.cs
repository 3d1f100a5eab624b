/*
 * Holds one element's atomic scattering-factor entry as settable properties: symbol, atomic
 * number, weight, the values F1 to F9, B and a note, with no logic of its own.
 */
namespace AlreDor.Model
{
    public class CMAtomicScatteringFactor
    {
        public string Symbol { get; set; }
        public int AtomicNumber { get; set; }
        public double AtomicWeight { get; set; }
        public double F1 { get; set; }
        public double F2 { get; set; }
        public double F3 { get; set; }
        public double F4 { get; set; }
        public double F5 { get; set; }
        public double F6 { get; set; }
        public double F7 { get; set; }
        public double F8 { get; set; }
        public double F9 { get; set; }
        public double B { get; set; }
        public string Note { get; set; }

        public CMAtomicScatteringFactor()
        {

        }
    }
}
