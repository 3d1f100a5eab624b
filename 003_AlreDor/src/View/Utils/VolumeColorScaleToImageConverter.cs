using System;
using System.Globalization;
using System.Windows.Data;
using AlreDor.Model;

namespace AlreDor.View.Utils {
    /// <summary>
    /// Gives the URI of the gradient image that shows a volume colour scale, the one the renderer
    /// loads for it: kVolumeColorScaleFire gives Resources/Gradients/CMGradientFire.png. Any other
    /// value gives null.
    /// </summary>
    public class VolumeColorScaleToImageConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (!(value is CMVolumeColorScale)) return null;
            return string.Format(CultureInfo.InvariantCulture, "pack://application:,,,/Resources/Gradients/CMGradient{0}.png", value.ToString().Substring("kVolumeColorScale".Length));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return Binding.DoNothing;
        }
    }
}
