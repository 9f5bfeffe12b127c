/*
 * Holds a bindable list of change-history entries and a command that empties it. Both setters
 * raise a change notification only when a different reference is assigned.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix
{
    public class TresorHistoryModel : MvvmBase
    {
        private ObservableCollection<ChangeHistoryItem> history;
        public ObservableCollection<ChangeHistoryItem> History
        {
            get { return history; }
            set
            {
                if (history == value) return;
                history = value;
                NotifyPropertyChanged("History");
            }
        }

        private ICommand clearHistoryCommand;
        public ICommand ClearHistoryCommand
        {
            get { return clearHistoryCommand; }
            set
            {
                if (clearHistoryCommand == value) return;
                clearHistoryCommand = value;
                NotifyPropertyChanged("ClearHistoryCommand");
            }
        }

        public TresorHistoryModel()
        {
            History = new ObservableCollection<ChangeHistoryItem>();

            // The lambda reads History when the command runs, so it clears whatever collection is
            // assigned at that moment, not only the one created on the line above.
            ClearHistoryCommand = new DelegateCommand(x => History.Clear());
        }
    }
}
