using System;

namespace CMUtils
{
    /// <summary>
    /// A point in the plane, X and Y, that starts at (0, 0); a class, so its values can be added
    /// to in place.
    /// </summary>
    [Serializable()]
    public class CMPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
}
