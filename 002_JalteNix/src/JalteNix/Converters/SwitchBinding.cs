/*
 * A Binding subclass that maps its source value to one of two configured objects. Each constructor
 * first sets defaults through Initialize, which also attaches a private converter holding a
 * reference back to this binding, and then copies its arguments over those defaults. The converter
 * reads ValueIfTrue, ValueIfFalse and IfValue from the binding at every conversion, so values set
 * later as XAML properties still take effect. Log has an empty body, so its calls do nothing.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace JalteNix.Converters
{
    public class SwitchBinding : Binding
    {
        public static void Log(string format, params object[] args)
        {
        }

        public SwitchBinding()
        {
            Log("SwitchBinding()");
            Initialize();
        }

        public SwitchBinding(string path)
            : base(path)
        {
            Log("SwitchBinding(string path = '{0}')", path);
            Initialize();
        }

        public SwitchBinding(string path, object valueIfTrue, object valueIfFalse)
            : base(path)
        {
            Log("SwitchBinding(string path = '{0}', object valueIfTrue = '{1}', object valueIfFalse = '{2}')", path, valueIfTrue, valueIfFalse);
            // Initialize must run before the assignments below, because it resets both values to
            // DoNothing and IfValue to true.
            Initialize();

            ValueIfTrue = valueIfTrue;
            ValueIfFalse = valueIfFalse;
        }

         public SwitchBinding(string path, object valueIfTrue, object valueIfFalse, object ifValue)
            : base(path)
        {
                Log("SwitchBinding(string path = '{0}', object valueIfTrue = '{1}', object valueIfFalse = '{2}', object ifValue = '{3}')", 
                    path, valueIfTrue, valueIfFalse, ifValue);
            Initialize();

            ValueIfTrue = valueIfTrue;
            ValueIfFalse = valueIfFalse;
            IfValue = ifValue;
        }

        private void Initialize()
        {
            // With DoNothing as the default, a branch that has no configured value leaves the
            // target property as it is instead of writing null.
            ValueIfTrue = Binding.DoNothing;
            ValueIfFalse = Binding.DoNothing;
            IfValue = true;

            Converter = new SwitchConverter(this);
        }

        /// <summary>
        /// ConstructorArgument ties each property to the constructor parameter of that name, so
        /// XAML positional arguments and named properties set the same value.
        /// </summary>
        [ConstructorArgument("valueIfTrue")]
        public object ValueIfTrue
        {
            get { return _valueIfTrue; }
            set
            {
                _valueIfTrue = value;
                Log("valueIfTrue setter");
            }
        }

        [ConstructorArgument("valueIfFalse")]
        public object ValueIfFalse { get; set; }

        [ConstructorArgument("ifValue")]
        public object IfValue { get; set; }

        private object _valueIfTrue;

        private class SwitchConverter : IValueConverter
        {
            private SwitchBinding _switch;

            public SwitchConverter(SwitchBinding switchExtension)
            {
                _switch = switchExtension;
            }

            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                bool? b = null;
                object result = null;
                try
                {
                    // A match is either Equals or equal lower-cased ToString forms, with null
                    // written as "null"; for example the int 5 matches the string "5", and null
                    // matches the string "NULL".
                    b = Equals(value, _switch.IfValue) || Equals((value ?? "null").ToString().ToLower(), (_switch.IfValue ?? "null").ToString().ToLower());
                    result = (b ?? false) ? _switch.ValueIfTrue : _switch.ValueIfFalse;
                }
                catch { }

                Log("Convert(object value = '{0}', Type targetType = '{1}', object parameter = '{2}', ...) -> b: '{3}', result: '{4}'", 
                    value, targetType, parameter, b, result);

                // A null result, whether from a branch set to null or from an exception swallowed
                // above, becomes UnsetValue, so the target uses its fallback or default value.
                return result ?? DependencyProperty.UnsetValue;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                Log("Convert(object value = '{0}', Type targetType = '{1}', object parameter = '{2}', ...)", value, targetType, parameter);
                // DoNothing makes the binding engine skip the source update, so a two-way binding
                // never writes back through this converter.
                return Binding.DoNothing;
            }
        }
    }
}
