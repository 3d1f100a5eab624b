using System;

namespace CMUtils
{
    /// <summary>
    /// Tick spacing for plot axes: intervals of 1, 2 or 5 times a power of ten.
    /// </summary>
    public static class AxisUtilities
    {
        /// <summary>
        /// The screen distance aimed at between major ticks, in pixels.
        /// </summary>
        private const double kMajorPixels = 100;

        /// <summary>
        /// Returns the major tick interval for an axis spanning range data units at scale pixels
        /// per unit: about one tick every 100 pixels, between 1 and 10 intervals, rounded up to 1,
        /// 2 or 5 times a power of ten. An empty range gives 0.
        /// </summary>
        /// <param name="range"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static double AxisInterval(double range, double scale)
        {
            range = Math.Abs(range);
            if (range == 0 || double.IsNaN(range) || double.IsInfinity(range))
                return 0;
            double pixels = range * Math.Abs(scale);
            double divisions = Math.Max(1, Math.Min(10, Math.Floor(pixels / kMajorPixels)));
            if (double.IsNaN(divisions))
                divisions = 1;
            // For example, a range of 7 over 350 pixels gives 3 divisions of 2.33, rounded to 5.
            double target = range / divisions;
            double power = Math.Pow(10, Math.Floor(Math.Log10(target)));
            double mantissa = target / power;
            if (mantissa <= 1)
                return power;
            if (mantissa <= 2)
                return 2 * power;
            if (mantissa <= 5)
                return 5 * power;
            return 10 * power;
        }

        /// <summary>
        /// Returns the finest even division of interval (a tenth, fifth or half, whichever keeps
        /// 1, 2 or 5 times a power of ten) whose ticks are at least minPixels apart at scale pixels
        /// per unit; interval itself when none is.
        /// </summary>
        /// <param name="interval"></param>
        /// <param name="scale"></param>
        /// <param name="minPixels"></param>
        /// <returns></returns>
        public static double SubDivide(double interval, double scale, double minPixels)
        {
            if (interval <= 0)
                return interval;
            double mantissa = interval / Math.Pow(10, Math.Floor(Math.Log10(interval)));
            // 1 divides by 10, 5 and 2; 2 by 10 and 2; 5 by 10 and 5.
            int[] divisors;
            if (Math.Abs(mantissa - 2) < 1E-6)
                divisors = new[] { 10, 2 };
            else if (Math.Abs(mantissa - 5) < 1E-6)
                divisors = new[] { 10, 5 };
            else
                divisors = new[] { 10, 5, 2 };
            foreach (int divisor in divisors)
            {
                double sub = interval / divisor;
                if (sub * Math.Abs(scale) >= minPixels)
                    return sub;
            }
            return interval;
        }
    }
}
