/*
 * View model for a settings screen with General, Proxy and About pages. LoadProxySettings fills
 * the proxy fields from a LocalProfileData. Each later change to them is written back to
 * App.GuiModel.LpData and applied to WebRequest.DefaultWebProxy, with the password stored in
 * protected form. AutoStart reads and writes one value under the current user's Run registry key.
 * CheckForUpdate moves UpdateState from Checking to UpToDate, NewVersionReady or Error, and
 * InstallNewVersion moves it through Downloading. Changing page resets a finished UpToDate or
 * Error state to NotChecked.
 */
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Reflection;
using Microsoft.Win32;
using System.Windows.Input;
using QualeDex;
using System.Xml.Serialization;
using System.Windows;
using JalteNix.MvvmFw;
using JalteNix.Model;
using MiraVo;
using GarneBex;



namespace JalteNix
{
    public class SettingsViewModel : MvvmBase
    {
        #region constants
        /// <summary>
        /// Name of the value under the Run key that AutoStart reads, writes and deletes.
        /// </summary>
        public const string GarrimexRegKey = "Zenlavo";
        public const string RunRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        #endregion constants

        public enum Pages
        {
            General,
            Proxy,
            About
        }
        public enum UpdateStates
        {
            NotChecked,
            Checking,
            UpToDate,
            Downloading,
            NewVersionReady,
            Error
        }

        /// <summary>
        /// Command line written to the Run key, built in the constructor. AutoStart reads as on
        /// only when the stored value matches this text exactly, so a moved executable reads as
        /// off.
        /// </summary>
        protected string SelfAutoStartCmd;

        private Pages _currentPage;
        private bool _useProxy;
        private ProxyType _proxyType;
        private bool _proxyRequiresAuth;
        private string _proxyUser;
        private SecureString _proxyPassword;
        private ProxyType[] _availableProxyTypes;
        private ICommand _logoutCommand;
        private ICommand _updateNowCommand;
        private ICommand _installNewVersionCommand;
        private ICommand _openLegalCommand;
        private UpdateStates _updateState;
        private VersionChangeInfo _newVersion;

        public Pages CurrentPage
        {
            get { return _currentPage; }
            set
            {
                if (_currentPage == value) return;

                _currentPage = value;
                NotifyPropertyChanged("CurrentPage");
            }
        }

        public User CurrentUser
        {
            get { return App.GuiModel.CurrentUser; }
        }

        public bool UseProxy
        {
            get { return _useProxy; }
            set
            {
                // Every setter skips unchanged values so that no notification is raised. This
                // matters for the five proxy properties, because each notification triggers a save
                // to the profile.
                if (_useProxy == value) return;

                _useProxy = value;
                NotifyPropertyChanged("UseProxy");
            }
        }

        public ProxyType ProxyType
        {
            get { return _proxyType; }
            set
            {
                if (_proxyType == value) return;

                _proxyType = value;
                NotifyPropertyChanged("ProxyType");
            }
        }

        public bool ProxyRequiresAuth
        {
            get { return _proxyRequiresAuth; }
            set
            {
                if (_proxyRequiresAuth == value) return;

                _proxyRequiresAuth = value;
                NotifyPropertyChanged("ProxyRequiresAuth");
            }
        }

        public string ProxyUser
        {
            get { return _proxyUser; }
            set
            {
                // string.Equals treats two nulls, or the same text, as unchanged.
                if (string.Equals(_proxyUser, value)) return;

                _proxyUser = value;
                NotifyPropertyChanged("ProxyUser");
            }
        }

        public SecureString ProxyPassword
        {
            get { return _proxyPassword; }
            set
            {
                // This compares references. Appending characters to the current SecureString
                // raises no notification; only assigning a new instance does.
                if (_proxyPassword == value) return;

                _proxyPassword = value;
                NotifyPropertyChanged("ProxyPassword");
            }
        }

        /// <summary>
        /// Kept out of XML serialization; the value is rebuilt from the ProxyType enum in the
        /// constructor.
        /// </summary>
        [XmlIgnore]
        public ProxyType[] AvailableProxyTypes
        {
            get { return _availableProxyTypes; }
            set
            {
                if (_availableProxyTypes == value) return;

                _availableProxyTypes = value;
                NotifyPropertyChanged("AvailableProxyTypes");
            }
        }

        public ICommand LogoutCommand
        {
            get { return _logoutCommand; }
            set
            {
                if (_logoutCommand == value) return;

                _logoutCommand = value;
                NotifyPropertyChanged("LogoutCommand");
            }
        }

        public ICommand UpdateNowCommand
        {
            get { return _updateNowCommand; }
            set
            {
                if (_updateNowCommand == value) return;

                _updateNowCommand = value;
                NotifyPropertyChanged("UpdateNowCommand");
            }
        }

        public ICommand InstallNewVersionCommand
        {
            get { return _installNewVersionCommand; }
            set
            {
                if (_installNewVersionCommand == value) return;

                _installNewVersionCommand = value;
                NotifyPropertyChanged("InstallNewVersionCommand");
            }
        }

        public ICommand OpenLegalCommand
        {
            get { return _openLegalCommand; }
            // Only this class or a subclass can replace the command.
            protected set
            {
                if (_openLegalCommand == value) return;

                _openLegalCommand = value;
                NotifyPropertyChanged("OpenLegalCommand");
            }
        }

        public UpdateStates UpdateState
        {
            get { return _updateState; }
            set
            {
                if (_updateState == value) return;

                _updateState = value;
                NotifyPropertyChanged("UpdateState");
            }
        }

        public VersionChangeInfo NewVersion
        {
            get { return _newVersion; }
            set
            {
                if (_newVersion == value) return;

                _newVersion = value;
                NotifyPropertyChanged("NewVersion");
            }
        }

        public string Version
        {
            get { return Ctx.Env.Version; }
        }

        public bool AutoStart
        {
            get
            {
                // The key is opened read-only. A missing Run key gives null, which reads as off.
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(RunRegKey, false))
                {
                    return reg != null && (reg.GetValue(GarrimexRegKey) as string) == SelfAutoStartCmd;
                }
            }
            set
            {
                using (RegistryKey reg = Registry.CurrentUser.OpenSubKey(RunRegKey, true))
                {
                    if (value)
                        reg.SetValue(GarrimexRegKey, SelfAutoStartCmd);
                    else
                        reg.DeleteValue(GarrimexRegKey, false);
                }
            }
        }

        public bool MinimizeOnExit
        {
            // Read-only here; the value is only read from the profile data.
            get { return App.GuiModel.LpData.MinimizeOnExit; }
        }

        public bool ShowNotifications
        {
            get { return App.GuiModel.LpData.ShowNotifications; }
            set
            {
                if (ShowNotifications == value) return;

                // Each change is saved to the profile at once, before the notification is raised.
                App.GuiModel.LpData.ShowNotifications = value;
                App.GuiModel.LpData.Save();
                NotifyPropertyChanged("ShowNotifications");
            }
        }

        public SettingsViewModel()
        {
            // For an assembly at C:\App\app.exe this gives "C:\App\app.exe" /tray, with the quotes
            // kept so that paths with spaces still work.
            SelfAutoStartCmd = '\"' + Assembly.GetExecutingAssembly().Location + "\" /tray";

            ProxyPassword = new SecureString();
            // Lists every value of the ProxyType enum, for the UI to choose from.
            AvailableProxyTypes = Enum.GetValues(typeof (ProxyType)).OfType<ProxyType>().ToArray();

            // Leaving or entering a page clears a finished result so that a fresh check can be
            // run. Checking, Downloading and NewVersionReady are kept.
            this.OnPropertyChanged(x => x.CurrentPage, () =>
            {
                if (UpdateState == UpdateStates.UpToDate || UpdateState == UpdateStates.Error)
                {
                    UpdateState = UpdateStates.NotChecked;
                }
            });

            // A change to any of these five properties runs SaveProxySettings, which persists and
            // applies the settings.
            this.OnMultiplePropertyChanged(SaveProxySettings, x => x.UseProxy, x => x.ProxyType, x => x.ProxyRequiresAuth, x => x.ProxyUser, x => x.ProxyPassword);

            OpenLegalCommand = new DelegateCommand((x) => GuiTools.OpenRedirectLink(@"legal"));
            // The update work runs through GuiTools.Busy rather than being called directly.
            UpdateNowCommand = new DelegateCommand(x => GuiTools.Busy(CheckForUpdate));
            InstallNewVersionCommand = new DelegateCommand(x => GuiTools.Busy(InstallNewVersion));
        }

        /// <summary>
        /// The proxy settings of the profile that signed in. The program's own web requests (update
        /// check, usage and log posts) go through the proxy they choose; the core has none.
        /// </summary>
        public void LoadProxySettings(LocalProfileData data)
        {
            // While this flag is set, SaveProxySettings returns at once, so loading does not write
            // the same data straight back.
            loadingProxySettings = true;
            // Setting the backing fields skips the setters and their per-field notifications; one
            // combined notification is raised further down.
            _useProxy = data.UseProxy;
            _proxyType = data.ProxyType;
            _proxyRequiresAuth = data.ProxyRequiresAuth;
            _proxyUser = data.ProxyUser;
            // Every load starts from a new, empty SecureString, so no characters from an earlier
            // profile remain.
            _proxyPassword = new SecureString();
            // One protected for another Windows user (the profiles are program-wide) reads as none.
            try
            {
                // The stored bytes are unprotected, then decoded as UTF-16. This matches the
                // Encoding.Unicode used by SaveProxySettings. If Unprotect throws, no characters
                // are appended.
                if (data.ProxyPassword != null)
                    foreach (var c in System.Text.Encoding.Unicode.GetChars(Zenlavo.ProtectedDataUtils.Unprotect(data.ProxyPassword)))
                        _proxyPassword.AppendChar(c);
            }
            catch (System.Security.Cryptography.CryptographicException) { }
            NotifyPropertyChanged(() => UseProxy, () => ProxyType, () => ProxyRequiresAuth, () => ProxyUser, () => ProxyPassword);
            // The flag is cleared before the settings are applied, so later user edits save
            // normally.
            loadingProxySettings = false;
            // The loaded settings take effect without going through a save.
            ApplyProxySettings();
        }

        bool loadingProxySettings;

        void SaveProxySettings()
        {
            // Property changes raised by LoadProxySettings end here.
            if (loadingProxySettings) return;
            var data = App.GuiModel.LpData;
            data.UseProxy = UseProxy;
            data.ProxyType = ProxyType;
            data.ProxyRequiresAuth = ProxyRequiresAuth;
            data.ProxyUser = ProxyUser;
            // The marshaler exposes the secure password as a plain string so it can be encoded and
            // protected. The using block disposes it right after the bytes are taken.
            using (var password = new DDay.Base.SecureStringToStringMarshaler(ProxyPassword))
                data.ProxyPassword = Zenlavo.ProtectedDataUtils.Protect(System.Text.Encoding.Unicode.GetBytes(password.String));
            // The profile is persisted first; then the proxy used by the process is replaced to
            // match the new values.
            data.Save();
            ApplyProxySettings();
        }

        /// <summary>
        /// Unticked, no proxy; ticked, the system's proxy, with the credentials when it requires them.
        /// </summary>
        void ApplyProxySettings()
        {
            // When the checkbox is ticked, the system's configured proxy is used; otherwise the
            // value is null.
            var proxy = UseProxy ? WebRequest.GetSystemWebProxy() : null;
            if (proxy != null && ProxyRequiresAuth)
                proxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);
            // This sets the process-wide default for later WebRequest calls; null means they
            // connect directly.
            WebRequest.DefaultWebProxy = proxy;
        }

        /// <summary>
        /// Reads the signed update list; UpdateState tells the outcome and NewVersion the package.
        /// </summary>
        public void CheckForUpdate()
        {
            // Set before the network call, so bindings show progress while the check is running.
            UpdateState = UpdateStates.Checking;
            try
            {
                NewVersion = UpdaterTools.GetNewVersion();
                // A null result from GetNewVersion means no newer version, which gives UpToDate.
                UpdateState = NewVersion == null ? UpdateStates.UpToDate : UpdateStates.NewVersionReady;
            }
            catch (Exception ex)
            {
                // Any failure is passed to the shared exception handler and shown as Error;
                // nothing is thrown to the caller or command.
                Ctx.Exception.Handle(ex);
                UpdateState = UpdateStates.Error;
            }
        }

        /// <summary>
        /// Downloads and starts the new version's installer, which then closes this client over
        /// the pipe.
        /// </summary>
        public void InstallNewVersion()
        {
            // Does nothing unless an earlier CheckForUpdate stored a version.
            if (NewVersion == null) return;
            UpdateState = UpdateStates.Downloading;
            App.GuiModel.SystrayManager.ShowUpdateInProgressBalloon();
            try
            {
                // A null result counts as failure. Otherwise the state stays Downloading while the
                // installer takes over.
                if (UpdaterTools.InstallUpdate(NewVersion) == null)
                    UpdateState = UpdateStates.Error;
            }
            catch (Exception ex)
            {
                Ctx.Exception.Handle(ex);
                UpdateState = UpdateStates.Error;
            }
        }
    }
}
