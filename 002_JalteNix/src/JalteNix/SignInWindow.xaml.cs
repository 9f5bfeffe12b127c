/*
 * Code-behind for a sign-in window that wires itself to a SignInViewModel. When a model becomes
 * the data context, it receives a command that closes this window. A half-second timer asks the
 * model to recheck Caps Lock until the window closes. Key presses in the input fields clear errors
 * and submit on Enter.
 */
namespace JalteNix
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media.Effects;
    using System.Windows.Threading;

    using QualeDex;

    using JalteNix.ViewModels;
    
    /// <summary>
    /// Interaction logic for SignInWindow.xaml
    /// </summary>
    public partial class SignInWindow
    {
        /// <summary>
        /// Enabled at the end of the constructor and disabled on Closed, so ticks reach the model
        /// only while the window is open.
        /// </summary>
        public DispatcherTimer CapsLockTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        public SignInWindow()
        {
            this.DataContextChanged += ExtensionMethods.AutoAttachDetachProp<SignInViewModel>(
                (model, isAttach) =>
                    {
                        // On attach the model gets a command that closes this window; on detach
                        // the command is cleared to null so the model keeps no reference to a
                        // window it has left.
                        model.CloseWindowCommand = isAttach ? new DelegateCommand(x => this.Close()) : null;
                    });

            this.InitializeComponent();

            this.Closed += (sender, e) =>
            { 
                CapsLockTimer.IsEnabled = false;
            };

            CapsLockTimer.Tick += (sender, e) =>
            {
                this.Model.RecheckCapsLock();
            };

            CapsLockTimer.IsEnabled = true;
        }

        public SignInViewModel Model
        {
            get { return this.DataContext as SignInViewModel; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// Every key clears the model's errors before the Enter check, so a new submit starts
        /// without the previous messages.
        /// </summary>
        void Input_KeyDown(object sender, KeyEventArgs e)
        {
            this.Model.ClearErrors();

            if (e.Key == Key.Return)
            {
                this.Model.LoginCommand.Execute(null);
            }
        }

        void linkContactSupportClick(object sender, RoutedEventArgs e)
        {
            GuiTools.OpenRedirectLink("contact-support");
        }
    }
}
