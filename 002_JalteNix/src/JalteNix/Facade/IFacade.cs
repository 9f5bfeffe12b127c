/*
 * Declares what the GUI calls on the core. The calls are grouped by prefix: Lp, Core, Rp and Reg,
 * followed by calls for clouds, tresors, users, share requests and diagnostics. Notifications from
 * the core arrive through four events typed by FacadeDelegates.
 */
using System.Security;
using JalteNix.Facade.FacadeDelegates;
using JalteNix.Model;
using Zenlavo.Facade;

namespace JalteNix.Facade
{
    /// <summary>
    /// The local profile: settings kept per Windows user, outside any account.
    /// </summary>
    public interface ILpFacade
    {
        /// <summary>
        /// LpInit takes the profile path. The other Lp calls get, set or delete named byte arrays,
        /// and LpSave is a separate step.
        /// </summary>
        void LpInit(string profilePath);
        byte[] LpGetAdditionalData(string name);
        void LpSetAdditionalData(string name, byte[] value);
        void LpDeleteAdditionalData(string name);
        void LpSave();
    }

    /// <summary>
    /// Everything the GUI asks of the core; FacadeMethodWrapper is the real one, GuiTest.FakeFacade
    /// the developer one.
    /// </summary>
    public interface IFacade : ILpFacade
    {
        event FileStatusCallbackDelegate FileStatusCallback;
        event RefreshItemsCallbackDelegate RefreshItemsCallback;
        event LocalStateChangedCallbackDelegate LocalStateChangedCallback;
        event VersionStatusCallbackDelegate VersionStatusCallback;

        VersionStatus GetVersionStatus();
        LazyInviteData GetLazyInviteData();
        string GetPromotionCode();
        SecureStoreData GetSecureStoreData();
        void SetSecureStoreData(SecureStoreData data);
        void DeleteSecureStoreData();

        /// <summary>
        /// Only profileDir and doLogNormalEvents must be given. Host names default to empty strings
        /// and certificate bytes to null.
        /// </summary>
        CoreState CoreInit(string profileDir, bool doLogNormalEvents, string regServerHostName = "", string storageServerHostName = "", byte[] zenlavoRootCA = null, byte[] zenlavoRegCA = null, byte[] zenlavoSSLCerts = null);
        CoreState CoreDispose();

        /// <summary>
        /// The profile is loaded either from a master key or from an email and a SecureString
        /// password, and both calls return a UserStatus.
        /// </summary>
        UserStatus RpLoadWithMasterKey(string profilePath, byte[] masterKey);
        UserStatus RpLoadWithPassword(string profilePath, string userEmail, SecureString password);
        void RpPreGenUserSignKey(KeyType keyType);
        byte[] RpGetMasterKey();
        string RpGetUsername();
        string RpGetUserFirstname();
        string RpGetUserLastname();
        string RpGetUserEmail();
        UserStatus RpSetCloudCredentials(string cloudName, CloudCredentialType credType, string credData);
        void RpRefresh();
        /// <summary>
        /// Named byte-array storage like the Lp calls, but kept on this profile, with RpSave as its
        /// own step.
        /// </summary>
        byte[] RpGetAdditionalData(string name);
        void RpSetAdditionalData(string name, byte[] value);
        void RpDeleteAdditionalData(string name);
        void RpSave();

        UserStatus RegVerifyResend();
        UserStatus RegVerifyCode(string verifyCode);
        UserStatus RegVerifyCheck(SecureString password);
        UserStatus RegRegisterUser(string profilePath, string userEmail, SecureString password, string firstName, string lastName, string invitationId);
        UserStatus RegDeleteUser(string userEmail);

        CloudData[] GetCloudInfo();
        CloudPerfStat GetCloudPerfStat(bool reset = false);

        TresorBase[] GetGroups();
        string CreateTresor(string groupName, string cloudName);
        void MountTresor(string groupUri, string path);
        void UnmountTresor(string groupUri);
        User[] GetUsers();
        void RefreshGroup(string groupUri);
        /// <summary>
        /// Pull and Push take a local path and a depth. Push and PushHints report success as a
        /// bool, while Pull returns nothing.
        /// </summary>
        void Pull(string localPath, int depth);
        bool Push(string localPath, int depth);
        bool PushHints(string localPath);
        void AddPushHint(string[] hints);
        bool ChangePermission(string tresorUri, UserPermission permission);
        bool InviteUser(string tresorUri, UserPermission permission, SecureString pairingPassword);
        bool RemoveUser(string tresorUri, string userEmail);
        HandleMessagesResult HandleMessages();
        bool DeleteTresor(string tresorUri);
        void LeaveTresor(string tresorUri);

        /// <summary>
        /// Share requests are identified by a handshake serial, tresors by a URI string and users
        /// by email.
        /// </summary>
        ShareRequest[] GetShareRequests();
        bool AcceptShareRequest(string handshakeSerial, SecureString password);
        void DeclineShareRequest(string handshakeSerial);
        void RemovePendingTresor(string handshakeSerial);
        void RemovePendingUser(string tresorUri, string userEmail);

        void SendErrorDetails(string errorDetails);
        string GetVersionUniqueId();
        void InitGroups();
    }
}
