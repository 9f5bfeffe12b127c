/*
 * Runs the GUI's login and registration flow as a state machine on State, raising a
 * PropertyChanged notification for each real change. Every account operation goes through Facade.
 * StartInit sets up the core, then does one of three things: it sends a lazy invite to
 * registration, logs in with the master key held in the secure store, or shows the login screen.
 * Registration generates an RSA-4096 signing key on a background thread, and DoRegister waits for
 * that thread before it registers. Each facade result goes to HandleUserStatus, which maps it on
 * the GUI thread to a new state or an error callback; a Ready result saves the master key and
 * email for the next start.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using Zenlavo.Facade;
using MiraVo.ExtensionMethods;
using MiraVo;
using JalteNix;
using JalteNix.Facade;
using JalteNix.MvvmFw;
using JalteNix.ViewModels;

namespace JalteNix
{
    public class LoginHandler : INotifyPropertyChanged
    {

        /// <summary>
        /// The setter returns early when the value is unchanged, so subscribers hear only real
        /// transitions; RegisterBack writes this field directly and so raises no notification.
        /// </summary>
        private States _state;
        public States State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state == value) return;
                _state = value;
                NotifyPropertyChanged("State");
            }
        }

        public enum States
        {
            NotInitialized,
            Login,
            LoggingIn,
            Register,
            UserDeletedNotification,
            AccountVerification,
            LoggedIn,
        }

        /// <summary>
        /// All account operations delegate to this; the constructor sets it, and a null facade
        /// makes every call fail.
        /// </summary>
        public IFacade Facade;
        private PropertyChangedEventHandler _propertyChanged;

        public Action LoginInsteadOfRegisterNotification;
        /// <summary>
        /// HandleUserStatus invokes these three through SafeInvoke on the GUI thread for
        /// NetworkError, FormatError and Unknown results.
        /// </summary>
        public Action OnNetworkError;
        public Action OnFormatError;
        public Action OnUnknownError;
        /// <summary>
        /// Receives the stored email before the automatic login from the secure store begins.
        /// </summary>
        public Action<string> OnSecureStoreLogin;

        private LazyInviteData _lazyInviteData;
        public LazyInviteData LazyInviteData
        {
            get { return _lazyInviteData; }
            // Also notifies IsLazyInvite, because that property is computed from this value and
            // has no setter of its own.
            protected set
            {
                if (_lazyInviteData == value) return;
                _lazyInviteData = value;
                NotifyPropertyChanged("IsLazyInvite");
                NotifyPropertyChanged("LazyInviteData");
            }
        }

        public bool IsLazyInvite
        {
            get { return (LazyInviteData != null); }
        }

        /// <summary>
        /// Becomes true only when the background key pregeneration finishes without throwing; if it
        /// throws, the flag stays false.
        /// </summary>
        private bool _isRpInited = false;
        public bool IsRpInited
        {
            get { return _isRpInited; }
            protected set
            {
                if (_isRpInited == value) return;
                _isRpInited = value;
                NotifyPropertyChanged("IsRpInited");
            }

        }

        /// <summary>
        /// Holds the thread created by StartRegister, so DoRegister can join it when the key is not
        /// ready yet.
        /// </summary>
        private Thread _rpInitThread;
        public Thread RpInitThread
        {
            get { return _rpInitThread; }
            protected set
            {
                if (_rpInitThread == value) return;
                _rpInitThread = value;
                NotifyPropertyChanged("RpInitThread");
            }
        }



        /// <summary>
        /// Kept from the last DoRegister or DoLogin because CheckAccountVerification has no
        /// password argument and passes this one to RegVerifyCheck.
        /// </summary>
        private SecureString _password;
        protected SecureString Password
        {
            get { return _password; }
            set
            {
                if (_password == value) return;
                _password = value;
                NotifyPropertyChanged("Password");
            }
        }

        public LoginHandler(IFacade facade)
        {
            Facade = facade;
            // Whenever State enters Login or Register, this clears IsAfterRegister, so a later
            // verification screen does not count as coming from registration.
            this.OnPropertyChanged(x => x.State, () =>
                {
                    if (State == States.Login || State == States.Register)
                    {
                        IsAfterRegister = false;
                    }
                });
        }

        public CoreState CoreInit()
        {

            // If reading or encoding a certificate setting throws, that certificate goes to the
            // facade as null and initialization still proceeds.
            byte[] rootCA = null;
            byte[] regCA = null;
            byte[] sslCert = null;
            try { rootCA = System.Text.Encoding.ASCII.GetBytes(AppSettings.ZenlavoRootCA); }
            catch { }

            try { regCA = System.Text.Encoding.ASCII.GetBytes(AppSettings.ZenlavoRegCA); }
            catch { }

            try { sslCert = System.Text.Encoding.ASCII.GetBytes(AppSettings.ZenlavoSSLCerts); }
            catch { }

            return Facade.CoreInit(GuiTools.ProfilesDirectory, AppSettings.DoLogNormalEvents,
                AppSettings.RegServerHostName, AppSettings.StorageServerHostName,
                rootCA, regCA, sslCert);
        }

        public void RegisterBack()
        {
            // Writes the field directly, which skips the setter, so no State notification fires
            // and the constructor's handler does not clear IsAfterRegister.
            _state = States.Register;
        }

        public void StartInit()
        {
            CoreInit();

            LazyInviteData = Facade.GetLazyInviteData();
            // HandleUserStatus clears LazyInviteData once a Verified or Ready status arrives.
            if (IsLazyInvite) // go to register screen, lazy invite data didn't work for profile loading
            {
                StartRegister();
                return;
            }

            // A null result means nothing is stored, so the user goes to the login screen.
            SecureStoreData secureStoreData = Facade.GetSecureStoreData();
            if (secureStoreData != null)
            {
                try
                {
                    State = States.LoggingIn;
                    OnSecureStoreLogin.SafeInvoke(secureStoreData.UserEmail);
                    String path = GuiTools.GetUserProfilePath(secureStoreData.UserEmail);

                    // login with stored master key

                    UserStatus status = Facade.RpLoadWithMasterKey(path, secureStoreData.MasterKey);
                    if (status == UserStatus.NetworkError || status == UserStatus.Unknown)
                    {
                        // let the user choose what to do
                        State = States.Login;
                    }
                    // HandleUserStatus ignores non-registration results while State is Login or
                    // Register. If State is still Login when the queued check runs, network and
                    // unknown errors therefore fire no callback, and the user just sees the login
                    // form.
                    HandleUserStatus(status);
                }
                catch (Exception ex)
                {
                    // The login screen is shown first, and the exception is handled after, so a
                    // failed stored-key login still leaves a usable screen.
                    GoToLoginScreen();
                    Ctx.Exception.Handle(ex);
                }
            }
            else
            {
                GoToLoginScreen();
            }

        }


        /// <summary>
        /// Resets IsRpInited and starts key pregeneration on a named thread. State switches to
        /// Register at once without waiting, so the form is shown while the key is generated.
        /// </summary>
        public void StartRegister()
        {
            IsRpInited = false;
            RpInitThread = Ctx.Thread.Create(
                () =>
                {
                    try
                    {
                        Facade.RpPreGenUserSignKey(KeyType.Rsa4096);
                        IsRpInited = true;
                    }
                    catch (Exception ex)
                    {
                        // Put into log
                        Ctx.Exception.Handle(new Exception("Exception in RpPreGenUserSignKey", ex));
                    }
                },
                "RpInitThread",
                true);
            
            RpInitThread.Start();
            State = States.Register;
        }

        /// <summary>
        /// Set when the verification screen is reached from registration, or from a login that
        /// returns Unverified; entering Login or Register clears it.
        /// </summary>
        private bool _isAfterRegister;
        public bool IsAfterRegister
        {
            get { return _isAfterRegister; }
            set
            {
                if (_isAfterRegister == value) return;
                _isAfterRegister = value;
                NotifyPropertyChanged("IsAfterRegister");
            }
        }

        public UserStatus DoRegister(String userEmail, SecureString password,
            String firstName, String lastName,
            bool isLazyInvite)
        {
            

            IsAfterRegister = false;

            // The signing key must exist before registering. With no thread ever started, the key
            // is generated synchronously here; otherwise the call blocks on Join. If the thread
            // threw, Join still returns and registration goes ahead.
            if (!IsRpInited)
            {
                if (RpInitThread == null)
                    Facade.RpPreGenUserSignKey(KeyType.Rsa4096);
                else
                    RpInitThread.Join();
            }


            Password = password;
            // The lazy-invite code is used only when the data exists and the caller asks for it.
            // Otherwise, or when that code is null, the promotion code from the facade is used.
            UserStatus status = Facade.RegRegisterUser(
                GuiTools.GetUserProfilePath(userEmail), userEmail, password, firstName, lastName,
                (LazyInviteData != null && isLazyInvite ? LazyInviteData.Code : null) ?? Facade.GetPromotionCode());

            // since we've got a RegToken now, the status of the account is at least Ready
            // but we want to leave the status as Unverified if it's Unverified
            if (status == UserStatus.Ready || status == UserStatus.Verified ||
                status == UserStatus.Unverified)
            {
                IsAfterRegister = true;
            }
            // Passing true makes HandleUserStatus act on the result even though State is still
            // Register.
            HandleUserStatus(status, true);
            return status;
        }

        public void HandleUserDeletedState()
        {
            State = States.UserDeletedNotification;
        }

        /// <summary>
        /// Work is queued through RunOnGuiThread, and State is read when it runs. Verified and
        /// Ready always clear the lazy invite. Statuses not listed below, such as Verified or
        /// InvalidCloud, change nothing else. Example: DoLogin sets LoggingIn and gets
        /// NetworkError; since LoggingIn is neither Login nor Register, OnNetworkError fires and
        /// State stays LoggingIn.
        /// </summary>
        public void HandleUserStatus(UserStatus status, bool isRegisterResult = false)
        {
            GuiTools.RunOnGuiThread(() =>
            {
                if (status == UserStatus.Verified || status == UserStatus.Ready)
                {
                    LazyInviteData = null;
                }

                if (!isRegisterResult && (State == States.Register || State == States.Login))
                {
                    return;
                }

                if (status == UserStatus.InvalidMasterKey)
                {
                    GoToLoginScreen();
                }
                else if (status == UserStatus.Ready)
                {
                    HandleReadyState();
                } 
                else if (
                 status == UserStatus.Deleted)
                {
                    HandleUserDeletedState();
                }
                else if (
                 status == UserStatus.Unverified)
                {
                    State = States.AccountVerification;
                }
                else if (status == UserStatus.NetworkError)
                {
                    OnNetworkError.SafeInvoke();
                }
                else if (status == UserStatus.FormatError)
                {
                    OnFormatError.SafeInvoke();
                }
                else if (status == UserStatus.Unknown)
                {
                    OnUnknownError.SafeInvoke();
                }
            }, true);
        }

        /// <summary>
        /// After the account is removed, registration restarts with a fresh key pregeneration.
        /// </summary>
        public void DeleteUser(string email)
        {
            Facade.RegDeleteUser(email);
            StartRegister();
        }

        public void GoToLoginScreen()
        {
            State = States.Login;
        }

        public UserStatus DoLogin(String userEmail, SecureString password)
        {
            // Stored before the attempt so a later verification check can reuse it.
            Password = password;
            try
            {
                State = States.LoggingIn;

                UserStatus status = Facade.RpLoadWithPassword(GuiTools.GetUserProfilePath(userEmail), userEmail, password);

                // User was redirected to page that declare status 'Unverified'
                if (status == UserStatus.Unverified)
                    IsAfterRegister = true;

                HandleUserStatus(status);

                return status;
            }
            catch
            {
                // On any exception the login form comes back before the exception is rethrown, so
                // State never stays LoggingIn.
                State = States.Login;
                throw;
            }
        }

        // Returns true when account is verified
        public bool CheckAccountVerification()
        {
            // Uses the password stored by the last DoRegister or DoLogin; it is null if neither
            // has run. Among the true results, only Ready moves the state on, to LoggedIn through
            // HandleReadyState.
            UserStatus status = Facade.RegVerifyCheck(Password);
            HandleUserStatus(status);

            switch (status)
            {
                case UserStatus.Ready:
                case UserStatus.InvalidCloud:
                case UserStatus.Verified:
                    return true;
                default:
                    return false;
            }
        }

        // Returns true if verification was ever succesful, or account was verified manually
        public bool CheckAccountVerificationCode(string verifyCode)
        {
            // The result of RegVerifyCode is not used; the answer comes from the fresh status
            // check that follows.
            Facade.RegVerifyCode(verifyCode);
            return CheckAccountVerification();
        }

        public void ResendVerificationEmail()
        {
            Facade.RegVerifyResend();
            // Checking again lets an account that is already verified move on; the boolean result
            // is discarded.
            CheckAccountVerification();
        }

        public void HandleReadyState()
        {
            // Reads the master key and email from the facade after a Ready status; StartInit later
            // reads them back from the secure store to log in without a password.
            SecureStoreData data = new SecureStoreData
            {
                MasterKey = Facade.RpGetMasterKey(),
                UserEmail = Facade.RpGetUserEmail()
            };

            // The secure-store write is wrapped in Zenlavo.Utils.Backoff with arguments 3 and 50
            // before State becomes LoggedIn.
            Zenlavo.Utils.Backoff(() => 
            {
                Facade.SetSecureStoreData(data);
            }, 3, 50);


            State = States.LoggedIn;
        }
        

        /// <summary>
        /// Lock-free subscription. Each pass builds a new combined or reduced delegate, and
        /// CompareExchange stores it only if _propertyChanged still holds the value read. When
        /// another thread changed it in between, the returned value differs and the loop retries
        /// with it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler previous;
                PropertyChangedEventHandler current = _propertyChanged;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _propertyChanged, updated, previous);
                } while (current != previous);
            }

            remove
            {
                PropertyChangedEventHandler previous;
                PropertyChangedEventHandler current = _propertyChanged;
                do
                {
                    previous = current;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _propertyChanged, updated, previous);
                } while (current != previous);
            }
        }


        /// <summary>
        /// Applies the same rule as the constructor's State subscription: entering Login or
        /// Register clears IsAfterRegister.
        /// </summary>
        private void OnStateChanged()
        {
            if (State == States.Login || State == States.Register)
            {
                IsAfterRegister = false;
            }
        }

        public virtual void NotifyPropertyChanged(string propertyName)
        {
            // Copying the field to a local means a handler removed on another thread between the
            // null check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = _propertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
