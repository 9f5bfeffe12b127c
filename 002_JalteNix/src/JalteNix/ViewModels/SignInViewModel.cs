/*
 * View model of the sign-in window over LoginHandler. The constructor sets LoginHandler's error
 * and secure-store callbacks and, on each State change, reloads the profile list at Login and
 * re-raises ShowUserDeleted. LoginCommand clears the old errors, trims the e-mail and passes a
 * copy of the password to DoLogin through GuiTools.Busy. A wrong password is shown from the
 * returned status, the other failures through the callbacks. The callbacks are assigned rather
 * than added, so they replace earlier handlers; RegisterWindowModel's += handlers keep working
 * only if they are added after this constructor runs.
 */
using System.IO;
using System.Linq;
using System.Security;
using System.Windows.Input;
using JalteNix.MvvmFw;
using QualeDex;
using Zenlavo.Facade;

namespace JalteNix.ViewModels
{
    /// <summary>
    /// The sign-in window over LoginHandler: the profiles found on this machine, the e-mail and
    /// password, and the outcome of the last try.
    /// </summary>
    public class SignInViewModel : MvvmBase
    {
        private ProfileData[] _availableProfiles;
        private string _selectedProfileEmail;
        private bool _isBusy;
        private bool _isCapsLockOn;
        private bool _showWrongPassword;
        private bool _showNetworkError;
        private bool _showFormatError;
        private bool _showUnknownError;

        public LoginHandler LoginHandler { get; protected set; }
        public ICommand CloseWindowCommand { get; set; }
        public ICommand LoginCommand { get; protected set; }
        public ICommand RegisterCommand { get; protected set; }
        public ICommand UserDeletedOkCommand { get; protected set; }
        private SecureString _password;
        /// <summary>
        /// The setter raises PropertyChanged even when the same instance is set again.
        /// </summary>
        public SecureString Password { get { return _password; } set { _password = value; NotifyPropertyChanged("Password"); } }

        public ProfileData[] AvailableProfiles
        {
            get { return _availableProfiles; }
            set { _availableProfiles = value; NotifyPropertyChanged("AvailableProfiles"); }
        }

        public string SelectedProfileEmail
        {
            get { return _selectedProfileEmail; }
            set { _selectedProfileEmail = value; NotifyPropertyChanged("SelectedProfileEmail"); }
        }

        public bool IsBusy { get { return _isBusy; } set { _isBusy = value; NotifyPropertyChanged("IsBusy"); } }
        /// <summary>
        /// Unlike the other flags, an unchanged value raises no PropertyChanged.
        /// </summary>
        public bool IsCapsLockOn { get { return _isCapsLockOn; } set { if (_isCapsLockOn == value) return; _isCapsLockOn = value; NotifyPropertyChanged("IsCapsLockOn"); } }
        public bool ShowWrongPassword { get { return _showWrongPassword; } set { _showWrongPassword = value; NotifyPropertyChanged("ShowWrongPassword"); } }
        public bool ShowNetworkError { get { return _showNetworkError; } set { _showNetworkError = value; NotifyPropertyChanged("ShowNetworkError"); } }
        public bool ShowFormatError { get { return _showFormatError; } set { _showFormatError = value; NotifyPropertyChanged("ShowFormatError"); } }
        public bool ShowUnknownError { get { return _showUnknownError; } set { _showUnknownError = value; NotifyPropertyChanged("ShowUnknownError"); } }

        /// <summary>
        /// Derived from State, so nothing can set it; the State handler below raises its change.
        /// </summary>
        public bool ShowUserDeleted { get { return LoginHandler.State == LoginHandler.States.UserDeletedNotification; } }

        public SignInViewModel(LoginHandler loginHandler)
        {
            LoginHandler = loginHandler;
            Password = new SecureString();
            loginHandler.OnNetworkError = () => ShowNetworkError = true;
            loginHandler.OnFormatError = () => ShowFormatError = true;
            loginHandler.OnUnknownError = () => ShowUnknownError = true;
            // A sign-in from the secure store puts that account's e-mail into the selection.
            loginHandler.OnSecureStoreLogin = email => SelectedProfileEmail = email;
            loginHandler.OnPropertyChanged(x => x.State, () =>
            {
                // With usesampledata the sample profiles stay.
                if (loginHandler.State == LoginHandler.States.Login && !AppSettings.UseSampleData) RefreshProfiles();
                // Raised on every State change, because ShowUserDeleted has no setter of its own
                // that could raise it.
                NotifyPropertyChanged("ShowUserDeleted");
            });

            LoginCommand = new DelegateCommand(x =>
            {
                // Ignores a press while a sign-in is running, then hides the last attempt's
                // errors.
                if (IsBusy) return;
                ClearErrors();
                // A missing selection becomes an empty string rather than null.
                var email = (SelectedProfileEmail ?? "").Trim();
                // DoLogin gets its own copy, while the bound Password stays with the view.
                var password = Password.Copy();
                GuiTools.Busy(() => LoginHandler.DoLogin(email, password),
                    status => { if (status == UserStatus.InvalidPassword) ShowWrongPassword = true; },
                    busy => IsBusy = busy);
            });
            RegisterCommand = new DelegateCommand(x => LoginHandler.StartRegister());
            UserDeletedOkCommand = new DelegateCommand(x => LoginHandler.GoToLoginScreen());
            // Runs at construction whatever UseSampleData says; that flag only guards the reloads
            // on later State changes.
            RefreshProfiles();
        }

        /// <summary>
        /// Every folder in Profiles is a profile named by its e-mail.
        /// </summary>
        public void RefreshProfiles()
        {
            AvailableProfiles = Directory.GetDirectories(GuiTools.ProfilesDirectory)
                .Select(Path.GetFileName)
                .Where(GuiTools.IsValidEmailAddress)
                .Select(email => new ProfileData { Path = GuiTools.GetUserProfilePath(email), Email = email })
                .ToArray();
            // Preselects the first profile only when nothing is chosen yet, so an earlier choice
            // or a secure-store e-mail stays.
            if (string.IsNullOrEmpty(SelectedProfileEmail) && AvailableProfiles.Length > 0)
                SelectedProfileEmail = AvailableProfiles.First().Email;
        }

        public void RecheckCapsLock()
        {
            // Reads the key's toggle state at the moment of the call, so the view has to call this
            // again whenever the state may have changed.
            IsCapsLockOn = Keyboard.IsKeyToggled(Key.CapsLock);
        }

        public void ClearErrors()
        {
            // The chained assignment sets all four flags to false, and each raises its own
            // PropertyChanged.
            ShowWrongPassword = ShowNetworkError = ShowFormatError = ShowUnknownError = false;
        }
    }
}
