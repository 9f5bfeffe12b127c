using System.Windows.Controls;
using JalteNix.Windows.Popups;
using QualeDex;

namespace JalteNix.Windows
{
  public partial class PopupContainer : UserControl
  {
    /// <summary>
    /// Shows one modal dialog at a time: each dialog sits in its own tab, and the model's
    /// SelectedPopup decides which tab is selected.
    /// </summary>
    public PopupContainer()
    {
      // This handler is attached before InitializeComponent so it also runs for a DataContext set
      // from XAML. The model gets an OnReset handler that clears the folder chooser, and the
      // model it replaces loses it.
      System.Action reset = () => popupChooseFolder.Reset();
      DataContextChanged += (s, e) =>
      {
        var oldModel = e.OldValue as PopupContainerModel;
        if (oldModel != null)
          oldModel.OnReset -= reset;
        if (Model == null)
          return;
        Model.OnReset += reset;
      };
      InitializeComponent();
      tabs.SetTabEnumBinding<PopupContainerModel, PopupContainerPopups>(Model, x => x.SelectedPopup, s =>
      {
        switch (s)
        {
          case PopupContainerPopups.LeaveTresor:
            return popupTabLeaveTresor;
          case PopupContainerPopups.DeleteTresor:
            return popupTabDeleteTresor;
          case PopupContainerPopups.DisableSyncing:
            return popupTabDisableSyncing;
          case PopupContainerPopups.ChooseFolder:
            return popupTabChooseFolder;
          case PopupContainerPopups.MessageBox:
            return popupMsgBox;
          // None and any unmapped value give no tab.
          default:
            return (TabItem) null;
        }
      });
    }

    public PopupContainerModel Model
    {
      get
      {
        return DataContext as PopupContainerModel;
      }
      set
      {
        DataContext = value;
      }
    }
  }
}
