// Stand-in for GlmNet (a C# port of the GLM maths library), which no registry here serves:
// only the members this program calls. Matrices are column-major, as OpenGL expects.
using System.Linq;

namespace GlmNet
{
    /// <summary>A 3x3 matrix held as three columns.</summary>
    public class mat3
    {
        private readonly vec3[] cols;

        /// <summary>A matrix with scale on its diagonal and zero elsewhere.</summary>
        public mat3(float scale)
        {
            cols = new[] { new vec3(scale, 0, 0), new vec3(0, scale, 0), new vec3(0, 0, scale) };
        }

        public mat3(vec3 a, vec3 b, vec3 c)
        {
            cols = new[] { a, b, c };
        }

        public static mat3 identity() => new mat3(1);

        public vec3 this[int column]
        {
            get => cols[column];
            set => cols[column] = value;
        }

        public float this[int column, int row]
        {
            get => cols[column][row];
            set => cols[column][row] = value;
        }

        /// <summary>The elements column after column.</summary>
        public float[] to_array() => cols.SelectMany(c => c.to_array()).ToArray();

        public static vec3 operator *(mat3 m, vec3 v) => m[0] * v.x + m[1] * v.y + m[2] * v.z;

        public static mat3 operator *(mat3 lhs, mat3 rhs) => new mat3(lhs * rhs[0], lhs * rhs[1], lhs * rhs[2]);
    }

    /// <summary>A 4x4 matrix held as four columns.</summary>
    public class mat4
    {
        private readonly vec4[] cols;

        /// <summary>A matrix with scale on its diagonal and zero elsewhere.</summary>
        public mat4(float scale)
        {
            cols = new[]
            {
                new vec4(scale, 0, 0, 0), new vec4(0, scale, 0, 0), new vec4(0, 0, scale, 0), new vec4(0, 0, 0, scale)
            };
        }

        public mat4(vec4 a, vec4 b, vec4 c, vec4 d)
        {
            cols = new[] { a, b, c, d };
        }

        public static mat4 identity() => new mat4(1);

        public vec4 this[int column]
        {
            get => cols[column];
            set => cols[column] = value;
        }

        public float this[int column, int row]
        {
            get => cols[column][row];
            set => cols[column][row] = value;
        }

        /// <summary>The elements column after column.</summary>
        public float[] to_array() => cols.SelectMany(c => c.to_array()).ToArray();

        /// <summary>The upper-left 3x3 part.</summary>
        public mat3 to_mat3() => new mat3(new vec3(cols[0]), new vec3(cols[1]), new vec3(cols[2]));

        public static vec4 operator *(mat4 m, vec4 v) => m[0] * v.x + m[1] * v.y + m[2] * v.z + m[3] * v.w;

        public static mat4 operator *(mat4 lhs, mat4 rhs) =>
            new mat4(lhs * rhs[0], lhs * rhs[1], lhs * rhs[2], lhs * rhs[3]);
    }
}
