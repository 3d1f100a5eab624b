using System;
using System.Globalization;

namespace CMUtils
{
    /// <summary>
    /// A 3x3 matrix of doubles, used with CMVector for orientation matrices, metric tensors and
    /// thermal tensors.
    /// </summary>
    [Serializable()]
    public class CMMatrix : CMIClone<CMMatrix>
    {
        /// <summary>
        /// The nine values, indexed [row, column].
        /// </summary>
        public double[,] Matrix { get; set; }

        /// <summary>
        /// Creates a matrix with all nine values zero (an empty matrix, see CMMatrixMath.IsEmpty).
        /// </summary>
        public CMMatrix()
        {
            Matrix = new double[3, 3];
        }
        /// <summary>
        /// Creates a matrix from its values given row by row.
        /// </summary>
        public CMMatrix(double m11, double m12, double m13,
                        double m21, double m22, double m23,
                        double m31, double m32, double m33)
        {
            Matrix = new double[,] { { m11, m12, m13 }, { m21, m22, m23 }, { m31, m32, m33 } };
        }
        /// <summary>
        /// Creates a matrix whose rows are the three vectors.
        /// </summary>
        public CMMatrix(CMVector row1, CMVector row2, CMVector row3)
            : this(row1.X, row1.Y, row1.Z, row2.X, row2.Y, row2.Z, row3.X, row3.Y, row3.Z) { }
        /// <summary>
        /// Creates a copy of another matrix.
        /// </summary>
        public CMMatrix(CMMatrix m)
        {
            Matrix = (double[,])m.Matrix.Clone();
        }

        /// <summary>
        /// One value, by row and column.
        /// </summary>
        public double this[int row, int column]
        {
            get { return Matrix[row, column]; }
            set { Matrix[row, column] = value; }
        }

        /// <summary>
        /// One row as a vector. The getter returns a copy; the setter writes the three values.
        /// </summary>
        public CMVector this[int row]
        {
            get { return new CMVector(Matrix[row, 0], Matrix[row, 1], Matrix[row, 2]); }
            set
            {
                Matrix[row, 0] = value.X;
                Matrix[row, 1] = value.Y;
                Matrix[row, 2] = value.Z;
            }
        }

        /// <summary>
        /// Returns this matrix times v (see CMMatrixMath.MultiplyVector).
        /// </summary>
        public CMVector MultiplyVector(CMVector v)
        {
            return CMMatrixMath.MultiplyVector(this, v);
        }

        /// <summary>
        /// Inverts this matrix into inverse; false, with an empty inverse, when it is singular.
        /// </summary>
        public bool Invert(out CMMatrix inverse)
        {
            return CMMatrixMath.Invert(this, out inverse);
        }

        /// <summary>
        /// Returns a copy of the values, indexed [row, column].
        /// </summary>
        public double[,] ToArray()
        {
            return (double[,])Matrix.Clone();
        }

        /// <summary>
        /// Returns a copy of the values transposed, indexed [column, row].
        /// </summary>
        public double[,] ToTransposeArray()
        {
            return CMMatrixMath.Transpose(this).Matrix;
        }

        /// <summary>
        /// Returns a deep copy of this matrix.
        /// </summary>
        public CMMatrix Clone()
        {
            return new CMMatrix(this);
        }

        /// <summary>
        /// Returns the three rows, one per line.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:F5} {1:F5} {2:F5}\n{3:F5} {4:F5} {5:F5}\n{6:F5} {7:F5} {8:F5}",
                Matrix[0, 0], Matrix[0, 1], Matrix[0, 2],
                Matrix[1, 0], Matrix[1, 1], Matrix[1, 2],
                Matrix[2, 0], Matrix[2, 1], Matrix[2, 2]);
        }
    }
}
