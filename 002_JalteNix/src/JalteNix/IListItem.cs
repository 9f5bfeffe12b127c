using JalteNix.Model;

namespace JalteNix
{
    /// <summary>
    /// An item that ExtensionMethods.RefreshCollection matches by identity and updates in place.
    /// </summary>
    public interface IListItem<T>
    {
        void RefreshDataFrom(T newData);
        bool Equals(T data);
    }

    /// <summary>
    /// A row of the compact view: a tresor or a share request.
    /// </summary>
    public interface ICompactViewItem
    {
        bool IsSelectable { get; }
        bool IsSilverIcon { get; }
        bool UseInvitationView { get; }
        TresorBase.StatusIcons StatusIcon { get; }
    }
}
