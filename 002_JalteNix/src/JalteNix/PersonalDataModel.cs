/*
 * Holds the data a personal-details or sign-up form binds to: name, email, two passwords, and
 * flags for the email-change popup, the account-deletion notice and the password hint. Each
 * property has a validator registered through OnValidateProperty, and a change to that property
 * stores the validator's message in ValidationErrors. The IDataErrorInfo indexer shows a message
 * only for fields the view has reported as left through SetInputFocus, while HasError looks at
 * every stored message. Reset, which the constructor also calls, rebuilds the messages and clears
 * the inputs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Windows.Input;
using DDay.Base;
using JalteNix.Expressions;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix
{
    public class PersonalDataModel : MvvmBase, IDataErrorInfo
    {
        /// <summary>
        /// Keyed by property name; each entry returns the current error message, or null when the
        /// value is valid.
        /// </summary>
        public Dictionary<string, Func<string>> PropertyValidators;
        /// <summary>
        /// Latest message per property name, null meaning valid; Reset replaces this dictionary
        /// with a new instance.
        /// </summary>
        public Dictionary<string, string> ValidationErrors;
        /// <summary>
        /// Records which inputs the user has left at least once; only SetInputFocus sets entries
        /// and only Reset clears them.
        /// </summary>
        public Dictionary<string, bool> LostFocus;

        private string _emailAddress;
        private string _firstName;
        private string _lastName;
        private SecureString _password;
        private SecureString _passwordAgain;
        private bool _isLazyInvite;
        private bool _showLazyInviteEmailChangePopup;
        private ICommand _changeEmailAddressCommand;
        private ICommand _emailChangeCancelCommand;
        private ICommand _emailChangeOkCommand;
        private bool _passwordFieldFocused;
        private bool _passwordWarningFocused;
        private bool _showUserAlreadyExistsBadPassword;
        private ICommand _deleteAccountCommand;
        private bool _userDeletionEmailSent;
        private ICommand _accountDeleteOkCommand;

        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                if (string.Equals(_emailAddress, value))
                    return;
                _emailAddress = value;
                NotifyPropertyChanged("EmailAddress");
            }
        }

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                if (string.Equals(_firstName, value))
                    return;
                _firstName = value;
                NotifyPropertyChanged("FirstName");
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                if (string.Equals(_lastName, value))
                    return;
                _lastName = value;
                NotifyPropertyChanged("LastName");
            }
        }

        /// <summary>
        /// Compared by reference, so characters appended to or removed from the same SecureString
        /// never pass through this setter and raise no change from here.
        /// </summary>
        public SecureString Password
        {
            get { return _password; }
            set
            {
                if (ReferenceEquals(_password, value))
                    return;
                _password = value;
                NotifyPropertyChanged("Password");
            }
        }

        public SecureString PasswordAgain
        {
            get { return _passwordAgain; }
            set
            {
                if (ReferenceEquals(_passwordAgain, value))
                    return;
                _passwordAgain = value;
                NotifyPropertyChanged("PasswordAgain");
            }
        }

        public bool InvalidEmailWarning
        {
            // Goes through the focus-gated indexer, so this stays false until the email field has
            // been left once, even when the stored email error is set.
            get { return (this as IDataErrorInfo)["EmailAddress"] != null; }
        }

        public bool PasswordWarningVisible
        {
            get { return PasswordFieldFocused || PasswordWarningFocused; }
        }

        public bool HasError
        {
            // Unlike the indexer, this ignores LostFocus, so untouched empty fields still count as
            // errors.
            get { return ValidationErrors.Values.Any(x => x != null); }
        }

        public bool IsLazyInvite
        {
            get { return _isLazyInvite; }
            set
            {
                if (_isLazyInvite == value)
                    return;
                _isLazyInvite = value;
                NotifyPropertyChanged("IsLazyInvite");
            }
        }

        public bool ShowLazyInviteEmailChangePopup
        {
            get { return _showLazyInviteEmailChangePopup; }
            set
            {
                if (_showLazyInviteEmailChangePopup == value)
                    return;
                _showLazyInviteEmailChangePopup = value;
                NotifyPropertyChanged("ShowLazyInviteEmailChangePopup");
            }
        }

        public ICommand ChangeEmailAddressCommand
        {
            get { return _changeEmailAddressCommand; }
            private set
            {
                if (_changeEmailAddressCommand == value)
                    return;
                _changeEmailAddressCommand = value;
                NotifyPropertyChanged("ChangeEmailAddressCommand");
            }
        }

        public ICommand EmailChangeCancelCommand
        {
            get { return _emailChangeCancelCommand; }
            set
            {
                if (_emailChangeCancelCommand == value)
                    return;
                _emailChangeCancelCommand = value;
                NotifyPropertyChanged("EmailChangeCancelCommand");
            }
        }

        public ICommand EmailChangeOkCommand
        {
            get { return _emailChangeOkCommand; }
            set
            {
                if (_emailChangeOkCommand == value)
                    return;
                _emailChangeOkCommand = value;
                NotifyPropertyChanged("EmailChangeOkCommand");
            }
        }

        /// <summary>
        /// Returns the stored message only after the view reported the column as left, so a field
        /// being typed into for the first time shows no error; unknown column names give null.
        /// </summary>
        string IDataErrorInfo.this[string columnName]
        {
            get
            {
                var lostFocus = LostFocus.GetValueOrDefault(columnName, false);
                var error = ValidationErrors.GetValueOrDefault(columnName, null);
                return lostFocus ? error : null;
            }
        }

        string IDataErrorInfo.Error
        {
            // Errors are reported only per property; no object-level message is given.
            get { return null; }
        }

        public bool PasswordFieldFocused
        {
            get { return _passwordFieldFocused; }
            set
            {
                if (_passwordFieldFocused == value)
                    return;
                _passwordFieldFocused = value;
                // PasswordWarningVisible is derived from this flag, so it is announced as well.
                NotifyPropertyChanged("PasswordWarningVisible");
                NotifyPropertyChanged("PasswordFieldFocused");
            }
        }

        public bool PasswordWarningFocused
        {
            get { return _passwordWarningFocused; }
            set
            {
                if (_passwordWarningFocused == value)
                    return;
                _passwordWarningFocused = value;
                NotifyPropertyChanged("PasswordWarningVisible");
                NotifyPropertyChanged("PasswordWarningFocused");
            }
        }

        public bool ShowUserAlreadyExistsBadPassword
        {
            get { return _showUserAlreadyExistsBadPassword; }
            set
            {
                if (_showUserAlreadyExistsBadPassword == value)
                    return;
                _showUserAlreadyExistsBadPassword = value;
                NotifyPropertyChanged("ShowUserAlreadyExistsBadPassword");
            }
        }

        public ICommand DeleteAccountCommand
        {
            get { return _deleteAccountCommand; }
            set
            {
                if (_deleteAccountCommand == value)
                    return;
                _deleteAccountCommand = value;
                NotifyPropertyChanged("DeleteAccountCommand");
            }
        }

        public bool UserDeletionEmailSent
        {
            get { return _userDeletionEmailSent; }
            set
            {
                if (_userDeletionEmailSent == value)
                    return;
                _userDeletionEmailSent = value;
                NotifyPropertyChanged("UserDeletionEmailSent");
            }
        }

        public ICommand AccountDeleteOkCommand
        {
            get { return _accountDeleteOkCommand; }
            set
            {
                if (_accountDeleteOkCommand == value)
                    return;
                _accountDeleteOkCommand = value;
                NotifyPropertyChanged("AccountDeleteOkCommand");
            }
        }

        public PersonalDataModel()
        {
            PropertyValidators = new Dictionary<string, Func<string>>();
            ValidationErrors = new Dictionary<string, string>();
            LostFocus = new Dictionary<string, bool>();

            // Both SecureStrings and the three strings are set before any validator is registered,
            // so these assignments do not store error messages.
            Password = new SecureString();
            PasswordAgain = new SecureString();
            FirstName = LastName = EmailAddress = "";

            // Trim means a value of only spaces counts as empty, for example "  " yields the
            // first-name message.
            OnValidateProperty(x => x.FirstName, () => FirstName.Trim() == "" ? "First name cannot be empty!" : null);
            OnValidateProperty(x => x.LastName, () => LastName.Trim() == "" ? "Last name cannot be empty!" : null);
            OnValidateProperty(
                x => x.Password,
                () =>
                    {
                        using (var marshaler = new SecureStringToStringMarshaler(Password))
                        {
                            // The checks run in order and the first failure wins: "abc" gives the
                            // too-short message, "abcdefgh" passes length and lowercase but gives
                            // the uppercase message, "Abcdefgh" gives the digit message and
                            // "Abcdefg1" gives null.
                            return marshaler.String.Length < 8
                                       ? "The password is too short!"
                                       : !marshaler.String.Any(char.IsLower)
                                             ? "The password must contain at least one lowercase character!"
                                             : !marshaler.String.Any(char.IsUpper)
                                                   ? "The password must contain at least one uppercase character!"
                                                   : !marshaler.String.Any(char.IsDigit)
                                                         ? "The password must contain at least one digit!"
                                                         : null;
                        }
                    });
            OnValidateProperty(
                x => x.PasswordAgain,
                () =>
                    {
                        // Both secure values are turned into plain strings only inside these using
                        // blocks; two empty passwords count as matching.
                        using (var marshaler = new SecureStringToStringMarshaler(Password))
                        using (var marshaler2 = new SecureStringToStringMarshaler(PasswordAgain))
                        {
                            return !Equals(marshaler.String, marshaler2.String)
                                       ? "The passwords do not match!"
                                       : null;
                        }
                    });
            // The address is trimmed before the check, so surrounding whitespace alone does not
            // make it invalid.
            OnValidateProperty(
                x => x.EmailAddress,
                () => GuiTools.IsValidEmailAddress(GuiTools.TrimEmailAddress(EmailAddress))
                          ? null
                          : "Please provide a valid email address!");

            // Only opens the popup; the lazy-invite state changes only if the user confirms
            // through EmailChangeOkCommand.
            ChangeEmailAddressCommand = new DelegateCommand(x => ShowLazyInviteEmailChangePopup = true);
            EmailChangeOkCommand = new DelegateCommand(x =>
            {
                IsLazyInvite = false;
                ShowLazyInviteEmailChangePopup = false;
            });
            EmailChangeCancelCommand = new DelegateCommand(x => ShowLazyInviteEmailChangePopup = false);

            // Sends the current EmailAddress as it stands, then sets the flag that shows the
            // deletion notice.
            DeleteAccountCommand = new DelegateCommand(x => {
                App.GuiModel.Facade.RegDeleteUser(EmailAddress);
                UserDeletionEmailSent = true;
            });

            // Closes the deletion notice and also clears the already-exists warning.
            AccountDeleteOkCommand = new DelegateCommand(x => {
                UserDeletionEmailSent = false;
                ShowUserAlreadyExistsBadPassword = false;
            });

            this.OnMultiplePropertyChanged(() => NotifyPropertyChanged(() => PasswordWarningVisible),
                                            x => x.PasswordFieldFocused, x => x.PasswordWarningFocused);

            // A new Password can turn a match into a mismatch or back, so handlers tied to
            // PasswordAgain are signalled too.
            this.OnPropertyChanged(x => x.Password, () => NotifyPropertyChanged(() => PasswordAgain));

            // Runs every validator once, so ValidationErrors starts with the messages for the
            // empty inputs and HasError is true from the start.
            Reset();
        }

        /// <summary>
        /// Takes the property name from the expression, ties a handler to that property's changes
        /// and stores the validator by that name so Reset can run it again; registering the same
        /// name twice replaces the stored validator.
        /// </summary>
        public void OnValidateProperty(System.Linq.Expressions.Expression<Func<PersonalDataModel, object>> propExpr, Func<string> errorGetter)
        {
            var propName = ExpressionUtils.PropertyToString(propExpr);
            this.OnPropertyChanged(propExpr, () => {
                // The result is stored even when null, which is how a fixed field clears its
                // message.
                var error = errorGetter();
                ValidationErrors[propName] = error;
                // Both derived properties read ValidationErrors, so bindings to them are refreshed
                // after each stored result.
                NotifyPropertyChanged(() => HasError);
                NotifyPropertyChanged(() => InvalidEmailWarning);
            });
            PropertyValidators[propName] = errorGetter;
        }

        public void Reset()
        {
            // Validators run against the values held before the clearing below, and the setters
            // that follow raise changes only where a value actually differs.
            ValidationErrors = PropertyValidators.ToDictionary(x => x.Key, x => x.Value());
            // Clearing the flags hides all messages again until fields are left anew.
            LostFocus.Clear();

            IsLazyInvite = false;

            EmailAddress = "";
            FirstName = "";
            LastName = "";
            // Cleared in place, which bypasses the reference-checking setters, so the explicit
            // notification below is what announces the two password changes.
            Password.Clear();
            PasswordAgain.Clear();

            NotifyPropertyChanged(() => Password, () => PasswordAgain);
        }

        /// <summary>
        /// Called by the view on focus changes; gaining focus marks nothing, so a field once left
        /// stays marked until Reset.
        /// </summary>
        public void SetInputFocus(string propertyName, bool isFocused)
        {
            if (!isFocused)
            {
                LostFocus[propertyName] = true;

                if (propertyName == "EmailAddress")
                    EmailAddress = GuiTools.TrimEmailAddress(EmailAddress);
            }

            // Raised even when nothing changed, so bindings ask the indexer again and can now
            // receive the message that was hidden until focus left.
            NotifyPropertyChanged(propertyName);
        }
    }
}
