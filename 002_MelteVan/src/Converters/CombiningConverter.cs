/*
 * Chains two WPF value converters so that a binding can apply both in sequence. Convert runs
 * Converter1 and then Converter2, and ConvertBack undoes this in reverse order. Both properties
 * must be set before any conversion runs.
 */
using System;
using System.Windows.Data;

namespace MelteVan.Converters
{
    public class CombiningConverter : IValueConverter
    {
        public IValueConverter Converter1 { get; set; }
        public IValueConverter Converter2 { get; set; }

        public Object Convert(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            Object result = Converter1.Convert(value, targetType, parameter, culture);
            return Converter2.Convert(result, targetType, parameter, culture);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            // Both steps receive the same targetType, parameter and culture, so the intermediate
            // step also sees the final target type.
            Object result = Converter2.ConvertBack(value, targetType, parameter, culture);
            return Converter1.ConvertBack(result, targetType, parameter, culture);
        }
    }

}
