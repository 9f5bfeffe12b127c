/*
 * Wraps one pending share request as a bindable item for compact list views. The native-struct
 * constructor turns the struct's fields into change-notifying properties, derives a user-count
 * label, and builds a placeholder TresorViewModel whose tresor and user list mirror the request.
 * RefreshDataFrom copies another instance's values in and rebuilds that view data. Equals matches
 * instances by HandshakeSerial alone. The accept and decline commands pass that serial to the
 * facade, and IsHandled blocks a new command while one is in progress.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Input;

using QualeDex;
using QualeDex.SimpleHLFacade;

using JalteNix.MvvmFw;

using Zenlavo.Facade;
using JalteNix.ViewModels;
using JalteNix.Windows;

// ReSharper disable RedundantDelegateCreation
// ReSharper disable ConvertToLambdaExpression

namespace JalteNix.Model
{
	public class ShareRequest : MvvmBase, ICompactViewItem, INotifyPropertyChanged, IListItem<ShareRequest>
	{
		#region content backings
		private string _cloudName;
		private string _tresorName;
		private string _groupUri;
		private string _inviterCertPem;
		private string _inviterEmail;
		private string _inviterName;
		private bool _isPasswordProtected;
		private uint _numberOfUsers;
		private UserRole _inviteeRole;
		private ulong _sizeInBytes;
		
		private string _handshakeSerial;
		private string _tresorInfo;
		#endregion

		#region main properties
		public string CloudName
		{
			get { return _cloudName; }
			set
			{
				if (string.Equals(_cloudName, value)) return;
				_cloudName = value;
				NotifyPropertyChanged("CloudName");
			}
		}

		public string TresorName
		{
			get { return _tresorName; }
			set
			{
				if (string.Equals(_tresorName, value)) return;
				_tresorName = value;
				NotifyPropertyChanged("TresorName");
			}
		}

		public string GroupUri
		{
			get { return _groupUri; }
			set
			{
				if (string.Equals(_groupUri, value)) return;
				_groupUri = value;
				NotifyPropertyChanged("GroupUri");
			}
		}

		public string InviterCertPem
		{
			get { return _inviterCertPem; }
			set
			{
				if (string.Equals(_inviterCertPem, value)) return;
				_inviterCertPem = value;
				NotifyPropertyChanged("InviterCertPem");
			}
		}

		public string InviterEmail
		{
			get { return _inviterEmail; }
			set
			{
				if (string.Equals(_inviterEmail, value)) return;
				_inviterEmail = value;
				NotifyPropertyChanged("InviterEmail");
			}
		}

		public string InviterName
		{
			get { return _inviterName; }
			set
			{
				if (string.Equals(_inviterName, value)) return;
				_inviterName = value;
				NotifyPropertyChanged("InviterName");
			}
		}

		/// <summary>
		/// Derived with no backing field: every pending state except InvitationReceived and
		/// InvitationTimedOut counts as accepted. The PendingState setter raises its change
		/// notification.
		/// </summary>
		public bool IsAccepted
		{
			get { return PendingState != PendingTresorState.InvitationReceived && PendingState != PendingTresorState.InvitationTimedOut; }
		}

		public bool IsPasswordProtected
		{
			get { return _isPasswordProtected; }
			set
			{
				if (_isPasswordProtected == value) return;
				_isPasswordProtected = value;
				NotifyPropertyChanged("IsPasswordProtected");
			}
		}

		public uint NumberOfUsers
		{
			get { return _numberOfUsers; }
			set
			{
				if (_numberOfUsers == value) return;
				_numberOfUsers = value;
				NotifyPropertyChanged("NumberOfUsers");
			}
		}

		public UserRole InviteeRole
		{
			get { return _inviteeRole; }
			set
			{
				if (_inviteeRole == value) return;
				_inviteeRole = value;
				// InviteeRoleComment and InviteeRoleDescription are computed from the role and
				// have no setters, so the role setter must announce their change too.
				NotifyPropertyChanged("InviteeRoleComment");
				NotifyPropertyChanged("InviteeRoleDescription");
				NotifyPropertyChanged("InviteeRole");
			}
		}

		public ulong SizeInBytes
		{
			get { return _sizeInBytes; }
			set
			{
				if (_sizeInBytes == value) return;
				_sizeInBytes = value;
				NotifyPropertyChanged("SizeInBytes");
			}
		}

		public string HandshakeSerial
		{
			get { return _handshakeSerial; }
			set
			{
				if (string.Equals(_handshakeSerial, value)) return;
				_handshakeSerial = value;
				NotifyPropertyChanged("HandshakeSerial");
			}
		}

		public string TresorInfo
		{
			get { return _tresorInfo; }
			set
			{
				if (string.Equals(_tresorInfo, value)) return;
				_tresorInfo = value;
				NotifyPropertyChanged("TresorInfo");
			}
		}
		#endregion

		#region ICompactViewItem implementation
		public bool IsSelectable
		{
			get { return true; }
		}

		public bool IsSilverIcon
		{
			get { return IsAccepted; }
		}

		public bool UseInvitationView
		{
			get { return !IsAccepted; }
		}

		public TresorBase.StatusIcons StatusIcon
		{
			get { return IsAccepted ? TresorBase.StatusIcons.Accepted : TresorBase.StatusIcons.Invited; }
		}
		#endregion

		#region extended properties
		private PendingTresorState _pendingState;
		public PendingTresorState PendingState
		{
			get { return _pendingState; }
			set
			{
				// The four properties announced here are all derived from PendingState through
				// IsAccepted, so bound views would show stale icons or views without these
				// notifications.
				if (_pendingState == value) return;
				_pendingState = value;
				NotifyPropertyChanged("IsAccepted");
				NotifyPropertyChanged("IsSilverIcon");
				NotifyPropertyChanged("UseInvitationView");
				NotifyPropertyChanged("StatusIcon");
				NotifyPropertyChanged("PendingState");
			}
		}

		private TresorViewModel _tresorView;
		public TresorViewModel TresorView
		{
			get { return _tresorView; }
			set
			{
				if (_tresorView == value) return;
				_tresorView = value;
				NotifyPropertyChanged("TresorView");
			}
		}

		/// <summary>
		/// This is a common disabled/enabled property, which is true while a command is being executed
		/// so the view doesn't allow further interractivity until the task is finished
		/// </summary>
		private bool _isHandled;
		public bool IsHandled
		{
			get { return _isHandled; }
			set
			{
				if (_isHandled == value) return;
				_isHandled = value;
				NotifyPropertyChanged("IsHandled");
			}
		}
		#endregion

		/// <summary>
		/// Only Reader has an entry, so InviteeRoleComment is empty for every other role.
		/// </summary>
		static public Dictionary<UserRole, string> RoleComments = new Dictionary<UserRole, string>
		{
			{UserRole.Reader, "You can't upload files to sync."},
		};

		static public Dictionary<UserRole, string> RoleDescriptions = new Dictionary<UserRole, string>
		{
			{UserRole.Reader, "read the content of the shared tresor."},
			{UserRole.Editor, "read and write the content of the shared tresor."}, 
			{UserRole.Manager, "read and write the content of the shared tresor and\ralso to share the tresor with further users."}
		};

		public string InviteeRoleComment
		{
			// Example: Reader gives " - You can't upload files to sync."; Editor has no entry and
			// gives "".
			get { return RoleComments.ContainsKey(InviteeRole) ? " - " + RoleComments[InviteeRole] : ""; }
		}

		public string InviteeRoleDescription
		{
			// Example: Editor gives "READ AND WRITE THE CONTENT OF THE SHARED TRESOR."; a role
			// with no entry gives "".
			get { return RoleDescriptions.ContainsKey(InviteeRole) ? RoleDescriptions[InviteeRole].ToUpper() : ""; }
		}

		private ICommand _acceptInvitationCommand;
		public ICommand AcceptInvitationCommand
		{
			get { return _acceptInvitationCommand; }
			private set
			{
				if (_acceptInvitationCommand == value) return;
				_acceptInvitationCommand = value;
				NotifyPropertyChanged("AcceptInvitationCommand");
			}
		}

		private ICommand _declineInvitationCommand;
		public ICommand DeclineInvitationCommand
		{
			get { return _declineInvitationCommand; }
			private set
			{
				if (_declineInvitationCommand == value) return;
				_declineInvitationCommand = value;
				NotifyPropertyChanged("DeclineInvitationCommand");
			}
		}

		public ShareRequest()
		{
			Init();
		}

		public ShareRequest(tres_share_request_t tresShareRequestT)
		{
			// Init runs first so the commands exist before any property is set.
			Init();

			CloudName = tresShareRequestT.cloudName.Convert();
			TresorName = tresShareRequestT.groupName.Convert();
			GroupUri = tresShareRequestT.groupUri.Convert();
			// The certificate bytes are decoded to text with the platform's default encoding.
			InviterCertPem = Encoding.Default.GetString(tresShareRequestT.inviterCert.Convert());
			InviterEmail = tresShareRequestT.inviterEmail.Convert();
			InviterName = tresShareRequestT.inviterName.Convert();
			// Plain integer casts with no range check: a value with no matching member stays in
			// the enum as an undefined value.
			PendingState = (PendingTresorState)tresShareRequestT.pendingState;
			IsPasswordProtected = tresShareRequestT.isPasswordProtected;
			NumberOfUsers = tresShareRequestT.numberOfUsers;
			InviteeRole = (UserRole)tresShareRequestT.permission;
			SizeInBytes = tresShareRequestT.sizeInBytes;
			// The serial bytes are kept as Base64 text, which the accept and decline calls and
			// Equals use as the request's key.
			HandshakeSerial = Convert.ToBase64String(tresShareRequestT.handshakeSerial.Convert());

			// Example: 1 gives "1 USER", 3 gives "3 USERS", and 0 gives "0 USER", because only
			// counts above one add the S.
			TresorInfo = NumberOfUsers + " USER" + (NumberOfUsers > 1 ? "S" : "");
			
			// TresorView must exist before RefreshTresorData, which writes into TresorView.Tresor
			// and TresorView.UsersModel.
			TresorView = new TresorViewModel(new Tresor(), GuiModel.Instance);
			RefreshTresorData();
		}

		protected void Init()
		{
			// Ignored while IsHandled is set. Otherwise it opens a path-selector dialog prefilled
			// with the request. Its FinishAction accepts with the entered password inside
			// GuiTools.Busy, signals the message checker, and records a mount path when the user
			// asked for one.
			AcceptInvitationCommand = new DelegateCommand(
				param =>
				{
					if (IsHandled) return;

					var acceptWindow = new TresorPathSelectorWindow
					{
						Model = new TresorPathSelectorModel
						{
							TresorName = TresorName,
							InviterEmail = InviterEmail,
							InviterName = InviterName,
							MountOptionsVisible = true
						}, 
						Title = "Share request"
					};

					var vm = acceptWindow.Model;
					vm.FinishAction = () =>
					{
						IsHandled = true;
						GuiTools.Busy(() =>
						{
							GuiModel.Instance.Facade.AcceptShareRequest(HandshakeSerial, vm.Password);
							GuiModel.Instance.MessageChecker.HotActionHappened();

							// Keyed by GroupUri, so an earlier path for the same group is
							// overwritten.
							if (vm.MountTresorAfterAccept)
								GuiModel.Instance.LpData.TresorsToMount[GroupUri] = vm.LocalPath;
						});
					};
					// Set before the modal dialog opens, so further invocations of either command
					// return early. The Closed handler clears the flag again however the dialog
					// ends.
					IsHandled = true;
					acceptWindow.Closed += (d, e) => IsHandled = false;

					acceptWindow.ShowDialogEx();
				});

			DeclineInvitationCommand = new DelegateCommand(
				param =>
				{
					// Checks IsHandled but leaves it unchanged. The decline call runs inside
					// GuiTools.Busy.
					if (IsHandled) return;
					GuiTools.Busy(() => GuiModel.Instance.Facade.DeclineShareRequest(HandshakeSerial));
				});
		}

		/// <summary>
		/// Precondition: TresorView is set, which only the native-struct constructor does. The user
		/// list is cleared first so repeated refreshes don't duplicate entries. It then holds
		/// exactly two users: the inviter as Manager, and the current user with the invitee role.
		/// </summary>
		protected void RefreshTresorData()
		{
			TresorView.Tresor.CloudName = CloudName;
			TresorView.Tresor.Name = TresorName;
			TresorView.Tresor.IsWaitingForConfirmation = true;
			TresorView.Tresor.TresorUri = GroupUri;
			TresorView.Tresor.SizeInBytes = SizeInBytes;

			TresorView.UsersModel.Users.Clear();
			TresorView.UsersModel.Users.Add(
				new TresorUserState
				{
					User = new User
					{
						Email = InviterEmail,
						Name = InviterName
					},
					Role = UserRole.Manager
				});
			TresorView.UsersModel.Users.Add(
				new TresorUserState
				{
					User = GuiModel.Instance.CurrentUser,
					Role = InviteeRole,
					IsPending = false
				});
		}

		/// <summary>
		/// Copies every content property except HandshakeSerial, the identity that Equals compares,
		/// and leaves TresorView and the commands in place. Setters raise notifications only for
		/// values that differ, and RefreshTresorData then pushes the new values into the tresor
		/// view.
		/// </summary>
		public void RefreshDataFrom(ShareRequest newData)
		{
			CloudName = newData.CloudName;
			TresorName = newData.TresorName;
			GroupUri = newData.GroupUri;
			InviterCertPem = newData.InviterCertPem;
			InviterEmail = newData.InviterEmail;
			InviterName = newData.InviterName;
			PendingState = newData.PendingState;
			IsPasswordProtected = newData.IsPasswordProtected;
			NumberOfUsers = newData.NumberOfUsers;
			InviteeRole = newData.InviteeRole;
			SizeInBytes = newData.SizeInBytes;
			TresorInfo = newData.TresorInfo;

			RefreshTresorData();
		}

		#region IListItem<ShareRequest> Members

		public bool Equals(ShareRequest data)
		{
			// Compares only HandshakeSerial, so two instances with different names or states are
			// equal when their serials match. A null argument throws NullReferenceException.
			return data.HandshakeSerial == HandshakeSerial;
		}

		#endregion
	}
}
