/*
 * Declares a user control whose markup is loaded by InitializeComponent and which exposes two
 * dependency properties, IsEnabled and Command, so both can be set or bound by whoever uses it.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace JalteNix.Controls
{
    /// <summary>
    /// Interaction logic for BackButton.xaml
    /// </summary>
    public partial class BackButton : UserControl
    {
        #region Dependency propertes

        /// <summary>
        /// Registered with BackButton as owner and a default of true. The IsEnabled wrapper below
        /// hides the inherited UIElement.IsEnabled, so setting it through a BackButton reference
        /// writes this property.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
                                                                "IsEnabled",
                                                                typeof(bool),
                                                                typeof(BackButton),
                                                                new PropertyMetadata(true));

        public static readonly DependencyProperty CommandProperty = DependencyProperty
            .Register("Command", typeof(ICommand), typeof(BackButton), new PropertyMetadata(default(ICommand)));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        #endregion

        public BackButton()
        {
            InitializeComponent();
        }
    }
}
