/*
 * Wraps one Tresor as a selectable list entry for the UI and raises PropertyChanged so bindings
 * refresh. IsSelected and the tresor's IsPathSelected together decide two derived flags:
 * ChooseFolderVisible when the entry is selected but has no path yet, and LocalPathVisible once a
 * path is chosen. The setters, and a callback registered on the tresor in the constructor,
 * re-announce those derived flags whenever either input changes. Handlers are kept in one delegate
 * field that the event accessors update without locks.
 */
#region USingDirectives
using System;
using System.Collections.Generic;
using System.ComponentModel;

using JalteNix.Model;
using JalteNix.MvvmFw;
#endregion

namespace JalteNix
{
    public class TresorSelector : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing delegate for the PropertyChanged event; it is read and written only through the
        /// accessors and NotifyPropertyChanged below.
        /// </summary>
        private PropertyChangedEventHandler PropertyChangedEvent;

        #region Fields
        /// <summary>
        /// That variable shows that a tresor was selected or not.
        /// </summary>
        private bool isSelected = false;
        /// <summary>
        /// Variable that contains a tresor that was added to the list.
        /// </summary>
        private Tresor tresor;
        /// <summary>
        /// variable that shows an error
        /// </summary>
        private bool showError;
        #endregion
        #region Properties
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected == value)
                    return;
                isSelected = value;
                // The derived flags are announced along with IsSelected because a binding to them
                // has no other way to learn that their value changed.
                NotifyPropertyChanged("ChooseFolderVisible");
                NotifyPropertyChanged("LocalPathVisible");
                NotifyPropertyChanged("IsSelected");
            }
        }

        public Tresor Tresor
        {
            get { return tresor; }
            protected set
            {
                // Setting the same instance again returns early, so no events are raised.
                if (tresor == value)
                    return;
                tresor = value;
                NotifyPropertyChanged("ChooseFolderVisible");
                NotifyPropertyChanged("LocalPathVisible");
                NotifyPropertyChanged("Tresor");
            }
        }

        public bool ChooseFolderVisible
        {
            // Example: selected with no path gives true here and false for LocalPathVisible; the
            // two flags are never both true. Tresor must be non-null, or reading either flag
            // throws.
            get { return IsSelected && !Tresor.IsPathSelected; }
        }

        public bool LocalPathVisible
        {
            get { return IsSelected && Tresor.IsPathSelected; }
        }

        public bool ShowError
        {
            get { return showError; }
            set
            {
                if (showError == value)
                    return;
                showError = value;
                NotifyPropertyChanged("ShowError");
            }
        }
        #endregion

        /// <summary>
        /// Constructor - set Tresor field with a tresor which will be added to the list.
        /// </summary>
        /// <param name="tresor">Tresor to add to the gui's list</param>
        public TresorSelector(Tresor tresor)
        {
            // Assigning through the setter raises its change events, but no handler can be
            // attached yet while the constructor runs.
            this.Tresor = tresor;
            // The chosen folder replaces the button.
            tresor.OnPropertyChanged(x => x.IsPathSelected, () =>
            {
                NotifyPropertyChanged("ChooseFolderVisible");
                NotifyPropertyChanged("LocalPathVisible");
            });
        }

        #region PropertyChanged
        #region Events
        /// <summary>
        /// This event is used for PropertyChanged events.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler previous;
                PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
                do
                {
                    previous = propertyChanged;
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
                    // CompareExchange writes the combined delegate only if the field still holds
                    // the value that was read. If another thread changed it in between, the loop
                    // retries with the newer value, so no concurrent subscription is lost.
                    propertyChanged = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.PropertyChangedEvent, updated, previous);
                }
                while (propertyChanged != previous);
            }
            remove
            {
                PropertyChangedEventHandler previous;
                PropertyChangedEventHandler propertyChanged = this.PropertyChangedEvent;
                do
                {
                    previous = propertyChanged;
                    // Delegate.Remove drops the last matching occurrence and returns null when
                    // nothing remains.
                    PropertyChangedEventHandler updated = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
                    propertyChanged = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.PropertyChangedEvent, updated, previous);
                }
                while (propertyChanged != previous);
            }
        }
        /// <summary>
        /// NotifyPropertyChanged function for INotifyPropertyChanged.
        /// </summary>
        /// <param name="propertyName">The name of the view model's property.</param>
        public virtual void NotifyPropertyChanged(string propertyName)
        {
            // Copying the field into a local first means a handler removed on another thread after
            // the null check cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChangedEvent;
            if (handler != null)
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
        #endregion
    }
}
