/*
 * Shows or hides an element depending on whether the bound value matches ConverterParameter, using
 * SwitchConverter.AcceptableValue. The parameter may therefore list several comma-separated
 * values, compared case-insensitively after trimming. At design time the element is always
 * visible.
 */
using System.Windows;
using System.Windows.Data;

namespace JalteNix.Converters
{
    /// <summary>
    /// Converts value to another depending on source value
    /// </summary>
    public class VisibleIfConverter : IValueConverter
    {
        public VisibleIfConverter()
        {
            Hide = false;
        }

        /// <summary>
        /// If NOT if specified condition is true then value is visible
        /// </summary>
        public bool IfNotMatch { get; set; }
        public bool Hide { get; set; }
        public Visibility NonVisValue
        {
            get
            {
                if (!Hide) return Visibility.Collapsed;
                else return Visibility.Hidden;
            }
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (GuiTools.IsDesignTime) return Visibility.Visible;

            // With parameter "A,B", the value "b" is acceptable and gives Visible. With IfNotMatch
            // it gives Collapsed, or Hidden when Hide is set.
            bool acceptable = SwitchConverter.AcceptableValue(parameter, value);
            if (IfNotMatch) acceptable = !acceptable;

            return acceptable ? Visibility.Visible : NonVisValue;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
