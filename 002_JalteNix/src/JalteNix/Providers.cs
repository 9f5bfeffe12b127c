/*
 * Interfaces that give each part of the program a narrow view of one central model: tresor
 * actions, user permissions, what the refresh loop reads and updates, what the tray and the tresor
 * manager need, and link files on disk. ITresorRefreshProvider combines ITresorManager and
 * ITresorUsersModelProvider with the refresh data, so one object can serve all of these roles. Two
 * small enums for size units and proxy kinds close the file.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalteNix.Model;
using JalteNix.Windows.Popups;

namespace JalteNix
{
    /// <summary>
    /// The actions a tresor asks of the program (GuiModel).
    /// </summary>
    public interface ITresorManager
    {
        void Unmount(Tresor t);
        void Mount(Tresor t, string localPath);
        void SyncNow(Tresor t);
        void LeaveTresor(Tresor t);
        void DeleteTresor(Tresor t);
        string GetNameForEmail(string email);
        void OnFileChanged(Tresor t, string filename, bool deleted);
        void ShowFileSizeWarning();
    }

    public interface ITresorUsersManager
    {
        ObservableCollection<User> AvailableUsers { get; }
        bool SetPermissions(Tresor tresor, TresorUserState user);
    }

    /// <summary>
    /// Adds no members, so anything typed as this offers exactly what ITresorUsersManager offers.
    /// </summary>
    public interface ITresorUsersModelProvider : ITresorUsersManager
    {
    }

    /// <summary>
    /// What TresorRefreshManager reads and updates.
    /// </summary>
    public interface ITresorRefreshProvider : ITresorManager, ITresorUsersModelProvider
    {
        /// <summary>
        /// Tresors has the same signature here as in ITresorManagerProvider and
        /// ISystrayManagerProvider, so one implementing property can serve all three interfaces.
        /// </summary>
        IEnumerable<Tresor> Tresors { get; }
        ObservableCollection<ICompactViewItem> CompactViewItems { get; }
        ShareRequest[] GetShareRequest();
        TresorBase[] GetTresors();
        User[] GetUsers();
        /// <summary>
        /// IsLoggedIn also appears in ISystrayManagerProvider with the same signature.
        /// </summary>
        bool IsLoggedIn { get; }
        LocalProfileData LpData { get; }
        void OnNewInvitation(ShareRequest sr);
        void OnRefreshed();
        GuiV3.SyncManager SyncManager { get; }
        SystrayManager SystrayManager { get; }
        TresorOSManager TresorOSManager { get; }
    }

    public interface ITresorManagerProvider
    {
        string UserEmail { get; }
        IEnumerable<Tresor> Tresors { get; }
        void ShowMessagePopup(string message);
    }

    public interface ISystrayManagerProvider
    {
        bool IsLoggedIn { get; }
        bool IsInternetAvail { get; }
        IEnumerable<Tresor> Tresors { get; }
        LocalProfileData LpData { get; }
        void OpenZenlavo();
        PopupMsgBox WarningPopup { get; }
    }

    public interface ITresorLinkManager
    {
        string[] GetLinkNames(string linkDir);
        void CreateLink(string linkDir, string linkName, string linkTarget, string iconPath = null);
        void DeleteLink(string linkDir, string linkName);
    }

    /// <summary>
    /// Binary size units; the value indexes the suffix list B, KB, MB, ...
    /// </summary>
    public enum SizeRange
    {
        /// <summary>
        /// The order matters: each ordinal is the power of 1024 it stands for, so GiB = 3 means
        /// 1024^3 bytes.
        /// </summary>
        B, KiB, MiB, GiB, TiB, PiB, EiB
    }

    public enum ProxyType
    {
        Http
    }
}
