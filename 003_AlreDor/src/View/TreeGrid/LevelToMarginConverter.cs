/*
 * A one-way binding converter that turns a tree depth into a left indent, with 2 pixels above and
 * below each row.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AlreDor.View.TreeGrid
{
    /// <summary>
    /// Converts level of tree hierarchy to margin in pixels.
    /// </summary>
    public class LevelToMarginConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int; each level indents 12 pixels, so level 3 gives a left
            // margin of 36.
            int intValue = (int)value;
            return new Thickness(12 * intValue, 2, 0, 2);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion back is not supported; the converter is one-way only.
            throw new NotSupportedException();
        }
    }
}
