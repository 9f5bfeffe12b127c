/*
 * Extends the WPF ComboBox with a bindable boolean UseDarkBackground dependency property, so
 * styles and bindings can switch its look.
 */
namespace JalteNix.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public class ZenlavoComboBox : ComboBox
    {
        /// <summary>
        /// Defaults to false; the CLR property below only forwards to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty UseDarkBackgroundProperty = DependencyProperty.Register("UseDarkBackground", typeof(bool), typeof(ZenlavoComboBox), new PropertyMetadata(default(bool)));

        public bool UseDarkBackground
        {
            get { return (bool)GetValue(UseDarkBackgroundProperty); }
            set { SetValue(UseDarkBackgroundProperty, value); }
        }
    }
}
