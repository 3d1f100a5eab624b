using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace VelriRia
{
    public static class OpenTypeFonts
    {
        /// <summary>
        /// The font families installed on the system, sorted by name, for font lists.
        /// </summary>
        public static IEnumerable<FontFamily> GetSorteFonts()
        {
            return Fonts.SystemFontFamilies.OrderBy(f => f.Source);
        }
    }
}
