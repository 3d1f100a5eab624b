using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// A 3x3 matrix of integers, such as the rotation part of a symmetry operator.
    /// </summary>
    [Serializable()]
    public class CMIntMatrix : CMIClone<CMIntMatrix>
    {
        /// <summary>
        /// The nine values, indexed [row, column].
        /// </summary>
        public int[,] Matrix { get; set; }

        /// <summary>
        /// Creates a matrix with all nine values zero.
        /// </summary>
        public CMIntMatrix()
        {
            Matrix = new int[3, 3];
        }

        /// <summary>
        /// One value, by row and column.
        /// </summary>
        public int this[int row, int column]
        {
            get { return Matrix[row, column]; }
            set { Matrix[row, column] = value; }
        }

        /// <summary>
        /// One row as a vector. The getter returns a copy; the setter writes the three values.
        /// </summary>
        public CMIntVector this[int row]
        {
            get { return new CMIntVector(Matrix[row, 0], Matrix[row, 1], Matrix[row, 2]); }
            set
            {
                Matrix[row, 0] = value.X;
                Matrix[row, 1] = value.Y;
                Matrix[row, 2] = value.Z;
            }
        }

        /// <summary>
        /// Returns a deep copy of this matrix.
        /// </summary>
        public CMIntMatrix Clone()
        {
            return new CMIntMatrix { Matrix = (int[,])Matrix.Clone() };
        }

        /// <summary>
        /// Two matrices are equal when all nine values are equal, so symmetry operators compare
        /// their rotations by value.
        /// </summary>
        public static bool operator ==(CMIntMatrix m1, CMIntMatrix m2)
        {
            if (ReferenceEquals(m1, m2))
                return true;
            if (m1 is null || m2 is null)
                return false;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (m1.Matrix[i, j] != m2.Matrix[i, j])
                        return false;
            return true;
        }

        public static bool operator !=(CMIntMatrix m1, CMIntMatrix m2)
        {
            return !(m1 == m2);
        }

        public override bool Equals(object obj)
        {
            return this == (obj as CMIntMatrix);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (int value in Matrix)
                hash = hash * 31 + value;
            return hash;
        }

        /// <summary>
        /// Returns the three rows, separated by semicolons.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}; {3} {4} {5}; {6} {7} {8}",
                Matrix[0, 0], Matrix[0, 1], Matrix[0, 2],
                Matrix[1, 0], Matrix[1, 1], Matrix[1, 2],
                Matrix[2, 0], Matrix[2, 1], Matrix[2, 2]);
        }
    }
}
