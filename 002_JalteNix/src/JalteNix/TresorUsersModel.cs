/*
 * Presents and edits the list of users of a Tresor along with their roles. Each TresorUserState
 * carries an applied Role and a pending NewRole, and edits stay pending until the apply command
 * sends every changed entry to the manager's SetPermissions. After that, failures are reported and
 * reverted, and entries still at Role None are dropped. The change-permissions dialog works on
 * cloned states inside a second instance of this model in edit mode, and only its apply replaces
 * the folder's list. Derived button flags are re-raised when the folder's permission flag or its
 * user collection changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using JalteNix.GuiTest;
using JalteNix.Model;
using JalteNix.MvvmFw;
using JalteNix.Windows;
using QualeDex;

namespace JalteNix
{
    public class TresorUsersModel : MvvmBase
    {
        private ITresorUsersManager manager;

        public ITresorUsersManager Manager
        {
            get { return manager; }
            protected set
            {
                if (manager == value)
                {
                    return;
                }
                manager = value;
                NotifyPropertyChanged("Manager");
            }
        }

        private Tresor tresor;

        public Tresor Tresor
        {
            get { return tresor; }
            protected set
            {
                if (tresor == value)
                {
                    return;
                }
                tresor = value;
                // CurrUserChangePerm, ChangeButtonEnabled and NewUserButtonEnabled all read
                // Tresor, so they are re-raised along with it.
                NotifyPropertyChanged("CurrUserChangePerm");
                NotifyPropertyChanged("ChangeButtonEnabled");
                NotifyPropertyChanged("NewUserButtonEnabled");
                NotifyPropertyChanged("Tresor");
            }
        }

        private SafeObservable<TresorUserState> users;

        public SafeObservable<TresorUserState> Users
        {
            get { return users; }
            protected set
            {
                if (users == value)
                {
                    return;
                }
                users = value;
                // HasChanges is computed from Users, so swapping the list has to refresh it too.
                NotifyPropertyChanged("HasChanges");
                NotifyPropertyChanged("Users");
            }
        }

        private ICommand applyUserChangesCommand;

        public ICommand ApplyUserChangesCommand
        {
            get { return applyUserChangesCommand; }
            protected set
            {
                if (applyUserChangesCommand == value)
                {
                    return;
                }
                applyUserChangesCommand = value;
                NotifyPropertyChanged("ApplyUserChangesCommand");
            }
        }

        private ICommand cancelChangesCommand;

        public ICommand CancelChangesCommand
        {
            get { return cancelChangesCommand; }
            private set
            {
                if (cancelChangesCommand == value)
                {
                    return;
                }
                cancelChangesCommand = value;
                NotifyPropertyChanged("CancelChangesCommand");
            }
        }

        private ICommand newUserCommand;

        public ICommand NewUserCommand
        {
            get { return newUserCommand; }
            set
            {
                if (newUserCommand == value)
                {
                    return;
                }
                newUserCommand = value;
                NotifyPropertyChanged("NewUserCommand");
            }
        }

        private bool isPermissionChangingInProgress;

        /// <summary>
        /// Driven by the progress callback passed to GuiTools.Busy while an apply is running.
        /// </summary>
        public bool IsPermissionChangingInProgress
        {
            get { return isPermissionChangingInProgress; }
            set
            {
                if (isPermissionChangingInProgress == value)
                {
                    return;
                }
                isPermissionChangingInProgress = value;
                NotifyPropertyChanged("IsPermissionChangingInProgress");
            }
        }

        private ICommand changePermissionsCommand;

        public ICommand ChangePermissionsCommand
        {
            get { return changePermissionsCommand; }
            set
            {
                if (changePermissionsCommand == value)
                {
                    return;
                }
                changePermissionsCommand = value;
                NotifyPropertyChanged("ChangePermissionsCommand");
            }
        }

        private bool isEditMode;

        public bool IsEditMode
        {
            get { return isEditMode; }
            protected set
            {
                if (isEditMode == value)
                {
                    return;
                }
                isEditMode = value;
                // Both button flags test !IsEditMode, so they must be re-evaluated whenever the
                // mode changes.
                NotifyPropertyChanged("ChangeButtonEnabled");
                NotifyPropertyChanged("NewUserButtonEnabled");
                NotifyPropertyChanged("IsEditMode");
            }
        }

        private bool isAddUserVisible;

        public bool IsAddUserVisible
        {
            get { return isAddUserVisible; }
            protected set
            {
                if (isAddUserVisible == value)
                {
                    return;
                }
                isAddUserVisible = value;
                NotifyPropertyChanged("NewUserButtonEnabled");
                NotifyPropertyChanged("IsAddUserVisible");
            }
        }

        /// <summary>
        /// True as soon as one entry has RoleChanged, for example a pending invitation or a
        /// revocation that has not yet been applied.
        /// </summary>
        public bool HasChanges => Users.Any(u => u.RoleChanged);

        /// <summary>
        /// The null check comes first, so the &amp;&amp; short-circuit keeps CurrentUserState from
        /// being dereferenced when it is absent.
        /// </summary>
        public bool CurrUserChangePerm => Tresor.CurrentUserState != null && Tresor.CanChangePermissions && Tresor.CurrentUserState.CanChangePermissions;
        public bool ChangeButtonEnabled => CurrUserChangePerm && !IsEditMode;
        /// <summary>
        /// IsAddUserVisible alone enables the button. Otherwise all three must hold: with
        /// permission, not in edit mode and status Fired, the result is false.
        /// </summary>
        public bool NewUserButtonEnabled => IsAddUserVisible ||
                                            (CurrUserChangePerm && !IsEditMode && Tresor.Status != Tresor.Statuses.Fired);


        /// <summary>
        /// Tresor is set first because the subscriptions and InitUsersList below read it.
        /// </summary>
        public TresorUsersModel(Tresor tresor, ITresorUsersManager manager, bool isEditMode, bool isAddUserVisible = false)
        {
            Tresor = tresor;
            Manager = manager;
            IsEditMode = isEditMode;
            IsAddUserVisible = isAddUserVisible;

            #region refresh events

            // Re-raises the three derived flags that depend on the folder's permissions and its
            // user list.
            var refreshProps = new Action(() =>
                NotifyPropertyChanged(
                    () => CurrUserChangePerm,
                    () => ChangeButtonEnabled,
                    () => NewUserButtonEnabled));

            Tresor.OnPropertyChanged(x => x.CanChangePermissions, refreshProps);

            // INotifyCollectionChanged -> manual refresh events, moved to the list that replaces
            // the folder's one when the permission dialog's changes are applied
            var watchedUsers = Tresor.TresorUserStates;
            NotifyCollectionChangedEventHandler usersChanged = (s, e) => refreshProps();
            watchedUsers.CollectionChanged += usersChanged;
            // When the folder's list is replaced, the handler is detached from the old collection
            // before being attached to the new one. Without that, the old list would keep raising
            // refreshes and the new one would raise none.
            Tresor.OnPropertyChanged(x => x.TresorUserStates, () =>
            {
                watchedUsers.CollectionChanged -= usersChanged;
                watchedUsers = Tresor.TresorUserStates;
                watchedUsers.CollectionChanged += usersChanged;
            });

            #endregion

            InitUsersList();

            // The commands are created after Users exists, since every handler reads Users.
            NewUserCommand = new DelegateCommand(x => NewUserClicked());
            CancelChangesCommand = new DelegateCommand(x => CancelChangesClicked());
            ApplyUserChangesCommand = new DelegateCommand(x => ApplyUserChangesClicked());
            ChangePermissionsCommand = new DelegateCommand(x => ChangePermissionsClicked(true));
        }

        #region users added/removed

        /// <summary>
        /// The handler is registered before Users is assigned, so the first assignment below
        /// already runs through it and equips the initial entries.
        /// </summary>
        private void InitUsersList()
        {
            this.OnPropertyChanged(x => x.Users, () =>
            {
                Users.AutoAttachDetach((u, isAttach) =>
                {
                    if (isAttach)
                    {
                        // An entry with Role None was never applied, so it is removed outright. An
                        // applied user is instead marked for revocation with NewRole None, which
                        // the next apply sends to the manager.
                        u.RemoveUserCommand = new DelegateCommand(x => { if (u.Role == UserRole.None) Users.Remove(u); else u.NewRole = UserRole.None; });
                        // A change of a pending role may flip RoleChanged, so HasChanges is
                        // re-raised.
                        u.OnPropertyChanged(x => x.NewRole, () => NotifyPropertyChanged(() => HasChanges));
                    }
                    else
                    {
                        // Detached entries lose their command, so a removed row cannot act on this
                        // list anymore.
                        u.RemoveUserCommand = null;
                    }
                });
            });

            Users = Tresor.TresorUserStates;
        }

        private void CancelChangesClicked()
        {
            // ToArray snapshots the list, so entries can be removed while the loop runs.
            foreach (var u in Users.ToArray())
            {
                if (u.Role == UserRole.None)
                {
                    Users.Remove(u);
                }
                else
                {
                    // Resetting NewRole to Role discards the pending edit, while unapplied
                    // additions are removed outright.
                    u.NewRole = u.Role;
                }
            }
        }

        public void ChangePermissionsClicked(bool isUserAddVisible)
        {
            // The clones are taken from the current Users, so the dialog starts from any pending
            // edits already in this list.
            var usersCopy = new SafeObservable<TresorUserState>();
            usersCopy.AddRange(Users.Select(x => x.Clone()));

            var wnd = new TresorPermissionWindow();
            // The dialog edits clones in a second model, so closing with cancel leaves Users and
            // the folder's states as they were. The commands are set before the model becomes the
            // window's DataContext, which is not told of later changes.
            var model = new TresorPermissionModel(new TresorUsersModel(Tresor, Manager, true, isUserAddVisible) { Users = usersCopy });
            model.ApplyCommand = new DelegateCommand(x =>
            {
                // The chained assignment replaces the folder's list, which triggers the handler
                // swap above, and makes the copy this model's Users. The apply that follows then
                // sends the dialog's changes.
                Users = Tresor.TresorUserStates = usersCopy;
                ApplyUserChangesCommand.Execute(null);
                wnd.Close();
            });
            model.CancelCommand = new DelegateCommand(x => wnd.Close());
            wnd.Model = model;
            wnd.ShowDialogEx();
        }

        private void ApplyUserChangesClicked()
        {
            // The first delegate produces the array of failed users, the second receives that
            // array, and the third gets a flag that is mirrored into
            // IsPermissionChangingInProgress.
            GuiTools.Busy(() =>
                {
                    var changedUsers = Users.Where(x => x.RoleChanged).ToArray(); // .ToArray() prevents collection modified exception
                    var changeErrors = new List<TresorUserState>();
                    foreach (var user in changedUsers)
                    {
                        // A false result marks the operation as failed, and the user is collected
                        // for the report.
                        if (!Manager.SetPermissions(Tresor, user))
                        {
                            changeErrors.Add(user);
                        }
                    }
                    return changeErrors.ToArray();
                },
                changeErrors =>
                {
                    if (changeErrors.Length > 0)
                    {
                        // Each failure becomes one line chosen by ChangeType. One failed
                        // invitation and one failed revocation, for example, give two lines
                        // starting with "inviting " and "revoking permission from ", and the
                        // header then reads "operations".
                        var errorMessages = changeErrors
                            .Select(user => (user.ChangeType == TresorUserState.ChangeTypes.Added
                                ? "inviting "
                                : user.ChangeType == TresorUserState.ChangeTypes.Deleted
                                    ? "revoking permission from "
                                    : (user.ChangeType == TresorUserState.ChangeTypes.Changed
                                        ? "change permission for "
                                        : "change operation for "))
                                + user.User.Email)
                            .ToArray();

                        GuiModel.Instance.ShowMessagePopup(
                            "Could not perform the following requested operation" +
                            (errorMessages.Length > 1 ? "s" : "") + ": \r\r" +
                            string.Join("\r", errorMessages.Select(x => "  " + x).ToArray()) +
                            "\r\rPlease try again later!");
                    }
                    foreach (var error in changeErrors)
                    {
                        // Failed users get their pending role discarded, so the list shows the
                        // roles that actually apply.
                        error.NewRole = error.Role;
                    }
                    // Entries still at Role None are dropped, which includes a failed invitation
                    // whose NewRole was just reset.
                    foreach (var u in Users.ToArray())
                        if (u.Role == UserRole.None)
                        {
                            Users.Remove(u);
                        }
                }, x => IsPermissionChangingInProgress = x);
        }

        #endregion

        #region NewUser and shareWith

        private void NewUserClicked()
        {
            var wnd = new NewUserWindow();
            // The model is reset before the new values are filled in.
            wnd.Model.Reset();
            // Offers only known users not already on this folder or on the list being edited.
            wnd.Model.AvailableUserEmails = Manager.AvailableUsers.Select(x => x.Email).Except(Users.Select(x => x.User.Email)).ToArray();
            wnd.Model.Tresor = Tresor;
            // Only at design time is the first email preselected. At run time the selection starts
            // empty.
            wnd.Model.SelectedUserEmail = GuiTools.IsDesignTime ? wnd.Model.AvailableUserEmails.FirstOrDefault() : null;
            // An owner may also grant Manager, while other users can offer only Reader or Editor.
            wnd.Model.AvailableRoles = Tresor.CurrentUserState.Role == UserRole.Owner ? new[] { UserRole.Reader, UserRole.Editor, UserRole.Manager } : new[] { UserRole.Reader, UserRole.Editor };
            // Max selects the greatest UserRole value in the offered array as the default.
            wnd.Model.SelectedRole = wnd.Model.AvailableRoles.Max();

            wnd.Model.CancelCommand = new DelegateCommand(x => wnd.Close());
            wnd.Model.SendShareRequestAction = () =>
            {
                // A known user is matched by the selected email. Otherwise a new User is built
                // from the typed, trimmed address, which serves as both email and name.
                var usr = Manager.AvailableUsers.FirstOrDefault(x => x.Email == wnd.Model.SelectedUserEmail) ??
                          new User { Email = wnd.Model.TrimmedEmailAddress, Name = wnd.Model.TrimmedEmailAddress };

                // Role None with a chosen NewRole makes this a pending addition, which the removal
                // and cancel logic treat as unapplied.
                Users.Add(new TresorUserState
                {
                    Role = UserRole.None,
                    NewRole = wnd.Model.SelectedRole,
                    User = usr,
                    PairingPassword = wnd.Model.UsePassword ? wnd.Model.Password : null
                });

                // In the main view the invitation is applied at once. Inside the dialog's
                // edit-mode model it stays pending until the dialog's apply.
                if (!IsEditMode)
                {
                    ApplyUserChangesCommand.Execute(null);
                }
                wnd.Close();
            };

            wnd.ShowDialogEx();
        }

        #endregion
    }
}
