using System;
using GlmNet;

namespace AlreDor.CMGraphics.SurfaceReconstruction
{
    /// <summary>
    /// A triangle represents the basic atom for Delaunay surface generation
    /// upon which we build up a surface.
    /// 
    /// It has A and B points at the base and C at the apex. 
    /// </summary>
    public class KDTriangle
    {
        /// <summary>
        /// Circumcentre fills cc and cr; before that they stay null and MaxValue.
        /// </summary>
        private KDPoint cc; // circumcenter
        private double cr; // circumradius

        public KDPoint A { get; set; }
        public KDPoint B { get; set; }
        public KDPoint C { get; set; }
        /// <summary>
        /// Signature is the key in KDSurface.allTriangles, so two triangles with the same signature
        /// overwrite each other.
        /// </summary>
        public string Signature { get; set; }

        /// <summary>
        /// Creates an empty triangle to be created later.
        /// </summary>
        public KDTriangle()
        {
            cc = null;
            // MaxValue is what Circumradius returns before any circumcentre has been computed.
            cr = double.MaxValue;
        }


        /// <summary>
        ///  Calculates the circumcenter of the 2-simplex and returns 
        ///  it as a new point, as well as sets the circumradius.
        /// </summary>
        /// <returns></returns>
        public KDPoint Circumcentre()
        {
            vec3 a = new vec3(A.x, A.y, A.z);
            vec3 b = new vec3(B.x, B.y, B.z);
            vec3 c = new vec3(C.x, C.y, C.z);
            vec3 ca = c - a;
            float len_ca = glm.length(ca);
            vec3 ba = b - a;
            float len_ba = glm.length(ba);
            vec3 cross_ba_ca = glm.cross(ba, ca);
            float len_cross_ba_ca_2 = glm.length(cross_ba_ca);
            // Circumcentre offset from A: (|ca|²(n×ba) + |ba|²(ca×n)) / (2|n|²), with n = ba × ca.
            vec3 numerator = (glm.cross(cross_ba_ca, ba) * len_ca * len_ca) + (glm.cross(ca, cross_ba_ca) * len_ba * len_ba);
            // Collinear points give |n| = 0, so the division yields infinite or NaN coordinates.
            numerator /= (2 * len_cross_ba_ca_2 * len_cross_ba_ca_2);
            vec3 cv = a + numerator;

            cc = new KDPoint();
            cc.x = cv.x;
            cc.y = cv.y;
            cc.z = cv.z;
            // The radius is the length of the offset from A, since A lies on the circumcircle.
            cr = glm.length(numerator);

            return cc;
        }


        /// <summary>
        /// Returns the pre-calculate circumradius of the 2-simplex. Circumcenter must be
        /// called first to produce the value before using this.
        /// </summary>
        /// <returns></returns>
        public double Circumradius()
        {
            return cr;
        }


        /// <summary>
        /// Returns the largest cosine of the three interior angles
        /// of the triangle.
        /// </summary>
        /// <returns></returns>
        public double Angle()
        {
            vec3 a = new vec3(A.x, A.y, A.z);
            vec3 b = new vec3(B.x, B.y, B.z);
            vec3 c = new vec3(C.x, C.y, C.z);
            // A repeated vertex normalises a zero vector and gives NaN.
            vec3 CA = glm.normalize(c - a);
            vec3 BA = glm.normalize(b - a);
            vec3 AC = glm.normalize(a - c);
            vec3 BC = glm.normalize(b - c);
            vec3 AB = glm.normalize(a - b);
            vec3 CB = glm.normalize(c - b);

            float alpha = glm.dot(CA, BA);
            float theta = glm.dot(AB, CB);
            float beta = glm.dot(AC, BC);
            // The largest cosine belongs to the smallest interior angle. Example: for an
            // equilateral triangle every cosine is 0.5.
            return Math.Max(Math.Max(alpha, theta), beta);
        }
    }
}
