/*
 * Picks Then or Else for a bound value by testing it against If, which may list several accepted
 * values separated by commas. The class is also a markup extension that returns itself, so XAML
 * can declare it inline. VisibleIfConverter uses the same AcceptableValue test.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace JalteNix.Converters
{
    /// <summary>
    /// Converts value to another depending on source value
    /// </summary>
    class SwitchConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Default contructor (used when we don't use xaml extending markup)
        /// </summary>
        public SwitchConverter()
        {
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        public object If { get; set; }
        public object Then { get; set; }
        public object Else { get; set; }

        public static bool StringEquals(object objA, object objB)
        {
            return Equals(objA, objB) || Equals((objA ?? "null").ToString().ToLower(), (objB ?? "null").ToString().ToLower());
        }

        private static string SameStringRepresentation(object obj)
        {
            return (obj ?? "null").ToString().Trim().ToLower();
        }

        public static bool AcceptableValue(object descriptor, object value)
        {
            // Both sides are trimmed and lower-cased, with null read as "null", so a null If
            // matches a null value.
            string descriptorStr = SameStringRepresentation(descriptor);
            string valueStr = SameStringRepresentation(value);
            if (!Equals(descriptorStr, valueStr))
            {
                // With If = "Open, Pending", the value "pending " fails the whole-string test as
                // "open, pending" against "pending", then matches the trimmed second entry.
                string[] oneOf = descriptorStr.Split(',');
                return oneOf.Select(x => x.Trim()).Any(x => x == valueStr);
            }

            return true;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool val = AcceptableValue(If, value);
            return (val) ? Then : Else;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // UnsetValue tells the binding to transfer no value to the source.
            return DependencyProperty.UnsetValue;
        }
    }
}
