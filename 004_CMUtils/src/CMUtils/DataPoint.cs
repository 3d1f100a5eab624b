using System;

namespace CMUtils
{
    /// <summary>
    /// A point of a data set in data units, an X value and its Y value. A class, so a label's
    /// point can be moved in place.
    /// </summary>
    [Serializable()]
    public class DataPoint
    {
        /// <summary>
        /// The X value in data units.
        /// </summary>
        public double X { get; set; }
        /// <summary>
        /// The Y value in data units.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// Creates a data point from X and Y.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public DataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
