/*
 * View-model state for one user's membership in a tresor: the current Role, the edited NewRole and
 * pending status. From these it derives whether the row may be changed or removed and which roles
 * to offer. Each setter ignores equal values, then re-raises every computed property that reads
 * the field so bindings re-evaluate. The constructor's Role handler seeds NewRole, and ChangeType
 * compares the two roles. CanBeChanged and UsernameText dereference User, and CanBeChanged and
 * AvailableRoles can read Tresor.CurrentUserState, so User and Tresor must be set before those are
 * read.
 */
using System.Linq.Expressions;
using System.Security;
using System.Windows.Input;
using Zenlavo.NullExtensionHelpers;
using JalteNix.MvvmFw;
using JalteNix.Model;

namespace JalteNix
{
    public class TresorUserState : MvvmBase, IListItem<TresorUserState>
    {
        private User _user;
        private Tresor _tresor;
        private UserRole _role;
        private UserRole _newRole;
        private bool _isPending;
        private SecureString _pairingPassword;
        private ICommand _removeUserCommand;


        public User User
        {
            get { return _user; }
            set
            {
                // The equality guard stops repeated assignments from firing notifications;
                // dependent properties are raised before User itself.
                if (_user == value) return;
                _user = value;
                NotifyPropertyChanged(() => UsernameText);
                NotifyPropertyChanged(() => CanBeChanged);
                NotifyPropertyChanged(() => AvailableRoles);
                NotifyPropertyChanged(() => CanBeRemoved);
                NotifyPropertyChanged(() => User);
            }
        }

        public Tresor Tresor
        {
            get { return _tresor; }
            set
            {
                if (_tresor == value) return;
                _tresor = value;
                NotifyPropertyChanged(() => AvailableRoles);
                NotifyPropertyChanged(() => IsCurrentUserCanChangePermissions);
                NotifyPropertyChanged(() => CanBeChanged);
                NotifyPropertyChanged(() => CanBeRemoved);
                NotifyPropertyChanged(() => Tresor);
            }
        }

        public UserRole Role
        {
            get { return _role; }
            set
            {
                if (_role == value) return;
                _role = value;
                // Role feeds ChangeType, IsOwner, the role list and every permission check, so all
                // of them are re-raised here.
                NotifyPropertyChanged(() => ChangeType);
                NotifyPropertyChanged(() => RoleChanged);
                NotifyPropertyChanged(() => IsOwner);
                NotifyPropertyChanged(() => AvailableRoles);
                NotifyPropertyChanged(() => CanBeChanged);
                NotifyPropertyChanged(() => CanBeRemoved);
                NotifyPropertyChanged(() => CanChangePermissions);
                NotifyPropertyChanged(() => IsCurrentUserCanChangePermissions);
                NotifyPropertyChanged(() => Role);
            }
        }

        public UserRole NewRole
        {
            get { return _newRole; }
            set
            {
                if (_newRole == value) return;
                _newRole = value;
                NotifyPropertyChanged(() => ChangeType);
                NotifyPropertyChanged(() => RoleChanged);
                NotifyPropertyChanged(() => NewRole);
            }
        }

        public bool IsPending
        {
            get { return _isPending; }
            set
            {
                if (_isPending == value) return;
                _isPending = value;
                // A pending row cannot be changed but can still be removed, so both flags depend
                // on this field.
                NotifyPropertyChanged(() => CanBeRemoved);
                NotifyPropertyChanged(() => CanBeChanged);
                NotifyPropertyChanged(() => AvailableRoles);
                NotifyPropertyChanged(() => IsPending);
            }
        }

        public SecureString PairingPassword
        {
            get { return _pairingPassword; }
            set
            {
                if (_pairingPassword == value) return;
                _pairingPassword = value;
                NotifyPropertyChanged(() => PairingPassword);
            }
        }

        public enum ChangeTypes
        {
            Added,
            Deleted,
            Changed,
            NotModified
        }

        public TresorUserState()
        {
            // NewRole starts as NotSet so the handler can tell it was never chosen. The first Role
            // assignment copies Role into it, and later Role changes leave an edited NewRole
            // alone. Example: Role Editor gives NewRole Editor; after NewRole is set to Reader, a
            // new Role Manager keeps Reader.
            NewRole = UserRole.NotSet;
            this.OnPropertyChanged(x => x.Role, () =>
            {
                if (NewRole == UserRole.NotSet) NewRole = Role;
            });
        }

        public ChangeTypes ChangeType
        {
            get
            {
                // Equality is tested first, so both NotSet counts as NotModified. Otherwise NotSet
                // in Role means Added and NotSet in NewRole means Deleted. Example: Editor to
                // NotSet gives Deleted.
                if (Role == NewRole) return ChangeTypes.NotModified;
                if (Role == UserRole.NotSet) return ChangeTypes.Added;
                if (NewRole == UserRole.NotSet) return ChangeTypes.Deleted;
                return ChangeTypes.Changed;
            }
        }

        public bool RoleChanged
        {
            get { return ChangeType != ChangeTypes.NotModified; }
        }

        private static readonly UserRole[] ManagerInviteRoles = { UserRole.Reader, UserRole.Editor };
        private static readonly UserRole[] OwnerInviteRoles = { UserRole.Reader, UserRole.Editor, UserRole.Manager };
        private static readonly UserRole[] AllRoles = { UserRole.Reader, UserRole.Editor, UserRole.Manager, UserRole.Owner };
        public UserRole[] AvailableRoles
        {
            get
            {
                // Editable rows offer only what the current user may grant. Rows that cannot be
                // changed get AllRoles, so their held role, Owner included, is still listed.
                // Example: a manager viewing another user's non-pending Editor row gets Reader and
                // Editor.
                return CanBeChanged ? (Tresor.CurrentUserState.IsOwner ? OwnerInviteRoles : ManagerInviteRoles) :
                                      AllRoles;
            }
        }

        public bool IsOwner { get { return Role == UserRole.Owner; } }

        /// <summary>
        /// Only Role and IsPending are taken from newData, so an edited NewRole survives a refresh,
        /// and ChangeType then compares it against the refreshed Role.
        /// </summary>
        public void RefreshDataFrom(TresorUserState newData)
        {
            Role = newData.Role;
            IsPending = newData.IsPending;
        }

        public string UsernameText
        {
            get
            {
                return User.Name + (User.IsCurrentUser ? " (You)" : "");
            }
        }



        public bool IsCurrentUserCanChangePermissions
        {
            get
            {
                return Tresor.With(x => x.CurrentUserState).With(x => x.CanChangePermissions);
            }
        }

        public bool CanBeRemoved
        {
            // Pending entries stay removable even though CanBeChanged rejects them.
            get { return CanBeChanged || IsPending; }
        }

        public bool CanBeChanged
        {
            get
            {
                // A row is editable only when it is not an owner, the current user, or pending,
                // and the viewer may change permissions. A manager row seen by another manager is
                // excluded. Example: a manager viewing a Manager row gets false, and an owner gets
                // true.
                return Role != UserRole.Owner
                       && !User.IsCurrentUser
                       && !IsPending
                       && IsCurrentUserCanChangePermissions
                       && !(Role == UserRole.Manager && Tresor.CurrentUserState.Role == UserRole.Manager);
            }
        }


        public bool CanChangePermissions
        {
            // IsCurrentUserCanChangePermissions reads this flag on the tresor's current-user
            // state.
            get { return Role == UserRole.Owner || Role == UserRole.Manager; }
        }

        public ICommand RemoveUserCommand
        {
            get { return _removeUserCommand; }
            set
            {
                if (_removeUserCommand == value) return;
                _removeUserCommand = value;
                NotifyPropertyChanged(() => RemoveUserCommand);
            }
        }


        public bool Equals(TresorUserState data)
        {
            return false;
        }

        public TresorUserState Clone()
        {
            return new TresorUserState
                {
                    Tresor = Tresor,
                    Role = Role,
                    NewRole = NewRole,
                    User = User,
                    RemoveUserCommand = RemoveUserCommand,
                    IsPending = IsPending,
                    PairingPassword = PairingPassword
                };
        }
    }
}
