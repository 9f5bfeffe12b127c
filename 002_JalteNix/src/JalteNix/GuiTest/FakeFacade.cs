/*
 * Stands in for the real facade in GUI tests by implementing IFacade and ILpFacade with in-memory
 * state. Whatever it cannot know, such as whether the secure store, invite code, email activation,
 * network or cloud profile is present, it asks the tester through message boxes, and those answers
 * sit behind Lazy-wrapped fields. GetUserStatus combines the answers into the UserStatus returned
 * by the load, verify, register, delete and cloud-credential calls. RpPreGenUserSignKey must run
 * before RegRegisterUser, which then replaces the current user and the accepted password. Tresors
 * live in one observable collection that the group, user and sharing methods search by TresorUri,
 * and the sync calls only block the caller with Thread.Sleep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenlavo.Facade;
using System.Threading;
using System.Security;
using JalteNix.Model;
using JalteNix.Facade;
using System.Windows;
using DDay.Base;
using FacadeDelegates = JalteNix.Facade.FacadeDelegates;

namespace JalteNix.GuiTest
{
    public class FakeFacade : IFacade, ILpFacade
    {
        public enum ItemState { NotExists, Bad, Good }

        /// <summary>
        /// Asks the tester about an item with a Yes/No/Cancel box: Yes maps to Good, No to Bad, and
        /// Cancel or any other result to NotExists.
        /// </summary>
        protected ItemState GetItemState(string name)
        {
            var result = MessageBox.Show(name + " (yes == good, no == bad, cancel == not exists)?", "?", MessageBoxButton.YesNoCancel);
            switch (result)
            {
                case MessageBoxResult.No:
                    return ItemState.Bad;
                case MessageBoxResult.Yes:
                    return ItemState.Good;
                default:
                    return ItemState.NotExists;
            }
        }

        /// <summary>
        /// Only an explicit Yes gives true; every other result gives false.
        /// </summary>
        protected bool GetBool(string text)
        {
            var result = MessageBox.Show(text, "?", MessageBoxButton.YesNo);
            return result == MessageBoxResult.Yes ? true : false;
        }

        /// <summary>
        /// GetSecureStoreData hands out one of these two arrays depending on the tester's answer,
        /// and RpGetMasterKey returns GoodMasterKey whenever the cloud profile exists.
        /// </summary>
        public readonly Byte[] GoodMasterKey = Encoding.Default.GetBytes("GoodMasterKey");
        public readonly Byte[] BadMasterKey = Encoding.Default.GetBytes("BadMasterKey");
        /// <summary>
        /// Password accepted by RpLoadWithPassword and RegVerifyCheck; RegRegisterUser overwrites
        /// it with the registration password, so later logins must use that one.
        /// </summary>
        public string GoodPassword = "good";

        /// <summary>
        /// The Good code also serves as the verification code accepted by RegVerifyCode and as the
        /// invitation id that activates the user in RegRegisterUser.
        /// </summary>
        public readonly LazyInviteData GoodLazyInviteData = new LazyInviteData() { Code = "Good" };
        public readonly LazyInviteData BadLazyInviteData = new LazyInviteData() { Code = "Bad" };

        /// <summary>
        /// True only while RpPreGenUserSignKey is running its simulated key generation.
        /// </summary>
        public bool IsInitInProgress
        {
            get;
            protected set;
        }

        /// <summary>
        /// Becomes true after RpPreGenUserSignKey; RegRegisterUser throws while it is still false.
        /// </summary>
        public bool IsPrivateKeyExists
        {
            get;
            protected set;
        }

        /// <summary>
        /// Tester-controlled item states; the constructor gives each one a Getter that shows a
        /// dialog, and the code reads them by casting to ItemState.
        /// </summary>
        public Lazy<ItemState> LazyCodeState = new Lazy<ItemState>();
        public Lazy<ItemState> SecureStoreState = new Lazy<ItemState>();

        /// <summary>
        /// Flags read through conversion to bool, with Getters that prompt the tester; some methods
        /// assign Value directly instead, for activation and profile existence.
        /// </summary>
        public Lazy<bool> IsActivationOk = new Lazy<bool>();
        public Lazy<bool> IsNetworkError = new Lazy<bool>();
        public Lazy<bool> IsProfileExistsInCloud = new Lazy<bool>();
        public Lazy<bool> IsUserAlreadyExists = new Lazy<bool>() { StoreFirst = false };

        /// <summary>
        /// Starts as a fixed test user; RegRegisterUser replaces it, and CreateTresor makes it the
        /// owner of each new tresor.
        /// </summary>
        public User CurrentUser = new User() { Email = "test@company.example", Name = "test user" };
        public SafeObservable<Tresor> Tresors = new SafeObservable<Tresor>();

        /// <summary>
        /// Returned by GetUserStatus when no check fails; it holds the enum's default value unless
        /// a test sets it.
        /// </summary>
        public Zenlavo.Facade.UserStatus DefaultUserStatus;

        public FakeFacade ()
        {
            LazyCodeState.Getter = () => { return GetItemState("Lazy code"); };
            SecureStoreState.Getter = () => { return GetItemState("Secure store"); };

            IsActivationOk.Getter = () => { return GetBool("Is user's email activated?"); };
            // Inverted: answering Yes (connection OK) means no network error.
            IsNetworkError.Getter = () => { return !GetBool("Is the internet connection OK?"); };
            IsProfileExistsInCloud.Getter = () => { return GetBool("Does profile data exist in cloud?"); };
            IsUserAlreadyExists.Getter = () => { return GetBool("Is user already exists?"); };

            // Fills a missing TresorUri with a fake URI ending in eight random hex digits and a
            // missing CloudName with "fake". Values already set are kept, and isAttached is never
            // checked.
            Tresors.AutoAttachDetach(delegate(Tresor x, bool isAttached)
            {
                if (x.TresorUri == null)
                    x.TresorUri = "fake://groupinfo_" + GuiTools.GetRandomHexNumber(8);
                if (x.CloudName == null)
                    x.CloudName = "fake";
            });
        }

        /// <summary>
        /// Per-name byte blobs for the Rp and Lp additional-data calls, kept only in memory; RpSave
        /// and LpSave do nothing with them.
        /// </summary>
        private Dictionary<String, Byte[]> RpAddData = new Dictionary<string, byte[]>();
        private Dictionary<String, Byte[]> LpAddData = new Dictionary<string, byte[]>();

        #region IFacade Members

        #region Callbacks

        public event FacadeDelegates.FileStatusCallbackDelegate FileStatusCallback;

        public event FacadeDelegates.RefreshItemsCallbackDelegate RefreshItemsCallback;

        public event FacadeDelegates.LocalStateChangedCallbackDelegate LocalStateChangedCallback;

        public event FacadeDelegates.VersionStatusCallbackDelegate VersionStatusCallback;

        #endregion

        #region CheckClient

        /// <summary>
        /// Always Supported, so version checks in the GUI pass.
        /// </summary>
        public VersionStatus GetVersionStatus()
        {
            return VersionStatus.Supported;
        }

        /// <summary>
        /// Maps the tester's lazy-code answer: NotExists gives null, and Bad or Good give the
        /// matching fixed invite data.
        /// </summary>
        public LazyInviteData GetLazyInviteData()
        {
            switch ((ItemState)LazyCodeState)
            {
                case ItemState.NotExists:
                    return null;
                case ItemState.Bad:
                    return BadLazyInviteData;
                case ItemState.Good:
                    return GoodLazyInviteData;
                default:
                    break;
            }
            return null;
        }

        public string GetPromotionCode()
        {
            return null;
        }

        /// <summary>
        /// Returns null when the store is reported as absent; otherwise builds a new record with
        /// the good or bad key and the current user's email.
        /// </summary>
        public SecureStoreData GetSecureStoreData()
        {
            if ((ItemState)SecureStoreState == ItemState.NotExists)
                return null;
            else
                return new SecureStoreData()
                {
                    MasterKey = (ItemState)SecureStoreState == ItemState.Good ? GoodMasterKey : BadMasterKey,
                    UserEmail = CurrentUser.Email
                };
        }

        /// <summary>
        /// Sets the stored state to NotExists, so GetSecureStoreData returns null while that value
        /// holds.
        /// </summary>
        public void DeleteSecureStoreData()
        {
            SecureStoreState.Value = ItemState.NotExists;
        }

        #endregion

        #region Load

        public Zenlavo.Facade.UserStatus RpLoadWithMasterKey(string profilePath, byte[] masterKey)
        {
            if (masterKey != GoodMasterKey)
                return Zenlavo.Facade.UserStatus.InvalidMasterKey;
            else
                return GetUserStatus();
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: a missing cloud profile gives
        /// Deleted (skipped when profileExistsCheck is false), then an unactivated email gives
        /// Unverified, then a network error gives NetworkError, otherwise DefaultUserStatus.
        /// Example: with the profile present, the email not activated and the network down, the
        /// result is Unverified, because activation is checked before the network.
        /// </summary>
        protected Zenlavo.Facade.UserStatus GetUserStatus(bool profileExistsCheck = true)
        {
            if (profileExistsCheck && !IsProfileExistsInCloud)
                return Zenlavo.Facade.UserStatus.Deleted;

            if (!IsActivationOk)
                return Zenlavo.Facade.UserStatus.Unverified;

            if (IsNetworkError)
                return Zenlavo.Facade.UserStatus.NetworkError;

            return DefaultUserStatus;
        }

        public Zenlavo.Facade.UserStatus RpLoadWithPassword(string profilePath, string userEmail, SecureString password)
        {
            // The marshaler exposes the SecureString as a plain string for the comparison and is
            // disposed when the using block ends.
            using (var marshaler = new SecureStringToStringMarshaler(password))
            {
                if (marshaler.String != GoodPassword)
                    return Zenlavo.Facade.UserStatus.InvalidPassword;
                else
                    return GetUserStatus();
            }
        }

        #endregion

        #region RegProcess

        /// <summary>
        /// Simulates key generation by blocking the calling thread for 1.5 seconds, then marks the
        /// private key as existing.
        /// </summary>
        public void RpPreGenUserSignKey(Zenlavo.Facade.KeyType keyType)
        {
            IsInitInProgress = true;
            Thread.Sleep(1500);
            IsPrivateKeyExists = true;
            IsInitInProgress = false;
        }

        #endregion

        #region Info

        /// <summary>
        /// Each Rp info getter returns null when the tester says no cloud profile exists; otherwise
        /// it returns the good key or data from CurrentUser.
        /// </summary>
        public byte[] RpGetMasterKey()
        {
            if (!IsProfileExistsInCloud)
                return null;
            else
                return GoodMasterKey;
        }

        public string RpGetUsername()
        {
            if (!IsProfileExistsInCloud)
                return null;
            else
                return CurrentUser.Name;
        }

        public string RpGetUserFirstname()
        {
            if (!IsProfileExistsInCloud)
                return null;
            else
                return CurrentUser.Name;
        }

        public string RpGetUserLastname()
        {
            if (!IsProfileExistsInCloud)
                return null;
            else
                return CurrentUser.Name;
        }

        public string RpGetUserEmail()
        {
            if (!IsProfileExistsInCloud)
                return null;
            else
                return CurrentUser.Email;
        }
 
        #endregion

        #region CloudAccount

        public Zenlavo.Facade.UserStatus RpSetCloudCredentials(string cloudName, CloudCredentialType credType, string credData)
        {
            return GetUserStatus();
        }

        #endregion

        #region Refresh

        public void RpRefresh()
        {
        }

        #endregion

        #region Verify

        public Zenlavo.Facade.UserStatus RegVerifyResend()
        {
            return GetUserStatus();
        }

        /// <summary>
        /// Only the code "Good" (GoodLazyInviteData.Code) activates the user; any other code
        /// changes nothing before the status is recomputed.
        /// </summary>
        public Zenlavo.Facade.UserStatus RegVerifyCode(string verifyCode)
        {
            if (verifyCode == GoodLazyInviteData.Code)
                IsActivationOk.Value = true;

            return GetUserStatus();
        }

        public Zenlavo.Facade.UserStatus RegVerifyCheck(SecureString password)
        {
            using (var marshaler = new SecureStringToStringMarshaler(password))
            {
                if (marshaler.String != GoodPassword)
                    return Zenlavo.Facade.UserStatus.InvalidPassword;
                else
                    return GetUserStatus();
            }
        }

        #endregion

        #region Register

        /// <summary>
        /// Steps run in order: the private-key check throws first, then a one-second blocking
        /// delay, then the existing-user question. After that it replaces CurrentUser with "first
        /// last", activates the user when the invitation id is "Good", and stores the given
        /// password as GoodPassword. The final status skips the cloud-profile check, so a fresh
        /// registration is never reported as Deleted.
        /// </summary>
        public Zenlavo.Facade.UserStatus RegRegisterUser(string profilePath, string userEmail, SecureString password, string firstName, string lastName, string invitationId)
        {
            if (!IsPrivateKeyExists)
                throw new Exception("Private key does not exist!");

            Thread.Sleep(1000);

            if (IsUserAlreadyExists)
                return Zenlavo.Facade.UserStatus.InvalidPassword;
            
            CurrentUser = new User() { Email = userEmail, Name = firstName + " " + lastName };

            if (invitationId == GoodLazyInviteData.Code)
                IsActivationOk.Value = true;

            using (var marshaler = new SecureStringToStringMarshaler(password))
                GoodPassword = marshaler.String;

            return GetUserStatus(false);
        }

        #endregion

        #region Delete

        /// <summary>
        /// Ignores userEmail; marking the profile absent makes GetUserStatus return Deleted and
        /// makes the Rp info getters return null.
        /// </summary>
        public Zenlavo.Facade.UserStatus RegDeleteUser(string userEmail)
        {
            IsProfileExistsInCloud.Value = false;
            return GetUserStatus();
        }

        #endregion

        #region RP_Additional

        /// <summary>
        /// Returns null for a name that was never set or has been deleted.
        /// </summary>
        public byte[] RpGetAdditionalData(string name)
        {
            return RpAddData.GetValueOrDefault(name, null);
        }

        public void RpSetAdditionalData(string name, byte[] value)
        {
            // Indexer assignment adds or overwrites, so after repeated sets only the last value is
            // kept.
            RpAddData[name] = value;
        }

        public void RpDeleteAdditionalData(string name)
        {
            // Removing a name that is absent does nothing.
            RpAddData.Remove(name);
        }
 
        public void RpSave()
        {
        }

        #endregion

        #region LP_Additional

        public byte[] LpGetAdditionalData(string name)
        {
            return LpAddData.GetValueOrDefault(name, null);
        }

        public void LpSetAdditionalData(string name, byte[] value)
        {
            LpAddData[name] = value;
        }

        public void LpDeleteAdditionalData(string name)
        {
            LpAddData.Remove(name);
        }

        public void LpSave()
        {
        }

        #endregion

        #region SecureStore

        /// <summary>
        /// The passed data is not stored; the state becomes Good, so GetSecureStoreData then
        /// returns GoodMasterKey with CurrentUser's email.
        /// </summary>
        public void SetSecureStoreData(SecureStoreData data)
        {
            SecureStoreState.Value = ItemState.Good;
        }

        #endregion

        #region LP

        public void LpInit(string profilePath)
        {
        }

        #endregion

        #region Core init

        /// <summary>
        /// Ignores every argument and reports Inited.
        /// </summary>
        public Zenlavo.Facade.CoreState CoreInit(string profileDir, bool doLogNormalEvents, string regServerHostName = "", string storageServerHostName = "", byte[] zenlavoRootCA = null, byte[] zenlavoRegCA = null, byte[] zenlavoSSLCerts = null)
        {
            return Zenlavo.Facade.CoreState.Inited;
        }

        public Zenlavo.Facade.CoreState CoreDispose()
        {
            return Zenlavo.Facade.CoreState.Disposed;
        }

        #endregion

        #region GetCloudInfo

        public CloudData [] GetCloudInfo()
        {
            // Sizes use binary units: MegaByte = 1,048,576 and GigaByte = 1,073,741,824, so
            // MaxBytes is 5,368,709,120 and UsedBytes is 2540 × 1,048,576 = 2,663,383,040, just
            // under half the quota.
            ulong MegaByte = 1024 * 1024;
            ulong GigaByte = 1024 * MegaByte;

            return new CloudData[] { 
                new CloudData()
                { 
                    CloudName = "azure",
                    MaxBytes = GigaByte * 5,
                    UsedBytes = MegaByte * 2540,
                    Username = "cloud.user@company.example"
                }
            };
        }

        public CloudPerfStat GetCloudPerfStat(bool reset = false)
        {
            return new CloudPerfStat();
        }

        #endregion

        #region Tresors

        /// <summary>
        /// Returns a separate array, so later changes to the Tresors collection do not alter it.
        /// </summary>
        public TresorBase[] GetGroups()
        {
            return Tresors.ToArray();
        }

        /// <summary>
        /// TresorUri is not set here, so the returned URI is non-null only if something assigns it
        /// during Add, such as the delegate registered in the constructor. The current user becomes
        /// the only member, with the Owner role.
        /// </summary>
        public string CreateTresor(string groupName, string cloudName)
        {
            var group = new Tresor()
            {
                Name = groupName,
                CloudName = cloudName,
                TresorUserStates = {
                    new TresorUserState()
                    {
                        User = CurrentUser,
                        Role = UserRole.Owner
                    }
                }
            };
            Tresors.Add(group);
            return group.TresorUri;
        }

        public void UnmountTresor(string groupUri)
        {
            // Single throws if no tresor or more than one tresor has this URI; otherwise LocalPath
            // is set to null.
            Tresors.Single(x => x.TresorUri == groupUri).LocalPath = null;
        }

        public void MountTresor(string groupUri, string path)
        {
            // Same lookup rule as UnmountTresor: exactly one match, or an exception.
            Tresors.Single(x => x.TresorUri == groupUri).LocalPath = path;
        }

        #endregion

        #region Users

        public User[] GetUsers()
        {
            // Flattens the members of all tresors, groups them by email and keeps the first User
            // in each group. A user who belongs to three tresors appears once, in first-seen
            // order.
            return Tresors.SelectMany(tresor => tresor.TresorUserStates).Select(x => x.User).GroupBy(x => x.Email).Select(x => x.First()).ToArray();
        } 

        #endregion

        #region Sync

        public void RefreshGroup(string groupUri)
        {
        }

        /// <summary>
        /// Pull, Push and PushHints transfer nothing; they block the caller for 2.5, 2.5 and 5
        /// seconds, and both push calls return false.
        /// </summary>
        public void Pull(string localPath, int depth)
        {
            Thread.Sleep(2500);
        }

        public bool Push(string localPath, int depth)
        {
            Thread.Sleep(2500);
            return false;
        }

        public bool PushHints(string localPath)
        {
            Thread.Sleep(5000);
            return false;
        }

        public void AddPushHint(string [] hints)
        {
        }

        #endregion

        #region Sharing

        /// <summary>
        /// Returns false when no tresor has the URI or no member has the permission's email;
        /// otherwise it sets the role of the first matching member.
        /// </summary>
        public bool ChangePermission(string tresorUri, UserPermission permission)
        {
            var tresor = Tresors.FirstOrDefault(x => x.TresorUri == tresorUri);
            if (tresor == null)
                return false;
            var observable = tresor.TresorUserStates;
            var item = observable.FirstOrDefault(x => x.User.Email == permission.Email);
            if (item == null)
                return false;
            item.Role = permission.UserRole;
            return true;
        }

        /// <summary>
        /// The pairing password is ignored, and the new member gets a User with only Email set.
        /// Inviting the same email twice adds two entries, though GetUsers still lists it once.
        /// </summary>
        public bool InviteUser(string tresorUri, UserPermission permission, SecureString pairingPassword)
        {
            var tresor = Tresors.FirstOrDefault(x => x.TresorUri == tresorUri);
            if (tresor == null)
                return false;
            tresor.TresorUserStates.Add(new TresorUserState()
            {
                User = new User() { Email = permission.Email },
                Role = permission.UserRole
            });
            return true;
        }

        /// <summary>
        /// Removes only the first member whose email matches; returns false when the tresor or the
        /// member is not found.
        /// </summary>
        public bool RemoveUser(string tresorUri, string userEmail)
        {
            var tresor = Tresors.FirstOrDefault(x => x.TresorUri == tresorUri);
            if (tresor == null)
                return false;
            var observable = tresor.TresorUserStates;
            var item = observable.FirstOrDefault(x => x.User.Email == userEmail);
            if (item == null)
                return false;
            observable.Remove(item);
            return true;
        }

        /// <summary>
        /// Always reports that no network error happened.
        /// </summary>
        public HandleMessagesResult HandleMessages()
        {
            return new HandleMessagesResult() { NetworkErrorHappened = false };
        }

        #endregion

        #region Misc

        /// <summary>
        /// Returns false when no tresor matches; otherwise removes the first match from the
        /// collection.
        /// </summary>
        public bool DeleteTresor(string tresorUri)
        {
            var tresor = Tresors.FirstOrDefault(x => x.TresorUri == tresorUri);
            if (tresor == null)
                return false;
            Tresors.Remove(tresor);
            return true;
        }

        /// <summary>
        /// Uses RpGetUserEmail, which is null when the tester says no cloud profile exists; in that
        /// case only a member whose email is also null would be removed. The result of RemoveUser
        /// is discarded.
        /// </summary>
        public void LeaveTresor(string tresorUri)
        {
            RemoveUser(tresorUri, RpGetUserEmail());
        }

        #endregion

        #region ShareRequest

        /// <summary>
        /// Builds a new array with the same two fixed requests on every call; they differ only in
        /// InviterName, the second being one long word.
        /// </summary>
        public ShareRequest[] GetShareRequests()
        {
            var requests = new ShareRequest [] 
            {
                new ShareRequest() 
                {
                    TresorName = "Work stuff",
                    InviterName = "Sam Example",
                    TresorInfo = "2,5 GB / 3 USERS",
                    InviterEmail = "inviter@mail.example",
                    InviteeRole = UserRole.Editor
                },
                new ShareRequest() 
                {
                    TresorName = "Work stuff",
                    InviterName = "MyNameIsVeryVeryVeryVeryVeryVeryVeryVeryLong",
                    TresorInfo = "2,5 GB / 3 USERS",
                    InviterEmail = "inviter@mail.example",
                    InviteeRole = UserRole.Editor
                } 
            };

            return requests;
        }

        /// <summary>
        /// Accepts any serial and password.
        /// </summary>
        public bool AcceptShareRequest(string handshakeSerial, SecureString password)
        {
            return true;
        }

        public void DeclineShareRequest(string handshakeSerial)
        {
        }

        #endregion 

        #region Pending
        public void RemovePendingTresor(string handshakeSerial)
        {
        }

        public void RemovePendingUser(string tresorUri, string userEmail)
        {
        }
        #endregion

        /// <summary>
        /// Shows the details in a message box; nothing is sent anywhere.
        /// </summary>
        public void SendErrorDetails(string errorDetails)
        {
            MessageBox.Show("SendErrorDetails: " + errorDetails);
        }

        public string GetVersionUniqueId()
        {
            return "";
        }

        public void InitGroups()
        {

        }
        #endregion
    }
}
