/*
 * A password input that exposes its value as a SecureString and can switch between hidden and
 * visible characters. While hidden, the inner passwordBox holds the text. While shown, the text
 * lives in UnsecuredPassword, and each change there rebuilds Password. Each ShowCharacters toggle
 * copies the text from one side to the other.
 */
using System.Security;
using System.Windows;
using System.Windows.Controls;

namespace JalteNix.Windows.Parts
{
    /// <summary>
    /// Interaction logic for PasswordBoxControl.xaml
    /// </summary>
    public partial class PasswordBoxControl : UserControl
    {
        public PasswordBoxControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null by default; within this control it is assigned only in UnsecuredPasswordChanged.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(SecureString), typeof(PasswordBoxControl), new PropertyMetadata(null));

        public SecureString Password
        {
            get { return (SecureString)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public static readonly DependencyProperty UnsecuredPasswordProperty = DependencyProperty.Register("UnsecuredPassword", typeof(string), typeof(PasswordBoxControl), new PropertyMetadata(null, UnsecuredPasswordChanged));

        /// <summary>
        /// Builds a fresh SecureString on each change: "abc" appends 'a', 'b' and 'c', and the new
        /// instance replaces Password.
        /// </summary>
        private static void UnsecuredPasswordChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var obj = depObj as PasswordBoxControl;
            if (obj == null)
                return;
 
            SecureString ss = new SecureString();
            foreach (char c in obj.UnsecuredPassword)
            {
                ss.AppendChar(c);
            }
            obj.Password = ss;
        }

        public string UnsecuredPassword
        {
            get { return (string)GetValue(UnsecuredPasswordProperty); }
            set { SetValue(UnsecuredPasswordProperty, value); }
        }

        public static readonly DependencyProperty ShowCharactersProperty = DependencyProperty.Register("ShowCharacters", typeof(bool), typeof(PasswordBoxControl), new PropertyMetadata(false, ShowCharactersChanged));

        private static void ShowCharactersChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var obj = depObj as PasswordBoxControl;
            if (obj == null)
                return;

            // Showing copies the hidden box text into UnsecuredPassword, which also refreshes
            // Password. Hiding writes the possibly edited visible text back into the box.
            if (obj.ShowCharacters)
                obj.UnsecuredPassword = obj.passwordBox.Password;
            else
                obj.passwordBox.Password = obj.UnsecuredPassword;
        }

        public bool ShowCharacters
        {
            get { return (bool)GetValue(ShowCharactersProperty); }
            set { SetValue(ShowCharactersProperty, value); }
        }
    }
}
