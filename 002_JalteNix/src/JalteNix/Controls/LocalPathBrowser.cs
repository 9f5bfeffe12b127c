/*
 * Lets the user pick a local folder for a tresor, either an existing folder or a new one to be
 * created under a base location. Three plain properties, BaseFolder, NewFolderName and
 * AddAsNewFolder, feed RecalcProps, which builds SelectedFolder from them, sorts the result into a
 * LocalPathStates value and sets IsPathOK. SelectedFolder binds two-way, so a write from outside
 * comes back through its callback, which splits the path into base and name before recomputing.
 * The notifyDisable flag keeps these two directions from overwriting each other mid-update, and
 * lastAddAsNewFolder remembers the mode so that each toggle is handled once.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Zenlavo;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix.Controls
{
    public partial class LocalPathBrowser : IPublicNotifyPropertyChanged
    {
        /// <summary>
        /// Result of RecalcProps for the built path; IsPathOK is derived from it together with
        /// AddAsNewFolder.
        /// </summary>
        public enum LocalPathStates
        {
            FolderNameEmpty,
            LocationEmpty,
            NotExist,
            Empty,
            Merge
        }

        public LocalPathBrowser()
        {
            // The browse dialog starts at the current BaseFolder; its result is kept only when
            // CheckLocalPathConflict reports no conflict, and a null result leaves BaseFolder as
            // it was.
            BrowseCommand = new DelegateCommand(param =>
            {
                var folder = FolderBrowserUtil.GetTresorPath(TresorName, BaseFolder, null);

                if (!GuiModel.Instance.TresorOSManager.CheckLocalPathConflict(ref folder))
                {
                    BaseFolder = folder ?? BaseFolder;
                }
            });

            // A change to any of these three inputs reruns RecalcProps; it is registered before
            // InitializeComponent and Reset so that their writes are seen too.
            this.OnMultiplePropertyChanged(RecalcProps, x => x.BaseFolder, x => x.NewFolderName, x => x.AddAsNewFolder);
            InitializeComponent();
            Reset();
        }

        /// <summary>
        /// Set while RecalcProps or the SelectedFolder callback is rewriting inputs; a RecalcProps
        /// run nested inside those writes skips the sync block and only re-evaluates the state.
        /// </summary>
        private bool notifyDisable = false;
        private void RecalcProps()
        {
            if (!notifyDisable) {
                notifyDisable = true;
                // Only a change of mode since the last run rewrites the inputs. Example:
                // BaseFolder C:\Data\Vault switched into new-folder mode becomes BaseFolder
                // C:\Data with NewFolderName Vault; switching back joins them again through
                // FixPath.
                if (lastAddAsNewFolder != AddAsNewFolder) {
                    if (!AddAsNewFolder) {
                        BaseFolder = Utils.FixPath(BaseFolder) + NewFolderName;
                    } else if (AddAsNewFolder) {
                        // GetFileName and GetDirectoryName throw on a path with invalid characters.
                        // In that case both keep their earlier values instead of failing the mode
                        // switch.
                        try {
                            NewFolderName = Path.GetFileName(BaseFolder);
                            BaseFolder = Path.GetDirectoryName(BaseFolder);
                        } catch { }
                    }
                    lastAddAsNewFolder = AddAsNewFolder;
                }
                // Writing SelectedFolder fires its callback, which splits the value back into
                // inputs; the flag and the equality check in its setter keep that from looping.
                SelectedFolder = AddAsNewFolder ? Utils.FixPath(BaseFolder) + NewFolderName : BaseFolder;
                notifyDisable = false;
            }

            // Checks run in priority order, so an empty location hides every other problem and an
            // empty folder name counts only in new-folder mode.
            if (string.IsNullOrWhiteSpace(BaseFolder))
            {
                LocalPathState = LocalPathStates.LocationEmpty;
            }
            else if (AddAsNewFolder && string.IsNullOrWhiteSpace(NewFolderName))
            {
                LocalPathState = LocalPathStates.FolderNameEmpty;
            }
            else if (!Directory.Exists(SelectedFolder))
            {
                LocalPathState = LocalPathStates.NotExist;
            }
            else
            {
                var isContainsFiles = true;
                // If listing the folder fails, the folder is treated as non-empty and reported as
                // Merge.
                try { isContainsFiles = Directory.GetFileSystemEntries(SelectedFolder).Any(); }
                catch { }
                LocalPathState = isContainsFiles ? LocalPathStates.Merge : LocalPathStates.Empty;
            }

            // An empty folder is always accepted; a missing folder only when it is to be created,
            // and a folder with content only when the user picked an existing folder to merge
            // into. LocationEmpty and FolderNameEmpty are never accepted.
            IsPathOK = LocalPathState == LocalPathStates.Empty || (AddAsNewFolder && LocalPathState == LocalPathStates.NotExist) || (!AddAsNewFolder && LocalPathState == LocalPathStates.Merge);
        }

        public void Reset()
        {
            AddAsNewFolder = false;
            // Syncing the remembered mode here means the next RecalcProps sees no toggle and
            // neither joins nor splits the path.
            lastAddAsNewFolder = AddAsNewFolder;
        }

        private LocalPathStates localPathState;
        public LocalPathStates LocalPathState 
        {
            get { return localPathState; }
            set 
            {
                if (this.localPathState == value)
                {
                    return;
                }

                this.localPathState = value;
                NotifyPropertyChanged("LocalPathState");
            }
        }

        public static readonly DependencyProperty TresorNameProperty = DependencyProperty.Register("TresorName", typeof(string), typeof(LocalPathBrowser), new PropertyMetadata(null, TresorNameChangedCallback));
        private static void TresorNameChangedCallback(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
            var browser = depObj as LocalPathBrowser;
            if (browser == null)
            {
                return;
            }

            // A new tresor name restarts the choice at the default tresors location, with the
            // tresor name as the new-folder name.
            browser.BaseFolder = FolderBrowserUtil.GetMyTresorsPath();
            browser.NewFolderName = browser.TresorName;
        }
        public string TresorName
        {
            get { return (string)GetValue(TresorNameProperty); }
            set
            {
                // The equality checks in these setters suppress redundant notifications, which
                // matters because each notification can start another RecalcProps pass.
                if (string.Equals(this.TresorName, value))
                {
                    return;
                }

                SetValue(TresorNameProperty, value);
                NotifyPropertyChanged("TresorName");
            }
        }

        public static readonly DependencyProperty BrowseCommandProperty = DependencyProperty.Register("BrowseCommand", typeof(ICommand), typeof(LocalPathBrowser), new PropertyMetadata(null));
        public ICommand BrowseCommand
        {
            get { return (ICommand)GetValue(BrowseCommandProperty); }
            set
            {
                if (object.ReferenceEquals(this.BrowseCommand, value))
                {
                    return;
                }

                SetValue(BrowseCommandProperty, value);
                NotifyPropertyChanged("BrowseCommand");
            }
        }

        public static readonly DependencyProperty SelectedFolderProperty = DependencyProperty.Register("SelectedFolder", typeof(string), typeof(LocalPathBrowser), new FrameworkPropertyMetadata(null) { BindsTwoWayByDefault = true, PropertyChangedCallback = SelectedFolderPropertyChangedCallback });
        private bool lastAddAsNewFolder;
        /// <summary>
        /// Bindings write SelectedFolder through SetValue without calling the CLR setter, so this
        /// callback is where changes from outside arrive. It splits the path into inputs for the
        /// current mode with notifyDisable set, so the intermediate writes do not rebuild
        /// SelectedFolder from half-updated values, then runs one full RecalcProps.
        /// </summary>
        private static void SelectedFolderPropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            var browser = dependencyObject as LocalPathBrowser;
            if (browser == null)
            {
                return;
            }

            browser.notifyDisable = true;
            if (!browser.AddAsNewFolder) {
                browser.BaseFolder = browser.SelectedFolder;
            } else if (browser.AddAsNewFolder) {
                browser.NewFolderName = Path.GetFileName(browser.SelectedFolder);
                try {
                    // If GetDirectoryName throws, BaseFolder keeps its previous value while
                    // NewFolderName has already been updated.
                    browser.BaseFolder = Path.GetDirectoryName(browser.SelectedFolder);
                } catch { }
            }
            browser.notifyDisable = false;

            browser.RecalcProps();
        }
        public string SelectedFolder
        {
            get { return (string)GetValue(SelectedFolderProperty); }
            set 
            {
                if (string.Equals(this.SelectedFolder, value))
                {
                    return;
                }

                SetValue(SelectedFolderProperty, value);
                NotifyPropertyChanged("SelectedFolder");
            }
        }

        /// <summary>
        /// Two-way by default so that the hosting view receives the validation result that
        /// RecalcProps computes.
        /// </summary>
        public static readonly DependencyProperty IsPathOKProperty = DependencyProperty.Register("IsPathOK", typeof(bool), typeof(LocalPathBrowser), new FrameworkPropertyMetadata(false) { BindsTwoWayByDefault = true });
        public bool IsPathOK 
        {
            get { return (bool)GetValue(IsPathOKProperty); }
            set 
            {
                if (this.IsPathOK == value)
                {
                    return;
                }

                SetValue(IsPathOKProperty, value);
                NotifyPropertyChanged("IsPathOK");
            }
        }

        /// <summary>
        /// A plain field rather than a dependency property, so its changes are announced only
        /// through PropertyChanged.
        /// </summary>
        private string baseFolder;
        public string BaseFolder
        {
            get { return this.baseFolder; }
            set
            {
                if (string.Equals(this.baseFolder, value))
                {
                    return;
                }

                this.baseFolder = value;
                NotifyPropertyChanged("BaseFolder");
            }
        }

        private string newFolderName;
        public string NewFolderName 
        {
            get { return this.newFolderName; }
            set
            {
                if (string.Equals(this.newFolderName, value))
                {
                    return;
                }

                this.newFolderName = value;
                NotifyPropertyChanged("NewFolderName");
            }
        }

        private bool addAsNewFolder;
        public bool AddAsNewFolder 
        {
            get { return this.addAsNewFolder; }
            set
            {
                if (this.addAsNewFolder == value)
                {
                    return;
                }

                this.addAsNewFolder = value;
                NotifyPropertyChanged("AddAsNewFolder");
            }
        }

        public static DependencyProperty OkCommandProperty = DependencyProperty.Register("OkCommand", typeof(ICommand), typeof(LocalPathBrowser), new PropertyMetadata(null));
        public ICommand OkCommand
        {
            get { return (ICommand)GetValue(OkCommandProperty); }
            set
            {
                if (object.ReferenceEquals(this.OkCommand, value))
                {
                    return;
                }

                SetValue(OkCommandProperty, value);
                NotifyPropertyChanged("OkCommand");
            }
        }

        /// <summary>
        /// The attribute keeps subscribed handlers out of serialization of the event's backing
        /// field.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the named property; the setters above call it only after a
        /// value has actually changed.
        /// </summary>
        public void NotifyPropertyChanged(String propertyName)
        {
            this.PropertyChanged.Raise(propertyName, this);
        }
    }
}
