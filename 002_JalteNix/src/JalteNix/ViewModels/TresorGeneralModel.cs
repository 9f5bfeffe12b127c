/*
 * Gives the UI one tresor's general state and actions by wrapping a TresorViewModel, deriving a
 * user-count label from it and building every command in the constructor. Delete, leave and
 * disable-syncing do not act at once. Each one prepares the shared popup container from GuiModel
 * with an OkAction and then selects a popup, so the work runs only through that popup. Setup
 * syncing opens a path-selector dialog whose finish callback starts syncing. Cancel handshake
 * removes the globally selected pending share request, and CancelHandshakeEnabled follows the busy
 * callback while that runs.
 */
using System;
using System.Linq;
using System.Windows.Input;
using JalteNix.Model;
using JalteNix.MvvmFw;
using JalteNix.Windows;
using System.Linq.Expressions;
using QualeDex;

namespace JalteNix.ViewModels
{
    public class TresorGeneralModel : MvvmBase
	{
	    private TresorViewModel tresorViewModel;
	    public TresorViewModel TresorViewModel
	    {
            get { return tresorViewModel; }
            protected set
            {
                if (tresorViewModel == value) return;
                tresorViewModel = value;
                // Tresor and TresorInfo are both read through TresorViewModel, so replacing it
                // also notifies bindings on those two properties.
                NotifyPropertyChanged("Tresor");

                NotifyPropertyChanged("TresorInfo");
                NotifyPropertyChanged("TresorViewModel");
            }
	    }

        public Tresor Tresor
        {
            // This reads through TresorViewModel on every access, so a null TresorViewModel makes
            // this getter and TresorInfo throw.
            get { return TresorViewModel.Tresor; }
        }

        private bool movingFolderInProgress;
        public bool MovingFolderInProgress
        {
            get { return movingFolderInProgress; }
            protected set
            {
                if (movingFolderInProgress == value) return;
                movingFolderInProgress = value;
                NotifyPropertyChanged("MovingFolderInProgress");
            }
        }

	    private ICommand goToFolderCommand;
		public ICommand GoToFolderCommand
		{
			get { return goToFolderCommand; }
			set
			{
				if (goToFolderCommand == value) return;
				goToFolderCommand = value;
				NotifyPropertyChanged("GoToFolderCommand");
			}
		}

		private ICommand moveFolderCommand;
		public ICommand MoveFolderCommand
		{
			get { return moveFolderCommand; }
			set
			{
				if (moveFolderCommand == value) return;
				moveFolderCommand = value;
				NotifyPropertyChanged("MoveFolderCommand");
			}
		}

        private ICommand syncNowCommand;
        public ICommand SyncNowCommand
        {
            get { return syncNowCommand; }
            set
            {
                if (syncNowCommand == value) return;
                syncNowCommand = value;
                NotifyPropertyChanged("SyncNowCommand");
            }
        }

	    private ICommand disableSyncingCommand;
	    public ICommand DisableSyncingCommand
	    {
            get { return disableSyncingCommand; }
            set
            {
                if (disableSyncingCommand == value) return;
                disableSyncingCommand = value;
                NotifyPropertyChanged("DisableSyncingCommand");
            }
	    }

        private ICommand setupSyncingCommand;
        public ICommand SetupSyncingCommand
        {
            get { return setupSyncingCommand; }
            set
            {
                if (setupSyncingCommand == value) return;
                setupSyncingCommand = value;
                NotifyPropertyChanged("SetupSyncingCommand");
            }
        }

        private ICommand deleteTresorCommand;
		public ICommand DeleteTresorCommand
		{
			get { return deleteTresorCommand; }
			set
			{
				if (deleteTresorCommand == value) return;
				deleteTresorCommand = value;
				NotifyPropertyChanged("DeleteTresorCommand");
			}
		}

		private ICommand leaveTresorCommand;
		public ICommand LeaveTresorCommand
		{
			get { return leaveTresorCommand; }
			set
			{
				if (leaveTresorCommand == value) return;
				leaveTresorCommand = value;
				NotifyPropertyChanged("LeaveTresorCommand");
			}
		}

	    private ICommand cancelHandshakeCommand;
	    public ICommand CancelHandshakeCommand
	    {
	        get { return cancelHandshakeCommand; }
	        private set
	        {
	            if (cancelHandshakeCommand == value) return;
	            cancelHandshakeCommand = value;
                NotifyPropertyChanged("CancelHandshakeCommand");
	        }
	    }

	    private bool cancelHandshakeEnabled;
	    public bool CancelHandshakeEnabled
	    {
	        get { return cancelHandshakeEnabled; }
	        private set
	        {
	            if (cancelHandshakeEnabled == value) return;
	            cancelHandshakeEnabled = value;
                NotifyPropertyChanged("CancelHandshakeEnabled");
	        }
	    }

        public string TresorInfo
        {
            // For example, a UserCount of 1 gives "1 USER" and 3 gives "3 USERS". A count of 0
            // gives "0 USER", because only counts above 1 get the S.
            get { return Tresor.UserCount + " USER" + (Tresor.UserCount > 1 ? "S" : ""); }
        }

        private bool isFavorite;
        public bool IsFavorite
        {
            get { return isFavorite; }
            set
            {
                if (isFavorite == value) return;
                isFavorite = value;
                NotifyPropertyChanged("IsFavorite");
            }
        }

		public TresorGeneralModel(TresorViewModel tresorViewModel)
        {
            TresorViewModel = tresorViewModel;
            // These are chained subscriptions. When the view model's Tresor changes, the handler
            // watches that tresor's TresorUserStates property. When that collection is set,
            // CollectionChanged is hooked so that adding or removing user states re-notifies
            // TresorInfo.
            this.TresorViewModel.OnPropertyChanged(x => x.Tresor, () =>
            {
                Tresor.OnPropertyChanged(x => x.TresorUserStates, () =>
                {
                    Tresor.TresorUserStates.CollectionChanged += (_, args) => NotifyPropertyChanged(() => TresorInfo);
                });
            });



            GoToFolderCommand = new DelegateCommand(x => Tresor.Browse());

            SyncNowCommand = new DelegateCommand(x => Tresor.SyncNow());

            // Each popup command starts from a reset singleton container, so settings from an
            // earlier popup are cleared before this tresor is filled in. ShowMountedText captures
            // IsMountedOrSyncing at the moment the command runs.
            Func<PopupContainerModel> getPm = () =>
            {
                PopupContainerModel pm = GuiModel.Instance.PopupContainerModel;
                pm.Reset();
                pm.Tresor = Tresor;
                pm.ShowMountedText = Tresor.IsMountedOrSyncing;
                return pm;
            };

            // Moving a folder is not performed here. The command only shows the beta-version
            // message.
            MoveFolderCommand = new DelegateCommand(x => GuiModel.Instance.ShowBetaVersionMessage());

            DeleteTresorCommand = new DelegateCommand(param =>
            {
                PopupContainerModel pm = getPm();
                // OkAction is assigned before SelectedPopup, so the action is already in place
                // when the popup is chosen. The action reads the tresor from pm when it runs.
                pm.OkAction = () =>
                {
                    pm.Tresor.DeleteTresor();
                    return true;
                };
                pm.SelectedPopup = PopupContainerPopups.DeleteTresor;
            });
			
            LeaveTresorCommand = new DelegateCommand(param =>
            {
                // This follows the same popup pattern as delete, with LeaveTresor as the confirmed
                // action.
                PopupContainerModel pm = getPm();
                pm.OkAction = () =>
                {
                    pm.Tresor.LeaveTresor();
                    return true;
                };
                pm.SelectedPopup = PopupContainerPopups.LeaveTresor;
            });

            DisableSyncingCommand = new DelegateCommand(param =>
            {
                // This follows the same popup pattern again, with DisableSyncing as the confirmed
                // action.
                PopupContainerModel pm = getPm();
                pm.OkAction = () =>
                {
                    pm.Tresor.DisableSyncing();
                    return true;
                };
                pm.SelectedPopup = PopupContainerPopups.DisableSyncing;
            });

            SetupSyncingCommand = new DelegateCommand(delegate
            {
                // The inviter is the first permission whose role is Owner. If there is none, both
                // the inviter email and the inviter name stay empty strings.
                UserPermission owner = Tresor.UserPermissions.FirstOrDefault(x => x.UserRole == UserRole.Owner);

                var model = new TresorPathSelectorModel()
                {
                    TresorName = Tresor.Name,
                    InviterEmail = owner == null ? "" : owner.Email,
                    InviterName = owner == null ? "" : Tresor.Manager.GetNameForEmail(owner.Email),
                };
                var window = new TresorPathSelectorWindow()
                {
                    Model = model,
                    Title = "Setup syncing"
                };
                // LocalPath is read when the dialog finishes, so the path the user picked in the
                // dialog is the one passed to SetupSyncing.
                model.FinishAction = () =>
                {
                    Tresor.SetupSyncing(model.LocalPath, true);
                };

                window.ShowDialogEx(null);
            });

            // This starts enabled. The busy callback sets CancelHandshakeEnabled to the opposite
            // of its flag, so true turns it off and false turns it back on.
            CancelHandshakeEnabled = true;
            CancelHandshakeCommand = new DelegateCommand(delegate
            {
                ShareRequest sr = GuiModel.Instance.SelectedShareRequest;
                // The request comes from the global selection, not from this tresor. If nothing is
                // selected, the command does nothing.
                if (sr == null) return;

                GuiTools.Busy(() => GuiModel.Instance.Facade.RemovePendingTresor(sr.HandshakeSerial), null, x => CancelHandshakeEnabled = !x, null);
            });
		}
    }
}
