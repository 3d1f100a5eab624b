// Stand-in for GlmNet (a C# port of the GLM maths library), which no registry here serves:
// only the members this program calls. Matrices are column-major, as OpenGL expects.
using System;

namespace GlmNet
{
    /// <summary>GLM's free functions. Angles are in radians.</summary>
    public static class glm
    {
        public static float dot(vec2 x, vec2 y) => x.x * y.x + x.y * y.y;
        public static float dot(vec3 x, vec3 y) => x.x * y.x + x.y * y.y + x.z * y.z;

        public static vec3 cross(vec3 x, vec3 y) =>
            new vec3(x.y * y.z - y.y * x.z, x.z * y.x - y.z * x.x, x.x * y.y - y.x * x.y);

        public static float length(vec2 v) => (float)Math.Sqrt(dot(v, v));
        public static float length(vec3 v) => (float)Math.Sqrt(dot(v, v));
        public static float length(vec4 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z + v.w * v.w);

        public static vec2 normalize(vec2 v) => v / length(v);
        public static vec3 normalize(vec3 v) => v / length(v);

        /// <summary>m times a translation by v.</summary>
        public static mat4 translate(mat4 m, vec3 v)
        {
            var result = new mat4(m[0], m[1], m[2], m[3]);
            result[3] = m[0] * v.x + m[1] * v.y + m[2] * v.z + m[3];
            return result;
        }

        /// <summary>m times a scaling by v along the axes.</summary>
        public static mat4 scale(mat4 m, vec3 v) => new mat4(m[0] * v.x, m[1] * v.y, m[2] * v.z, m[3]);

        /// <summary>A rotation by angle about axis v (right-handed).</summary>
        public static mat4 rotate(float angle, vec3 v) => rotate(mat4.identity(), angle, v);

        /// <summary>m times a rotation by angle about axis v (right-handed).</summary>
        public static mat4 rotate(mat4 m, float angle, vec3 v)
        {
            float c = (float)Math.Cos(angle);
            float s = (float)Math.Sin(angle);
            vec3 axis = normalize(v);
            vec3 temp = axis * (1 - c);

            var r = new mat4(1);
            r[0, 0] = c + temp.x * axis.x;
            r[0, 1] = temp.x * axis.y + s * axis.z;
            r[0, 2] = temp.x * axis.z - s * axis.y;

            r[1, 0] = temp.y * axis.x - s * axis.z;
            r[1, 1] = c + temp.y * axis.y;
            r[1, 2] = temp.y * axis.z + s * axis.x;

            r[2, 0] = temp.z * axis.x + s * axis.y;
            r[2, 1] = temp.z * axis.y - s * axis.x;
            r[2, 2] = c + temp.z * axis.z;

            var result = new mat4(1);
            result[0] = m[0] * r[0, 0] + m[1] * r[0, 1] + m[2] * r[0, 2];
            result[1] = m[0] * r[1, 0] + m[1] * r[1, 1] + m[2] * r[1, 2];
            result[2] = m[0] * r[2, 0] + m[1] * r[2, 1] + m[2] * r[2, 2];
            result[3] = m[3];
            return result;
        }

        /// <summary>An orthographic projection of the box onto OpenGL's clip cube.</summary>
        public static mat4 ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            var result = new mat4(1);
            result[0, 0] = 2 / (right - left);
            result[1, 1] = 2 / (top - bottom);
            result[2, 2] = -2 / (zFar - zNear);
            result[3, 0] = -(right + left) / (right - left);
            result[3, 1] = -(top + bottom) / (top - bottom);
            result[3, 2] = -(zFar + zNear) / (zFar - zNear);
            return result;
        }

        /// <summary>A perspective projection of the frustum onto OpenGL's clip cube.</summary>
        public static mat4 frustum(float left, float right, float bottom, float top, float nearVal, float farVal)
        {
            var result = new mat4(0);
            result[0, 0] = 2 * nearVal / (right - left);
            result[1, 1] = 2 * nearVal / (top - bottom);
            result[2, 0] = (right + left) / (right - left);
            result[2, 1] = (top + bottom) / (top - bottom);
            result[2, 2] = -(farVal + nearVal) / (farVal - nearVal);
            result[2, 3] = -1;
            result[3, 2] = -2 * farVal * nearVal / (farVal - nearVal);
            return result;
        }
    }
}
