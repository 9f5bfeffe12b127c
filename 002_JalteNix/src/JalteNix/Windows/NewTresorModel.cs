/*
 * View model for a multi-page new-tresor wizard. The constructor creates a new Tresor and wires
 * change listeners, so IsNextEnabled is re-evaluated whenever the tresor name or the local path
 * changes. It also creates the commands that move CurrentPage forward and back. NextCommand checks
 * the path for conflicts, stores it on the Tresor and advances the page. Changing the local path
 * may also let the folder helper rename the tresor through a callback.
 */
using System;
using System.Windows.Input;
using System.IO;
using JalteNix.MvvmFw;
using QualeDex;
using JalteNix.Model;

namespace JalteNix.Windows
{
    public class NewTresorModel : MvvmBase
    {
        private NewTresorViewPage _currentPage;
        private string _localPath;
        private Tresor _tresor;
        private TresorUsersModel _usersModel;
        private ICommand _cancelCommand;
        private ICommand _nextCommand;
        private ICommand _backCommand;
        private ICommand _finishCommand;
        private ICommand _browseCommand;
        /// <summary>
        /// Set back to false when the folder helper supplies a new tresor name.
        /// </summary>
        private bool _userEditedLocalPath;

        public NewTresorViewPage CurrentPage
        {
            get { return _currentPage; }
            set
            {
                if (_currentPage == value)
                    return;
                _currentPage = value;
                NotifyPropertyChanged("CurrentPage");
            }
        }

        public string LocalPath
        {
            get { return _localPath; }
            set
            {
                if (String.Equals(_localPath, value))
                    return;
                _localPath = value;
                // IsNextEnabled depends on LocalPath, so bindings are told to re-read it before
                // LocalPath itself is announced.
                NotifyPropertyChanged("IsNextEnabled");
                NotifyPropertyChanged("LocalPath");
            }
        }

        public Tresor Tresor
        {
            get { return _tresor; }
            set
            {
                if (_tresor == value)
                    return;
                _tresor = value;
                NotifyPropertyChanged("IsNextEnabled");
                NotifyPropertyChanged("Tresor");
            }
        }

        public TresorUsersModel UsersModel
        {
            get { return _usersModel; }
            set
            {
                if (_usersModel == value)
                    return;
                _usersModel = value;
                NotifyPropertyChanged("UsersModel");
            }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand; }
            set
            {
                if (_cancelCommand == value)
                    return;
                _cancelCommand = value;
                NotifyPropertyChanged("CancelCommand");
            }
        }

        public ICommand NextCommand
        {
            get { return _nextCommand; }
            protected set
            {
                if (_nextCommand == value)
                    return;
                _nextCommand = value;
                NotifyPropertyChanged("NextCommand");
            }
        }

        public ICommand BackCommand
        {
            get { return _backCommand; }
            protected set
            {
                if (_backCommand == value)
                    return;
                _backCommand = value;
                NotifyPropertyChanged("BackCommand");
            }
        }

        public ICommand FinishCommand
        {
            get { return _finishCommand; }
            set
            {
                if (_finishCommand == value)
                    return;
                _finishCommand = value;
                NotifyPropertyChanged("FinishCommand");
            }
        }

        public ICommand BrowseCommand
        {
            get { return _browseCommand; }
            set
            {
                if (_browseCommand == value)
                    return;
                _browseCommand = value;
                NotifyPropertyChanged("BrowseCommand");
            }
        }

        public bool IsNextEnabled
        {
            // True only with a tresor, an existing folder and a non-empty name. Directory.Exists
            // returns false for a null path, so a model whose path is unset keeps Next disabled.
            get { return Tresor != null && Directory.Exists(LocalPath) && !string.IsNullOrEmpty(Tresor.Name); }
        }

        public bool UserEditedLocalPath
        {
            get { return _userEditedLocalPath; }
            set
            {
                if (_userEditedLocalPath == value)
                    return;
                _userEditedLocalPath = value;
                NotifyPropertyChanged("UserEditedLocalPath");
            }
        }

        public NewTresorModel()
        {
        }

        /// <summary>
        /// Holds the path seen by the previous LocalPath change and is passed to the name helper as
        /// the old value. It starts as an empty string before any path is chosen.
        /// </summary>
        private string oldLocalPath = "";

        public NewTresorModel(ITresorUsersManager usersManager)
        {
            oldLocalPath = "";

            Tresor = new Tresor();
            // Name edits change IsNextEnabled, so the model forwards them as its own notification.
            Tresor.OnPropertyChanged(x => x.Name, () => 
            { 
                NotifyPropertyChanged(() => IsNextEnabled); 
            });

            this.OnPropertyChanged(x => x.LocalPath, () => 
            {
                NotifyPropertyChanged(() => IsNextEnabled);
                // Given the old path, the new path and the current name, the helper may call back
                // with a new name, which replaces Tresor.Name and clears UserEditedLocalPath.
                FolderBrowserUtil.ChangeTresorName(oldLocalPath, LocalPath, Tresor.Name, (string newTresorName) =>
                {
                    Tresor.Name = newTresorName;
                    UserEditedLocalPath = false;
                });
                // Recorded after the helper call, so the next change sees this path as the old
                // one.
                oldLocalPath = LocalPath;
            });

            UsersModel = new TresorUsersModel(Tresor, usersManager, true, true);

            NextCommand = new DelegateCommand(x =>
            {
                string path = LocalPath;
                // The check may rewrite path through ref. A true result keeps the wizard on the
                // current page.
                if (GuiModel.Instance.TresorOSManager.CheckLocalPathConflict(ref path))
                    return;

                // The possibly adjusted path goes to both the tresor and LocalPath, and the
                // LocalPath assignment re-runs the path listener if the value changed.
                Tresor.LocalPath = LocalPath = path;
                // ++ steps to the next underlying NewTresorViewPage value and goes through the
                // setter, so bindings see the new page.
                ++CurrentPage;
            });

            BackCommand = new DelegateCommand(x =>
            {
                // Steps back one enum value the same way.
                --CurrentPage;
            });

            BrowseCommand = new DelegateCommand(x =>
            {
                // The helper receives the tresor and the current path, and its return value
                // replaces LocalPath, which triggers the same listeners as typing.
                LocalPath = FolderBrowserUtil.GetTresorPath(Tresor, LocalPath);
            });
        }
    }
}
