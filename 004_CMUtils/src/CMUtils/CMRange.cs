using System;

namespace CMUtils
{
    /// <summary>
    /// A range of doubles from Min to Max. A range that is still to be found by scanning values
    /// starts as (double.MaxValue, double.MinValue), so the first value sets both ends.
    /// </summary>
    [Serializable()]
    public class CMRange : CMIClone<CMRange>
    {
        /// <summary>
        /// The lower end of the range.
        /// </summary>
        public double Min { get; set; }
        /// <summary>
        /// The upper end of the range.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Creates a range from min to max.
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        public CMRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Returns a copy of this range.
        /// </summary>
        /// <returns></returns>
        public CMRange Clone()
        {
            return (CMRange)MemberwiseClone();
        }
    }
}
