/*
 * Holds one group's data read from the core's tres_group_t struct, converting its strings and
 * reading its permission array, and raises change notifications for the properties that views bind
 * to. RefreshDataFrom copies a newer report onto an existing instance, so bound views keep the
 * same object. Equals and GetHashCode make two reports with the same TresorUri count as one
 * tresor.
 */
using System.Collections.Generic;
using System.Linq;
using JalteNix.MvvmFw;
using QualeDex;
using QualeDex.SimpleHLFacade;
using Zenlavo.Facade;

namespace JalteNix.Model
{
    /// <summary>
    /// A group as the core reports it (tres_group_t); Tresor adds the GUI state on top.
    /// </summary>
    public class TresorBase : MvvmBase
    {
        public enum StatusIcons
        {
            Default, Working, Warning, Error, Accepted, Invited
        }

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value) return;
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        /// <summary>
        /// These three properties raise no change notification.
        /// </summary>
        public string TresorUri { get; set; }
        public string CloudName { get; set; }
        public double SizeInBytes { get; set; }

        private string _localPath;
        public string LocalPath
        {
            get { return _localPath; }
            set
            {
                if (_localPath == value) return;
                _localPath = value;
                NotifyPropertyChanged("LocalPath");
            }
        }

        private TresorReadyStatus _readyStatus;
        public TresorReadyStatus ReadyStatus
        {
            get { return _readyStatus; }
            set
            {
                if (_readyStatus == value) return;
                _readyStatus = value;
                NotifyPropertyChanged("ReadyStatus");
            }
        }

        private TresorLocalStatus _localStatus;
        public TresorLocalStatus LocalStatus
        {
            get { return _localStatus; }
            set
            {
                if (_localStatus == value) return;
                _localStatus = value;
                NotifyPropertyChanged("LocalStatus");
            }
        }

        public IEnumerable<UserPermission> UserPermissions { get; set; }

        public TresorBase()
        {
            // An empty array, so UserPermissions is not null for an instance built this way.
            UserPermissions = new UserPermission[0];
        }

        public TresorBase(tres_group_t groupF)
        {
            Name = groupF.groupName.Convert();
            TresorUri = groupF.groupUri.Convert();
            CloudName = groupF.cloudName.Convert();
            LocalPath = groupF.localPath.Convert();
            // The core's integer states are cast straight to the enums, so their numeric values
            // have to match.
            ReadyStatus = (TresorReadyStatus)groupF.tresorState;
            LocalStatus = (TresorLocalStatus)groupF.localState;
            // itemsArray is read as count consecutive tres_user_with_permission_t structs, and
            // each becomes a UserPermission.
            UserPermissions = groupF.permissions.itemsArray.ToStructureArray<tres_user_with_permission_t>(groupF.permissions.count)
                .Select(x => new UserPermission(x)).ToArray();
        }

        public virtual void RefreshDataFrom(TresorBase newData)
        {
            // Each notifying setter compares first, so only the values that actually changed raise
            // notifications.
            Name = newData.Name;
            TresorUri = newData.TresorUri;
            CloudName = newData.CloudName;
            LocalPath = newData.LocalPath;
            ReadyStatus = newData.ReadyStatus;
            LocalStatus = newData.LocalStatus;
            UserPermissions = newData.UserPermissions;
        }

        /// <summary>
        /// A tresor is the same one as another with its TresorUri, so a refresh finds the tresor
        /// that it already shows; without a TresorUri, only itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as TresorBase;
            // Example: two instances with URI X are equal; two with null URIs are equal only if
            // they are the same object.
            return ReferenceEquals(this, other) || other != null && TresorUri != null && TresorUri == other.TresorUri;
        }

        public override int GetHashCode()
        {
            // A null URI hashes to 0, which agrees with Equals, since equal instances either share
            // a URI or are the same object.
            return TresorUri == null ? 0 : TresorUri.GetHashCode();
        }
    }
}
