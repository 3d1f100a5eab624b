using System;

namespace CMUtils
{
    /// <summary>
    /// Static operations on 3x3 matrices. Vectors are columns: MultiplyVector(m, v) is m * v.
    /// Angles are in degrees.
    /// </summary>
    public static class CMMatrixMath
    {
        /// <summary>
        /// Below this absolute determinant a matrix counts as singular.
        /// </summary>
        private const double kSingularDeterminant = 1e-12;

        /// <summary>
        /// Returns a new identity matrix.
        /// </summary>
        public static CMMatrix Identity()
        {
            return new CMMatrix(1, 0, 0, 0, 1, 0, 0, 0, 1);
        }

        /// <summary>
        /// True when all nine values are zero, which marks a matrix that was never set.
        /// </summary>
        public static bool IsEmpty(CMMatrix m)
        {
            if (m == null)
                return true;
            foreach (double value in m.Matrix)
            {
                if (value != 0.0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when every pair of values differs by less than 1e-6.
        /// </summary>
        public static bool AreEqual(this CMMatrix m1, CMMatrix m2)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    if (Math.Abs(m1[i, j] - m2[i, j]) > 1e-6)
                        return false;
            return true;
        }

        /// <summary>
        /// Returns the determinant.
        /// </summary>
        public static double Determinant(CMMatrix m)
        {
            return CMVectorMath.Determinant(m.Matrix);
        }

        /// <summary>
        /// Inverts m into inverse and returns true. A singular matrix returns false and gives an
        /// empty (all zero) inverse.
        /// </summary>
        public static bool Invert(CMMatrix m, out CMMatrix inverse)
        {
            double[,] a = m.Matrix;
            double det = CMVectorMath.Determinant(a);
            inverse = new CMMatrix();
            if (Math.Abs(det) < kSingularDeterminant)
                return false;

            // Adjugate divided by the determinant: entry (i, j) is the cofactor of (j, i).
            inverse[0, 0] = (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]) / det;
            inverse[0, 1] = (a[0, 2] * a[2, 1] - a[0, 1] * a[2, 2]) / det;
            inverse[0, 2] = (a[0, 1] * a[1, 2] - a[0, 2] * a[1, 1]) / det;
            inverse[1, 0] = (a[1, 2] * a[2, 0] - a[1, 0] * a[2, 2]) / det;
            inverse[1, 1] = (a[0, 0] * a[2, 2] - a[0, 2] * a[2, 0]) / det;
            inverse[1, 2] = (a[0, 2] * a[1, 0] - a[0, 0] * a[1, 2]) / det;
            inverse[2, 0] = (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]) / det;
            inverse[2, 1] = (a[0, 1] * a[2, 0] - a[0, 0] * a[2, 1]) / det;
            inverse[2, 2] = (a[0, 0] * a[1, 1] - a[0, 1] * a[1, 0]) / det;
            return true;
        }

        /// <summary>
        /// Returns the inverse of m, or an empty matrix when m is singular.
        /// </summary>
        public static CMMatrix Invert(CMMatrix m)
        {
            Invert(m, out CMMatrix inverse);
            return inverse;
        }

        /// <summary>
        /// Returns m1 * m2.
        /// </summary>
        public static CMMatrix MultiplyMatrix(CMMatrix m1, CMMatrix m2)
        {
            var result = new CMMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = m1[i, 0] * m2[0, j] + m1[i, 1] * m2[1, j] + m1[i, 2] * m2[2, j];
            return result;
        }

        /// <summary>
        /// Returns m1 * m2 for integer matrices.
        /// </summary>
        public static CMIntMatrix MultiplyIntMatrix(CMIntMatrix m1, CMIntMatrix m2)
        {
            var result = new CMIntMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = m1[i, 0] * m2[0, j] + m1[i, 1] * m2[1, j] + m1[i, 2] * m2[2, j];
            return result;
        }

        /// <summary>
        /// Returns m * v, v taken as a column.
        /// </summary>
        public static CMVector MultiplyVector(CMMatrix m, CMVector v)
        {
            return new CMVector(m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z,
                                m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z,
                                m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
        }

        /// <summary>
        /// Returns a copy of m with every value multiplied by factor.
        /// </summary>
        public static CMMatrix MultiplyScalar(CMMatrix m, double factor)
        {
            var result = new CMMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = m[i, j] * factor;
            return result;
        }

        /// <summary>
        /// Returns the transpose of m.
        /// </summary>
        public static CMMatrix Transpose(CMMatrix m)
        {
            var result = new CMMatrix();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    result[i, j] = m[j, i];
            return result;
        }

        /// <summary>
        /// Returns m with v added to each row, which moves a matrix of three points (such as the
        /// principal-axis end points of an atom) by v.
        /// </summary>
        public static CMMatrix TransposeByVector(this CMMatrix m, CMVector v)
        {
            var result = new CMMatrix();
            for (int i = 0; i < 3; i++)
                result[i] = CMVectorMath.Add(m[i], v);
            return result;
        }

        /// <summary>
        /// Builds the symmetric tensor from its six components in the order 11, 22, 33, 23, 13, 12.
        /// </summary>
        public static CMMatrix CMTensorFromComponents(double t11, double t22, double t33, double t23, double t13, double t12)
        {
            return new CMMatrix(t11, t12, t13,
                                t12, t22, t23,
                                t13, t23, t33);
        }

        /// <summary>
        /// Returns the rotation by x degrees about the x axis, then y about y, then z about z
        /// (Rz * Ry * Rx).
        /// </summary>
        public static CMMatrix MatrixForRotation(double x, double y, double z)
        {
            double cx = Math.Cos(x * CMMath.DegToRad), sx = Math.Sin(x * CMMath.DegToRad);
            double cy = Math.Cos(y * CMMath.DegToRad), sy = Math.Sin(y * CMMath.DegToRad);
            double cz = Math.Cos(z * CMMath.DegToRad), sz = Math.Sin(z * CMMath.DegToRad);
            var rx = new CMMatrix(1, 0, 0, 0, cx, -sx, 0, sx, cx);
            var ry = new CMMatrix(cy, 0, sy, 0, 1, 0, -sy, 0, cy);
            var rz = new CMMatrix(cz, -sz, 0, sz, cz, 0, 0, 0, 1);
            return MultiplyMatrix(rz, MultiplyMatrix(ry, rx));
        }

        /// <summary>
        /// Returns the matrix that turns fractional coordinates into orthogonal ones for the cell
        /// a, b, c, alpha, beta, gamma (degrees): a along x, b in the xy plane, c* along z. Its
        /// columns are the cell vectors.
        /// </summary>
        public static CMMatrix TransformDirectToOrtho(double a, double b, double c, double alpha, double beta, double gamma)
        {
            double ca = Math.Cos(alpha * CMMath.DegToRad);
            double cb = Math.Cos(beta * CMMath.DegToRad);
            double cg = Math.Cos(gamma * CMMath.DegToRad);
            double sg = Math.Sin(gamma * CMMath.DegToRad);
            double cy = (ca - cb * cg) / sg;
            double cz = Math.Sqrt(Math.Max(0.0, 1.0 - cb * cb - cy * cy));
            return new CMMatrix(a, b * cg, c * cb,
                                0, b * sg, c * cy,
                                0, 0, c * cz);
        }

        /// <summary>
        /// Returns the matrix that turns reciprocal (hkl) components into orthogonal ones for the
        /// same cell and axes as TransformDirectToOrtho: its columns are the reciprocal vectors,
        /// the inverse transpose of the direct matrix.
        /// </summary>
        public static CMMatrix TransformRecipToOrtho(double a, double b, double c, double alpha, double beta, double gamma)
        {
            Invert(TransformDirectToOrtho(a, b, c, alpha, beta, gamma), out CMMatrix inverse);
            return Transpose(inverse);
        }

        /// <summary>
        /// Returns the fractional-to-orthogonal matrix of the cell described by the metric tensor
        /// G (G[i, j] = ai . aj), in the standard setting of TransformDirectToOrtho.
        /// </summary>
        public static CMMatrix OrientationMatrixWithMetricTensor(CMMatrix metricTensor)
        {
            double a = Math.Sqrt(metricTensor[0, 0]);
            double b = Math.Sqrt(metricTensor[1, 1]);
            double c = Math.Sqrt(metricTensor[2, 2]);
            double alpha = Math.Acos(metricTensor[1, 2] / (b * c)) * CMMath.RadToDeg;
            double beta = Math.Acos(metricTensor[0, 2] / (a * c)) * CMMath.RadToDeg;
            double gamma = Math.Acos(metricTensor[0, 1] / (a * b)) * CMMath.RadToDeg;
            return TransformDirectToOrtho(a, b, c, alpha, beta, gamma);
        }

        /// <summary>
        /// Returns the orientation matrix that looks along the lattice vector viewDirection (it
        /// maps to screen -z), with the lattice vector vertical as near to screen +y as it can be.
        /// When vertical is parallel to the view, the b axis, then the a axis is used instead.
        /// </summary>
        public static CMMatrix OrientationMatrixWithVertical(CMMatrix metricTensor, CMVector viewDirection, CMVector vertical)
        {
            CMMatrix toOrtho = OrientationMatrixWithMetricTensor(metricTensor);
            CMVector view = CMVectorMath.Normalize(MultiplyVector(toOrtho, viewDirection));
            CMVector z = CMVectorMath.CopyWithScale(view, -1.0);

            CMVector[] candidates = { vertical, new CMVector(0, 1, 0), new CMVector(1, 0, 0) };
            CMVector y = null;
            foreach (CMVector candidate in candidates)
            {
                if (candidate == null || CMVectorMath.IsEmpty(candidate))
                    continue;
                CMVector up = MultiplyVector(toOrtho, candidate);
                // Only the part of the vertical at right angles to the view counts.
                up = CMVectorMath.SubtractVector(up, CMVectorMath.CopyWithScale(z, CMVectorMath.Dot(up, z)));
                if (up.Magnitude() > 1e-6 * Math.Max(1.0, MultiplyVector(toOrtho, candidate).Magnitude()))
                {
                    y = CMVectorMath.Normalize(up);
                    break;
                }
            }
            CMVector x = CMVectorMath.Cross(y, z);
            return MultiplyMatrix(new CMMatrix(x, y, z), toOrtho);
        }

        /// <summary>
        /// Returns the orientation matrix that looks along the lattice vector viewDirection, with
        /// the c axis (or, when that is parallel to the view, the b axis) as vertical as possible.
        /// </summary>
        public static CMMatrix OrientationMatrixWithViewDirection(CMMatrix metricTensor, CMVector viewDirection)
        {
            return OrientationMatrixWithVertical(metricTensor, viewDirection, new CMVector(0, 0, 1));
        }
    }
}
