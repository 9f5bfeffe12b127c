/*
 * Maps between arbitrary values and Visibility in both directions. A Visibility input is turned
 * back into VisibleValue or NonVisibleValue. Any other input is matched against those two values
 * to produce Visible, or else Collapsed, or Hidden when Hide is set. ConvertBack reuses Convert,
 * relying on the Visibility branch.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace JalteNix.Converters
{
    public class VisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Default contructor (used when we don't use xaml extending markup)
        /// </summary>
        public VisibilityConverter()
        {
            VisibleValue = null;
            NonVisibleValue = null;
            Hide = false;
        }

        /// <summary>
        /// Possible values
        /// </summary>
        public object VisibleValue { get; set; }
        public object NonVisibleValue { get; set; }
        public bool Hide { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is Visibility)
            {
                // Hidden and Collapsed both count as not visible here, so each returns
                // NonVisibleValue.
                bool boolVis = (Visibility)value == Visibility.Visible;
                if (!boolVis) return NonVisibleValue;
                else return VisibleValue;
            }

            Visibility vis = Visibility.Visible;
            Visibility nonVis = Hide ? Visibility.Hidden : Visibility.Collapsed;

            if (GuiTools.IsDesignTime) return true;

            object retVal = null;
            // Matching tries direct equality first, then the value's ToString form, so
            // VisibleValue = "True" given as a string in XAML still matches a bound bool true,
            // because true.ToString() is "True".
            if (VisibleValue != null && object.Equals(value, VisibleValue))
                retVal = vis;
            else if (NonVisibleValue != null && object.Equals(value, NonVisibleValue))
                retVal = nonVis;
            else if (VisibleValue != null && object.Equals((value ?? "null").ToString(), VisibleValue))
                retVal = vis;
            else if (NonVisibleValue != null && object.Equals((value ?? "null").ToString(), NonVisibleValue))
                retVal = nonVis;
            else if (VisibleValue == null)
                retVal = vis;
            else if (NonVisibleValue == null)
                retVal = nonVis;

            return retVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
