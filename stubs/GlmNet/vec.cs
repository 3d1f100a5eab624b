// Stand-in for GlmNet (a C# port of the GLM maths library), which no registry here serves:
// only the members this program calls. Matrices are column-major, as OpenGL expects.
using System;

namespace GlmNet
{
    public struct vec2
    {
        public float x;
        public float y;

        public vec2(float x, float y) { this.x = x; this.y = y; }

        public static vec2 operator /(vec2 lhs, float s) => new vec2(lhs.x / s, lhs.y / s);
    }

    public struct vec3
    {
        public float x;
        public float y;
        public float z;

        public vec3(float s) { x = s; y = s; z = s; }
        public vec3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public vec3(vec4 v) { x = v.x; y = v.y; z = v.z; }

        /// <summary>
        /// An index outside 0 to 2 throws IndexOutOfRangeException in this stub, where GlmNet
        /// throws a plain Exception with an out-of-range message.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static vec3 operator +(vec3 lhs, vec3 rhs) => new vec3(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z);
        public static vec3 operator -(vec3 lhs, vec3 rhs) => new vec3(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z);
        public static vec3 operator *(vec3 lhs, float s) => new vec3(lhs.x * s, lhs.y * s, lhs.z * s);
        public static vec3 operator *(float s, vec3 rhs) => rhs * s;
        public static vec3 operator *(vec3 lhs, vec3 rhs) => new vec3(lhs.x * rhs.x, lhs.y * rhs.y, lhs.z * rhs.z);
        public static vec3 operator /(vec3 lhs, float s) => new vec3(lhs.x / s, lhs.y / s, lhs.z / s);

        public float[] to_array() => new[] { x, y, z };
    }

    public struct vec4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public vec4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>
        /// As with vec3, an index outside 0 to 3 throws IndexOutOfRangeException here, where GlmNet
        /// throws a plain Exception.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new IndexOutOfRangeException();
                }
            }
        }

        public static vec4 operator +(vec4 lhs, vec4 rhs) => new vec4(lhs.x + rhs.x, lhs.y + rhs.y, lhs.z + rhs.z, lhs.w + rhs.w);
        public static vec4 operator -(vec4 lhs, vec4 rhs) => new vec4(lhs.x - rhs.x, lhs.y - rhs.y, lhs.z - rhs.z, lhs.w - rhs.w);
        public static vec4 operator *(vec4 lhs, float s) => new vec4(lhs.x * s, lhs.y * s, lhs.z * s, lhs.w * s);
        public static vec4 operator *(float s, vec4 rhs) => rhs * s;
        public static vec4 operator /(vec4 lhs, float s) => new vec4(lhs.x / s, lhs.y / s, lhs.z / s, lhs.w / s);

        public float[] to_array() => new[] { x, y, z, w };
    }
}
