/*
 * Declares a user control whose markup is loaded by InitializeComponent and which exposes three
 * dependency properties, IsEnabled, IsDefault and Command, so each can be set or bound by whoever
 * uses it.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace JalteNix.Controls
{
    /// <summary>
    /// Interaction logic for NextButton.xaml
    /// </summary>
    public partial class NextButton : UserControl
    {
        #region Dependency propertes

        /// <summary>
        /// Defaults to true. The IsEnabled wrapper below hides the inherited UIElement.IsEnabled,
        /// so code that sets it through a NextButton reference writes this property.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.Register(
                                                                "IsEnabled",
                                                                typeof(bool),
                                                                typeof(NextButton),
                                                                new PropertyMetadata(true));

        /// <summary>
        /// Defaults to false, unlike IsEnabled, so a NextButton does not carry the default flag
        /// until it is set.
        /// </summary>
        public static readonly DependencyProperty IsDefaultProperty = DependencyProperty.Register(
                                                                "IsDefault",
                                                                typeof(bool),
                                                                typeof(NextButton),
                                                                new PropertyMetadata(false));

        /// <summary>
        /// Defaults to null, so Command reads null until a command is assigned or bound.
        /// </summary>
        public static readonly DependencyProperty CommandProperty = DependencyProperty
            .Register("Command", typeof(ICommand), typeof(NextButton), new PropertyMetadata(default(ICommand)));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public bool IsDefault
        {
            get { return (bool)GetValue(IsDefaultProperty); }
            set { SetValue(IsDefaultProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }


        #endregion

        public NextButton()
        {
            InitializeComponent();
        }
    }
}
