/*
 * Window that confirms where a tresor goes locally, using a TresorPathSelectorModel as its
 * DataContext and the embedded localPathBrowser control. Finish can first resolve a path conflict
 * through the shared TresorOSManager. When the browser reports the Merge state, Finish shows a
 * confirmation popup; otherwise it closes the window and runs the model's FinishAction. The
 * popup's OK runs that same close-and-finish step, and its cancel only hides the popup. Cancel
 * closes the window without finishing. The window copies the browser's LocalPathState into its own
 * notifying property so its XAML can bind to it.
 */
namespace JalteNix.Windows
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Input;

    using Controls;

    using MiraVo.ExtensionMethods;

    using MvvmFw;

    using JalteNix.ViewModels;

    using QualeDex;

    /// <summary>
    /// Interaction logic for TresorPathSelectorWindow.xaml
    /// </summary>
    public partial class TresorPathSelectorWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Copy of the browser's state, refreshed by the handler set up in the constructor.
        /// </summary>
        private LocalPathBrowser.LocalPathStates localPathState;

        public TresorPathSelectorWindow()
        {
            // Close runs first, so FinishAction executes after the window has closed.
            var realFinish = new Action(
                () =>
                    {
                        this.Close();
                        this.Model.FinishAction.SafeInvoke();
                    });

            this.FinishCommand = new DelegateCommand(
                _ =>
                    {
                        // The path is checked only when mounting is requested. A true result from
                        // the conflict check aborts finishing and leaves the window open.
                        // Otherwise the path, which the ref call may have changed, is written back
                        // to the model.
                        if (this.Model.MountTresorAfterAccept)
                        {
                            var path = this.Model.LocalPath;
                            if (GuiModel.Instance.TresorOSManager.CheckLocalPathConflict(ref path))
                            {
                                return;
                            }

                            this.Model.LocalPath = path;
                        }

                        // Merge is tested only after the conflict check passes, so the popup never
                        // appears for a path that was rejected.
                        if (this.LocalPathState == LocalPathBrowser.LocalPathStates.Merge)
                        {
                            this.ShowMergeConfirmPopup = true;
                        }
                        else
                        {
                            realFinish();
                        }
                    });
            // Only hides the popup; the window stays open with its current path and state.
            this.MergeCancelCommand = new DelegateCommand(_ => this.ShowMergeConfirmPopup = false);
            // Confirming a merge skips the conflict check and finishes directly, because Finish
            // already ran that check before showing the popup.
            this.MergeOkCommand = new DelegateCommand(_ => realFinish());

            // Closes without calling FinishAction.
            this.CancelCommand = new DelegateCommand(x => this.Close());

            // The commands are assigned before this call so the XAML bindings see them on first
            // read; localPathBrowser is usable only after it.
            this.InitializeComponent();

            Action action = 
                () =>
                    {
                        // With no model or browser yet, the state keeps its previous value, which
                        // starts as the enum default.
                        if (this.Model != null && this.localPathBrowser != null)
                        {
                            this.LocalPathState = this.localPathBrowser.LocalPathState;
                        }
                    };
            this.localPathBrowser.OnPropertyChanged(x => x.LocalPathState, action);
            // Runs once right after subscribing, so the browser's current state is copied without
            // waiting for its first change.
            action();
        }

        /// <summary>
        /// Returns null when the DataContext is not a TresorPathSelectorModel. The setter raises
        /// "Model" only when the instance actually changes.
        /// </summary>
        public TresorPathSelectorModel Model
        {
            [DebuggerStepThrough]
            get { return this.DataContext as TresorPathSelectorModel; }

            set
            {
                if (this.Model == value)
                {
                    return;
                }

                this.DataContext = value;
                this.NotifyPropertyChanged("Model");
            }
        }

        public LocalPathBrowser.LocalPathStates LocalPathState
        {
            [DebuggerStepThrough]
            get { return this.localPathState; }

            set
            {
                if (this.localPathState == value)
                {
                    return;
                }

                this.localPathState = value;
                this.NotifyPropertyChanged("LocalPathState");
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
        public virtual void NotifyPropertyChanged(string propertyName)
        {
            // The handler is read into a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            var changed = this.PropertyChanged;
            if (changed != null)
            {
                changed(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Kiváltódik, ha változik a property tartalma
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region MergeCancelCommand

        private ICommand mergeCancelCommand;

        public ICommand MergeCancelCommand
        {
            get
            {
                return this.mergeCancelCommand;
            }

            set
            {
                if (this.mergeCancelCommand == value)
                {
                    return;
                }

                this.mergeCancelCommand = value;
                this.NotifyPropertyChanged("MergeCancelCommand");
            }
        }

        #endregion

        #region MergeOkCommand

        private ICommand mergeOkCommand;

        public ICommand MergeOkCommand
        {
            get
            {
                return this.mergeOkCommand;
            }

            set
            {
                if (this.mergeOkCommand == value)
                {
                    return;
                }

                this.mergeOkCommand = value;
                this.NotifyPropertyChanged("MergeOkCommand");
            }
        }

        #endregion

        #region CancelCommand

        private ICommand cancelCommand;

        public ICommand CancelCommand
        {
            get
            {
                return this.cancelCommand;
            }

            set
            {
                if (this.cancelCommand == value)
                {
                    return;
                }

                this.cancelCommand = value;
                this.NotifyPropertyChanged("CancelCommand");
            }
        }

        #endregion

        #region FinishCommand

        private ICommand finishCommand;

        public ICommand FinishCommand
        {
            get
            {
                return this.finishCommand;
            }

            set
            {
                if (this.finishCommand == value)
                {
                    return;
                }

                this.finishCommand = value;
                this.NotifyPropertyChanged("FinishCommand");
            }
        }

        #endregion

        #region ShowMergeConfirmPopup

        private bool showMergeConfirmPopup ;

        /// <summary>
        /// Set to true by Finish in the Merge state and to false by the popup's cancel; the popup's
        /// OK leaves it set as the window closes.
        /// </summary>
        public bool ShowMergeConfirmPopup
        {
            get
            {
                return this.showMergeConfirmPopup;
            }

            set
            {
                if (this.showMergeConfirmPopup == value)
                {
                    return;
                }

                this.showMergeConfirmPopup = value;
                this.NotifyPropertyChanged("ShowMergeConfirmPopup");
            }
        }

        #endregion
    }
}
