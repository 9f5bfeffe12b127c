/*
 * Ties sign-in to the rest of the program. A change of LoginHandler.State to LoggedIn runs
 * OnLoggedIn, which prepares the core's local profile and groups, loads LpData and starts the sync
 * manager, the message checker, the reporter and the update timer. StopServices undoes that;
 * Shutdown calls StopServices and then disposes the core, and Logout calls Shutdown. Core
 * callbacks are handed to GuiTools.RunOnGuiThread before they touch tresors or the tray. Tresor
 * actions call the facade and then ask TresorRefreshManager for a fresh group list, which leads
 * back to OnRefreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using GuiV3;
using JalteNix.Facade;
using JalteNix.Model;
using JalteNix.MvvmFw;
using JalteNix.ViewModels;
using JalteNix.Windows;
using JalteNix.Windows.Popups;
using MiraVo;
using MiraVo.ExtensionMethods;
using QualeDex;
using Zenlavo.Facade;

namespace JalteNix
{
    /// <summary>
    /// The program's root view model: it owns the facade, the sign-in state, the tresor list and
    /// the managers that keep it current, and it carries out what tresors, sharing and the tray
    /// ask for.
    /// </summary>
    public class GuiModel : MvvmBase, ITresorRefreshProvider, ITresorManagerProvider, ISystrayManagerProvider
    {
        /// <summary>
        /// The constructor sets this, so each newly built GuiModel replaces the previous one here.
        /// </summary>
        public static GuiModel Instance { get; protected set; }

        public IFacade Facade { get; protected set; }
        public LoginHandler LoginHandler { get; protected set; }
        public TresorRefreshManager TresorRefreshManager { get; protected set; }
        public SyncManager SyncManager { get; protected set; }
        public FileModificationHandler FileModificationHandler { get; protected set; }
        public UsageAndLogReporter UsageAndLogReporter { get; protected set; }
        public TresorOSManager TresorOSManager { get; protected set; }
        public SystrayManager SystrayManager { get; protected set; }
        public MessageChecker MessageChecker { get; protected set; }
        public WindowsManager WindowsManager { get; protected set; }
        /// <summary>
        /// Started in OnLoggedIn only when the updater is enabled, and stopped in StopServices.
        /// </summary>
        public ThreadTimer UpdateTimer { get; protected set; }

        public SignInViewModel SignInViewModel { get; protected set; }
        public RegisterWindowModel RegisterWindowModel { get; protected set; }
        public SettingsViewModel SettingsViewModel { get; protected set; }
        public NewUserModel NewUserModel { get; protected set; }
        public PopupContainerModel PopupContainerModel { get; protected set; }

        public ObservableCollection<ICompactViewItem> CompactViewItems { get; protected set; }
        public ObservableCollection<User> AvailableUsers { get; protected set; }

        /// <summary>
        /// Starts as a profile with no facade, whose Save does nothing until OnLoggedIn replaces it
        /// with one loaded through the facade.
        /// </summary>
        private LocalProfileData _lpData = new LocalProfileData();
        public LocalProfileData LpData
        {
            get { return _lpData; }
            protected set { _lpData = value; NotifyPropertyChanged("LpData"); }
        }

        private User _currentUser;
        public User CurrentUser
        {
            get { return _currentUser; }
            set
            {
                // Setting the same user again raises no notification.
                if (_currentUser == value) return;
                _currentUser = value;
                NotifyPropertyChanged("CurrentUser");
            }
        }

        /// <summary>
        /// Holds the rows of the first-sync window; FinishFirstSyncCommand narrows it to the rows
        /// that were not set up, and the window's Closed handler walks whatever is left.
        /// </summary>
        private TresorSelector[] _firstSyncTresors;
        public TresorSelector[] FirstSyncTresors
        {
            get { return _firstSyncTresors; }
            set { _firstSyncTresors = value; NotifyPropertyChanged("FirstSyncTresors"); }
        }

        private TresorViewModel _selectedTresor;
        /// <summary>
        /// Selecting a tresor clears the selected share request, and the reverse.
        /// </summary>
        public TresorViewModel SelectedTresor
        {
            get { return _selectedTresor; }
            set
            {
                if (_selectedTresor == value) return;
                // The old tresor's flag is cleared before the new one is set, so this setter
                // leaves at most one Tresor with IsSelectedTresor.
                if (_selectedTresor != null) _selectedTresor.Tresor.IsSelectedTresor = false;
                _selectedTresor = value;
                if (value != null)
                {
                    value.Tresor.IsSelectedTresor = true;
                    // The share request setter, given null, does not touch SelectedTresor, so the
                    // two setters do not call each other back and forth.
                    SelectedShareRequest = null;
                }
                NotifyPropertyChanged("SelectedTresor");
                // SelectedItem is derived from both selections, so it is announced with each of
                // them.
                NotifyPropertyChanged("SelectedItem");
            }
        }

        private ShareRequest _selectedShareRequest;
        public ShareRequest SelectedShareRequest
        {
            get { return _selectedShareRequest; }
            set
            {
                if (_selectedShareRequest == value) return;
                _selectedShareRequest = value;
                // SelectedTresor's setter, given null, only clears the old tresor's flag and does
                // not return here.
                if (value != null) SelectedTresor = null;
                NotifyPropertyChanged("SelectedShareRequest");
                NotifyPropertyChanged("SelectedItem");
            }
        }

        /// <summary>
        /// The compact view's selection, split into SelectedTresor and SelectedShareRequest.
        /// </summary>
        public ICompactViewItem SelectedItem
        {
            // Because each setter clears the other selection on a non-null value, at most one of
            // the two is set; the cast gives ?? a common type.
            get { return (ICompactViewItem)SelectedTresor ?? SelectedShareRequest; }
            set
            {
                // Any other value, null included, is ignored, so a null from the view does not
                // clear the selection.
                if (value is TresorViewModel) SelectedTresor = (TresorViewModel)value;
                else if (value is ShareRequest) SelectedShareRequest = (ShareRequest)value;
            }
        }

        private Tresor[] _tresors = new Tresor[0];
        /// <summary>
        /// A copy taken whenever the list changes (on the GUI thread), so workers can read it.
        /// </summary>
        public IEnumerable<Tresor> Tresors { get { return _tresors; } }

        public bool IsLoggedIn { get { return LoginHandler.State == LoginHandler.States.LoggedIn; } }
        public bool IsCoreActive { get { return IsLoggedIn; } }
        public bool IsInternetAvail { get { return SyncManager.IsInternetAvail; } }
        /// <summary>
        /// Null while no user is signed in.
        /// </summary>
        public string UserEmail { get { return CurrentUser == null ? null : CurrentUser.Email; } }

        public PopupMsgBox WarningPopup
        {
            // Null until the main window exists.
            get { return WindowsManager.MainWindow == null ? null : WindowsManager.MainWindow.WarningPopup; }
        }

        public GuiModel(IFacade facade)
        {
            Instance = this;
            Facade = facade;
            CompactViewItems = new ObservableCollection<ICompactViewItem>();
            // The handler rebuilds the array on every add, remove or clear, keeping only
            // TresorViewModel rows and leaving share requests out. It assigns a new array instead
            // of changing the old one, so a worker already enumerating Tresors keeps the snapshot
            // it started with.
            CompactViewItems.CollectionChanged += (s, e) => _tresors = CompactViewItems.OfType<TresorViewModel>().Select(x => x.Tresor).ToArray();
            AvailableUsers = new ObservableCollection<User>();
            FirstSyncTresors = new TresorSelector[0];
            PopupContainerModel = new PopupContainerModel();
            NewUserModel = new NewUserModel();
            WindowsManager = new WindowsManager(this);

            LoginHandler = new LoginHandler(facade);
            SignInViewModel = new SignInViewModel(LoginHandler);
            RegisterWindowModel = new RegisterWindowModel(LoginHandler);
            SettingsViewModel = new SettingsViewModel();
            SettingsViewModel.LogoutCommand = new DelegateCommand(x => Logout());
            ChooseFirstSyncFolderCommand = new DelegateCommand(x =>
            {
                // The parameter is the row's TresorSelector. The row's error mark is cleared after
                // the dialog whatever was chosen; FinishFirstSyncCommand checks the path again.
                var selector = (TresorSelector)x;
                FolderBrowserUtil.GetTresorPath(selector.Tresor);
                selector.ShowError = false;
            });
            FinishFirstSyncCommand = new DelegateCommand(x =>
            {
                // Only ticked rows are checked. Example: with A ticked and given a path, B ticked
                // without a path and C unticked, only B is marked, the window stays open and
                // nothing is set up.
                var selected = FirstSyncTresors.Where(t => t.IsSelected).ToArray();
                foreach (var selector in selected) selector.ShowError = !selector.Tresor.IsPathSelected;
                // The command parameter is the window itself.
                var window = (FirstSyncWindow)x;
                window.ShowError = selected.Any(t => t.ShowError);
                if (window.ShowError) return;
                // This is reached only when every ticked row has a path, and each of them is set
                // up with that path.
                foreach (var selector in selected) selector.Tresor.SetupSyncing(selector.Tresor.LocalPath, false);
                // What is left was not set up; the window's Closed handler clears their paths.
                FirstSyncTresors = FirstSyncTresors.Except(selected).ToArray();
                window.Close();
            });

            // Logs go to a logs folder under the program directory, and the reporter reads cloud
            // performance data through the facade.
            UsageAndLogReporter = new UsageAndLogReporter(facade.GetCloudPerfStat, Path.Combine(Ctx.Env.ProgramDirectory, "logs"));
            MessageChecker = new MessageChecker(facade, UsageAndLogReporter);
            // The factory lambda gives the sync manager a new TresorSyncAlgorithm for each data it
            // passes in.
            SyncManager = new SyncManager(data => new TresorSyncAlgorithm(data), MessageChecker, UsageAndLogReporter);
            // With the debug setting, the waits shrink to between 5 and 30 seconds; without it,
            // SyncManager keeps its own values.
            if (AppSettings.DebugSyncManIntervals)
            {
                SyncManager.SharedTresorWaitTime = TimeSpan.FromSeconds(5);
                SyncManager.NotSharedTresorWaitTime = TimeSpan.FromSeconds(10);
                SyncManager.UserNotHereWaitTime = TimeSpan.FromSeconds(20);
                SyncManager.InternetNotAvailWaitTime = TimeSpan.FromSeconds(30);
                SyncManager.UnmountedNotSelectedTresorWaitTime = TimeSpan.FromSeconds(10);
                SyncManager.UnmountedSelectedTresorWaitTime = TimeSpan.FromSeconds(5);
            }
            // The handler gets the tresors through a lambda, so each call reads the current
            // snapshot rather than the empty array that exists at construction.
            FileModificationHandler = new FileModificationHandler(facade, SyncManager, () => Tresors.ToArray());
            // These managers receive this model through the provider interfaces it implements.
            TresorRefreshManager = new TresorRefreshManager(this);
            TresorOSManager = new TresorOSManager(this);
            SystrayManager = new SystrayManager(this);
            // The tray tooltip is rebuilt whenever internet availability changes.
            SyncManager.OnInternetAvailabilityChanged = () => SystrayManager.RefreshTrayTooltip();

            // Item notices are ignored while not signed in. The type and id are not used, so any
            // change leads to a full group refresh.
            facade.RefreshItemsCallback += (type, id) => { if (IsLoggedIn) TresorRefreshManager.RefreshGroups(); };
            facade.LocalStateChangedCallback += (uri, state) =>
                GuiTools.RunOnGuiThread(() =>
                {
                    // The tresor is looked up by URI in the snapshot; for a URI not in the list,
                    // only the tooltip is refreshed.
                    var tresor = Tresors.FirstOrDefault(x => x.TresorUri == uri);
                    if (tresor != null) tresor.LocalStatus = state;
                    SystrayManager.RefreshTrayTooltip();
                }, false);
            // A finished file goes into the tresor's history.
            facade.FileStatusCallback += (message, fileType, syncAction, relPath, position, groupUri, finished, isError) =>
                GuiTools.RunOnGuiThread(() =>
                {
                    // The lookup goes through CompactViewItems because the history belongs to the
                    // TresorViewModel; a group URI with no row is dropped.
                    var tvm = CompactViewItems.OfType<TresorViewModel>().FirstOrDefault(x => x.Tresor.TresorUri == groupUri);
                    if (tvm == null) return;
                    tvm.Tresor.OnFileStatusChanged(message, fileType, syncAction, relPath, position, finished, isError);
                    if (finished)
                        tvm.HistoryModel.History.Insert(0, new ChangeHistoryItem { DateTime = DateTime.Now, Description = (isError ? "Error: " : "") + message + " " + relPath });
                }, false);

            // Every change of LoginHandler.State calls OnLoginStateChanged.
            LoginHandler.OnPropertyChanged(x => x.State, OnLoginStateChanged);

            // Unless updater_disabled, updates are looked for every 6 hours; a new version is
            // offered in a balloon that opens the settings.
            UpdateTimer = new ThreadTimer(() =>
            {
                SettingsViewModel.CheckForUpdate();
                // The balloon shows only for a ready new version. Its click goes to the GUI
                // thread, opens the main window and then the settings on the About page.
                if (SettingsViewModel.UpdateState == SettingsViewModel.UpdateStates.NewVersionReady)
                    SystrayManager.ShowBalloon("A new version of Zenlavo is available", "Click here to install version " + SettingsViewModel.NewVersion.ToVersion,
                        () => GuiTools.RunOnGuiThread(() => { OpenZenlavo(); WindowsManager.ShowSettingsWindow(SettingsViewModel.Pages.About); }, false));
            }, (int)TimeSpan.FromHours(6).TotalMilliseconds) { ThreadName = "UpdateCheck" };
            // The core can report a version status at any time; OnLoggedIn also asks for it once
            // directly.
            facade.VersionStatusCallback += OnVersionStatus;
        }

        /// <summary>
        /// A version the core no longer supports is told to the user, and an update is looked for.
        /// </summary>
        void OnVersionStatus(VersionStatus status)
        {
            // Only Supported passes silently; any other status shows the popup and queues the
            // update check instead of running it here.
            if (status == VersionStatus.Supported) return;
            ShowMessagePopup("This version of Zenlavo is no longer supported. Please install the new version from the settings.");
            Ctx.Thread.QueueItem(SettingsViewModel.CheckForUpdate);
        }

        /// <summary>
        /// Initializes the core and signs in from the stored login when there is one; runs on a
        /// worker thread.
        /// </summary>
        public void Start()
        {
            // Returns at once; the outcome arrives as a change of LoginHandler.State, which
            // OnLoginStateChanged watches.
            Ctx.Thread.Create(() => Ctx.Exception.TryDo(LoginHandler.StartInit), "LoginInit", true).Start();
        }

        void OnLoginStateChanged()
        {
            // OnLoggedIn runs before IsLoggedIn is announced, so anything reacting to IsLoggedIn
            // finds the profile loaded and the services started.
            if (LoginHandler.State == LoginHandler.States.LoggedIn)
                OnLoggedIn();
            NotifyPropertyChanged("IsLoggedIn");
            // Windows and tray are updated for every state, not only for LoggedIn.
            GuiTools.RunOnGuiThread(() =>
            {
                WindowsManager.OnLoginStateChanged(LoginHandler.State);
                SystrayManager.RefreshTrayTooltip();
            }, false);
        }

        /// <summary>
        /// What the core needs before group calls, then the tresors and the timers.
        /// </summary>
        void OnLoggedIn()
        {
            // The e-mail picks the profile folder, and LpInit comes before Load, which reads the
            // profile's additional data through the facade.
            var email = Facade.RpGetUserEmail();
            Facade.LpInit(GuiTools.GetUserProfilePath(email) + "local\\");
            // The loaded profile carries the facade, so from here on Save writes through.
            LpData = LocalProfileData.Load(Facade);
            SettingsViewModel.LoadProxySettings(LpData);
            Facade.InitGroups();
            CurrentUser = new User { Email = email, Name = Facade.RpGetUsername() };
            GuiTools.FacadeMachineId = Facade.GetVersionUniqueId();
            ZenlavoExceptionHandler.ErrorDetailsSink = Facade.SendErrorDetails;
            // Refresh state from an earlier sign-in is cleared, and firstRefreshDone is reset so
            // that this sign-in's first refresh may offer the first-sync window.
            TresorRefreshManager.Reset();
            firstRefreshDone = false;
            TresorRefreshManager.RefreshGroups();
            SyncManager.Start();
            MessageChecker.Start();
            UsageAndLogReporter.Start();
            if (!AppSettings.IsUpdaterDisabled) UpdateTimer.Start();
            // Checked once here; later changes arrive through VersionStatusCallback.
            OnVersionStatus(Facade.GetVersionStatus());
        }

        /// <summary>
        /// Stops what signing in started and saves the profile's settings (last sync times among
        /// them); the core is kept for the next sign-in.
        /// </summary>
        public void StopServices()
        {
            // Error details stop going to the facade before anything else stops.
            ZenlavoExceptionHandler.ErrorDetailsSink = null;
            MessageChecker.Stop();
            SyncManager.Stop();
            // Save does nothing when no sign-in loaded a profile, because a fresh LocalProfileData
            // has no facade.
            LpData.Save();
            UsageAndLogReporter.Stop();
            UpdateTimer.Stop(false);
            TresorRefreshManager.Reset();
        }

        /// <summary>
        /// Forgets the stored login, starts the core afresh and returns to the sign-in window.
        /// </summary>
        public void Logout()
        {
            // Shutdown saves the profile before the stored login is deleted and
            // LoginHandler.CoreInit starts the core again.
            Shutdown();
            Facade.DeleteSecureStoreData();
            LoginHandler.CoreInit();
            // A profile with no facade, so saves do nothing until the next sign-in.
            LpData = new LocalProfileData();
            // Tresors are disposed and the sync manager gets an empty list before the rows go;
            // clearing CompactViewItems then empties the Tresors snapshot through the
            // CollectionChanged handler.
            foreach (var tresor in Tresors) tresor.Dispose();
            SyncManager.RefreshTresors(new ISyncTresor[0]);
            CompactViewItems.Clear();
            // The next user starts with an empty sign-in and registration form.
            SignInViewModel.Password = new System.Security.SecureString();
            RegisterWindowModel.PersonalDataModel.Reset();
            // Setting SelectedTresor to null also clears IsSelectedTresor on the old tresor.
            SelectedTresor = null;
            SelectedShareRequest = null;
            CurrentUser = null;
            LoginHandler.GoToLoginScreen();
        }

        /// <summary>
        /// At exit and sign-out: the timers stop and the core is disposed.
        /// </summary>
        public void Shutdown()
        {
            StopServices();
            // StopServices runs first, so LpData.Save reaches the facade before CoreDispose.
            Facade.CoreDispose();
        }

        #region ITresorRefreshProvider

        /// <summary>
        /// These pass-throughs are the refresh manager's way of reading share requests, groups and
        /// users from the core.
        /// </summary>
        public ShareRequest[] GetShareRequest() { return Facade.GetShareRequests(); }
        public TresorBase[] GetTresors() { return Facade.GetGroups(); }
        public User[] GetUsers() { return Facade.GetUsers(); }

        public void OnNewInvitation(ShareRequest sr)
        {
            // The balloon's click opens the main window and selects the request, which clears any
            // selected tresor.
            SystrayManager.ShowNewInvitationBalloon(sr, () =>
            {
                OpenZenlavo();
                SelectedShareRequest = sr;
            });
        }

        public ICommand ChooseFirstSyncFolderCommand { get; protected set; }
        public ICommand FinishFirstSyncCommand { get; protected set; }
        /// <summary>
        /// Set to false on each sign-in and to true by the first OnRefreshed, so the first-sync
        /// window is tried once per sign-in.
        /// </summary>
        bool firstRefreshDone;

        /// <summary>
        /// After the first refresh of a sign-in where none of the tresors syncs here yet, the
        /// first-sync window offers them: each chosen one with a folder is set up for syncing.
        /// </summary>
        void ShowFirstSyncWindow()
        {
            // Example: three unmounted tresors, none mounted or syncing and no pending mount give
            // a window with three rows. A single mounted or syncing tresor, or one entry in
            // TresorsToMount, means no window.
            var unmounted = Tresors.Where(t => t.Status == Tresor.Statuses.Unmounted).ToArray();
            if (unmounted.Length == 0 || Tresors.Any(t => t.IsMountedOrSyncing) || LpData.TresorsToMount.Items.Count > 0) return;
            FirstSyncTresors = unmounted.Select(t => new TresorSelector(t)).ToArray();
            // The window binds to this model for FirstSyncTresors and the two first-sync commands.
            var window = new FirstSyncWindow { DataContext = this };
            window.Closed += (s, e) =>
            {
                // Runs however the window closes. After Finish, only rows that were not set up
                // remain; after a plain close, every row's path is cleared.
                foreach (var selector in FirstSyncTresors)
                    selector.Tresor.LocalPath = null;
            };
            window.ShowDialogEx();
        }

        public void OnRefreshed()
        {
            // The flag is set before the window is queued, so a second refresh that arrives in the
            // meantime does not queue it again.
            if (!firstRefreshDone)
            {
                firstRefreshDone = true;
                GuiTools.RunOnGuiThread(ShowFirstSyncWindow, false);
            }
            // A selection whose row is gone after the refresh is dropped.
            if (SelectedTresor != null && !CompactViewItems.Contains(SelectedTresor))
                SelectedTresor = null;
            if (SelectedShareRequest != null && !CompactViewItems.Contains(SelectedShareRequest))
                SelectedShareRequest = null;
            SystrayManager.RefreshTrayTooltip();
        }

        #endregion

        #region ITresorManager

        public void Mount(Tresor t, string localPath)
        {
            // The mount is followed by a group refresh so that the list shows the new state.
            Facade.MountTresor(t.TresorUri, localPath);
            TresorRefreshManager.RefreshGroups();
        }

        /// <summary>
        /// Unless the disable-syncing popup kept it, the local folder goes too.
        /// </summary>
        public void Unmount(Tresor t)
        {
            // The path is read before the core unmounts. The recursive delete happens only if the
            // folder still exists and the popup did not ask to keep it.
            var localPath = t.LocalPath;
            Facade.UnmountTresor(t.TresorUri);
            if (!PopupContainerModel.KeepLocalFolder && localPath != null && Directory.Exists(localPath))
                Directory.Delete(localPath, true);
            TresorRefreshManager.RefreshGroups();
        }

        /// <summary>
        /// Schedules the tresor's sync now and waits until it has run (its sync time is set).
        /// </summary>
        public void SyncNow(Tresor t)
        {
            // The handler sets the event on the tresor's next LastSyncTime change. The wait ends
            // then or after 10 minutes, whichever comes first, and the calling thread is blocked
            // until then.
            var done = new System.Threading.ManualResetEvent(false);
            System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == "LastSyncTime") done.Set(); };
            // Subscribing before the sync is scheduled means a sync that finishes quickly is not
            // missed.
            t.PropertyChanged += handler;
            t.MustPush = true;
            SyncManager.SyncNow(t);
            done.WaitOne(TimeSpan.FromMinutes(10));
            // The handler is removed whether the wait ended by the event or by the timeout.
            t.PropertyChanged -= handler;
        }

        public void LeaveTresor(Tresor t)
        {
            Facade.LeaveTresor(t.TresorUri);
            TresorRefreshManager.RefreshGroups();
        }

        public void DeleteTresor(Tresor t)
        {
            // A false from the core shows a popup; the group list is refreshed either way.
            if (!Facade.DeleteTresor(t.TresorUri))
                ShowMessagePopup("Could not delete \"" + t.Name + "\". Please try again later!");
            TresorRefreshManager.RefreshGroups();
        }

        public string GetNameForEmail(string email)
        {
            // The user's own name comes first, then a known user's name, otherwise the e-mail
            // itself; an empty name counts as none. Example: an address in AvailableUsers with an
            // empty Name returns the address.
            if (CurrentUser != null && CurrentUser.Email == email && !string.IsNullOrEmpty(CurrentUser.Name)) return CurrentUser.Name;
            var user = AvailableUsers.FirstOrDefault(x => x.Email == email);
            return user == null || string.IsNullOrEmpty(user.Name) ? email : user.Name;
        }

        public void OnFileChanged(Tresor t, string filename, bool deleted)
        {
            FileModificationHandler.OnFileChanged(t, filename, deleted);
        }

        public void ShowFileSizeWarning()
        {
            SystrayManager.ShowFileSizeWarning();
        }

        #endregion

        #region ITresorUsersManager

        /// <summary>
        /// Carries out the role change of one member: a Role of None is an invite, a NewRole of
        /// None a removal (of a pending user, or of a member), anything else a new permission.
        /// On success Role takes the new value.
        /// </summary>
        public bool SetPermissions(Tresor tresor, TresorUserState user)
        {
            var email = user.User.Email;
            bool ok;
            // Example: Role None with NewRole R invites with R, pending, and with the pairing
            // password. Role R with NewRole None and IsPending removes the pending user. Role R
            // with NewRole S changes the permission to S.
            if (user.Role == UserRole.None)
                ok = Facade.InviteUser(tresor.TresorUri, new UserPermission { Email = email, UserRole = user.NewRole, IsPending = true }, user.PairingPassword);
            else if (user.NewRole == UserRole.None && user.IsPending)
            {
                // RemovePendingUser gives no result, so this branch always counts as success.
                Facade.RemovePendingUser(tresor.TresorUri, email);
                ok = true;
            }
            else if (user.NewRole == UserRole.None)
                ok = Facade.RemoveUser(tresor.TresorUri, email);
            else
                ok = Facade.ChangePermission(tresor.TresorUri, new UserPermission { Email = email, UserRole = user.NewRole });

            // On failure, Role keeps its old value and no refresh is requested.
            if (ok)
            {
                user.Role = user.NewRole;
                TresorRefreshManager.RefreshGroups();
            }
            return ok;
        }

        #endregion

        #region Windows and popups

        public void OpenZenlavo()
        {
            // Shows the main window through the GUI thread, whatever thread calls this.
            GuiTools.RunOnGuiThread(() => WindowsManager.ShowMainWindow(), true);
        }

        public void ShowMessagePopup(string message)
        {
            GuiTools.RunOnGuiThread(() =>
            {
                var pm = PopupContainerModel;
                // The shared popup model is reset, filled and only then switched to the message
                // box, so the popup appears with its text already in place.
                pm.Reset();
                pm.MessageBoxText = message;
                pm.OkAction = () => true;
                pm.SelectedPopup = PopupContainerPopups.MessageBox;
            }, true);
        }

        public void ShowBetaVersionMessage()
        {
            ShowMessagePopup("This function is not available in the beta version.");
        }

        /// <summary>
        /// The new-tresor wizard, started with a folder (the shell's "convert to tresor") or
        /// without one.
        /// </summary>
        public void NewTresorClicked(string localPath)
        {
            var model = new NewTresorModel(this);
            // The current user is listed as owner from the start.
            model.Tresor.TresorUserStates.Add(new TresorUserState { Role = UserRole.Owner, User = CurrentUser });
            var window = new NewTresorWindow { Model = model };
            // An empty or null path leaves the model's own default in place.
            if (!string.IsNullOrEmpty(localPath)) model.LocalPath = localPath;
            model.CancelCommand = new DelegateCommand(x => window.Close());
            model.FinishCommand = new DelegateCommand(x =>
            {
                var name = model.Tresor.Name;
                var path = model.LocalPath;
                // Only rows still at Role None whose NewRole is not None are invites, and each one
                // goes through SetPermissions' invite branch.
                var invites = model.UsersModel.Users.Where(u => u.Role == UserRole.None && u.NewRole != UserRole.None).ToArray();
                GuiTools.Busy(() =>
                {
                    // The tresor is created and mounted first, and model.Tresor receives the new
                    // URI, because SetPermissions invites by tresor.TresorUri.
                    var uri = Facade.CreateTresor(name, "");
                    Facade.MountTresor(uri, path);
                    model.Tresor.TresorUri = uri;
                    foreach (var user in invites)
                        SetPermissions(model.Tresor, user);
                    TresorRefreshManager.RefreshGroups();
                }, null);
                // Example: for C:\Tresors\Work\ the trailing slash is trimmed, so C:\Tresors
                // becomes the next suggested base; a null parent leaves the old base.
                var parent = Path.GetDirectoryName(path.TrimEnd('\\', '/'));
                if (parent != null) LpData.LastTresorBasePath = parent;
                // The new base is saved at once rather than waiting for StopServices.
                LpData.Save();
                window.Close();
            });
            window.ShowDialogEx();
        }

        #endregion
    }

    /// <summary>
    /// Polls the core's messages on its own thread; a hot action (an accept, a decline) polls at
    /// once. A failed poll marks the network as lost for the sync manager until a poll succeeds.
    /// </summary>
    public class MessageChecker : IInternetActionProvider
    {
        public ThreadTimer Timer { get; protected set; }
        public bool HadNetworkConnectionError { get; protected set; }

        public MessageChecker(IFacade facade, UsageAndLogReporter reporter)
        {
            Timer = new ThreadTimer(() =>
            {
                // The flag is overwritten on every poll, not accumulated, and the reporter is told
                // about each poll.
                HadNetworkConnectionError = facade.HandleMessages().NetworkErrorHappened;
                reporter.GetMessagesHappened();
            }, (int)TimeSpan.FromSeconds(30).TotalMilliseconds) { ThreadName = "MessageChecker" };
        }

        public void Start() { Timer.Start(); }
        public void Stop() { Timer.Stop(true); }
        /// <summary>
        /// Both run the poll at once instead of waiting up to 30 seconds for the timer.
        /// </summary>
        public void HotActionHappened() { Timer.RunJobNow(); }
        public void Recheck() { Timer.RunJobNow(); }
    }
}
