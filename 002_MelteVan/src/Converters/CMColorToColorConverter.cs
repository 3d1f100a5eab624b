using System;
using System.Windows.Data;
using System.Windows.Media;
using CMUtils;

namespace MelteVan.Converters
{
    /// <summary>
    /// Binds a CMColor to a WPF colour property, such as a colour picker's SelectedColor, and back.
    /// Both directions use the scRGB channels, as CMColor.ToColor does, so a colour survives the
    /// round trip. A null on either side gives null.
    /// </summary>
    public class CMColorToColorConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            return (value as CMColor)?.ToColor();
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is Color color))
                return null;
            return new CMColor(color.ScR, color.ScG, color.ScB, color.ScA);
        }
    }
}
