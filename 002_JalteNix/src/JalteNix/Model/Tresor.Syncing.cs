/*
 * Runs a folder's mount, sync and change-watching lifecycle. RefreshStatus recomputes Status
 * whenever LocalStatus, ReadyStatus or IsWaitingForConfirmation change. Each Status change
 * re-evaluates the FileSystemWatcher, so local file events are raised only while the folder is
 * mounted or syncing and not waiting for confirmation. Watcher events pass through OnFileChanged
 * to the manager and to CheckFileProblems, which tracks oversized files and drives the warning
 * icon. RunSyncAlgo does one pull and then optional push rounds through the facade, bracketed by
 * StartSyncing and FinishSyncing on the GUI thread. User commands hand their work to the manager
 * through GuiTools.Busy.
 */
namespace JalteNix.Model
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;

    using MiraVo;

    using Zenlavo.Facade;

    using JalteNix.GuiTest;
    using JalteNix.MvvmFw;

    public sealed partial class Tresor
    {
        #region Syncing
        /// <summary>
        /// Only the file watcher is released here; its handlers are detached first, so no event
        /// reaches this instance afterwards.
        /// </summary>
        public void Dispose()
        {
            DisposeFSWatcher();
        }

        /// <summary>
        /// Requires a manager and throws without one. Any status other than Mounted or Syncing
        /// makes this a no-op, so calling it on an unmounted folder does nothing.
        /// </summary>
        public void DisableSyncing()
        {
            if (this.Manager == null) throw new Exception("No tresor manager set!");
            if (this.Status != Tresor.Statuses.Mounted && this.Status != Tresor.Statuses.Syncing) return;
            GuiTools.Busy(() => this.Manager.Unmount(this), () => { });
        }

        /// <summary>
        /// Ignored unless the folder is Mounted and no user sync is pending. StartSyncing disables
        /// the command first, and FinishSyncing re-enables it and stamps LastSyncTime when the
        /// manager call completes. The third callback stores Busy's progress flag in
        /// SyncNowInProgress, which RefreshStatus uses to show a MountedAndChecking folder as
        /// Syncing.
        /// </summary>
        public void SyncNow()
        {
            if (this.Status != Tresor.Statuses.Mounted || !SyncNowEnabled) return;
            StartSyncing();
            GuiTools.Busy(() => this.Manager.SyncNow(this), FinishSyncing, x=>SyncNowInProgress = x);
        }

        public void LeaveTresor()
        {
            GuiTools.Busy(() => this.Manager.LeaveTresor(this), () => { });
        }

        public void DeleteTresor()
        {
            GuiTools.Busy(() => this.Manager.DeleteTresor(this), () => { });
        }

        /// <summary>
        /// With checks on, only an Unmounted folder can be set up, and the OS manager may adjust
        /// selectedFolder through the ref argument before it is used. A detected conflict returns
        /// false. True means the checks passed and the mount was handed to Busy; LastSyncTime is
        /// stamped only in Busy's completion callback. LocalPath is assigned before the mount, so
        /// path-dependent properties update at once.
        /// </summary>
        public bool SetupSyncing(string selectedFolder, bool checks = true)
        {
            if (this.Manager == null) throw new Exception("No tresor manager set!");

            if (checks)
            {
                if (this.Status != Tresor.Statuses.Unmounted) return false;
                if (App.GuiModel.TresorOSManager.CheckLocalPathConflict(ref selectedFolder)) return false;
            }

            this.LocalPath = selectedFolder;


            GuiTools.Busy(
                () => this.Manager.Mount(this, selectedFolder),
                () =>
                    {
                        this.LastSyncTime = DateTime.Now;
                    }
                );

            return true;
           
        }

        /// <summary>
        /// Outside Mounted, this only logs and leaves SyncNowEnabled as it was. A RunSyncAlgo
        /// started while the status is already Syncing therefore does not disable the command.
        /// </summary>
        public void StartSyncing()
        {
            if (this.Status != Tresor.Statuses.Mounted)
            {
                Ctx.Log.WriteLine("StartSyncing() on non-mounted tresor.");
                return;
            }
            SyncNowEnabled = false;
        }

        /// <summary>
        /// Has no status check: it always re-enables the command and stamps the time. The
        /// LastSyncTime setter also stores the time in LpData under TresorUri.
        /// </summary>
        public void FinishSyncing()
        {
            SyncNowEnabled = true;
            this.LastSyncTime = DateTime.Now;
        }

        /// <summary>
        /// Runs synchronously on the calling thread; only the Start/Finish bookkeeping is
        /// marshalled to the GUI thread. A folder that is not mounted or syncing gets only a group
        /// refresh. Otherwise a full pull always runs. Pushing follows only when MustPush or
        /// NextPushFullPush is set.
        /// </summary>
        public void RunSyncAlgo()
        {
            const int maxPushHintsRounds = 10;

            if (!GuiModel.Instance.IsCoreActive) return;
            if (!this.IsMountedOrSyncing)
            {
                if (GuiTools.IsDebugVersion)
                    Ctx.Log.WriteLine("Refresh Group: " + this.Name);
                GuiModel.Instance.Facade.RefreshGroup(this.TresorUri);
                return;
            }

            GuiTools.RunOnGuiThread(StartSyncing, true);
            try
            {
                // Flags are cleared before the facade calls, so a flag set again while this run
                // works is kept for a later run.
                MustPull = false;
                GuiModel.Instance.Facade.Pull(this.LocalPath, -1);
                if (MustPush || NextPushFullPush)
                {
                    MustPush = false;
                    var pushMore = true;
                    if (NextPushFullPush)
                    {
                        NextPushFullPush = false;
                        // A full push comes before any hint rounds; its return value decides
                        // whether hint rounds follow. Without a full push, pushMore starts true,
                        // so at least one PushHints round runs.
                        pushMore = GuiModel.Instance.Facade.Push(this.LocalPath, -1);
                    }
                    // Hint rounds repeat while the facade reports more work, up to 10. A failing
                    // round is handled and leaves pushMore unchanged, so the loop goes on with the
                    // previous value.
                    for (var i = 0; i < maxPushHintsRounds && pushMore; i++)
                    {
                        try
                        {
                            pushMore = GuiModel.Instance.Facade.PushHints(this.LocalPath);
                        }
                        catch (Exception ex)
                        {
                            Ctx.Exception.Handle(ex);
                        }
                    }
                    // Still true after all 10 rounds means work was left over; it is reported, not
                    // retried.
                    if (pushMore)
                        Ctx.Exception.Handle(new Exception(string.Format("PushHints returned 'pushMore' = true {0} times", maxPushHintsRounds)));
                }
            }
            catch (Exception ex)
            {
                Ctx.Exception.Handle(ex);
            }
            // Reached even when a facade call threw, because the outer catch handles the
            // exception. The command is therefore always re-enabled.
            GuiTools.RunOnGuiThread(FinishSyncing, true);
        }

        public void OnFileStatusChanged(string message, FileType fileType, SyncAction syncAction, string filename, float position, bool finished, bool isError)
        {
        }

        /// <summary>
        /// Detaches exactly the four handlers that RefreshFsWatcher attaches, and stops events
        /// before disposing. Clearing the field lets a later RefreshFsWatcher build a fresh
        /// watcher.
        /// </summary>
        private void DisposeFSWatcher()
        {
            if (this.FSWatcher == null) return;
            this.FSWatcher.Renamed -= FSWatcher_Renamed;
            this.FSWatcher.Changed -= FSWatcher_Changed;
            this.FSWatcher.Deleted -= FSWatcher_Changed;
            this.FSWatcher.Created -= FSWatcher_Changed;
            this.FSWatcher.EnableRaisingEvents = false;
            this.FSWatcher.Dispose();
            FSWatcher = null;
        }

        #region Status updates and checks

        /// <summary>
        /// The result starts as Unknown and keeps that value if no branch matches, which StatusIcon
        /// shows as an error. Confirmation waiting wins over everything else. ReadyStatus is
        /// checked next, and LocalStatus only when the data is Loaded or Refreshing. Example:
        /// ReadyStatus Loaded with LocalStatus MountedAndChecking gives Mounted for a background
        /// check, but Syncing while SyncNowInProgress is true. RefreshStatus never produces None.
        /// </summary>
        private void RefreshStatus()
        {
            Statuses newStatus = Tresor.Statuses.Unknown;

            //Obvious:
            if (this.IsWaitingForConfirmation) newStatus = Tresor.Statuses.WaitingForConfirmation;

            //Datareadystatus based:
            else
                if (this.ReadyStatus == TresorReadyStatus.NotCreatedRevocable || this.ReadyStatus == TresorReadyStatus.NotCreatedNotRevocable || this.ReadyStatus == TresorReadyStatus.Creating)
                newStatus = Statuses.Creating;
            else if (this.ReadyStatus == TresorReadyStatus.Unloaded || this.ReadyStatus == TresorReadyStatus.Downloading)
                newStatus = Statuses.Downloading;
            else if (this.ReadyStatus == TresorReadyStatus.FiredOrDeleted)
                newStatus = Statuses.Fired;
            else if (this.ReadyStatus == TresorReadyStatus.Broken)
                newStatus = Statuses.Broken;
            else
                if (this.ReadyStatus == TresorReadyStatus.AboutToDeleteOrLeaveRevocable || this.ReadyStatus == TresorReadyStatus.AboutToDeleteOrLeaveNotRevocable || this.ReadyStatus == TresorReadyStatus.Leaving)
                newStatus = Statuses.Leaving;
            else if (this.ReadyStatus == TresorReadyStatus.Deleting)
                newStatus = Statuses.Deleting;
            else if (this.ReadyStatus == TresorReadyStatus.Deleted)
                newStatus = Statuses.Deleted;
            else if (this.ReadyStatus == TresorReadyStatus.LeftOrDeleteMessagesNotSent || this.ReadyStatus == TresorReadyStatus.LeftOrDeleteMessagesSending)
                newStatus = Statuses.Left;

            //Normal tresor statuses
            else if (this.ReadyStatus == TresorReadyStatus.Loaded || this.ReadyStatus == TresorReadyStatus.Refreshing)
            {
                if (this.LocalStatus == TresorLocalStatus.Mounted)
                    newStatus = Statuses.Mounted;
                else
                    if (this.LocalStatus == TresorLocalStatus.Mounting)
                    newStatus = Statuses.Mounting;
                else if (this.LocalStatus == TresorLocalStatus.Unmounted || this.LocalStatus == TresorLocalStatus.MountedAndDisabled)
                    newStatus = Statuses.Unmounted;
                else
                    if (this.LocalStatus == TresorLocalStatus.Unmounting)
                    newStatus = Statuses.Unmounting;
                else
                    if (this.LocalStatus == TresorLocalStatus.MountedAndChecking && !this.SyncNowInProgress)
                    newStatus = Statuses.Mounted;
                else if (this.LocalStatus == TresorLocalStatus.MountedAndPulling || this.LocalStatus == TresorLocalStatus.MountedAndPushing || (this.LocalStatus == TresorLocalStatus.MountedAndChecking && this.SyncNowInProgress))
                    newStatus = Statuses.Syncing;
                else if (this.LocalStatus == TresorLocalStatus.None)
                {
                    // An unset local state is reported, but the folder is still shown as Mounted.
                    Ctx.Exception.Handle(new Exception("LocalStatus value Invalid!"));
                    newStatus = Statuses.Mounted;
                }
            }

            this.Status = newStatus;
        }

        private Statuses _status;

        /// <summary>
        /// The setter skips equal values. Otherwise it raises notifications for every computed
        /// property that reads Status, including the explicit interface member under its qualified
        /// name, and then for Status itself.
        /// </summary>
        public Statuses Status
        {
            get
            {
                return _status;
            }
            set
            {
                if (_status == value) return;
                _status = value;

                NotifyPropertyChanged(() => CanChangePermissions);
                NotifyPropertyChanged(() => ShowSyncing);
                NotifyPropertyChanged(() => StatusIcon);
                NotifyPropertyChanged(() => IsMountedOrSyncing);
                NotifyPropertyChanged(() => IsUnmountVisible);
                NotifyPropertyChanged(() => IsMountChangeEnabled);
                NotifyPropertyChanged("GuiV3.ISyncTresor.IsMountedOrSyncing");
                NotifyPropertyChanged(() => CanMount);
                NotifyPropertyChanged(() => DeleteTresorButtonVisible);
                NotifyPropertyChanged(() => LeaveTresorButtonVisible);

                NotifyPropertyChanged(() => Status);
            }
        }

        public bool IsMountedOrSyncing
        {
            get { return Status == Statuses.Mounted || Status == Statuses.Syncing; }
        }

        /// <summary>
        /// Checked in priority order: busy states give Working, then failure states give Error, and
        /// only then does the file-size warning apply. A folder that is Syncing with an oversized
        /// file therefore shows Working.
        /// </summary>
        public StatusIcons StatusIcon
        {
            get
            {
                if (Status == Statuses.Mounting
                    || Status == Statuses.Unmounting
                    || Status == Statuses.Creating
                    || Status == Statuses.Deleting
                    || (Status == Statuses.Syncing && ShowSyncing)
                    || Status == Statuses.Downloading
                    )
                    return StatusIcons.Working;

                if (Status == Statuses.Fired
                    || Status == Statuses.Unknown
                    || Status == Statuses.Broken
                    )
                    return StatusIcons.Error;

                if (ShowWarningIcon) return StatusIcons.Warning;
                return StatusIcons.Default;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Subscribes the handlers that keep derived state in step. It must run after PreInit,
        /// because the TresorUserStates handler and RefreshStatus read fields that PreInit sets up.
        /// </summary>
        private void PostInit()
        {
            this.OnPropertyChanged(x => x.LocalPath, () =>
                                                         {
                                                             this.NotifyPropertyChanged(()=>IsPathSelected, ()=>CanMount);
                                                         });
            
            // These are the only three triggers for RefreshStatus. A change to SyncNowInProgress
            // alone does not recompute Status.
            this.OnMultiplePropertyChanged(
                RefreshStatus,
                x=>x.LocalStatus, x=>this.ReadyStatus, x=>this.IsWaitingForConfirmation
                );
            
           this.OnPropertyChanged(x => x.ReadyStatus, () =>
                                                          {
                                                              NotifyPropertyChanged(()=>this.DeleteTresorButtonVisible, ()=>this.LeaveTresorButtonVisible);
                                                          });
            
            this.OnPropertyChanged(x => x.CurrentUser, () =>
            {
                NotifyPropertyChanged(()=>this.DeleteTresorButtonVisible, ()=>this.LeaveTresorButtonVisible);
            });

            this.OnMultiplePropertyChanged(() =>
            {
                ShowWarningIcon = FileSizeWarningVisible;
            },x=>x.FileSizeWarningVisible);
           

            this.OnPropertyChanged(x => x.TresorUserStates, () =>
                                                           {
                                                               if (this.TresorUserStates == null) return;
                                                               // Each user state gets a back-reference to this
                                                               // folder while it is in the collection, and loses it
                                                               // when removed.
                                                               this.TresorUserStates.AutoAttachDetach((up, isAttach) => { up.Tresor = isAttach ? this : null; });
                                                           });

            // Raising these right after subscribing runs the handlers above for the initial
            // values: status, path flags and user back-references.
            this.NotifyPropertyChanged(() => this.LocalPath, () => this.LocalStatus, ()=>this.TresorUserStates);

            this.OnPropertyChanged(x => x.Status, () =>
                                                      {
                                                          NotifyPropertyChanged(()=>CanChangePermissions,()=>CanMount);
                                                          RefreshFsWatcher();
                                                      });
            // The Status handler only fires on later changes, so the watcher is evaluated once
            // here for the current state.
            RefreshFsWatcher();
        }

        private void PreInit()
        {
            TresorUserStates = new SafeObservable<TresorUserState>();
            SyncNowEnabled = true;
        }

        /// <summary>
        /// With this constructor Manager stays null. DisableSyncing and SetupSyncing then throw,
        /// and file events are dropped.
        /// </summary>
        public Tresor()
        {
            PreInit();
            PostInit();
        }

        /// <summary>
        /// Fills the existing collection instead of replacing it, so the TresorUserStates setter
        /// does not fire. That is why UserCount, IsShared, CurrentUserState and CurrentUser are
        /// notified explicitly below. The current user sorts first under the key "1_"; the others
        /// follow by "2_" plus their lowercased name. Needs Manager for name lookup.
        /// </summary>
        public override void RefreshDataFrom(TresorBase newData)
        {
            base.RefreshDataFrom(newData);
            var tresorUserStates = this.UserPermissions.Select(
                up =>
                   new TresorUserState
                       {
                           Role = up.UserRole,
                           User = new User { Email = up.Email, Name = this.Manager.GetNameForEmail(up.Email) },
                           IsPending = up.IsPending
                       })
                    .OrderBy(x => x.User.IsCurrentUser ? "1_" : "2_" + x.UsernameText.ToLower()).ToArray();

            this.TresorUserStates.RefreshCollection(tresorUserStates);
            
            this.NotifyPropertyChanged(
                 () => UserCount, () => IsShared,
                () => CurrentUserState, ()=>CurrentUser
                );
        }

        /// <summary>
        /// Manager is set first because RefreshDataFrom looks up names through it. PreInit must
        /// come before RefreshDataFrom, since the collection it fills is created there.
        /// </summary>
        public Tresor(TresorBase tresorBase, ITresorManager manager)
        {
            this.Manager = manager;
            PreInit();
            RefreshDataFrom(tresorBase);
            PostInit();
        }
        #endregion

        #region File Change Detection

        private bool IsIgnored(string fn)
        {
            // Shell metadata, Office lock and temp files, and the client's own ".zenlavo" files are
            // never reported; the shell's names are compared ignoring case, as Windows writes
            // "Thumbs.db".
            if (fn == null || fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || fn.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase) || fn.StartsWith(".~") || fn.StartsWith(".zenlavo") || fn.StartsWith("~$") || fn.EndsWith(".tmp"))
                return true;
            return false;
        }

        private void OnFileChanged(string filename, bool deleted)
        {
            // Only the last path segment is tested. Folders higher up in the path do not cause a
            // file to be ignored.
            if (this.IsIgnored(Path.GetFileName(filename))) return;
            // Without a manager the event is dropped entirely, including the size check.
            if (this.Manager != null)
            {
                this.Manager.OnFileChanged(this, filename, deleted);
                CheckFileProblems(filename, deleted);
            }
        }
        #endregion
        #region FileWatcher

        /// <summary>
        /// A rename is handled as deleting the old path and creating the new one, so TooBigFiles
        /// drops the old name and checks the new one.
        /// </summary>
        private void FSWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            this.OnFileChanged(e.OldFullPath, true);
            this.OnFileChanged(e.FullPath, false);
        }

        private void FSWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            this.OnFileChanged(e.FullPath, e.ChangeType == WatcherChangeTypes.Deleted);
        }

        /// <summary>
        /// Creates the watcher once, with a 2 MiB buffer so bursts of changes are less likely to
        /// overflow it and lose events. The watcher should run only while the folder is mounted or
        /// syncing and not waiting for confirmation. If the watcher already matches that, nothing
        /// is done. Example: a change from Mounted to Syncing leaves it running untouched.
        /// </summary>
        public void RefreshFsWatcher()
        {
            if (this.FSWatcher == null)
            {
                this.FSWatcher = new FileSystemWatcher
                {
                    IncludeSubdirectories = true,
                    InternalBufferSize = 2 * 1024 * 1024
                };
                this.FSWatcher.Renamed += this.FSWatcher_Renamed;
                this.FSWatcher.Changed += this.FSWatcher_Changed;
                this.FSWatcher.Deleted += this.FSWatcher_Changed;
                this.FSWatcher.Created += this.FSWatcher_Changed;
            }
        	var isMountedOrSyncing = this.IsMountedOrSyncing && ! this.IsWaitingForConfirmation;
			if (this.FSWatcher.EnableRaisingEvents == isMountedOrSyncing) return;
            if (! this.IsPathSelected || !isMountedOrSyncing)
            {
                this.FSWatcher.EnableRaisingEvents = false;
                return;
            }
            try
            {
                // A missing local folder is recreated. A creation failure is only reported, and
                // the existence check that follows decides what happens next.
                if (!Directory.Exists(this.LocalPath)) new DirectoryInfo(this.LocalPath).Create();
            }
            catch (Exception ex)
            {
                Ctx.Exception.Handle(new Exception("Error while creating tresor local path.", ex));
            }

            // If the folder still does not exist, the folder is unmounted and its path cleared.
            // Watching then stops at the null check below.
            if (!Directory.Exists(this.LocalPath))
            {
                DisableSyncing();
                this.LocalPath = null;
            }


            if (this.LocalPath == null || GuiTools.IsDesignTime) return;
            this.FSWatcher.Path = this.LocalPath;

            this.FSWatcher.EnableRaisingEvents = true;

        }

        #endregion

        #endregion

        #region File Checks

        /// <summary>
        /// Uses its own, broader filter than IsIgnored: any name starting with "." or "~", or
        /// containing "desktop.ini", is skipped. All exceptions are swallowed, so a failure here
        /// never interrupts the file-change path.
        /// </summary>
        private void CheckFileProblems(string path, bool deleted)
        {
            try
            {
                var fileName = Path.GetFileName(path);
                if (fileName == null || fileName.StartsWith(".") || fileName.StartsWith("~") || fileName.ToLower().Contains("desktop.ini")) return;

                if (!deleted)
                {
                    var fi = new FileInfo(path);
                    // The file may be gone by the time the event is handled, so a missing file is
                    // treated as a deletion.
                    deleted = !fi.Exists;
                    if (!deleted)
                    {
                        var size = fi.Length;
                        // The limit is 1.5 × 1024³ = 1,610,612,736 bytes. A file of exactly that
                        // size does not count.
                        var hasProblem = size > 1.5*1024*1024*1024;
                        if (hasProblem)
                            TooBigFiles.Add(path);

                    }
                }
                if (deleted) TooBigFiles.Remove(path);
                // The warning shows while any tracked path remains. The manager's warning is
                // raised on every checked event as long as the set is not empty.
                FileSizeWarningVisible = TooBigFiles.Any();
                if (FileSizeWarningVisible)
                    Manager.ShowFileSizeWarning();

                if (CurrentUser.Role == UserRole.NotSet) return;
            }
            catch{}
        }

        #endregion
    }
}
