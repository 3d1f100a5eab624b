using System.Windows.Media;
using CMUtils;

namespace MelteVan
{
    /// <summary>
    /// CMColor in WPF terms. A CMColor holds scRGB values from 0 to 1, as the plot controls read
    /// it with Color.FromScRgb.
    /// </summary>
    public static class CMColorExtensions
    {
        /// <summary>
        /// Returns the WPF colour with the same scRGB channels and alpha.
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static Color ToColor(this CMColor color)
        {
            return Color.FromScRgb((float)color.Alpha, (float)color.Red, (float)color.Green, (float)color.Blue);
        }

        /// <summary>
        /// Returns a solid brush of the colour.
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public static SolidColorBrush ToBrush(this CMColor color)
        {
            return new SolidColorBrush(color.ToColor());
        }
    }
}
