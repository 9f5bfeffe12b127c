/*
 * Tooltip content exposing one command that opens the redirect link for the lost login password
 * FAQ.
 */
namespace JalteNix.Windows.Tooltips
{
    using System.Windows.Input;

    using QualeDex;

    /// <summary>
    /// Interaction logic for NoPasswordRecovery.xaml
    /// </summary>
    public partial class NoPasswordRecovery
    {
        public NoPasswordRecovery()
        {
            // Created before InitializeComponent so XAML bindings find it on first read; the
            // property raises no change notification.
            this.NoPasswordRecoveryLearnModeCommand = new DelegateCommand(x => GuiTools.OpenRedirectLink("faq-i-have-lost-my-login-password"));
            this.InitializeComponent();
        }

        public ICommand NoPasswordRecoveryLearnModeCommand { get; private set; }
    }
}
