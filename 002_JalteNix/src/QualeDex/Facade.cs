/*
 * Declares the entry points of one native library as static extern methods, all bound with the
 * cdecl calling convention and grouped into core setup, callbacks, group and sharing operations,
 * profile storage, registration, cloud queries and memory release. Text, byte buffers and lists
 * cross the boundary as the count-and-pointer structs of FacadeStructs.cs, and callbacks cross as
 * delegates marshaled to function pointers. Each native result type that carries pointers has a
 * matching tres_free_* entry point that takes that same struct: strings, string arrays, byte
 * arrays, and group, user, cloud and share-request arrays. Integer results come back raw, and
 * callers in FacadeMethodWrapper see them as CoreState, UserStatus or bool.
 */
using System;
using System.Runtime.InteropServices;

namespace QualeDex
{
    /// <summary>
    /// Holds only a constant and static externs, so it carries no state of its own.
    /// </summary>
    public class Facade
    {
        /// <summary>
        /// The runtime looks for this file when an entry point is first called. Every import here
        /// uses the constant except tres_test, which repeats the name as a literal, so the two must
        /// be kept equal by hand.
        /// </summary>
        public const string FacadeDllName = "ZenlavoCore.dll";

        #region Core
        /// <summary>
        /// Takes the profile directory, a logging flag as an int, two server host names and three
        /// certificate buffers. The wrapper's CoreInit defaults the host names to empty strings and
        /// the buffers to null, and exposes the UInt32 result as a CoreState.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 tres_core_init(tres_wstring_t profileDir, int doLogNormalEvents,
            tres_wstring_t regServerHostName, tres_wstring_t storageServerHostName,
            tres_bytearray_t zenlavoRootCA, tres_bytearray_t zenlavoRegCA, tres_bytearray_t zenlavoSSLCerts);

        /// <summary>
        /// Counterpart to tres_core_init. Its UInt32 status also reaches callers as a CoreState.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 tres_core_dispose();
        #endregion

        #region Callbacks
        /// <summary>
        /// Registers four delegates that native code calls later through function pointers. The
        /// delegate instances passed here must stay referenced from managed code for as long as the
        /// library may call them, because the marshaled pointer does not keep them alive.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_set_callbacks(tres_cb_file_status_callback file_status_callback,
            tres_cb_item_changed_callback item_changed_callback, tres_cb_local_state_changed_callback local_state_changed_callback,
            tres_cb_version_status_callback version_status_callback);
        #endregion

        #region Version
        /// <summary>
        /// Returns the version status as a raw UInt32. The same kind of value also arrives through
        /// tres_cb_version_status_callback.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 tres_get_version_status();

        /// <summary>
        /// Returns a string that native code owns, which pairs with tres_free_wstring like the
        /// other string results.
        /// </summary>
        [DllImport("ZenlavoCore.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_test(tres_wstring_t strArr);
        #endregion

        #region GroupOperations

        /// <summary>
        /// The Int32 result surfaces as a bool in the wrapper's Push. tres_push_hints below is
        /// treated the same way.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_push(tres_wstring_t localPath, Int32 depth);

        /// <summary>
        /// Takes a string array that the caller owns. AutoFree.Convert(string[]) builds one and
        /// frees it when the AutoFree is disposed.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_add_push_hints(tres_wstring_array_t hints);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_push_hints(tres_wstring_t localPath);

        /// <summary>
        /// Unlike tres_push, this returns nothing, so the wrapper's Pull is void.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_pull(tres_wstring_t localPath, Int32 depth);

        /// <summary>
        /// The returned string is what the wrapper's CreateTresor hands back. It pairs with
        /// tres_free_wstring.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_create_group(
          tres_wstring_t groupName,
          tres_wstring_t cloudName);

        /// <summary>
        /// Pairs with tres_free_group_array. The items are tres_group_t values laid out back to
        /// back at itemsArray.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_group_array_t tres_get_groups();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_share_request_array_t tres_get_share_requests();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_refresh_group(tres_wstring_t groupUri);

        /// <summary>
        /// Neither mount nor unmount returns a status, so callers get no result from these calls.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_mount_group(tres_wstring_t groupUri, tres_wstring_t localPath);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_unmount_group(tres_wstring_t groupUri);

        /// <summary>
        /// Pairs with tres_free_user_array. tres_get_friends below pairs with
        /// tres_free_wstring_array.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_user_array_t tres_get_users();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_array_t tres_get_friends();

        /// <summary>
        /// The tres_user_permission_t argument carries an email and a numeric permission. The
        /// pairing password travels as a tres_passwordstring_t.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_invite_user(tres_wstring_t groupUri, tres_user_permission_t permission, tres_passwordstring_t pairingPassword);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_remove_user(tres_wstring_t groupUri, tres_wstring_t userEmail);

        /// <summary>
        /// As with invite and remove, the Int32 result is exposed by the wrapper as a bool.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_change_permission(tres_wstring_t groupUri, tres_user_permission_t permission);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_leave_group(tres_wstring_t groupUri);

        /// <summary>
        /// Returns an Int32 that the wrapper's DeleteTresor turns into a bool, whereas
        /// tres_leave_group above returns nothing.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_delete_group(tres_wstring_t groupUri);

        //*** HandleMessages ***/


        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_message_errors_t tres_handle_messages();


        //*** RememberProfile handling ***//

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_rp_load_with_masterkey(tres_wstring_t profilePath, tres_bytearray_t masterKey);


        /// <summary>
        /// Loads a profile from an email and password instead of a master key. Both loaders return
        /// an int that the wrapper reports as a UserStatus.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_rp_load_with_password(
            tres_wstring_t profilePath,
            tres_wstring_t userEmail,
            tres_passwordstring_t password);

        /// <summary>
        /// keyType crosses as a raw UInt32, and the wrapper accepts it as a KeyType.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_rp_pregen_usersignkey(UInt32 keyType);


        //*** RememberProfile getters/setters ***//

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_bytearray_t tres_rp_get_masterkey();

        /// <summary>
        /// Each of these profile getters returns a string that native code owns and that pairs with
        /// tres_free_wstring.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_rp_get_username();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_rp_get_userfirstname();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_rp_get_userlastname();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_rp_get_useremail();

        /// <summary>
        /// Values are raw bytes keyed by name. The getter returns a byte array that pairs with
        /// tres_free_byte_array.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_bytearray_t tres_rp_get_additionaldata(tres_wstring_t name);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_rp_set_additionaldata(tres_wstring_t name, tres_bytearray_t value);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_rp_delete_additionaldata(tres_wstring_t name);

        ////Flush remember profile data to the disk
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_rp_save();

        /// <summary>
        /// credType crosses as a raw UInt32 that the wrapper accepts as a CloudCredentialType.
        /// credData is a plain tres_wstring_t, not a password string.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_rp_set_cloud_credentials(tres_wstring_t cloudName, UInt32 credType, tres_wstring_t credData);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_rp_refresh();

        //*** VerificationApi ***//
        //wraps the verification APIS
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_reg_verify_resend();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_reg_verify_code(tres_wstring_t verifyCode);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_reg_verify_check(tres_passwordstring_t password);

        /// <summary>
        /// Registration sends the password as a tres_passwordstring_t, while every other argument
        /// is a plain tres_wstring_t. The int result is a UserStatus in the wrapper.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_reg_register_user(tres_wstring_t profilePath, tres_wstring_t userEmail, tres_passwordstring_t password, tres_wstring_t firstName, tres_wstring_t lastName, tres_wstring_t invitationId);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int tres_reg_delete_user(tres_wstring_t userEmail);


        //*** Clouds ***//

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_cloud_array_t tres_get_cloud_info();

        /// <summary>
        /// Returned by value as a struct of numbers only, so none of the tres_free_* entry points
        /// takes it. reset is an Int32 flag, and the wrapper exposes it as a bool that defaults to
        /// false.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_cloud_perf_stat_t tres_get_cloud_perf_stat(Int32 reset);

        //*** Miscellaneous ***//
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_wstring_t tres_get_version_uniqueid();

        //*** LocalProfile ***//
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_lp_init(tres_wstring_t profilePath);

        /// <summary>
        /// These mirror the tres_rp_ additional-data trio under the tres_lp_ prefix, with
        /// tres_lp_save as the counterpart of tres_rp_save.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern tres_bytearray_t tres_lp_get_additionaldata(tres_wstring_t name);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_lp_set_additionaldata(tres_wstring_t name, tres_bytearray_t value);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_lp_delete_additionaldata(tres_wstring_t name);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_lp_save();

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_init_groups();

        // FreeMemory
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_wstring(tres_wstring_t str);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_wstring_array(tres_wstring_array_t strArr);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_byte_array(tres_bytearray_t byteArr);

        /// <summary>
        /// Each free function takes its struct by value. The caller's copy still holds the released
        /// pointers afterwards and must not be used or disposed again.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_group_array(tres_group_array_t strArr);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_user_array(tres_user_array_t strArr);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_cloud_array(tres_cloud_array_t cloudArr);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_free_share_request_array(tres_share_request_array_t arr);

        /// <summary>
        /// handshakeSerial is the byte array taken from a tres_share_request_t. Accept also takes
        /// the share password and returns an Int32, which the wrapper reports as a bool.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 tres_accept_share_request(tres_bytearray_t handshakeSerial, tres_passwordstring_t password);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_decline_share_request(tres_bytearray_t handshakeSerial);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_remove_pending_tresor(tres_bytearray_t handshakeSerial);

        /// <summary>
        /// Unlike tres_remove_pending_tresor, which is keyed by a handshake serial, this call is
        /// keyed by a group URI and an email.
        /// </summary>
        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_remove_pending_user(tres_wstring_t groupUri, tres_wstring_t userEmail);

        [DllImport(FacadeDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void tres_send_error_details(tres_wstring_t errorDetails);

        #endregion
    }
  }
