/*
 * Attached properties that let a WPF PasswordBox expose its contents as a bindable SecureString.
 * Setting Attach to true hooks the box's PasswordChanged and LostFocus events. Each password
 * change copies SecurePassword into the Password property under an IsUpdating guard, and losing
 * focus pushes that value to the binding source. A value coming from the bound source only reaches
 * the box when it is null or empty, and then the box is cleared.
 */
using System.Windows;
using System.Windows.Controls;
using System.Security;
using System.Windows.Data;

namespace JalteNix.MvvmFw
{
    public static class PasswordHelper
    {

        /// <summary>
        /// Binds two-way by default and, by default, updates its source on lost focus rather than
        /// on each keystroke.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password",
            typeof(SecureString), typeof(PasswordHelper),
            new FrameworkPropertyMetadata(null,
                new PropertyChangedCallback(OnPasswordPropertyChanged))
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.LostFocus
                });

        public static readonly DependencyProperty AttachProperty =
            DependencyProperty.RegisterAttached("Attach",
            typeof(bool), typeof(PasswordHelper),
            new PropertyMetadata(false, Attach));

        /// <summary>
        /// Private flag that is true only while PasswordChanged writes Password, so
        /// OnPasswordPropertyChanged can tell a change made by the box from one made by the source.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
           DependencyProperty.RegisterAttached("IsUpdating", typeof(bool),
           typeof(PasswordHelper));


        public static void SetAttach(DependencyObject dp, bool value)
        {
            dp.SetValue(AttachProperty, value);
        }

        public static bool GetAttach(DependencyObject dp)
        {
            return (bool)dp.GetValue(AttachProperty);
        }
        public static SecureString GetPassword(DependencyObject dp)
        {
            return (SecureString)dp.GetValue(PasswordProperty);
        }

        public static void SetPassword(DependencyObject dp, SecureString value)
        {
            dp.SetValue(PasswordProperty, value);
        }

        private static bool GetIsUpdating(DependencyObject dp)
        {
            return (bool)dp.GetValue(IsUpdatingProperty);
        }

        private static void SetIsUpdating(DependencyObject dp, bool value)
        {
            dp.SetValue(IsUpdatingProperty, value);
        }

        private static void OnPasswordPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            // Unsubscribing around Clear keeps the clear from raising PasswordChanged and writing
            // an empty value back; the handler is added again afterwards whether or not it was
            // subscribed before.
            passwordBox.PasswordChanged -= PasswordChanged;

            if(!GetIsUpdating(passwordBox)) {
                var pass = (SecureString)e.NewValue;
                // A non-empty SecureString from the source is not written into the box; only a
                // null or empty value clears it.
                if(pass == null || pass.Length == 0) {
                    passwordBox.Clear();
                }
            }

            passwordBox.PasswordChanged += PasswordChanged;
        }

        private static void Attach(
            DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            if(passwordBox == null) {
                return;
            }

            // Removing the handlers when the old value was true and adding them when the new value
            // is true keeps one subscription per box as Attach is toggled.
            if((bool)e.OldValue) {
                passwordBox.PasswordChanged -= PasswordChanged;
                passwordBox.LostFocus -= PasswordBoxOnLostFocus;
            }

            if((bool)e.NewValue) {
                passwordBox.PasswordChanged += PasswordChanged;
                passwordBox.LostFocus += PasswordBoxOnLostFocus;
            }
        }

        private static void PasswordBoxOnLostFocus(object sender, RoutedEventArgs routedEventArgs)
        {
            var passwordBox = sender as PasswordBox;
            if(passwordBox == null) {
                return;
            }

            var bindingExpression = passwordBox.GetBindingExpression(PasswordProperty);
            // Pushes the value to the source only when the binding's own trigger is LostFocus.
            if(bindingExpression.ParentBinding.UpdateSourceTrigger == UpdateSourceTrigger.LostFocus) {
                bindingExpression.UpdateSource();
            }
        }

        private static void PasswordChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;

            //set guard
            SetIsUpdating(passwordBox, true);
            // This write raises OnPasswordPropertyChanged, which sees IsUpdating as true and
            // leaves the box's text alone.
            SetPassword(passwordBox, passwordBox.SecurePassword);
            SetIsUpdating(passwordBox, false);
        }

    }
}
