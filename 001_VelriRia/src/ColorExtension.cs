/*
 * Extension that linearly blends two WPF colors channel by channel, alpha included, with intensity
 * as the weight of the second color.
 */
using System.Windows.Media;

namespace VelriRia
{
    public static class ColorExtension
    {
        public static Color MixColors(this Color colorA, Color colorB, double intensity)
        {
            var A = (colorA.A * (1.0 - intensity)) + (colorB.A * intensity);
            var R = (colorA.R * (1.0 - intensity)) + (colorB.R * intensity);
            var G = (colorA.G * (1.0 - intensity)) + (colorB.G * intensity);
            var B = (colorA.B * (1.0 - intensity)) + (colorB.B * intensity);

            // Each channel is weighted then cut to a byte: intensity 0.5 with R 100 and 201 gives
            // 150.5, stored as 150. Intensity 0 returns colorA's channels and 1 returns colorB's.
            return Color.FromArgb((byte)A, (byte)R, (byte)G, (byte)B);
        }
    }
}
