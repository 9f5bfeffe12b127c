/*
 * Formats a byte count as text with a unit suffix, dividing by 1024 per step. The converter parses
 * the bound value as a long and formats it with SizeRange.GiB as the minimum range, using the
 * binding parameter as the format when it is a string.
 */
using System;
using System.Windows.Data;
using JalteNix;


namespace JalteNix.Converters
{
    public class FileSizeConverter : IValueConverter
    {
        public static string GetAsString(long sizeInBytes, SizeRange minRange = SizeRange.B, SizeRange maxRange = SizeRange.EiB, string format = "{0:0.#} {1}")
        {
            var SizeSuffixes = "B,KB,MB,GB,TB,PB,EB,ZB,YB".Split(',');
            int i = 0;
            decimal dSize = sizeInBytes;
            // The loop divides while the size is 100 or more, not 1024, so 500 bytes past the
            // minimum range becomes about 0.49 and prints as "0.5" with the next suffix. minRange
            // forces divisions until its index is reached, and maxRange caps the suffix index.
            while ((dSize >= 100 || i < (int)minRange) && i < (int)maxRange)
            {
                dSize /= 1024;
                i++;
            }
            return String.Format(format, dSize, SizeSuffixes[i]);
        }
        
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            long num;
            // Null becomes an empty string, so it fails the parse like any text that isn't a whole
            // number, and the converter returns null instead of throwing.
            if (!long.TryParse((value ?? "").ToString(), out num)) return null;

            string format = (parameter != null && (parameter is string)) ? (string)parameter : "{0:0.#} {1}";

            return GetAsString(num, SizeRange.GiB, SizeRange.EiB, format);
        }

        

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
