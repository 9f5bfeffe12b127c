/*
 * Code-behind for the personal-data page. It queues focus to the email box after construction. It
 * tells the PersonalDataModel when an input field gains or loses focus, naming each field by the
 * path of its Text or password binding.
 */
using System.Windows;
using System.Windows.Controls;
using JalteNix.MvvmFw;
using Binding = System.Windows.Data.Binding;
using BindingOperations = System.Windows.Data.BindingOperations;

namespace JalteNix.Windows.RegisterPages
{
    public partial class PageRegPersonalData
    {
        public PageRegPersonalData()
        {
            InitializeComponent();
            
            DataContext = DependencyProperty.UnsetValue;

            if (txtEmail != null)
                this.BeginInvoke(() => txtEmail.Focus());
        }

        public PersonalDataModel Model
        {
            get { return DataContext as PersonalDataModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Handles both GotFocus and LostFocus. Any event other than GotFocus counts as losing
        /// focus.
        /// </summary>
        private void FieldFocusChange(object sender, RoutedEventArgs e)
        {
            var dependencyObject = sender as DependencyObject;
            if (dependencyObject == null)
                return; 

            // PasswordBox exposes no bindable Password property, so its binding is read from the
            // PasswordHelper attached property.
            var property = sender is PasswordBox ? PasswordHelper.PasswordProperty : TextBox.TextProperty;
            var senderBinding = BindingOperations.GetBinding(dependencyObject, property);
            // A field without a binding on that property has no path to report and is ignored.
            if (senderBinding == null) 
                return;

            if (Model == null || senderBinding.Path == null)
                return;

            var isFocused = e.RoutedEvent == UIElement.GotFocusEvent;
            // The password field shows the warning that a password cannot be recovered.
            if (senderBinding.Path.Path == "Password")
                Model.PasswordFieldFocused = isFocused;
            // For example, when a password box bound at path "Password" gains focus,
            // PasswordFieldFocused becomes true and SetInputFocus("Password", true) is called.
            Model.SetInputFocus(senderBinding.Path.Path, isFocused);
        }
    }
}
