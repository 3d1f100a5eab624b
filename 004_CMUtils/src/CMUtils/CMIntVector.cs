using CMUtils.Internal;
using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// A vector that has three integer values in it.
    /// </summary>
    [Serializable()]
    public class CMIntVector : CDVectorRec<int>, CMIClone<CMIntVector>
    {
        /// <summary>
        /// Creates a blank vector.
        /// </summary>
        public CMIntVector() : base() { }
        /// <summary>
        /// Creates a new vector with specified X, Y, and Z values.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public CMIntVector(int x, int y, int z)
        {
            // The body sets the coordinates after the base default constructor has run.
            X = x;
            Y = y;
            Z = z;
        }
        /// <summary>
        /// Creates a copy of an CDVectorRec from int.
        /// </summary>
        /// <param name="v"></param>
        public CMIntVector(CDVectorRec<int> v) : base(v.X, v.Y, v.Z) { }
        /// <summary>
        /// Returns a deep copy of this vector.
        /// </summary>
        /// <returns></returns>
        public CMIntVector Clone()
        {
            // The DeepClone result is wrapped so that the clone keeps the CMIntVector type.
            return new CMIntVector((CDVectorRec<int>)DeepClone());
        }
        /// <summary>
        /// A string representation of this vector.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The invariant culture keeps the formatting the same across machine locales.
            return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", X, Y, Z);
        }
    }
}
