/*
 * Wraps the native core's flat functions as static .NET methods, grouped by area: startup and
 * callbacks, sync, groups and users, profiles, registration, clouds and statistics. Managed
 * arguments become native values through the object that AutoFreeManager.Get returns, and each
 * native call runs inside the using block that disposes that object. Results come back as integers
 * cast to enums, as integers where only 1 means success, or as native strings, arrays and structs
 * that are copied into managed objects and then passed to the matching free function. CoreInit
 * records success in IsInited and installs native callbacks that forward events to the public
 * static delegate fields.
 */
using System;
using System.Linq;
using System.Text;
using QualeDex;
using QualeDex.SimpleHLFacade;
using AutoConverter;
using JalteNix.Model;
using System.Security;
using JalteNix.Facade;
using JalteNix.Facade.FacadeDelegates;
using JalteNix;

namespace Zenlavo.Facade
{
    using Facade = QualeDex.Facade;

    public class ZenlavoManagedFacade
    {
        /// <summary>
        /// Shared by every method: each one that converts arguments calls Get once and disposes
        /// what it returns at the end of its using block.
        /// </summary>
        protected static AutoFreeManager AutoFreeManager = new AutoFreeManager();
        /// <summary>
        /// Set by CoreInit and cleared by CoreDispose, but only on the listed success states; any
        /// other result leaves it as it was.
        /// </summary>
        public static bool IsInited = false;

        /// <summary>
        /// The callbacks installed by InitCallbacks read these fields on every event. They can
        /// therefore be assigned or cleared at any time, before or after CoreInit, and while a
        /// field is null its events are dropped.
        /// </summary>
        public static FileStatusCallbackDelegate FileStatusCallback = null;
        public static RefreshItemsCallbackDelegate RefreshItemsCallback = null;
        public static LocalStateChangedCallbackDelegate LocalStateChangedCallback = null;
        public static VersionStatusCallbackDelegate VersionStatusCallback = null;

        /// <summary>
        /// Cached conversions that GetGroups and GetShareRequests pass to Select to turn each
        /// native struct into its managed model.
        /// </summary>
        static Func<tres_group_t, TresorBase> _TrGroupToTresorF = (x) => new TresorBase(x);
        static Func<tres_share_request_t, ShareRequest> _TrShareRequestToShareRequest = (x) => new ShareRequest(x);
        
        #region Core
        /// <summary>
        /// Initialize the core with a secure communication.
        /// </summary>
        /// <param name="profileDir">Directory for tresor profiles.</param>
        /// <param name="doLogNormalEvents">Set to true to log normal network communication.</param>
        /// <param name="regServerHostName">Registration server hostname. Leave it empty to use the default.</param>
        /// <param name="storageServerHostName">Storage server hostname. Leave it empty to use the default.</param>
        /// <param name="zenlavoRootCA">Array that points to the ASN.1 DER encoded Zenlavo root certificate</param>
        /// <param name="zenlavoRegCA">Array that points to the ASN.1 DER encoded Zenlavo registration certificate</param>
        /// <param name="zenlavoSSLCerts">Array that points to an S/Mime encoded buffer, which contains trusted certificates</param>
        /// <returns>Result of core initialization.</returns>
        public static CoreState CoreInit(string profileDir,
                                         bool doLogNormalEvents,
                                         string regServerHostName = "",
                                         string storageServerHostName = "",
                                         byte[] zenlavoRootCA = null,
                                         byte[] zenlavoRegCA = null,
                                         byte[] zenlavoSSLCerts = null)
        {
            CoreState result; 
            // Everything autoFree produces is used only by the native call inside this block. The
            // defaults, empty host names and null certificate arrays, go through autoFree.Convert
            // like any other argument, and doLogNormalEvents is sent as 1 or 0.
            using (var autoFree = AutoFreeManager.Get())
            {
                result = (CoreState)Facade.tres_core_init(autoFree.Convert(profileDir), doLogNormalEvents ? 1 : 0, autoFree.Convert(regServerHostName), autoFree.Convert(storageServerHostName), autoFree.Convert(zenlavoRootCA), autoFree.Convert(zenlavoRegCA), autoFree.Convert(zenlavoSSLCerts));
            }
            // Only Inited and AlreadyInited mark the core as ready; a failed result leaves
            // IsInited unchanged.
            if (result == CoreState.Inited || result == CoreState.AlreadyInited)
            {
                IsInited = true;
            }
            // Runs whatever the result, so tres_set_callbacks is called again on every CoreInit,
            // even a failed one.
            InitCallbacks();
            return result;
        }
        /// <summary>
        /// Dispose the core, free memory.
        /// </summary>
        /// <returns>Result of core disposal.</returns>
        public static CoreState CoreDispose()
        {
            CoreState result = (CoreState)Facade.tres_core_dispose();
            // Any other dispose result leaves IsInited as it was, so it can still read true
            // afterwards.
            if (result == CoreState.Disposed || result == CoreState.AlreadyDisposed)
            {
                IsInited = false;
            }
            return result;
        }

        /// <summary>
        /// These hold the delegates handed to tres_set_callbacks; each call of InitCallbacks
        /// replaces all four with new lambdas.
        /// </summary>
        static tres_cb_file_status_callback _fileStatusCb;
        static tres_cb_item_changed_callback _itemChangedCb;
        static tres_cb_local_state_changed_callback _localStateChangedCb;
        static tres_cb_version_status_callback _versionStatusCb;

        public static void InitCallbacks()
        {
            // The lambdas are kept in static fields, so they stay reachable for as long as the core
            // may call them.
            Facade.tres_set_callbacks(
                _fileStatusCb = (message, fileType, syncActionType, relPath, position, groupUriF, finished, isError) =>
                {
                    // Native flags become bools by comparison with 1, so finished = 1 gives true,
                    // while 0 or any other value such as 2 gives false. The type and action
                    // numbers are cast straight to the managed enums.
                    if (FileStatusCallback != null)
                    {
                        FileStatusCallback(
                            message.Convert(),
                            (FileType)fileType,
                            (SyncAction)syncActionType,
                            relPath.Convert(),
                            position,
                            groupUriF.Convert(),
                            finished == 1,
                            isError == 1);
                    }
                },
                _itemChangedCb = (itemChangedData) =>
                {
                    if (RefreshItemsCallback != null)
                    {
                        // The native change record is split into its type, cast to
                        // ChangedItemType, and its id, converted to a managed string.
                        RefreshItemsCallback((ChangedItemType)itemChangedData.type, itemChangedData.id.Convert());
                    }
                },
                _localStateChangedCb = (tresorUri, localState) =>
                {
                    if (LocalStateChangedCallback != null)
                    {
                        // The tresor URI is converted and the state number cast to
                        // TresorLocalStatus before the listener sees them.
                        LocalStateChangedCallback(tresorUri.Convert(), (TresorLocalStatus)localState);
                    }
                },
                _versionStatusCb = (versionStatus) =>
                {
                    if (VersionStatusCallback != null)
                    {
                        VersionStatusCallback((VersionStatus)versionStatus);
                    }
                }
                );
        }


        public static VersionStatus GetVersionStatus()
        {
            return (VersionStatus)Facade.tres_get_version_status();
        }
        #endregion

        #region Sync

        /// <summary>
        /// Push local changes to every group
        /// </summary>
        /// <param name="localPath">gets local changes only from this directory if set</param>
        /// <param name="depth">sync subdirs recursively if depth is greater than 0</param>
        /// <returns></returns>
        public static bool Push(string localPath, int depth = -1)
        {
            // A null path returns false without calling the core. Otherwise a trailing backslash
            // is added, so C:\Sync becomes C:\Sync\ while C:\Sync\ stays the same. Any native
            // result other than 1 maps to false.
            if (localPath == null) return false;
            if (!localPath.EndsWith("\\"))
                localPath += "\\";
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_push(autoFree.Convert(localPath), depth) == 1;
            }
        }

        public static void AddHints(string[] hints)
        {
            // The whole hints array is converted in one piece, and whatever the native call
            // returns is not read here.
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_add_push_hints(autoFree.Convert(hints));
            }
        }

        public static bool PushHints(string localPath)
        {
            // Unlike Push, a null path is not rejected: it skips the backslash step and goes to
            // the core as null. Only a native result of 1 counts as success.
            if (localPath != null)
            {
                if (!localPath.EndsWith("\\"))
                    localPath += "\\";
            }
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_push_hints(autoFree.Convert(localPath)) == 1;
            }
        }

        /// <summary>
        /// Pull remote changes to every mounted group
        /// </summary>
        /// <param name="localPath">syncs only the dir if set</param>
        /// <param name="depth">sync subdirs recursively if depth is greater than 0</param>
        /// <returns></returns>
        public static void Pull(string localPath, int depth = -1)
        {
            // A null path returns without calling the core. Callers get no result in either case,
            // since the native return value is not read.
            if (localPath == null) return;
            if (!localPath.EndsWith("\\"))
                localPath += "\\";
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_pull(autoFree.Convert(localPath), depth);
            }
        }
        #endregion
        #region Groups
        /// <summary>
        /// Create group
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="cloudName">the cloud where the group will be created. set "" for the primary cloud</param>
        /// <returns>the uri of the created group</returns>
        public static string CreateGroup(string groupName, string cloudName)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The returned native string is copied and freed by ConvertAndFree while the
                // argument scope is still open.
                return Facade.tres_create_group(autoFree.Convert(groupName), autoFree.Convert(cloudName)).ConvertAndFree();
            }
        }

        /// <summary>
        /// Returns the groups the current user is a member of.
        /// </summary>
        /// <returns></returns>
        public static TresorBase[] GetGroups()
        {
            var resF = Facade.tres_get_groups();
            // ToArray forces the lazy Select to build every TresorBase now, before
            // tres_free_group_array releases the native array the structs were read from;
            // returning the Select itself would defer that reading until after the free.
            var result = resF.itemsArray.ToStructureArray<tres_group_t>(resF.count).Select(_TrGroupToTresorF).ToArray();
            Facade.tres_free_group_array(resF);
            return result;
        }

        /// <summary>
        /// Return the pending share requests of the user.
        /// </summary>
        /// <returns></returns>
        public static ShareRequest[] GetShareRequests()
        {
            var resF = Facade.tres_get_share_requests();
            // Same order as GetGroups: the managed array is built in full, and only then is the
            // native share request array freed.
            var result = resF.itemsArray.ToStructureArray<tres_share_request_t>(resF.count).Select(_TrShareRequestToShareRequest).ToArray();
            Facade.tres_free_share_request_array(resF);
            return result;
        }

        /// <summary>
        /// Synchronize group members list with server.
        /// </summary>
        /// <param name="groupUri">URI of the group to be refreshed.</param>
        public static void RefreshGroup(string groupUri)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_refresh_group(autoFree.Convert(groupUri));
            }
        }

        /// <summary>
        /// Mount the specified group to the given local path.
        /// </summary>
        /// <param name="groupUri">URI of the group to be mounted.</param>
        /// <param name="localPath">Local path of the directory to use.</param>
        public static void MountGroup(string groupUri, string localPath)
        {
            // A null group URI returns without any native call. A null local path skips the
            // backslash step and is passed on as null, while for example D:\Box becomes D:\Box\.
            if (groupUri == null) return;
            if (localPath != null)
            {
                if (!localPath.EndsWith("\\"))
                    localPath += "\\";
            }
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_mount_group(autoFree.Convert(groupUri), autoFree.Convert(localPath));
            }
        }

        /// <summary>
        /// Unmount the specified group.
        /// </summary>
        /// <param name="groupUri">URI of the group to be unmounted.</param>
        public static void UnmountGroup(string groupUri)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_unmount_group(autoFree.Convert(groupUri));
            }
        }

        /// <summary>
        /// Return all the users of the specified group.
        /// </summary>
        /// <returns></returns>
        public static User[] GetUsers()
        {
            var resF = Facade.tres_get_users();
            // Each native user becomes a User through User.FromStruct, and ToArray finishes that
            // before the native user array is freed.
            var result = resF.itemsArray.ToStructureArray<tres_user_t>(resF.count).Select(User.FromStruct).ToArray();
            Facade.tres_free_user_array(resF);
            return result;
        }

        /// <summary>
        /// Return all the current user's friends.
        /// </summary>
        /// <returns></returns>
        public static string[] GetFriends()
        {
            var resF = Facade.tres_get_friends();
            // ConvertAndFree copies the native string array into a managed string[] and frees it,
            // so no further cleanup is needed here.
            return resF.ConvertAndFree();
        }

        public static bool InviteUser(string groupUri, UserPermission permission, SecureString pairingPassword)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The permission goes in as the struct built by ToStruct, which carries only Email
                // and UserRole, so IsPending plays no part. The struct is given to autoFree.Add,
                // and the pairing password is read from the SecureString only through
                // autoFree.Convert, both inside this block.
                return Facade.tres_invite_user(autoFree.Convert(groupUri),
                                       autoFree.Add(permission.ToStruct()),
                                       autoFree.Convert(pairingPassword)) == 1;
            }
        }

        public static bool RemoveUser(string groupUri, string userEmail)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_remove_user(autoFree.Convert(groupUri),
                                         autoFree.Convert(userEmail)) == 1;
            }
        }

        public static bool ChangePermission(string groupUri, UserPermission permission)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // Uses the same struct path as InviteUser; only a native 1 counts as success.
                return Facade.tres_change_permission(autoFree.Convert(groupUri),
                                              autoFree.Add(permission.ToStruct())) == 1;
            }
        }

        /// <summary>
        /// Unlike DeleteGroup, this gives the caller no result.
        /// </summary>
        public static void LeaveGroup(string groupUri)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_leave_group(autoFree.Convert(groupUri));
            }
        }

        public static bool DeleteGroup(string groupUri)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_delete_group(autoFree.Convert(groupUri)) == 1;
            }
        }
        #endregion
        #region CoreState

        public static HandleMessagesResult HandleMessages()
        {
            return Facade.tres_handle_messages().ToManaged();
        }
        #endregion

        #region RootProfile
        public static UserStatus RpLoadWithMasterKey(string profilePath, byte[] masterKey)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The native status number is cast to UserStatus as it is, so a value with no
                // named member passes through unchanged.
                return (UserStatus)Facade.tres_rp_load_with_masterkey(autoFree.Convert(profilePath), autoFree.Convert(masterKey));
            }
        }
        public static UserStatus RpLoadWithPassword(string profilePath, string userEmail, SecureString password)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The password is read from the SecureString only through autoFree.Convert, inside
                // this block.
                return (UserStatus)Facade.tres_rp_load_with_password(autoFree.Convert(profilePath), autoFree.Convert(userEmail), autoFree.Convert(password));
            }
        }

        public static void RpPreGenUserSignKey(KeyType keyType)
        {
            // The key type enum is sent as its raw number.
            Facade.tres_rp_pregen_usersignkey((uint)keyType);
        }


        public static byte[] RpGetMasterKey()
        {
            // Getters like this one convert no arguments, so they need no autoFree scope;
            // ConvertAndFree copies the native result and frees it.
            return Facade.tres_rp_get_masterkey().ConvertAndFree();
        }
        
        public static string RpGetUsername()
        {
            return Facade.tres_rp_get_username().ConvertAndFree();
        }

        public static string RpGetUserFirstname()
        {
            return Facade.tres_rp_get_userfirstname().ConvertAndFree();
        }

        public static string RpGetUserLastname()
        {
            return Facade.tres_rp_get_userlastname().ConvertAndFree();
        }

        public static string RpGetUserEmail()
        {
            return Facade.tres_rp_get_useremail().ConvertAndFree();
        }
        public static byte[] RpGetAdditionalData(string name)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The data is looked up by name, and the returned bytes are copied before the
                // native buffer is freed.
                return Facade.tres_rp_get_additionaldata(autoFree.Convert(name)).ConvertAndFree();
            }
        }
        
        public static void RpSetAdditionalData(string name, byte[] value)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_rp_set_additionaldata(autoFree.Convert(name), autoFree.Convert(value));
            }
        }

        public static void RpDeleteAdditionalData(string name)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_rp_delete_additionaldata(autoFree.Convert(name));
            }
        }

        public static void RpSave()
        {
            Facade.tres_rp_save();
        }
        #endregion

        #region CloudProfile
        public static UserStatus RpSetCloudCredentials(string cloudName, CloudCredentialType credType, string credData)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // credType is sent as its number, and credData goes through the same string
                // conversion as the cloud name.
                return (UserStatus)Facade.tres_rp_set_cloud_credentials(autoFree.Convert(cloudName), (uint)credType, (autoFree.Convert(credData)));
            }
        }

        public static void RpRefresh()
        {
            Facade.tres_rp_refresh();
        }
        #endregion
        #region Registration
        /// <summary>
        /// Resend verification code
        /// </summary>
        /// <returns>Registration verification result</returns>
        public static UserStatus RegVerifyResend()
        {
            return (UserStatus)Facade.tres_reg_verify_resend();
        }
        /// <summary>
        /// Check verification code
        /// </summary>
        /// <param name="verifyCode">Verification code</param>
        /// <returns>Registration verification result</returns>
        public static UserStatus RegVerifyCode(string verifyCode)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The code is sent as text and the native status is cast to UserStatus.
                return (UserStatus)Facade.tres_reg_verify_code(autoFree.Convert(verifyCode));
            }
        }
        /// <summary>
        /// Check for new password
        /// </summary>
        /// <param name="password">Password of new user</param>
        /// <returns>Registration verification result</returns>
        public static UserStatus RegVerifyCheck(SecureString password)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return (UserStatus)Facade.tres_reg_verify_check(autoFree.Convert(password));
            }
        }
        /// <summary>
        /// Register user on server
        /// </summary>
        /// <param name="profilePath">Path of profile</param>
        /// <param name="userEmail">E-mail account of user</param>
        /// <param name="password">Password of user</param>
        /// <param name="firstName">First name of user</param>
        /// <param name="lastName">Last name of user</param>
        /// <param name="invitationId">Identifier of invited user</param>
        /// <returns>Registration process result</returns>
        public static UserStatus RegRegisterUser(string profilePath,
                                                 string userEmail,
                                                 SecureString password,
                                                 string firstName,
                                                 string lastName,
                                                 string invitationId)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // Only the profile path goes through Utils.ProvidePath before conversion; the
                // other five values are converted as given.
                return (UserStatus)Facade.tres_reg_register_user(autoFree.Convert(Utils.ProvidePath(profilePath)),
                                                                 autoFree.Convert(userEmail),
                                                                 autoFree.Convert(password),
                                                                 autoFree.Convert(firstName),
                                                                 autoFree.Convert(lastName),
                                                                 autoFree.Convert(invitationId));
            }
        }

        /// <summary>
        /// Tries to delete the user from the server side (unconfirmed user)
        /// For unconfirmed users this call works and returns USER_OK
        /// For confirmed users this call always returns USER_DELETE_FAILED
        /// </summary>
        /// <param name="userEmail">E-mail of the user to delete</param>
        /// <returns>Status of user</returns>
        public static UserStatus RegDeleteUser(string userEmail)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return (UserStatus)Facade.tres_reg_delete_user(
                    autoFree.Convert(userEmail));
            }
        }
        #endregion

        #region LocalProfile
        public static void LpInit(string profilePath)
        {
            using (var autoFree = AutoFreeManager.Get())
            {               
                // As in RegRegisterUser, the path goes through Utils.ProvidePath before it is
                // converted.
                Facade.tres_lp_init(autoFree.Convert(Utils.ProvidePath(profilePath)));
            }
        }
        
        public static byte[] LpGetAdditionalData(string name)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_lp_get_additionaldata(autoFree.Convert(name)).ConvertAndFree();
            }
        }

        public static void LpSetAdditionalData(string name, byte[] value)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_lp_set_additionaldata(autoFree.Convert(name), autoFree.Convert(value));
            }
        }

        public static void LpDeleteAdditionalData(string name)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_lp_delete_additionaldata(autoFree.Convert(name));
            }
        }

        public static void LpSave()
        {
            Facade.tres_lp_save();
        }
        #endregion

        #region Cloud management
        public static CloudData[] GetCloudInfo()
        {
            var resF = Facade.tres_get_cloud_info();
            // Each cloud record is built in full inside the Select, including its AuthMethods
            // dictionary read from the nested native array, and ToArray makes that happen before
            // tres_free_cloud_array runs. ToDictionary keys by credential type and throws
            // ArgumentException if two methods of one cloud share a type.
            var result = resF.itemsArray.ToStructureArray<tres_cloud_t>(resF.count).Select(c => new CloudData()
            {
                CloudName = c.cloudName.Convert(),
                Username = c.userName.Convert(),
                UsedBytes = c.usedBytes,
                MaxBytes = c.maxBytes,
                PercentUsed = c.percentUsed,
                AuthMethods = c.authMethods.itemsArray.ToStructureArray<tres_cloud_auth_method_t>(c.authMethods.count).ToDictionary(x => (CloudCredentialType)x.type, x => x.data.Convert())
            }).ToArray();
            Facade.tres_free_cloud_array(resF);
            return result;
        }
        #endregion
        #region Test 
        public static string Test(string str)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                return Facade.tres_test(autoFree.Convert(str)).ConvertAndFree();
            }
        }
        #endregion



        public static bool AcceptShareRequest(string handshakeSerial, SecureString password)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The serial arrives as Base64 text and is decoded to bytes before conversion.
                // Invalid Base64 throws FormatException and a null serial throws
                // ArgumentNullException, both before the core is called. Success is a native 1.
                return Facade.tres_accept_share_request(autoFree.Convert(Convert.FromBase64String(handshakeSerial)), autoFree.Convert(password)) == 1;
            }
        }

        public static void DeclineShareRequest(string handshakeSerial)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // Uses the same Base64 decoding, with the same exceptions, as AcceptShareRequest.
                Facade.tres_decline_share_request(autoFree.Convert(Convert.FromBase64String(handshakeSerial)));
            }
        }

        public static void RemovePendingTresor(string handshakeSerial)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                // The serial is decoded from Base64 exactly as in AcceptShareRequest.
                Facade.tres_remove_pending_tresor(autoFree.Convert(Convert.FromBase64String(handshakeSerial)));
            }
        }

        public static void RemovePendingUser(string tresorUri, string userEmail)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_remove_pending_user(autoFree.Convert(tresorUri), autoFree.Convert(userEmail));
            }
        }

        public static void SendErrorDetails(string errorDetails)
        {
            using (var autoFree = AutoFreeManager.Get())
            {
                Facade.tres_send_error_details(autoFree.Convert(errorDetails));
            }
        }

        public static void InitGroups()
        {
            Facade.tres_init_groups();
        }

        public static CloudPerfStat GetCloudPerfStat(bool reset = false)
        {
            // reset is sent as 1 or 0, and the returned struct is copied field by field into a
            // managed CloudPerfStat.
            var statF = Facade.tres_get_cloud_perf_stat(reset ? 1 : 0);
            // Native times are seconds since 1970-01-01 UTC; for example 86400 gives 1970-01-02
            // 00:00 UTC.
            var startTimeN = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(statF.startTime);
            var endTimeN = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(statF.endTime);
            var stat = new CloudPerfStat()
            {
                UploadedFilesCountWoConflict = statF.uploadedFilesCountWoConflict,
                UploadedBytesWoConflict = statF.uploadedBytesWoConflict,
                EtagConflictCountBeforeUpload = statF.etagConflictCountBeforeUpload,
                EtagConflictCountAfterUpload = statF.etagConflictCountAfterUpload,
                EtagConflictedBytes = statF.etagConflictedBytes,
                DownloadedFilesCount = statF.downloadedFilesCount,
                DownloadedBytes = statF.downloadedBytes,
                CreatedFilesCount = statF.createdFilesCount,
                CreatedTresorsCount = statF.createdTresorsCount,
                NetworkErrorCount = statF.networkErrorCount,
                OverloadedErrorCount = statF.overloadedErrorCount,
                StartTimeNet = startTimeN,
                EndTimeNet = endTimeN,
                GetChangesCount = statF.getChangesCount,
                GoogleAPICallCount = statF.googleAPICallCount
            };
            // StartTimeNet is already UTC, so ToUniversalTime leaves it as it is, and Ticks counts
            // 100-nanosecond steps from 0001-01-01. A native start time of 0 therefore gives
            // 621355968000000000.
            stat.StartTime = stat.StartTimeNet.ToUniversalTime().Ticks;
            stat.EndTime = stat.EndTimeNet.ToUniversalTime().Ticks;
            return stat;
        }

        public static string GetVersionUniqueId()
        {
            return Facade.tres_get_version_uniqueid().Convert();
        }
    }
}
