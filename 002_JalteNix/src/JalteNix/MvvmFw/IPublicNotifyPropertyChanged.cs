using System.ComponentModel;

namespace JalteNix.MvvmFw
{
    /// <summary>
    /// A view model that lets others raise its PropertyChanged.
    /// </summary>
    public interface IPublicNotifyPropertyChanged : INotifyPropertyChanged
    {
        void NotifyPropertyChanged(string propertyName);
    }
}
