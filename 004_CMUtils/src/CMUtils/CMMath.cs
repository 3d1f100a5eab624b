using System;

namespace CMUtils
{
    /// <summary>
    /// Angle conversions, physical constants and small numeric helpers.
    /// </summary>
    public static class CMMath
    {
        /// <summary>
        /// One bohr (atomic unit of length) in ångströms.
        /// </summary>
        public const double BohrToAngstrom = 0.529177210903;
        /// <summary>
        /// One electronvolt in joules.
        /// </summary>
        public const double kElectronVoltsToJoules = 1.602176634e-19;
        /// <summary>
        /// The Boltzmann constant in eV per kelvin: a temperature in K times this is kT in eV.
        /// </summary>
        public const double kTemperatureKelvinToEV = 8.617333262e-5;

        /// <summary>
        /// Degrees times this are radians.
        /// </summary>
        public const double DegToRad = Math.PI / 180.0;
        /// <summary>
        /// Radians times this are degrees.
        /// </summary>
        public const double RadToDeg = 180.0 / Math.PI;

        /// <summary>
        /// Returns value limited to the range min..max.
        /// </summary>
        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            if (value.CompareTo(max) > 0)
                return max;
            return value;
        }

        /// <summary>
        /// The greatest common divisor of two positive real numbers, by Euclid's algorithm with a
        /// tolerance of 1e-6: 2 and 4 give 2, 0.5 and 1.5 give 0.5, 2 and 3 give 1.
        /// </summary>
        public static double DGreatestCommonDivisor(double a, double b)
        {
            a = Math.Abs(a);
            b = Math.Abs(b);
            while (b > 1e-6)
            {
                double r = a % b;
                // A remainder a hair under b is a whole multiple lost to rounding.
                if (b - r < 1e-6)
                    r = 0;
                a = b;
                b = r;
            }
            return a;
        }
    }
}
