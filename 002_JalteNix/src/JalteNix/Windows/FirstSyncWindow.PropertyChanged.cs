/*
 * Lets the first-sync window raise PropertyChanged, so bindings to its own properties such as
 * ShowError refresh.
 */
using System.ComponentModel;

namespace JalteNix.Windows
{
    public partial class FirstSyncWindow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public virtual void NotifyPropertyChanged(string propertyName)
        {
            // The local copy keeps the null check and the call on the same delegate.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
