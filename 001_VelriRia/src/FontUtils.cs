/*
 * Font helpers that bridge WPF and System.Drawing. GetTypeface picks a WPF family typeface by
 * OpenType weight, style name and stretch, and GetFont maps a CMFontStyle onto a GDI+ Font through
 * its Bold and Italic flags.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace VelriRia
{
    public static class FontUtils
    {
        public static FamilyTypeface GetTypeface(string fontName, int weight = 400, string style = "Normal", int stretch = 5)
        {
            var fontFamily = new System.Windows.Media.FontFamily(fontName);
            System.Windows.Media.FamilyTypefaceCollection familyTypefaceCollection = fontFamily.FamilyTypefaces;

            try
            {
                // Returns null when no typeface matches all three. An out-of-range weight (outside
                // 1–999) or stretch (outside 1–9) makes the conversion throw, and the catch falls
                // back to the family's first typeface.
                return familyTypefaceCollection.Where(t => t.Weight == FontWeight.FromOpenTypeWeight(weight) && t.Style.ToString() == style && t.Stretch == FontStretch.FromOpenTypeStretch(stretch)).FirstOrDefault();
            }
            catch (System.Exception)
            {
                return familyTypefaceCollection.FirstOrDefault();
            }
        }

        public static System.Drawing.Font GetFont(string fontName, float size, CMFontStyle style)
        {
            var drawingStyle = System.Drawing.FontStyle.Regular;
            // Weights above 400, such as 500 or 700, turn on Bold; 400 and lighter stay Regular.
            if (style.Weight > 400)
            {
                drawingStyle |= System.Drawing.FontStyle.Bold;
            }
            if (style.Style == FontStyle.Italic || style.Style == FontStyle.Oblique)
            {
                drawingStyle |= System.Drawing.FontStyle.Italic;
            }
            return new System.Drawing.Font(fontName, size, drawingStyle);
        }
    }
}
