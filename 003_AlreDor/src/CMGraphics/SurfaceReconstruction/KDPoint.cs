using CMUtils;
using GlmNet;
using System;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    /// <summary>
    /// A point in a multi-dimensional tree space.
    /// </summary>
    public class KDPoint
    {
        // Get / set the points
        public float x { get; set; }
        /// <summary>
        /// Position, read on the split axes through dim(0..2).
        /// </summary>
        public float y { get; set; }
        public float z { get; set; }

        // Get / set the normals
        public float nx { get; set; }
        /// <summary>
        /// Normal; PointInFront and the angle methods normalise it, so a zero normal gives NaN
        /// there.
        /// </summary>
        public float ny { get; set; }
        public float nz { get; set; }

        // The splitting planes
        public float sx { get; set; }
        /// <summary>
        /// sx, sy and sz are copied by Clone but not read by any method of this class.
        /// </summary>
        public float sy { get; set; }
        public float sz { get; set; }

        // The colors
        public float r { get; set; }
        public float g { get; set; }
        public float b { get; set; }

        // References to points
        public KDPoint pointInSurface { get; set; }


        /// <summary>
        /// The index of the point in the solid surface view.
        /// </summary>
        public ulong idx { get; set; }

        /// <summary>
        /// The type of KDPoint.
        /// </summary>
        public PointType ptType { get; set; }

        /// <summary>
        /// The next point in the cluster border, if any.
        /// </summary>
        public KDPoint next { get; set; }

        /// <summary>
        /// The previous point in the cluster border, if any.
        /// </summary>
        public KDPoint prev { get; set; }


        /// <summary>
        /// The angle between this point and the next point in the contour.
        /// </summary>
        public float angle { get; set; }

        /// <summary>
        /// Constructing the point from color points associated with both projections.
        /// </summary>
        /// <param name="colorPt"></param>
        public KDPoint(CMColorPoint colorPt)
        {
            // The double values from CMColorPoint are narrowed to float, which loses precision on
            // large coordinates.
            x = (float)colorPt.Point.X;
            y = (float)colorPt.Point.Y;
            z = (float)colorPt.Point.Z;
            nx = (float)colorPt.Normal.X;
            ny = (float)colorPt.Normal.Y;
            nz = (float)colorPt.Normal.Z;
            r = (float)colorPt.ColorRec.Red;
            g = (float)colorPt.ColorRec.Green;
            b = (float)colorPt.ColorRec.Blue;
        }

        /// <summary>
        /// Leaves every field at its default: zero position, normal and colour, null links and the
        /// default ptType.
        /// </summary>
        public KDPoint()
        {
        }


        /// <summary>
        /// Returns a clone of the KDPoint.
        /// </summary>
        /// <returns></returns>
        public KDPoint Clone()
        {
            // A shallow copy: pointInSurface, next and prev still refer to the same neighbours, so
            // the clone shares contour links until the caller changes them.
            KDPoint cloned = new KDPoint();
            cloned.x = x;
            cloned.y = y;
            cloned.z = z;
            cloned.nx = nx;
            cloned.ny = ny;
            cloned.nz = nz;
            cloned.sx = sx;
            cloned.sy = sy;
            cloned.sz = sz;
            cloned.r = r;
            cloned.g = g;
            cloned.b = b;
            cloned.pointInSurface = pointInSurface;
            cloned.next = next;
            cloned.prev = prev;
            cloned.ptType = ptType;
            cloned.idx = idx;
            return cloned;
        }

        /// <summary>
        /// Calculates the squared distance from one point to the next by 
        /// adding together the squared differences along the x,
        /// y and z axes.
        /// </summary>
        /// <param name="point">The reference against which that we will test.</param>
        /// <returns>The squared distance from the target to the provided point.</returns>
        public double SquareDistanceToPoint(KDPoint point)
        {
            // Distance square
            return ((point.x - x) * (point.x - x) + (point.y - y) * (point.y - y) + (point.z - z) * (point.z - z));
        }


        /// <summary>
        /// Calculates the distance from one point to the next by 
        /// taking the square root of the squared differences along the x,
        /// y and z axes added together.
        /// </summary>
        /// <param name="point">The reference against which that we will test.</param>
        /// <returns>The distance from the target to the provided point.</returns>
        public double DistanceToPoint(KDPoint point)
        {
            // Distance
            return Math.Sqrt((point.x - x) * (point.x - x) + (point.y - y) * (point.y - y) + (point.z - z) * (point.z - z));
        }


        /// <summary>
        /// Returns the mid-point between this point and another point,
        /// averaging position, normal and colour.
        /// </summary>
        /// <param name="otherPoint">The neighbouring point to this point.</param>
        /// <returns>The midpoint between this and the neighbouring point.</returns>
        public KDPoint MidPointWithReferenceTo(KDPoint otherPoint)
        {
            // The midpoint normal is averaged but not renormalised, so it is shorter than unit
            // length when the two normals differ.
            KDPoint midPoint = new KDPoint();
            midPoint.x = (otherPoint.x + x) / 2;
            midPoint.y = (otherPoint.y + y) / 2;
            midPoint.z = (otherPoint.z + z) / 2;
            midPoint.nx = (otherPoint.nx + nx) / 2;
            midPoint.ny = (otherPoint.ny + ny) / 2;
            midPoint.nz = (otherPoint.nz + nz) / 2;
            midPoint.r = (otherPoint.r + r) / 2;
            midPoint.g = (otherPoint.g + g) / 2;
            midPoint.b = (otherPoint.b + b) / 2;
            return midPoint;
        }


        /// <summary>
        /// Returns the x, y or z value of this point depending on which of these is 
        /// provided.
        /// </summary>
        /// <param name="dimension"></param>
        /// <returns></returns>
        public float dim(int dimension)
        {
            // Any value other than 0 or 1 maps to z, so an out-of-range dimension never throws.
            if (dimension == 0)
                return x;
            else if (dimension == 1)
                return y;
            else return z;
        }


        /// <summary>
        /// Moves this point a bit closer to the next point in the segment
        /// that it is a part of.
        /// </summary>
        /// <returns></returns>
        public void MoveForward()
        {
            // A point with no next link stays where it is.
            if (next == null)
                return;

            // Moves 1% of the way toward next. Example: from x 0 toward x 10, x becomes 0.1.
            float[] v = new float[] { next.x - x, next.y - y, next.z - z };
            x += v[0] * 0.01f;
            y += v[1] * 0.01f;
            z += v[2] * 0.01f;
        }


        /// <summary>
        /// Moves this point a bit closer to the previous point in the segment
        /// that it is a part of.
        /// </summary>
        /// <returns></returns>
        public void MoveBackward()
        {
            // A point with no prev link stays where it is.
            if (prev == null)
                return;

            // Moves 1% of the way toward prev; MoveForward mirrors it.
            float[] v = new float[] { prev.x - x, prev.y - y, prev.z - z };
            x += v[0] * 0.01f;
            y += v[1] * 0.01f;
            z += v[2] * 0.01f;
        }


        /// <summary>
        /// Determines whether the provided point p lies within
        /// the angle spanned by the previous and next points.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public bool PointInFront(KDPoint p)
        {
            // First vector
            vec3 v1 = new vec3(nx, ny, nz);
            // Needs pointInSurface, prev and next all set; a null link throws.
            v1 = glm.normalize(v1);

            // Test vector
            vec3 v2 = new vec3(x - pointInSurface.x, y - pointInSurface.y, z - pointInSurface.z);

            // From prev
            vec3 w1 = glm.normalize(new vec3(prev.x - x, prev.y - y, prev.z - z));

            // From next
            vec3 w2 = glm.normalize(new vec3(next.x - x, next.y - y, next.z - z));

            // From test
            vec3 w3 = glm.normalize(new vec3(p.x - x, p.y - y, p.z - z));

            // Construct new basis from first vector
            vec3 b1 = glm.normalize(glm.cross(v2, v1));
            // b1 and b2 span the plane normal to v1, so the neighbours are projected onto that
            // tangent plane.
            vec3 b2 = glm.normalize(glm.cross(v1, b1));

            // 2D bases
            vec2 prevBase = new vec2(glm.dot(w1, b1), glm.dot(w1, b2));
            // The projected vectors are not renormalised, so b.y stays in [-1, 1] and Acos stays
            // defined.
            vec2 nextBase = new vec2(glm.dot(w2, b1), glm.dot(w2, b2));
            vec2 testBase = new vec2(glm.dot(w3, b1), glm.dot(w3, b2));

            // Pull in the correct angle signs
            float prevAngle = (float)Math.Acos(prevBase.y);
            if (prevBase.x < 0) prevAngle = -prevAngle;

            // Pull in the correct angle signs
            float nextAngle = (float)Math.Acos(nextBase.y);
            if (nextBase.x < 0) nextAngle = -nextAngle;

            // Pull in the correct angle signs
            float testAngle = (float)Math.Acos(testBase.y);
            if (testBase.x < 0) testAngle = -testAngle;

            // Check whether the angle of the test point is within the angle span of the two points;
            if (testAngle > Math.Min(nextAngle, prevAngle) && testAngle < Math.Max(nextAngle, prevAngle))
                return true;

            // The span is always the smaller interval between the two signed angles and never
            // wraps through ±π.
            return false;
        }


        /// <summary>
        /// Calculates the angle of the point with respect to it's normal.
        /// 
        /// Right now it's the angle between its next and prev points with respect 
        /// to its own position and normal.
        /// </summary>
        /// <returns></returns>
        public double PlanarAngle()
        {
            // If either prev or next is null, let's just forget everything
            if (prev == null || next == null)
                return 2 * Math.PI;

            // The basis comes from the direction away from pointInSurface and the point's normal;
            // the two must not be parallel, or b1 is zero.
            vec3 v1 = glm.normalize(new vec3(x - pointInSurface.x, y - pointInSurface.y, z - pointInSurface.z));
            vec3 v2 = glm.normalize(new vec3(nx, ny, nz));

            // Construct a right-handed system
            vec3 b1 = glm.cross(v1, v2);
            vec3 b2 = glm.cross(v2, b1);

            // Calculate the prev-angle
            vec3 v = new vec3(prev.x - x, prev.y - y, prev.z - z);
            // Unlike PointInFront, b1 and b2 are not normalised; only the angle between the
            // projections is used, so their scale cancels.
            vec2 b = new vec2(glm.dot(v, b1), glm.dot(v, b2));
            float bLength = glm.length(b);

            // Calculate the next angle
            vec3 w = new vec3(next.x - x, next.y - y, next.z - z);
            vec2 d = new vec2(glm.dot(w, b1), glm.dot(w, b2));
            float dLength = glm.length(d);

            // Check for divide by zero
            if (dLength == 0 || bLength == 0)
                return 2 * Math.PI;

            // Check whether the nexts are on the same side in the first basis
            if (Math.Sign(b.x) == Math.Sign(d.x))
            {
                // Neighbours on the same side: the plain angle between the projections, in [0, π].
                return Math.Acos(glm.dot(b, d) / (bLength * dLength));
            }
            else
            {
                // Otherwise the two angles from the b2 axis are added, which can reach up to 2π.
                return (Math.Acos(b.y / bLength) + Math.Acos(d.y / dLength));
            }
        }


        /// <summary>
        /// Calculates the angle between the points A and B with respect 
        /// to this point's own position and normal.
        /// </summary>
        /// <returns></returns>
        public double RelativeAngle(KDPoint A, KDPoint B)
        {
            // If either A or B is null, let's just forget everything
            if (A == null || B == null)
                return 2 * Math.PI;

            // Same construction as PlanarAngle with A and B in place of prev and next;
            // pointInSurface must be set.
            vec3 v1 = glm.normalize(new vec3(x - pointInSurface.x, y - pointInSurface.y, z - pointInSurface.z));
            vec3 v2 = glm.normalize(new vec3(nx, ny, nz));

            // Construct a right-handed system
            vec3 b1 = glm.cross(v1, v2);
            vec3 b2 = glm.cross(v2, b1);

            // Calculate the prev-angle
            vec3 v = new vec3(A.x - x, A.y - y, A.z - z);
            vec2 b = new vec2(glm.dot(v, b1), glm.dot(v, b2));
            float bLength = glm.length(b);

            // Calculate the next angle
            vec3 w = new vec3(B.x - x, B.y - y, B.z - z);
            vec2 d = new vec2(glm.dot(w, b1), glm.dot(w, b2));
            float dLength = glm.length(d);

            // Check for divide by zero
            if (dLength == 0 || bLength == 0)
                return 2 * Math.PI;

            // Check whether the nexts are on the same side in the first basis
            if (Math.Sign(b.x) == Math.Sign(d.x))
            {
                // Acos can return NaN when rounding pushes the ratio just past ±1.
                return Math.Acos(glm.dot(b, d) / (bLength * dLength));
            }
            else
            {
                return (Math.Acos(b.y / bLength) + Math.Acos(d.y / dLength));
            }
        }
    }
}
