/*
 * Drives the registration wizard from LoginHandler's State. The constructor wires the account
 * checks and the resend into the activation page's waiting control and shows an error when a
 * LoginHandler error event fires during Register. It also follows State: Register shows the
 * personal-data page, prefilling a lazy invite's e-mail, and AccountVerification starts the
 * activation page. NextCommand either registers or checks an entered code, depending on the page.
 * Both a successful registration and a confirmed activation end on the Done page.
 */
using System;
using System.Linq;
using System.Windows.Input;
using JalteNix.MvvmFw;
using JalteNix.Windows.RegisterPages;
using QualeDex;
using Zenlavo.Facade;

namespace JalteNix
{
    /// <summary>
    /// Pages in wizard order; CurrentPage holds one of them.
    /// </summary>
    public enum RegisterWindowPage
    {
        PersonalData, AccountActivation, Done
    }

    /// <summary>
    /// The registration wizard: personal data, then the e-mail activation, then done.
    /// </summary>
    public class RegisterWindowModel : MvvmBase
    {
        private RegisterWindowPage _currentPage;
        private bool _isBusy;
        private bool _showError;

        public LoginHandler LoginHandler { get; protected set; }
        public PersonalDataModel PersonalDataModel { get; protected set; }
        public AccountActivationModel AccountActivationModel { get; protected set; }
        public ICommand CancelCommand { get; set; }
        public ICommand NextCommand { get; protected set; }
        public ICommand BackToLoginCommand { get; protected set; }

        public RegisterWindowPage CurrentPage
        {
            get { return _currentPage; }
            // Setting the same page again raises no PropertyChanged.
            set { if (_currentPage == value) return; _currentPage = value; NotifyPropertyChanged("CurrentPage"); }
        }

        public bool IsBusy { get { return _isBusy; } set { _isBusy = value; NotifyPropertyChanged("IsBusy"); } }
        /// <summary>The registration failed on the network, the data's format or else.</summary>
        public bool ShowError { get { return _showError; } set { _showError = value; NotifyPropertyChanged("ShowError"); } }

        public RegisterWindowModel(LoginHandler loginHandler)
        {
            LoginHandler = loginHandler;
            PersonalDataModel = new PersonalDataModel();
            AccountActivationModel = new AccountActivationModel();

            var waiting = AccountActivationModel.WaitingControlModel;
            // Both the polled check and a typed code go through Activated, so either one ends the
            // wait the same way, and its bool goes back to the caller.
            AccountActivationModel.CheckActivation = () => Activated(LoginHandler.CheckAccountVerification());
            waiting.CheckCode = code => Activated(LoginHandler.CheckAccountVerificationCode(code));
            // Retry asks LoginHandler to send the verification e-mail again.
            waiting.RetryAction = () => LoginHandler.ResendVerificationEmail();
            // The sign-in window's model handles these too; here they tell why registering failed.
            Action showError = () => { if (LoginHandler.State == LoginHandler.States.Register) ShowError = true; };
            // Added with +=, so these run next to whatever handlers the sign-in model has set on
            // the same events.
            loginHandler.OnNetworkError += showError;
            loginHandler.OnFormatError += showError;
            loginHandler.OnUnknownError += showError;

            // Runs on every State change, so this handler alone moves the wizard between its
            // pages.
            loginHandler.OnPropertyChanged(x => x.State, () =>
            {
                // Leaving the activation (back to sign in, or the window closed) stops its polling.
                if (loginHandler.State != LoginHandler.States.AccountVerification)
                    waiting.State = WaitingControlModel.States.Stopped;
                if (loginHandler.State == LoginHandler.States.Register)
                {
                    CurrentPage = RegisterWindowPage.PersonalData;
                    // Prefills only while the field is empty, so an address the user typed
                    // survives re-entering Register; the ?? "" keeps a missing invite e-mail from
                    // becoming null.
                    if (loginHandler.IsLazyInvite && string.IsNullOrEmpty(PersonalDataModel.EmailAddress))
                    {
                        PersonalDataModel.EmailAddress = loginHandler.LazyInviteData.Email ?? "";
                        PersonalDataModel.IsLazyInvite = true;
                    }
                }
                else if (loginHandler.State == LoginHandler.States.AccountVerification)
                    StartActivation();
            });

            NextCommand = new DelegateCommand(x =>
            {
                // A press while a registration is running is ignored.
                if (IsBusy) return;
                // On the Done page, and on the activation page outside EnterCode, Next does
                // nothing.
                if (CurrentPage == RegisterWindowPage.PersonalData) Register();
                else if (CurrentPage == RegisterWindowPage.AccountActivation && waiting.State == WaitingControlModel.States.EnterCode)
                    waiting.CheckCodeCommand.Execute(null);
            });
            // Leaving for sign-in changes State, and the State handler above then stops the
            // activation polling.
            BackToLoginCommand = new DelegateCommand(x => LoginHandler.GoToLoginScreen());
        }

        /// <summary>
        /// With errors in the form every field shows its error; otherwise the account is
        /// registered. A known e-mail with another password offers to delete that unconfirmed
        /// account.
        /// </summary>
        void Register()
        {
            var data = PersonalDataModel;
            if (data.HasError)
            {
                // Iterates over a copy of the validator keys and marks each field as left, so its
                // error becomes visible.
                foreach (var name in data.PropertyValidators.Keys.ToArray())
                    data.SetInputFocus(name, false);
                return;
            }
            // The names are trimmed and the e-mail is cleaned by TrimEmailAddress, while
            // DoRegister gets a copy of the password and the form keeps its own SecureString.
            var email = GuiTools.TrimEmailAddress(data.EmailAddress);
            // Clears the last failure before trying again; the error handlers set it again if this
            // try fails too.
            ShowError = false;
            GuiTools.Busy(() => LoginHandler.DoRegister(email, data.Password.Copy(), data.FirstName.Trim(), data.LastName.Trim(), data.IsLazyInvite),
                status =>
                {
                    // Any other status leaves the page as it is, since failures arrive through the
                    // LoginHandler error events.
                    if (status == UserStatus.InvalidPassword)
                        data.ShowUserAlreadyExistsBadPassword = true;
                    else if (status == UserStatus.Ready || status == UserStatus.Verified)
                        CurrentPage = RegisterWindowPage.Done;
                },
                busy => IsBusy = busy);
        }

        void StartActivation()
        {
            // The address comes from the facade rather than from the form, so it is the one the
            // core registered.
            AccountActivationModel.EmailAddress = LoginHandler.Facade.RpGetUserEmail();
            CurrentPage = RegisterWindowPage.AccountActivation;
            // Setting Waiting starts the control's checking after the page is already shown.
            AccountActivationModel.WaitingControlModel.State = WaitingControlModel.States.Waiting;
        }

        /// <summary>
        /// An activated account stops the waiting and shows the done page.
        /// </summary>
        bool Activated(bool verified)
        {
            // False changes nothing, and the caller gets the same false back; true posts the UI
            // changes through RunOnGuiThread, so a check called on any thread can report it.
            if (verified)
                GuiTools.RunOnGuiThread(() =>
                {
                    AccountActivationModel.WaitingControlModel.State = WaitingControlModel.States.Stopped;
                    CurrentPage = RegisterWindowPage.Done;
                }, false);
            return verified;
        }
    }
}
