using CMUtils.Internal;
using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// A representation of a vector based on three doubles.
    /// </summary>
    [Serializable()]
    public class CMVector : CDVectorRec<double>, CMIClone<CMVector>
    {
        /// <summary>
        /// Creates a blank vector.
        /// </summary>
        public CMVector():base(0, 0, 0){}
        /// <summary>
        /// Creates a new vector with specificed X, Y, and Z.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="z"></param>
        public CMVector(double x, double y, double z) : base(x, y, z) { }
        /// <summary>
        /// Creates a copy of the CDVectorRec.
        /// </summary>
        /// <param name="v"></param>
        public CMVector(CDVectorRec<double> v) : base(v.X, v.Y, v.Z) { }
        /// <summary>
        /// Creates a copy of the double array with 3 members.
        /// </summary>
        /// <param name="vec"></param>
        public CMVector(double[] vec) : base(vec[0], vec[1], vec[2]) { }

        /// <summary>
        /// Returns the total magnitude of this vector.
        /// </summary>
        /// <returns></returns>
        public double Magnitude()
        {
            // A zero vector returns 0 before the square root is taken.
            if (X == 0 && Y == 0 && Z == 0)
            {
                return 0;
            }
            // For example, (3, 4, 0) gives 5.
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        /// <summary>
        /// Returns the squared magnitude of this vector.
        /// </summary>
        /// <returns></returns>
        public double MagnitudeSquared()
        {
            // Leaving out the square root makes this cheaper for comparisons: (3, 4, 0) gives 25.
            return X * X + Y * Y + Z * Z;
        }

        /// <summary>
        /// Subtracts two vectors.
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static CMVector operator -(CMVector v1, CMVector v2)
        {
            // The base operators return a CDVectorRec<double>, so the result is rewrapped to keep
            // the CMVector type.
            return new CMVector((CDVectorRec<double>)v1 - (CDVectorRec<double>)v2);
        }

        /// <summary>
        /// Multiplies two vectors by each other.
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        public static CMVector operator *(CMVector v1, CMVector v2)
        {
            return new CMVector((CDVectorRec<double>)v1 * (CDVectorRec<double>)v2);
        }

        /// <summary>
        /// Returns a string representation of this vector.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The invariant culture with three decimals means 1.23456 prints as "1.235", so
            // ToString is lossy.
            return string.Format(CultureInfo.InvariantCulture, "{0:F3}, {1:F3}, {2:F3}", X, Y, Z);
        }
        /// <summary>
        /// Returns a three member double array that represents this vector's X, Y, and Z members.
        /// </summary>
        /// <returns></returns>
        public double[] ToArray(){
            return new double[] { X, Y, Z };
        }
        /// <summary>
        /// Returns a deep copy of this vector. Child references are not cloned.
        /// </summary>
        /// <returns></returns>
        public CMVector Clone()
        {
            return new CMVector((CDVectorRec<double>)DeepClone());
        }

        /// <summary>
        /// Compares this vector to another vector and returns true if the two vectors are equal.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            CMVector vector = obj as CMVector;
            if(vector == null)
                return false;
            // The comparison is exact, with no tolerance, unlike CMColor; the hash comes from the
            // base class and may not agree with this equality.
            if (X == vector.X && Y == vector.Y && Z == vector.Z)
                return true;
            return false;
        }
        /// <summary>
        /// Returns a hashcode of this vector.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
