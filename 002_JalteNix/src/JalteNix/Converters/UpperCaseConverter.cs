/*
 * Shows a bound value as upper-case text. Null becomes an empty string, other values go through
 * ToString and culture-sensitive upper-casing, and writing back to the source throws.
 */
using System;
using System.Windows.Data;

namespace JalteNix.Converters
{
    class UpperCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (value ?? "").ToString().ToUpper();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
