/*
 * Pairs a real and an imaginary CMVector, each stored as the result of calling Clone() on the
 * argument, so Clone goes through the same constructor path. A null argument throws. ToString
 * prints six components with four decimals, using the invariant culture.
 */
using CMUtils;
using System;
using System.Globalization;

namespace AlreDor.Model
{
    public class CMComplexVector : CMIClone<CMComplexVector>
    {
        public CMVector Real { get; set; }
        public CMVector Imag { get; set; }

        public CMComplexVector(CMVector real, CMVector imag)
        {
            Real = real.Clone();
            Imag = imag.Clone();
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "Real: {0,8:F4}, {1,8:F4}, {2,8:F4}; Imag: {3,8:F4}, {4,8:F4}, {5,8:F4}", Real.U, Real.V, Real.W, Imag.U, Imag.V, Imag.W);
        }

        public CMComplexVector Clone()
        {
            return new CMComplexVector(this.Real, this.Imag);
        }
    }
}
