/*
 * Names the numeric codes passed across the native core boundary: the core's lifecycle results,
 * whether a version is supported, a user's sign-in outcome, key, credential, file, sync and change
 * kinds, and the local mount and readiness stages of a tresor.
 */
namespace Zenlavo.Facade
{
    // The numbers are the core's: each enum is cast from or to a native integer.

    public enum CoreState
    {
        Error = 0, Inited = 1, AlreadyInited = 2, Disposed = 3, AlreadyDisposed = 4
    }

    public enum VersionStatus
    {
        Supported = 0, Unsupported = 1
    }

    public enum UserStatus
    {
        /// <summary>
        /// The tests show the flow: registration gives Unverified until the code is checked, then
        /// Ready. A wrong password, on load or on registering a pending email again, gives
        /// InvalidPassword. A wrong key gives InvalidMasterKey.
        /// </summary>
        Unknown = 0, Ready = 1, Verified = 2, Unverified = 3, Deleted = 4, NetworkError = 5,
        FormatError = 6, InvalidPassword = 7, InvalidMasterKey = 8, InvalidCloud = 9
    }

    public enum KeyType
    {
        Rsa4096 = 0
    }

    public enum CloudCredentialType
    {
        Password = 0, Token = 1
    }

    public enum FileType
    {
        File = 0, Directory = 1
    }

    public enum SyncAction
    {
        Upload = 0, Download = 1, Delete = 2
    }

    public enum ChangedItemType
    {
        Group = 0, ShareRequest = 1, User = 2
    }

    public enum TresorLocalStatus
    {
        /// <summary>
        /// After a mount and a push, a group reports Mounted, as the group test checks.
        /// </summary>
        None = 0, Unmounted = 1, Mounting = 2, Mounted = 3, MountedAndChecking = 4,
        MountedAndPulling = 5, MountedAndPushing = 6, MountedAndDisabled = 7, Unmounting = 8
    }

    public enum TresorReadyStatus
    {
        NotCreatedRevocable = 0, NotCreatedNotRevocable = 1, Creating = 2, Unloaded = 3,
        Downloading = 4, Loaded = 5, Refreshing = 6, FiredOrDeleted = 7, Broken = 8,
        AboutToDeleteOrLeaveRevocable = 9, AboutToDeleteOrLeaveNotRevocable = 10, Leaving = 11,
        Deleting = 12, Deleted = 13, LeftOrDeleteMessagesNotSent = 14,
        LeftOrDeleteMessagesSending = 15, Left = 16
    }
}
