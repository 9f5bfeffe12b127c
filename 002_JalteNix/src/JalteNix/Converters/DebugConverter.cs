/*
 * Passes every bound value through unchanged in both directions, so a binding can route through it
 * without changing what reaches the target or the source.
 */
using System;
using System.Windows.Data;

namespace JalteNix.Converters
{
    class DebugConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
