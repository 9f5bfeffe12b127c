/*
 * Holds the values for choosing a tresor's local folder: the tresor name, inviter details, local
 * path, password and two mount flags. Each property raises a change notification only when the new
 * value differs from the stored one. Changing TresorName replaces LocalPath with
 * FolderBrowserUtil's default path for that name.
 */
namespace JalteNix.ViewModels
{
    using System;
    using System.Security;
    using System.Windows;

    using MiraVo.ExtensionMethods;

    using MvvmFw;

    public class TresorPathSelectorModel : MvvmBase
    {
        /// <summary>
        /// Never invoked by this class; the window that shows this model runs it after the
        /// selection is finished.
        /// </summary>
        public Action FinishAction;

        string tresorName;
        string inviterEmail;
        string inviterName;
        string localPath;
        bool mountTresorAfterAccept;
        bool mountOptionsVisible;
        SecureString password;

        public string TresorName
        {
            get
            {
                return this.tresorName;
            }

            set
            {
                // The static string.Equals treats two nulls as equal, so assigning null over null
                // raises no notification.
                if (string.Equals(this.tresorName, value))
                {
                    return;
                }

                this.tresorName = value;
                this.NotifyPropertyChanged("TresorName");
            }
        }

        public string InviterEmail
        {
            get
            {
                return this.inviterEmail;
            }

            set
            {
                if (string.Equals(this.inviterEmail, value))
                {
                    return;
                }

                this.inviterEmail = value;
                this.NotifyPropertyChanged("InviterEmail");
            }
        }

        public string InviterName
        {
            get
            {
                return this.inviterName;
            }

            set
            {
                if (string.Equals(this.inviterName, value))
                {
                    return;
                }

                this.inviterName = value;
                this.NotifyPropertyChanged("InviterName");
            }
        }

        public string LocalPath
        {
            get
            {
                return this.localPath;
            }

            set
            {
                if (string.Equals(this.localPath, value))
                {
                    return;
                }

                this.localPath = value;
                this.NotifyPropertyChanged("LocalPath");
            }
        }

        public bool MountTresorAfterAccept
        {
            get
            {
                return this.mountTresorAfterAccept;
            }

            set
            {
                if (this.mountTresorAfterAccept == value)
                {
                    return;
                }

                this.mountTresorAfterAccept = value;
                this.NotifyPropertyChanged("MountTresorAfterAccept");
            }
        }

        public bool MountOptionsVisible
        {
            get { return this.mountOptionsVisible; }
            set 
            {
                if (this.mountOptionsVisible == value)
                {
                    return;
                }

                this.mountOptionsVisible = value;
                this.NotifyPropertyChanged("MountOptionsVisible");
            } 
        }

        public SecureString Password
        {
            get 
            {
                return this.password;
            }

            set 
            { 
                // Compared by reference, so a different SecureString instance with the same
                // characters still counts as a change and notifies.
                if (this.password == value)
                {
                    return;
                }

                this.password = value;
                this.NotifyPropertyChanged("Password");
            }
        }

        public TresorPathSelectorModel()
        {
            // Mounting is opted in by default; a caller must clear it explicitly to skip the path
            // conflict check in the window.
            this.MountTresorAfterAccept = true;

            // Any LocalPath set before TresorName is overwritten when the name changes, so callers
            // must set the name first and any custom path after it.
            this.OnPropertyChanged(
                x => x.TresorName,
                () =>
                    {
                        this.LocalPath = FolderBrowserUtil.GetDefaultTresorPath(this.TresorName);
                    });
        }
    }
}
