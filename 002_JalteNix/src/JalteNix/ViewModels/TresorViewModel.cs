/*
 * View model that wraps one Tresor model object for a compact list view and builds the per-tresor
 * sub-models for general details, renaming, history and users. Each settable property raises a
 * change notification only when the new value differs from the stored one. IsSilverIcon and
 * StatusIcon are read straight from the wrapped tresor. For that reason the view model relays the
 * tresor's own StatusIcon and IsPathSelected notifications as its own.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using JalteNix.Expressions;
using JalteNix.Model;
using JalteNix.MvvmFw;

namespace JalteNix.ViewModels
{
    public class TresorViewModel: MvvmBase, ICompactViewItem, INotifyPropertyChanged
    {
        private Model.Tresor _tresor;
        public Model.Tresor Tresor {
            get {
                return _tresor;
            }
            protected set {
                if(_tresor != value) {
                    _tresor = value;
                    // IsSilverIcon and StatusIcon are computed from the tresor, so replacing it
                    // must announce them as well.
                    NotifyPropertyChanged("IsSilverIcon");
                    NotifyPropertyChanged("StatusIcon");
                    NotifyPropertyChanged("Tresor");
                }
            }
        }

        private ITresorUsersModelProvider _guiModel;
        public ITresorUsersModelProvider GuiModel {
            get {
                return _guiModel;
            }
            protected set {
                if(_guiModel != value) {
                    _guiModel = value;
                    NotifyPropertyChanged("GuiModel");
                }
            }
        }

        private TresorGeneralModel _generalModel;
        public TresorGeneralModel GeneralModel {
            get {
                return _generalModel;
            }
            protected set {
                if(_generalModel != value) {
                    _generalModel = value;
                    NotifyPropertyChanged("GeneralModel");
                }
            }
        }

        private TresorRenameModel _renameModel;
        public TresorRenameModel RenameModel {
            get {
                return _renameModel;
            }
            protected set {
                if(_renameModel != value) {
                    _renameModel = value;
                    NotifyPropertyChanged("RenameModel");
                }
            }
        }

        private TresorHistoryModel _historyModel;
        public TresorHistoryModel HistoryModel {
            get {
                return _historyModel;
            }
            protected set {
                if(_historyModel != value) {
                    _historyModel = value;
                    NotifyPropertyChanged("HistoryModel");
                }
            }
        }

        private TresorUsersModel _usersModel;
        public TresorUsersModel UsersModel {
            get {
                return _usersModel;
            }
            protected set {
                if(_usersModel != value) {
                    _usersModel = value;
                    NotifyPropertyChanged("UsersModel");
                }
            }
        }

        public TresorViewModel(Model.Tresor tresor, ITresorUsersModelProvider guiModel)
        {
            // Tresor is assigned first because the subscriptions and sub-models below read it
            // through the property.
            Tresor = tresor;

            // The handlers are attached to the tresor passed in here; assigning Tresor later does
            // not move them to the new object.
            Tresor.OnPropertyChanged(x => x.StatusIcon, () => { NotifyPropertyChanged(() => StatusIcon); });
            // An IsPathSelected change is reported as IsSilverIcon because that property is its
            // negation.
            Tresor.OnPropertyChanged(x => x.IsPathSelected, () => { NotifyPropertyChanged(() => IsSilverIcon); });

            // GuiModel is set before UsersModel, which receives it through the property.
            GuiModel = guiModel;
            // GeneralModel receives this view model itself rather than the tresor.
            GeneralModel = new TresorGeneralModel(this);
            RenameModel = new TresorRenameModel(Tresor);
            HistoryModel = new TresorHistoryModel();
            UsersModel = new TresorUsersModel(Tresor, GuiModel, false, false);
        }

        #region ICompactViewItem

        public bool IsSelectable {
            get {
                return true;
            }
        }

        public bool IsSilverIcon {
            get {
                // True when no path is selected, e.g. IsPathSelected false gives a silver icon.
                return !Tresor.IsPathSelected;
            }
        }

        public bool UseInvitationView {
            get {
                return false;
            }
        }

        public Model.TresorBase.StatusIcons StatusIcon {
            get {
                return Tresor.StatusIcon;
            }
        }
        #endregion ICompactViewItem
    }
}
