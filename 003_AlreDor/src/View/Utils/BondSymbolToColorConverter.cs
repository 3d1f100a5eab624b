/*
 * Picks a brush for a bond-end symbol in a multi-binding, where value[0] is an atom collection,
 * value[1] a label and value[2] a bool. When all three are present, the atom with that label
 * supplies the colour. When any is missing, an empty or "?" label yields black.
 */
using AlreDor.ViewModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Windows.Markup;
using MelteVan;

namespace AlreDor.View.Utils {
    public class BondSymbolToColorConverter : MarkupExtension, IMultiValueConverter {
        private static BondSymbolToColorConverter _converter = null;

        public BondSymbolToColorConverter() {
        }

        /// <summary>
        /// Every XAML use shares one lazily created converter instance.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) {
            if (_converter == null) {
                _converter = new BondSymbolToColorConverter();
            }

            return _converter;
        }

        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture) {
            var atoms = value[0] as IEnumerable<VMAtom>;
            var symbol = value[1] as string;
            var changeOpacity = value[2] as bool?;

            if (atoms != null && !string.IsNullOrEmpty(symbol) && changeOpacity.HasValue) {
                var atom = atoms.FirstOrDefault(a => a.Label == symbol);
                if (atom != null) {
                    var brushColor = atom.Color.ToColor();
                    // A false flag halves the alpha on the scRGB scale; true keeps the colour
                    // exactly as converted.
                    if (changeOpacity == false) brushColor.ScA = 0.5f;
                    return new SolidColorBrush(brushColor);
                }
            }
            else if (string.IsNullOrEmpty(symbol) || symbol.Equals("?")) {
                return new SolidColorBrush(Colors.Black);
            }

            // This is reached when no atom has the label, or when inputs are missing and the label
            // is a real symbol; the binding then leaves the target unchanged.
            return Binding.DoNothing;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture) {
            return null;
        }
    }
}
