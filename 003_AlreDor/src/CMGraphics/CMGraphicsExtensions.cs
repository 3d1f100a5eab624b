using GlmNet;
using CMUtils;
namespace AlreDor.CMGraphics
{
    public static class CMGraphicsExtensions
    {
        /// <summary>
        /// Converts an instance of <see cref="CMMatrix"/> (a ZalsaTor class) to <see cref="mat4"/> (a GlmNet class/struct)
        /// </summary>
        /// <param name="cmMat">an instance of <see cref="CMMatrix"/> to convert</param>
        /// <returns>the converted object</returns>
        public static mat4 ToMat4(this CMMatrix cmMat) {
            // Only the upper-left 3x3 block is copied, so any translation held in the source
            // matrix is dropped; the fourth row is the homogeneous identity row. Each source row
            // becomes one vec4 column of the result.
            vec4 r = new vec4((float)(cmMat.Matrix[0, 0]), (float)(cmMat.Matrix[0, 1]), (float)(cmMat.Matrix[0, 2]), 0.0f);
            vec4 g = new vec4((float)(cmMat.Matrix[1, 0]), (float)(cmMat.Matrix[1, 1]), (float)(cmMat.Matrix[1, 2]), 0.0f);
            vec4 b = new vec4((float)(cmMat.Matrix[2, 0]), (float)(cmMat.Matrix[2, 1]), (float)(cmMat.Matrix[2, 2]), 0.0f);
            vec4 o = new vec4(0, 0, 0, 1);
            mat4 result = new mat4(r, g, b, o);
            return result;
        }
    }
}
