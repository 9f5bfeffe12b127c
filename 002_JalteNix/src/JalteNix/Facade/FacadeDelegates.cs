/*
 * Signatures of the facade's four events: file progress, changed items, a tresor's local state and
 * version status. All of them return void.
 */
using Zenlavo.Facade;

namespace JalteNix.Facade.FacadeDelegates
{
    public delegate void FileStatusCallbackDelegate(string message, FileType fileType, SyncAction syncAction, string relPath, float position, string groupUri, bool finished, bool isError);
    public delegate void RefreshItemsCallbackDelegate(ChangedItemType type, string id);
    public delegate void LocalStateChangedCallbackDelegate(string tresorUri, TresorLocalStatus localState);
    public delegate void VersionStatusCallbackDelegate(VersionStatus versionStatus);
}
