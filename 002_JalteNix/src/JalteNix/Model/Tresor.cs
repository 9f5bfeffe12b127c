/*
 * Holds the observable state of one folder: the local path, member permissions, status, sync flags
 * and the file watcher. Nearly every setter compares with the old value and then raises change
 * notifications, often for computed properties that read it too, so bindings stay current without
 * polling. Button visibility and mount permissions are derived from Status, ReadyStatus and the
 * current user's ownership. MustPush and NextPushFullPush carry work requests to RunSyncAlgo,
 * which clears them. LastSyncTime is kept both in memory and in LpData, keyed by TresorUri.
 */
namespace JalteNix.Model
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows;

    using MiraVo;


    using Newtonsoft.Json;

    using JalteNix.GuiTest;
    using JalteNix.MvvmFw;

    using Zenlavo.Facade;

    public sealed partial class Tresor : TresorBase, IDisposable, GuiV3.ISyncTresor
    {
        /// <summary>
        /// The _status field starts as None, the default value. RefreshStatus sets every later
        /// value and never assigns None.
        /// </summary>
        public enum Statuses
        {
            None,
            Creating,
            Downloading,
            Unmounted,
            Mounting,
            Mounted,
            Unmounting,
            Syncing,
            Deleting,
            Deleted,
            Leaving,
            Left,
            Fired,
            Unknown,
            WaitingForConfirmation,
            Broken
        }

        #region public fields and properties

        ///<summary>Collection of statuses which make a Tresor usable.</summary>
        public Statuses[] UsableStates = new[] {
            Statuses.Unmounted, Statuses.Mounting, Statuses.Mounted, Statuses.Unmounting, Statuses.Syncing
        };

        /// <summary>
        /// Full paths of files over the size limit. CheckFileProblems adds to and removes from this
        /// set, and FileSizeWarningVisible reflects whether it is non-empty.
        /// </summary>
        private HashSet<string> TooBigFiles = new HashSet<string>();

        private ITresorManager _manager;

        public ITresorManager Manager
        {
            get
            {
                return _manager;
            }
            set
            {
                if (_manager == value) return;
                _manager = value;
                NotifyPropertyChanged(() => Manager);
            }
        }

        private bool _isWaitingForConfirmation;

        /// <summary>
        /// A change here also triggers RefreshStatus and, through the Status handler, a watcher
        /// refresh, via the subscriptions made in PostInit.
        /// </summary>
        public bool IsWaitingForConfirmation
        {
            get { return _isWaitingForConfirmation; }
            set
            {
                if (_isWaitingForConfirmation == value) return;
                _isWaitingForConfirmation = value;
                NotifyPropertyChanged(() => CanChangePermissions);
                NotifyPropertyChanged(() => IsWaitingForConfirmation);
            }
        }

        /// <summary>
        /// Matches the logged-in user by exact, case-sensitive email. Returns null when nobody is
        /// logged in or the user has no entry in this folder.
        /// </summary>
        public TresorUserState CurrentUser
        {
            get
            {
                if (GuiModel.Instance.CurrentUser == null) return null;
                return TresorUserStates.FirstOrDefault(x => x.User.Email == GuiModel.Instance.CurrentUser.Email);
            }
        }

        /// <summary>
        /// Permissions can change only while not waiting for confirmation and only in one of the
        /// five UsableStates.
        /// </summary>
        public bool CanChangePermissions
        {
            get
            {
                return !IsWaitingForConfirmation && UsableStates.Contains(Status);
            }
        }

        #region ConfirmRefs
        private SafeObservable<TresorUserState> _tresorUserStates;
        /// <summary>
        /// Replacing the collection triggers the PostInit handler that attaches the new states.
        /// RefreshDataFrom fills the existing collection instead, which bypasses this setter.
        /// </summary>
        public SafeObservable<TresorUserState> TresorUserStates
        {
            get { return _tresorUserStates; }
            set
            {
                if (_tresorUserStates == value) return;
                _tresorUserStates = value;
                NotifyPropertyChanged(() => CurrentUser);
                NotifyPropertyChanged(() => DeleteTresorButtonVisible);
                NotifyPropertyChanged(() => LeaveTresorButtonVisible);
                NotifyPropertyChanged(() => UserCount);
                NotifyPropertyChanged(() => UsageStatistics);
                NotifyPropertyChanged(() => IsShared);
                NotifyPropertyChanged(() => CurrentUserState);
                NotifyPropertyChanged(() => TresorUserStates);
            }
        }

        private TresorUserState _selectedUserPermission;

        public TresorUserState SelectedUserPermission
        {
            get
            {
                return _selectedUserPermission;
            }
            set
            {
                if (_selectedUserPermission == value) return;
                _selectedUserPermission = value;
                NotifyPropertyChanged(() => SelectedUserPermission);
            }
        }
        #endregion

        /// <summary>
        /// An empty string counts as no path, the same as null.
        /// </summary>
        public bool IsPathSelected
        {
            get { return !string.IsNullOrEmpty(this.LocalPath); }
        }

        public int UserCount { get { return this.TresorUserStates.Count; } }

        /// <summary>
        /// Pending invitations do not count. Example: an owner plus one pending invitee gives 1, so
        /// the folder is not shared. The interface's IsSharedTresor counts pending entries too.
        /// </summary>
        public bool IsShared
        {
            get { return this.TresorUserStates.Count(x => !x.IsPending) > 1; }
        }

        public bool ShowSyncing
        {
            get { return Status == Statuses.Syncing; }
        }

        private bool _wasSyncing;

        public bool WasSyncing
        {
            get
            {
                return _wasSyncing;
            }
            set
            {
                if (_wasSyncing == value) return;
                _wasSyncing = value;
                NotifyPropertyChanged(() => WasSyncing);
            }
        }

        /// <summary>
        /// Example: 1 gives "1 USER", while 0 and 3 give "0 USERS" and "3 USERS".
        /// </summary>
        public string UsageStatistics
        {
            get { return UserCount + " USER" + (UserCount == 1 ? "" : "S"); }
        }

        #endregion
    }
    #region Other Data
    public partial class Tresor
    {
        #region LastSyncTime

        private DateTime? _lastSyncTime;
        /// <summary>
        /// Until a value is set in this session, the getter returns the stored value for TresorUri.
        /// The private setter writes through to that store, so the value outlasts the instance.
        /// </summary>
        public DateTime? LastSyncTime
        {
            get
            {
                if (!_lastSyncTime.HasValue) return App.GuiModel.LpData.LastSyncTime[TresorUri];
                return _lastSyncTime;
            }
            private set
            {
                if (_lastSyncTime == value) return;
                _lastSyncTime = value;
                App.GuiModel.LpData.LastSyncTime[TresorUri] = value;
                NotifyPropertyChanged(() => LastSyncTime);
            }
        }
        #endregion

        #region Browse

        /// <summary>
        /// Recreates a missing folder before opening it. Process.Start on a directory path opens it
        /// in the shell. Failures are reported, not thrown.
        /// </summary>
        public void Browse()
        {
            if (this.LocalPath == null) return;
            try
            {
                if(! Directory.Exists(this.LocalPath))
                    Directory.CreateDirectory(this.LocalPath);
                Process.Start(LocalPath);
            }
            catch (Exception ex)
            {
                Ctx.Exception.Handle(new Exception("Error while trying to browse tresor localpath", ex));
            }
        }

        #endregion
    }
    #endregion
    #region Visibility properties

    public partial class Tresor
    {
        public bool IsUnmountVisible
        {
            get { return IsMountedOrSyncing || Status == Statuses.Unmounting; }
        }

        /// <summary>
        /// Allowed while mounted, syncing or unmounted; it is off during the Mounting and
        /// Unmounting transitions.
        /// </summary>
        public bool IsMountChangeEnabled
        {
            get
            {
                return IsMountedOrSyncing || Status == Statuses.Unmounted;
            }
        }
    }
    #endregion
    #region FileSystem Watcher Stuff

    public partial class Tresor
    {
        private System.IO.FileSystemWatcher _fSWatcher;

        public System.IO.FileSystemWatcher FSWatcher
        {
            get
            {
                return _fSWatcher;
            }
            set
            {
                if (_fSWatcher == value) return;
                _fSWatcher = value;
                NotifyPropertyChanged(() => FSWatcher);
            }
        }
    }
    #endregion
    #region Sync now feature

    public partial class Tresor
    {
        #region CurrentUserState
        public TresorUserState CurrentUserState
        {
            get
            {
                if (App.GuiModel.CurrentUser == null) return null;
                return TresorUserStates.FirstOrDefault(x => x.User.Email == App.GuiModel.CurrentUser.Email);
            }
        }
        #endregion
        #region CanMount
        /// <summary>
        /// True only for an Unmounted folder with no local path set yet.
        /// </summary>
        public bool CanMount
        {
            get
            {
                return (Status == Statuses.Unmounted && !IsPathSelected);
            }
        }
        #endregion
        #region SyncNow
        private bool _syncNowEnabled;

        public bool SyncNowEnabled
        {
            get
            {
                return _syncNowEnabled;
            }
            set
            {
                if (_syncNowEnabled == value) return;
                _syncNowEnabled = value;
                NotifyPropertyChanged(() => SyncNowEnabled);
            }
        }
        private bool _syncNowInProgress;

        /// <summary>
        /// Written by the third callback in SyncNow and read by RefreshStatus. Changing it does not
        /// itself recompute Status.
        /// </summary>
        public bool SyncNowInProgress
        {
            get
            {
                return _syncNowInProgress;
            }
            set
            {
                if (_syncNowInProgress == value) return;
                _syncNowInProgress = value;
                NotifyPropertyChanged(() => SyncNowInProgress);
            }
        }
        #endregion
    }
    #endregion

    #region Visibles
    public partial class Tresor
    {
        #region DeleteTresorButtonVisible
        /// <summary>
        /// Needs a known current user and data that is loaded, refreshing, fired/deleted or broken.
        /// </summary>
        public bool DeleteTresorButtonVisible
        {
            get
            {
                if (this.CurrentUser == null) return false;
                // Fired folders count as not owned, so the negation below allows only a current
                // owner.
                var isNotOwner = this.Status == Statuses.Fired || !this.CurrentUser.IsOwner;
                return !isNotOwner && (this.ReadyStatus == TresorReadyStatus.Loaded || this.ReadyStatus == TresorReadyStatus.Refreshing || this.ReadyStatus == TresorReadyStatus.FiredOrDeleted
                                   || this.ReadyStatus == TresorReadyStatus.Broken);
            }
        }
        #endregion
        #region LeaveTresorButtonVisible
        public bool LeaveTresorButtonVisible
        {
            get
            {
                // Evaluates to true when the status is Fired, when there is no current user, or
                // when the current user is not an owner. The button is then offered only for
                // folders whose data is FiredOrDeleted or Broken.
                var isNotOwner = this.Status == Statuses.Fired || this.Status == Statuses.Broken && (this.CurrentUser == null || !this.CurrentUser.IsOwner) || this.CurrentUser == null || !this.CurrentUser.IsOwner;
                return isNotOwner && (this.ReadyStatus == TresorReadyStatus.FiredOrDeleted || this.ReadyStatus == TresorReadyStatus.Broken);
            }
        }
        #endregion
        #region FileSizeWarningVisible

        private bool _fileSizeWarningVisible;

        /// <summary>
        /// Set only by CheckFileProblems. A PostInit handler copies it into ShowWarningIcon.
        /// </summary>
        public bool FileSizeWarningVisible
        {
            get { return _fileSizeWarningVisible; }
            private set
            {
                if (_fileSizeWarningVisible == value) return;
                _fileSizeWarningVisible = value;
                NotifyPropertyChanged(() => FileSizeWarningVisible);
            }
        }

        #endregion
    }
    #endregion
    #region Icon
    public partial class Tresor
    {
        #region Warning
        private bool _showWarningIcon;

        /// <summary>
        /// Notifies StatusIcon, where the warning has the lowest priority, below Working and Error.
        /// </summary>
        public bool ShowWarningIcon
        {
            get { return _showWarningIcon; }
            set
            {
                if (_showWarningIcon == value) return;
                _showWarningIcon = value;
                NotifyPropertyChanged(() => StatusIcon);
                NotifyPropertyChanged(() => ShowWarningIcon);
            }
        }

        #endregion
    }
    #endregion

    public partial class Tresor
    {
        #region Status Changes

        private bool _mustPush;

        /// <summary>
        /// Read and cleared by RunSyncAlgo. When set, the next run pushes through hint rounds after
        /// pulling.
        /// </summary>
        public bool MustPush
        {
            get
            {
                return _mustPush;
            }
            set
            {
                if (_mustPush == value) return;
                _mustPush = value;
                NotifyPropertyChanged(() => MustPush);
            }
        }
        private bool _nextPushFullPush;

        /// <summary>
        /// When set, the next RunSyncAlgo run does a full Push before the hint rounds and then
        /// clears this flag.
        /// </summary>
        public bool NextPushFullPush
        {
            get
            {
                return _nextPushFullPush;
            }
            set
            {
                if (_nextPushFullPush == value) return;
                _nextPushFullPush = value;
                NotifyPropertyChanged(() => NextPushFullPush);
            }
        }
        private bool _mustPull;

        /// <summary>
        /// RunSyncAlgo clears this flag but pulls whether or not it was set.
        /// </summary>
        public bool MustPull
        {
            get
            {
                return _mustPull;
            }
            set
            {
                if (_mustPull == value) return;
                _mustPull = value;
                NotifyPropertyChanged(() => MustPull);
            }
        }

        #endregion
    }

    #region ISyncTresor
    public partial class Tresor
    {
        /// <summary>
        /// The Status setter raises this member's qualified name, so bindings made through the
        /// interface update too.
        /// </summary>
        bool GuiV3.ISyncTresor.IsMountedOrSyncing
        {
            get { return IsMountedOrSyncing; }
        }

        string GuiV3.ISyncTresor.LocalPath
        {
            get { return LocalPath; }
        }

        string GuiV3.ISyncTresor.Name
        {
            get { return Name; }
        }

        /// <summary>
        /// Runs the sync algorithm directly on the caller's thread. The public SyncNow instead goes
        /// through the manager and GuiTools.Busy.
        /// </summary>
        void GuiV3.ISyncTresor.SyncNow()
        {
            RunSyncAlgo();
        }

        bool GuiV3.ISyncTresor.IsSharedTresor
        {
            // Counts every permission entry, pending ones included. This can differ from IsShared.
            get { return this.UserPermissions.Count() > 1; }
        }

        private bool _isSelectedTresor;

        public bool IsSelectedTresor
        {
            get
            {
                return _isSelectedTresor;
            }
            set
            {
                if (_isSelectedTresor == value) return;
                _isSelectedTresor = value;
                NotifyPropertyChanged(() => IsSelectedTresor);
            }
        }
    }
    #endregion
}
