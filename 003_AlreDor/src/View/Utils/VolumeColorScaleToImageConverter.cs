using System;
using System.Globalization;
using System.Windows.Data;
using AlreDor.Model;

namespace AlreDor.View.Utils {
    /// <summary>
    /// Gives the URI of the strip image that shows a volume colour scale: one image per
    /// CMVolumeColorScale, named for it, under Resources/ColorScales. Any other value gives null.
    /// </summary>
    public class VolumeColorScaleToImageConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (!(value is CMVolumeColorScale)) return null;
            return string.Format(CultureInfo.InvariantCulture, "pack://application:,,,/Resources/ColorScales/{0}.png", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return Binding.DoNothing;
        }
    }
}
