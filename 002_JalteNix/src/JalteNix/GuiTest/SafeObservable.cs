/*
 * Empty ObservableCollection subclass; FakeFacade keeps its fake tresors in one.
 */
using System.Collections.ObjectModel;
using JalteNix.Model;

namespace JalteNix.GuiTest
{
    public class SafeObservable<T> : ObservableCollection<T> 
    {
    }
}
