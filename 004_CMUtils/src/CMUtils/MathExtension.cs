using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// Numeric helpers for cell geometry: trigonometry in degrees, rounding, folding fractional
    /// coordinates into the cell, and the crystallographic fractions (halves, thirds, quarters,
    /// sixths and eighths) used in labels and symmetry operators.
    /// </summary>
    public static class MathExtension
    {
        /// <summary>
        /// The difference between 1 and the next larger double.
        /// </summary>
        public const double MachineEpsilon = 2.220446049250313e-16;

        /// <summary>
        /// How far a value may lie from a whole number, or from a fraction, and still count as one.
        /// </summary>
        private const double kTolerance = 1e-4;

        /// <summary>
        /// Single characters for the fractions n/24 that have one; the others are null.
        /// </summary>
        private static readonly string[] kFractionGlyphs =
        {
            null, null, null, "⅛", "⅙", null, "¼", null, "⅓", "⅜", null, null,
            "½", null, null, "⅝", "⅔", null, "¾", null, "⅚", "⅞", null, null
        };

        /// <summary>
        /// An angle in degrees, in radians.
        /// </summary>
        public static double DegreesToRadians(this double degrees)
        {
            return degrees * CMMath.DegToRad;
        }

        /// <summary>
        /// The sine of an angle in degrees.
        /// </summary>
        public static double Sind(this double degrees)
        {
            return Math.Sin(degrees * CMMath.DegToRad);
        }

        /// <summary>
        /// The cosine of an angle in degrees.
        /// </summary>
        public static double Cosd(this double degrees)
        {
            return Math.Cos(degrees * CMMath.DegToRad);
        }

        /// <summary>
        /// The tangent of an angle in degrees.
        /// </summary>
        public static double Tand(this double degrees)
        {
            return Math.Tan(degrees * CMMath.DegToRad);
        }

        /// <summary>
        /// The arc cosine in degrees.
        /// </summary>
        public static double Acosd(this double value)
        {
            return Math.Acos(value) * CMMath.RadToDeg;
        }

        /// <summary>
        /// Rounds to the nearest whole number, halves away from zero: 2.5 gives 3, -2.5 gives -3.
        /// </summary>
        public static int NearestInteger(this double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// True when value lies within 1e-4 of a whole number.
        /// </summary>
        public static bool IsInteger(this double value)
        {
            return Math.Abs(value - Math.Round(value)) < kTolerance;
        }

        /// <summary>
        /// The smallest of the three values.
        /// </summary>
        public static double SmallestOfThree(this double a, double b, double c)
        {
            return Math.Min(a, Math.Min(b, c));
        }

        /// <summary>
        /// The largest of the three values.
        /// </summary>
        public static double LargestOfThree(this double a, double b, double c)
        {
            return Math.Max(a, Math.Max(b, c));
        }

        /// <summary>
        /// The fractional part, with the sign of value: 1.25 gives 0.25, -1.25 gives -0.25.
        /// </summary>
        public static double Modf(this double value)
        {
            return value - Math.Truncate(value);
        }

        /// <summary>
        /// Folds a fractional coordinate into the cell, 0 to below 1: 1.25 gives 0.25, -0.25 gives
        /// 0.75. A value a rounding error below 1 becomes 0.
        /// </summary>
        public static double MoveIntoCell(this double value)
        {
            double result = value - Math.Floor(value);
            if (result > 1.0 - 1e-9)
                result = 0.0;
            return result;
        }

        /// <summary>
        /// True when the fractional part of value is a half, third, quarter, sixth or eighth (within
        /// 1e-4); whole numbers are no fraction.
        /// </summary>
        public static bool NumberHasCrystalFraction(this double value)
        {
            return !IsInteger(value) && GlyphIndex(value) >= 0;
        }

        /// <summary>
        /// The value as a whole part and a single fraction character: 0.5 gives "½", -0.25 "-¼",
        /// 1.75 "1¾". A value with no such character is written as n/d when it is a multiple of
        /// 1/24, as DoubleToFrac does, else with up to four decimals.
        /// </summary>
        public static string StringForFraction(this double value)
        {
            int index = GlyphIndex(value);
            if (index < 0)
                return DoubleToFrac(value);
            double magnitude = Math.Abs(value);
            int whole = (int)Math.Floor(magnitude + kTolerance);
            string sign = value < 0 ? "-" : "";
            if (index == 0)
                return sign + whole.ToString(CultureInfo.InvariantCulture);
            return sign + (whole > 0 ? whole.ToString(CultureInfo.InvariantCulture) : "") + kFractionGlyphs[index];
        }

        /// <summary>
        /// The value as a plain fraction in lowest terms: 0.5 gives "1/2", -0.375 "-3/8", 1.5
        /// "3/2", 2 "2". A value that is no multiple of 1/24 is written with up to four decimals.
        /// </summary>
        public static string DoubleToFrac(this double value)
        {
            double scaled = value * 24.0;
            int numerator = NearestInteger(scaled);
            if (Math.Abs(scaled - numerator) > 24.0 * kTolerance)
                return value.ToString("0.####", CultureInfo.InvariantCulture);
            int denominator = 24;
            int a = Math.Abs(numerator), b = denominator;
            while (b != 0)
            {
                int r = a % b;
                a = b;
                b = r;
            }
            if (a > 1)
            {
                numerator /= a;
                denominator /= a;
            }
            if (denominator == 1)
                return numerator.ToString(CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}", numerator, denominator);
        }

        /// <summary>
        /// The index n of the fraction n/24 that the fractional part of |value| lies on, when that
        /// fraction has a character (0 for a whole number), else -1.
        /// </summary>
        private static int GlyphIndex(double value)
        {
            double fraction = Math.Abs(value);
            fraction -= Math.Floor(fraction);
            int n = NearestInteger(fraction * 24.0) % 24;
            if (Math.Abs(fraction * 24.0 - NearestInteger(fraction * 24.0)) > 24.0 * kTolerance)
                return -1;
            if (n == 0)
                return 0;
            return kFractionGlyphs[n] != null ? n : -1;
        }
    }
}
