/*
 * View model for the dialog that invites a user to a tresor by email, with a role and an optional
 * password. HasError combines the email check with the password rule. Errors are only surfaced
 * once the first send attempt switches on OnlineErrorShowMode, which gates IsNextButtonEnabled and
 * ShowInvalidEmailWarning. Input setters raise notifications for each derived property that reads
 * them. SendShareRequestCommand calls back into the owner through SendShareRequestAction, and
 * Reset returns the form to its defaults.
 */
using System.Windows.Input;
using JalteNix.MvvmFw;
using JalteNix.Model;
using QualeDex;
using System;
using System.Security;

namespace JalteNix.Windows
{
    public class NewUserModel : MvvmBase
    {
        private Tresor _tresor;
        private string[] _availableUserEmails;
        private string _selectedUserEmail;
        private UserRole[] _availableRoles;
        private UserRole _selectedRole;
        private bool _usePassword;
        /// <summary>
        /// Created in the constructor and cleared in place by Reset, so HasError can read its
        /// Length.
        /// </summary>
        private SecureString _password;
        private ICommand _cancelCommand;
        private ICommand _sendShareRequestCommand;
        /// <summary>
        /// Supplied by the owner and invoked by SendShareRequestCommand only when the form has no
        /// error, so it must be set before a valid send.
        /// </summary>
        private Action _sendShareRequestAction;
        private ICommand _rolesLearnMoreCommand;
        private ICommand _sharePasswordLearnMoreCommand;
        private bool _onlineErrorShowMode;

        public Tresor Tresor
        {
            get { return _tresor; }
            set
            {
                if (_tresor == value)
                    return;
                _tresor = value;
                NotifyPropertyChanged("Tresor");
            }
        }

        public string[] AvailableUserEmails
        {
            get { return _availableUserEmails; }
            set
            {
                if (_availableUserEmails == value)
                    return;
                _availableUserEmails = value;
                NotifyPropertyChanged("AvailableUserEmails");
            }
        }

        public string SelectedUserEmail
        {
            get { return _selectedUserEmail; }
            set
            {
                // One email change alters the trimmed text, its validity, the error state, the
                // button state and the warning, so each is announced before the email itself.
                if (String.Equals(_selectedUserEmail, value))
                    return;
                _selectedUserEmail = value;
                NotifyPropertyChanged("TrimmedEmailAddress");
                NotifyPropertyChanged("IsEmailValid");
                NotifyPropertyChanged("HasError");
                NotifyPropertyChanged("IsNextButtonEnabled");
                NotifyPropertyChanged("ShowInvalidEmailWarning");
                NotifyPropertyChanged("SelectedUserEmail");
            }
        }

        public UserRole[] AvailableRoles
        {
            get { return _availableRoles; }
            set
            {
                if (_availableRoles == value)
                    return;
                _availableRoles = value;
                NotifyPropertyChanged("AvailableRoles");
            }
        }

        public UserRole SelectedRole
        {
            get { return _selectedRole; }
            set
            {
                if (_selectedRole == value)
                    return;
                _selectedRole = value;
                NotifyPropertyChanged("SelectedRole");
            }
        }

        public bool UsePassword 
        {
            get { return _usePassword; }
            set
            {
                if (_usePassword == value)
                    return;
                _usePassword = value;
                NotifyPropertyChanged("HasError");
                NotifyPropertyChanged("IsNextButtonEnabled");
                NotifyPropertyChanged("UsePassword");
            }
        }

        public SecureString Password
        {
            get { return _password; }
            set
            {
                // Compares references only, so characters appended to the same SecureString raise
                // nothing here.
                if (_password == value)
                    return;
                _password = value;
                NotifyPropertyChanged("HasError");
                NotifyPropertyChanged("IsNextButtonEnabled");
                NotifyPropertyChanged("Password");
            }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand; }
            set
            {
                if (_cancelCommand == value)
                    return;
                _cancelCommand = value;
                NotifyPropertyChanged("CancelCommand");
            }
        }

        public ICommand SendShareRequestCommand
        {
            get { return _sendShareRequestCommand; }
            protected set
            {
                if (_sendShareRequestCommand == value)
                    return;
                _sendShareRequestCommand = value;
                NotifyPropertyChanged("SendShareRequestCommand");
            }
        }

        public Action SendShareRequestAction
        {
            get { return _sendShareRequestAction; }
            set
            {
                if (_sendShareRequestAction == value)
                    return;
                _sendShareRequestAction = value;
                NotifyPropertyChanged("SendShareRequestAction");
            }
        }

        public bool HasError
        {
            // Reads as (UsePassword && Password.Length == 0) || !IsEmailValid. An empty password
            // is an error only while UsePassword is on, while an invalid email is always an error.
            get { return UsePassword && Password.Length == 0 || !IsEmailValid; }
        }

        public ICommand RolesLearnMoreCommand
        {
            get { return _rolesLearnMoreCommand; }
            private set
            {
                if (_rolesLearnMoreCommand == value)
                    return;
                _rolesLearnMoreCommand = value;
                NotifyPropertyChanged("RolesLearnMoreCommand");
            }
        }

        public ICommand SharePasswordLearnMoreCommand
        {
            get { return _sharePasswordLearnMoreCommand; }
            private set
            {
                if (_sharePasswordLearnMoreCommand == value)
                    return;
                _sharePasswordLearnMoreCommand = value;
                NotifyPropertyChanged("SharePasswordLearnMoreCommand");
            }
        }

        public string TrimmedEmailAddress
        {
            // Derived on every read from SelectedUserEmail through the shared trimming helper.
            get { return GuiTools.TrimEmailAddress(SelectedUserEmail); }
        }

        public bool IsEmailValid
        {
            get { return GuiTools.IsValidEmailAddress(TrimmedEmailAddress); }
        }

        /// <summary>
        /// Off until the first send attempt. While it is off, errors stay hidden and the send
        /// button stays enabled.
        /// </summary>
        public bool OnlineErrorShowMode
        {
            get
            {
                return _onlineErrorShowMode;
            }

            set
            {
                if (_onlineErrorShowMode == value)
                    return;
                _onlineErrorShowMode = value;
                NotifyPropertyChanged("IsNextButtonEnabled");
                NotifyPropertyChanged("ShowInvalidEmailWarning");
                NotifyPropertyChanged("OnlineErrorShowMode");
            }
        }

        public bool IsNextButtonEnabled
        {
            get
            {
                // Example: with an invalid email the result is true before any attempt, so the
                // user can press send. After that attempt sets OnlineErrorShowMode, the same email
                // gives false.
                return !OnlineErrorShowMode || (!HasError);
            }
        }


        public bool ShowInvalidEmailWarning
        {
            get
            {
                // Warns only after an attempt, and only about the email; a missing password shows
                // no warning here.
                return OnlineErrorShowMode && !IsEmailValid;
            }
        }

        public NewUserModel()
        {
            RolesLearnMoreCommand = new DelegateCommand((x) => GuiTools.OpenRedirectLink("roles-learn-more"));
            SharePasswordLearnMoreCommand = new DelegateCommand((x) => GuiTools.OpenRedirectLink("share-password-learn-more"));
            // Must exist before Reset below, which clears it.
            Password = new SecureString();


            SendShareRequestCommand = new DelegateCommand((x) =>
            {
                        // Turned on before the check, so a failed attempt at once disables the
                        // button and shows any email warning.
                        OnlineErrorShowMode = true;
                        if (!HasError)
                             SendShareRequestAction();
            });

            // Offered in this order; Reset picks Editor as the default.
            AvailableRoles = new[] { UserRole.Reader, UserRole.Editor, UserRole.Manager };

            Reset();
        }

        public void Reset()
        {
            SelectedUserEmail = "";
            SelectedRole = UserRole.Editor;
            UsePassword = false;
            // Cleared in place rather than replaced, so the same instance stays bound and the
            // Password setter raises nothing.
            Password.Clear();
            // Done last, so the form hides errors again and the button returns to enabled.
            OnlineErrorShowMode = false;
        }
    }
}
