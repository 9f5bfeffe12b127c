/*
 * Holds the state for renaming a Tresor in place, using an edit mode and a separate editable name
 * field. The rename command copies the current name into TresorNewName and turns edit mode on. The
 * cancel command only turns edit mode off and leaves Tresor untouched. The save command writes
 * TresorNewName back to Tresor.Name and turns edit mode off. Each setter raises its change
 * notification only when the value differs, so bound views get no redundant events.
 */
using System.Windows.Input;
using JalteNix.Model;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix
{
    public class TresorRenameModel : MvvmBase
    {
        private Tresor tresor;
        public Tresor Tresor
        {
            get { return tresor; }
            set
            {
                // Reference comparison, so assigning the same Tresor instance again raises no
                // notification.
                if (tresor != value)
                {
                    tresor = value;
                    NotifyPropertyChanged("Tresor");
                }
            }
        }

        private bool renameTresorEditorMode;
        public bool RenameTresorEditorMode
        {
            get { return renameTresorEditorMode; }
            // The protected setter means views can read the mode, but only the commands below or a
            // subclass switch it.
            protected set
            {
                if (renameTresorEditorMode != value)
                {
                    renameTresorEditorMode = value;
                    NotifyPropertyChanged("RenameTresorEditorMode");
                }
            }
        }

        private string tresorNewName;
        public string TresorNewName
        {
            get { return tresorNewName; }
            set
            {
                // string.Equals is null-safe here, so two nulls count as equal and no notification
                // is raised.
                if (string.Equals(tresorNewName, value))
                    return;

                tresorNewName = value;
                NotifyPropertyChanged("TresorNewName");
            }
        }

        private ICommand saveTresorNameCommand;
        public ICommand SaveTresorNameCommand
        {
            get { return saveTresorNameCommand; }
            protected set
            {
                if (saveTresorNameCommand != value)
                {
                    saveTresorNameCommand = value;
                    NotifyPropertyChanged("SaveTresorNameCommand");
                }
            }
        }

        private ICommand cancelTresorRename;
        public ICommand CancelTresorRename
        {
            get { return cancelTresorRename; }
            protected set
            {
                if (cancelTresorRename != value)
                {
                    cancelTresorRename = value;
                    NotifyPropertyChanged("CancelTresorRename");
                }
            }
        }

        private ICommand renameTresorCommand;
        public ICommand RenameTresorCommand
        {
            get { return renameTresorCommand; }
            protected set
            {
                if (renameTresorCommand != value)
                {
                    renameTresorCommand = value;
                    NotifyPropertyChanged("RenameTresorCommand");
                }
            }
        }





        /// <summary>
        /// Tresor is assigned before the commands are built, and the lambdas read the Tresor
        /// property when they run, so a later replacement of Tresor is the one they act on.
        /// </summary>
        public TresorRenameModel(Tresor tresor)
        {
            Tresor = tresor;

            RenameTresorCommand = new DelegateCommand(x =>
            {
                // Seeding the field with the current name makes the editor open prefilled. A
                // cancelled edit leaves its text here until the next rename overwrites it.
                TresorNewName = Tresor.Name;
                RenameTresorEditorMode = true;
            });

            CancelTresorRename = new DelegateCommand(x => RenameTresorEditorMode = false);

            SaveTresorNameCommand = new DelegateCommand(x =>
            {
                // The save writes whatever TresorNewName holds, with no check in this class.
                Tresor.Name = TresorNewName;
                RenameTresorEditorMode = false;
            });
        }
    }
}
