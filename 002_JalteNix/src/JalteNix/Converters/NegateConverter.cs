/*
 * Inverts a bool in both directions of a binding; any value that is not a bool, including null,
 * becomes false rather than being passed on.
 */
using System;
using System.Windows.Data;

namespace JalteNix.Converters
{
    class NegateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool ? !(bool)value : false;
        }

        public object ConvertBack(object value, Type targetType,object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool ? !(bool)value : false;
        }
    }
}
