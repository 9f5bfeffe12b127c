/*
 * Defines two plain data holders, one for cloud information and one for cloud performance
 * counters, together with FacadeMethodWrapper, which implements IFacade. The wrapper's constructor
 * routes the four static callbacks of ZenlavoManagedFacade to its own events, and nearly every
 * method is a one-line pass-through, several of which rename group calls as tresor calls. Its own
 * logic covers two things. It reads invite and promotion data from the running executable's file
 * name. It keeps the stored login in a file: saving serializes, protects and writes in that order,
 * loading reads, unprotects and deserializes, and any failure while loading yields null.
 */
using System;
using System.Collections.Generic;
using JalteNix.Facade;

namespace Zenlavo.Facade
{
    /// <summary>
    /// Returned by GetCloudInfo. AuthMethods keys each credential string by its
    /// CloudCredentialType, so one cloud holds at most one entry per type.
    /// </summary>
    public class CloudData
    {
        public String CloudName;
        public String Username;
        public String Password;
        public UInt64 UsedBytes;
        public UInt64 MaxBytes;
        public float PercentUsed;
        public Dictionary<CloudCredentialType, String> AuthMethods;
    }

    /// <summary>
    /// Field names mirror tres_cloud_perf_stat_t, plus GetMessagesCount. The JsonIgnore members are
    /// left out of Newtonsoft.Json serialization.
    /// </summary>
    public class CloudPerfStat
    {
        public UInt64 UploadedFilesCountWoConflict;
        public UInt64 UploadedBytesWoConflict;
        public UInt64 EtagConflictCountBeforeUpload;
        public UInt64 EtagConflictCountAfterUpload;
        public UInt64 EtagConflictedBytes;
        public UInt64 DownloadedFilesCount;
        public UInt64 DownloadedBytes;
        public UInt64 CreatedFilesCount;
        public UInt64 CreatedTresorsCount;
        public UInt64 NetworkErrorCount;
        public UInt64 OverloadedErrorCount;
        public Int64 StartTime;
        public Int64 EndTime;
        public UInt64 GetMessagesCount;
        public UInt64 GetChangesCount;
        public UInt64 GoogleAPICallCount;
        /// <summary>
        /// This class never sets StartTimeNet or EndTimeNet from StartTime and EndTime. If they
        /// stay unassigned, both are default(DateTime) and TotalSec is 0.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DateTime StartTimeNet;
        [Newtonsoft.Json.JsonIgnore]
        public DateTime EndTimeNet;
        [Newtonsoft.Json.JsonIgnore]
        public int TotalSec
        {
            get
            {
                // The cast truncates toward zero, so 90.7 seconds gives 90, and an EndTimeNet
                // earlier than StartTimeNet gives a negative count.
                return (int)(EndTimeNet - StartTimeNet).TotalSeconds;
            }
        }
    }

}

namespace Zenlavo.Facade
{
    using System.IO;
    using System.Security;
    using JalteNix;
    using JalteNix.Facade.FacadeDelegates;
    using JalteNix.Model;
    using MiraVo;
    using MiraVo.FileSystem;

    /// <summary>
    /// The program's IFacade: hands every call to the static ZenlavoManagedFacade and raises the
    /// core's callbacks as events. The stored login (SecureStoreData) is a file beside the
    /// profiles, protected for the Windows user with ProtectedDataUtils.
    /// </summary>
    public class FacadeMethodWrapper : IFacade
    {
        /// <summary>
        /// Read before any profile is loaded, so it sits beside the profiles.
        /// </summary>
        static string SecureStorePath { get { return GuiTools.ProfilesDirectory + "securestore.dat"; } }

        /// <summary>
        /// Each event is raised from the matching ZenlavoManagedFacade callback assigned in the
        /// constructor.
        /// </summary>
        public event FileStatusCallbackDelegate FileStatusCallback;
        public event RefreshItemsCallbackDelegate RefreshItemsCallback;
        public event LocalStateChangedCallbackDelegate LocalStateChangedCallback;
        public event VersionStatusCallbackDelegate VersionStatusCallback;

        public FacadeMethodWrapper()
        {
            // The lambdas read the event fields when they run, not when they are assigned, so
            // handlers subscribed after construction are still reached. With no subscriber, ?.
            // turns the call into a no-op. These targets are static members, so a second wrapper's
            // constructor assigns them again for its own events.
            ZenlavoManagedFacade.FileStatusCallback = (message, fileType, syncAction, relPath, position, groupUri, finished, isError) =>
                FileStatusCallback?.Invoke(message, fileType, syncAction, relPath, position, groupUri, finished, isError);
            ZenlavoManagedFacade.RefreshItemsCallback = (type, id) => RefreshItemsCallback?.Invoke(type, id);
            ZenlavoManagedFacade.LocalStateChangedCallback = (uri, state) => LocalStateChangedCallback?.Invoke(uri, state);
            ZenlavoManagedFacade.VersionStatusCallback = status => VersionStatusCallback?.Invoke(status);
        }

        public VersionStatus GetVersionStatus() { return ZenlavoManagedFacade.GetVersionStatus(); }

        /// <summary>
        /// The installer's file name carries the invite: the running exe's name is read.
        /// </summary>
        public LazyInviteData GetLazyInviteData()
        {
            // Path.GetFileName drops the directory part, so the folder the executable runs from
            // has no effect on the result.
            return GuiTools.GetLazyInviteDataFromFilename(Path.GetFileName(Ctx.Env.CurrentExePath));
        }

        /// <summary>
        /// A promotion code comes the same way, from an installer name without an e-mail.
        /// </summary>
        public string GetPromotionCode()
        {
            // Invite data takes precedence: whenever the default parse yields any invite data, no
            // promotion code is returned.
            if (GetLazyInviteData() != null) return null;
            // Only then is the name parsed again, with false as the second argument, and the Code
            // of that result is returned. A null parse gives null.
            var data = GuiTools.GetLazyInviteDataFromFilename(Path.GetFileName(Ctx.Env.CurrentExePath), false);
            return data == null ? null : data.Code;
        }

        public SecureStoreData GetSecureStoreData()
        {
            // A missing file and an unreadable file both yield null, but only the unreadable case
            // is logged.
            if (!Ctx.Fs.FileExists(SecureStorePath)) return null;
            // One that cannot be read (protected for another Windows user, or damaged) is none.
            try
            {
                // Undoes SetSecureStoreData step by step in reverse order. An exception from
                // reading, unprotecting or deserializing is caught below.
                return Utils.Deserialize<SecureStoreData>(ProtectedDataUtils.Unprotect(Ctx.Fs.ReadAllBytes(SecureStorePath)));
            }
            catch (Exception ex)
            {
                Ctx.Log.WriteLine("The stored login cannot be read: " + ex.Message);
                return null;
            }
        }

        public void SetSecureStoreData(SecureStoreData data)
        {
            // SecureStorePath appends the file name directly to ProfilesDirectory, so that
            // directory string must end with a separator.
            Ctx.Fs.WriteAllBytes(SecureStorePath, ProtectedDataUtils.Protect(Utils.Serialize(data)));
        }

        public void DeleteSecureStoreData()
        {
            // The existence check means that a call with no stored login does nothing.
            if (Ctx.Fs.FileExists(SecureStorePath)) Ctx.Fs.Delete(SecureStorePath);
        }

        /// <summary>
        /// Optional arguments pass through unchanged, so a caller that omits them sends empty host
        /// names and null certificate arrays on to ZenlavoManagedFacade.CoreInit.
        /// </summary>
        public CoreState CoreInit(string profileDir, bool doLogNormalEvents, string regServerHostName = "", string storageServerHostName = "", byte[] zenlavoRootCA = null, byte[] zenlavoRegCA = null, byte[] zenlavoSSLCerts = null)
        {
            return ZenlavoManagedFacade.CoreInit(profileDir, doLogNormalEvents, regServerHostName, storageServerHostName, zenlavoRootCA, zenlavoRegCA, zenlavoSSLCerts);
        }

        public CoreState CoreDispose() { return ZenlavoManagedFacade.CoreDispose(); }

        public UserStatus RpLoadWithMasterKey(string profilePath, byte[] masterKey) { return ZenlavoManagedFacade.RpLoadWithMasterKey(profilePath, masterKey); }
        /// <summary>
        /// Passwords stay SecureString as far as ZenlavoManagedFacade, while the matching native
        /// imports take a tres_passwordstring_t.
        /// </summary>
        public UserStatus RpLoadWithPassword(string profilePath, string userEmail, SecureString password) { return ZenlavoManagedFacade.RpLoadWithPassword(profilePath, userEmail, password); }
        public void RpPreGenUserSignKey(KeyType keyType) { ZenlavoManagedFacade.RpPreGenUserSignKey(keyType); }
        public byte[] RpGetMasterKey() { return ZenlavoManagedFacade.RpGetMasterKey(); }
        public string RpGetUsername() { return ZenlavoManagedFacade.RpGetUsername(); }
        public string RpGetUserFirstname() { return ZenlavoManagedFacade.RpGetUserFirstname(); }
        public string RpGetUserLastname() { return ZenlavoManagedFacade.RpGetUserLastname(); }
        public string RpGetUserEmail() { return ZenlavoManagedFacade.RpGetUserEmail(); }
        public UserStatus RpSetCloudCredentials(string cloudName, CloudCredentialType credType, string credData) { return ZenlavoManagedFacade.RpSetCloudCredentials(cloudName, credType, credData); }
        public void RpRefresh() { ZenlavoManagedFacade.RpRefresh(); }
        public byte[] RpGetAdditionalData(string name) { return ZenlavoManagedFacade.RpGetAdditionalData(name); }
        public void RpSetAdditionalData(string name, byte[] value) { ZenlavoManagedFacade.RpSetAdditionalData(name, value); }
        public void RpDeleteAdditionalData(string name) { ZenlavoManagedFacade.RpDeleteAdditionalData(name); }
        public void RpSave() { ZenlavoManagedFacade.RpSave(); }

        public UserStatus RegVerifyResend() { return ZenlavoManagedFacade.RegVerifyResend(); }
        public UserStatus RegVerifyCode(string verifyCode) { return ZenlavoManagedFacade.RegVerifyCode(verifyCode); }
        public UserStatus RegVerifyCheck(SecureString password) { return ZenlavoManagedFacade.RegVerifyCheck(password); }
        public UserStatus RegRegisterUser(string profilePath, string userEmail, SecureString password, string firstName, string lastName, string invitationId) { return ZenlavoManagedFacade.RegRegisterUser(profilePath, userEmail, password, firstName, lastName, invitationId); }
        public UserStatus RegDeleteUser(string userEmail) { return ZenlavoManagedFacade.RegDeleteUser(userEmail); }

        public CloudData[] GetCloudInfo() { return ZenlavoManagedFacade.GetCloudInfo(); }
        public CloudPerfStat GetCloudPerfStat(bool reset = false) { return ZenlavoManagedFacade.GetCloudPerfStat(reset); }

        public TresorBase[] GetGroups() { return ZenlavoManagedFacade.GetGroups(); }
        /// <summary>
        /// IFacade names tresors where ZenlavoManagedFacade names groups. CreateTresor,
        /// MountTresor, UnmountTresor, DeleteTresor and LeaveTresor map to the Group calls, and
        /// CreateTresor returns the string produced by CreateGroup.
        /// </summary>
        public string CreateTresor(string groupName, string cloudName) { return ZenlavoManagedFacade.CreateGroup(groupName, cloudName); }
        public void MountTresor(string groupUri, string path) { ZenlavoManagedFacade.MountGroup(groupUri, path); }
        public void UnmountTresor(string groupUri) { ZenlavoManagedFacade.UnmountGroup(groupUri); }
        public User[] GetUsers() { return ZenlavoManagedFacade.GetUsers(); }
        public void RefreshGroup(string groupUri) { ZenlavoManagedFacade.RefreshGroup(groupUri); }
        public void Pull(string localPath, int depth) { ZenlavoManagedFacade.Pull(localPath, depth); }
        /// <summary>
        /// Push and PushHints return bool while Pull returns nothing, in line with the native Int32
        /// and void results.
        /// </summary>
        public bool Push(string localPath, int depth) { return ZenlavoManagedFacade.Push(localPath, depth); }
        public bool PushHints(string localPath) { return ZenlavoManagedFacade.PushHints(localPath); }
        /// <summary>
        /// The names differ here: AddPushHint calls AddHints.
        /// </summary>
        public void AddPushHint(string[] hints) { ZenlavoManagedFacade.AddHints(hints); }
        public bool ChangePermission(string tresorUri, UserPermission permission) { return ZenlavoManagedFacade.ChangePermission(tresorUri, permission); }
        public bool InviteUser(string tresorUri, UserPermission permission, SecureString pairingPassword) { return ZenlavoManagedFacade.InviteUser(tresorUri, permission, pairingPassword); }
        public bool RemoveUser(string tresorUri, string userEmail) { return ZenlavoManagedFacade.RemoveUser(tresorUri, userEmail); }
        public HandleMessagesResult HandleMessages() { return ZenlavoManagedFacade.HandleMessages(); }
        public bool DeleteTresor(string tresorUri) { return ZenlavoManagedFacade.DeleteGroup(tresorUri); }
        public void LeaveTresor(string tresorUri) { ZenlavoManagedFacade.LeaveGroup(tresorUri); }

        public ShareRequest[] GetShareRequests() { return ZenlavoManagedFacade.GetShareRequests(); }
        /// <summary>
        /// Handshake serials are strings at this level, while the native imports take a
        /// tres_bytearray_t. The conversion between the two happens outside this class.
        /// </summary>
        public bool AcceptShareRequest(string handshakeSerial, SecureString password) { return ZenlavoManagedFacade.AcceptShareRequest(handshakeSerial, password); }
        public void DeclineShareRequest(string handshakeSerial) { ZenlavoManagedFacade.DeclineShareRequest(handshakeSerial); }
        public void RemovePendingTresor(string handshakeSerial) { ZenlavoManagedFacade.RemovePendingTresor(handshakeSerial); }
        public void RemovePendingUser(string tresorUri, string userEmail) { ZenlavoManagedFacade.RemovePendingUser(tresorUri, userEmail); }

        public void SendErrorDetails(string errorDetails) { ZenlavoManagedFacade.SendErrorDetails(errorDetails); }
        public string GetVersionUniqueId() { return ZenlavoManagedFacade.GetVersionUniqueId(); }
        public void InitGroups() { ZenlavoManagedFacade.InitGroups(); }

        /// <summary>
        /// The local-profile calls mirror the Rp additional-data set, with LpSave as the
        /// counterpart of RpSave.
        /// </summary>
        public void LpInit(string profilePath) { ZenlavoManagedFacade.LpInit(profilePath); }
        public byte[] LpGetAdditionalData(string name) { return ZenlavoManagedFacade.LpGetAdditionalData(name); }
        public void LpSetAdditionalData(string name, byte[] value) { ZenlavoManagedFacade.LpSetAdditionalData(name, value); }
        public void LpDeleteAdditionalData(string name) { ZenlavoManagedFacade.LpDeleteAdditionalData(name); }
        public void LpSave() { ZenlavoManagedFacade.LpSave(); }
    }
}
