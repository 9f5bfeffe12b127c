/*
 * Holds the state behind a popup overlay: which popup is shown, the tresor it concerns, the folder
 * choice, the message texts and the OK and Cancel commands. Each setter stores a value only when
 * it differs from the current one, then raises a change notification named after the property.
 * Cancel closes the popup by setting SelectedPopup to None, while OK closes it only when OkAction
 * returns true. Reset restores the defaults and then raises OnReset, which PopupContainer uses to
 * clear its folder chooser.
 */
using System;
using System.Windows.Input;
using MiraVo.ExtensionMethods;
using JalteNix.Model;
using JalteNix.MvvmFw;
using QualeDex;

namespace JalteNix.Windows
{
  public class PopupContainerModel : MvvmBase
  {
    private PopupContainerPopups selectedPopup;
    private Tresor tresor;
    private ICommand okCommand;
    private ICommand cancelCommand;
    /// <summary>
    /// Decides whether OK may close the popup: true closes it, while false or null keeps it open.
    /// </summary>
    private Func<bool> okAction;
    private bool keepLocalFolder;
    private string selectedFolder;
    private string messageBoxContent;
    private string messageBoxText;
    private bool showMountedText;

    public PopupContainerPopups SelectedPopup
    {
      get
      {
        return selectedPopup;
      }
      set
      {
        PopupContainerModel model = this;
        if (selectedPopup == value)
          return;
        selectedPopup = value;
        model.NotifyPropertyChanged("SelectedPopup");
      }
    }

    public Tresor Tresor
    {
      get
      {
        return tresor;
      }
      set
      {
        PopupContainerModel model = this;
        if (ReferenceEquals(tresor, value))
          return;
        tresor = value;
        model.NotifyPropertyChanged("Tresor");
      }
    }

    public ICommand OkCommand
    {
      get
      {
        return okCommand;
      }
      // The protected setter lets subclasses replace the commands, and bindings are notified when
      // they do.
      protected set
      {
        PopupContainerModel model = this;
        if (okCommand == value)
          return;
        okCommand = value;
        model.NotifyPropertyChanged("OkCommand");
      }
    }

    public ICommand CancelCommand
    {
      get
      {
        return cancelCommand;
      }
      protected set
      {
        PopupContainerModel model = this;
        if (cancelCommand == value)
          return;
        cancelCommand = value;
        model.NotifyPropertyChanged("CancelCommand");
      }
    }

    public Func<bool> OkAction
    {
      get
      {
        return okAction;
      }
      set
      {
        PopupContainerModel model = this;
        if (ReferenceEquals(okAction, value))
          return;
        okAction = value;
        model.NotifyPropertyChanged("OkAction");
      }
    }

    public bool KeepLocalFolder
    {
      get
      {
        return keepLocalFolder;
      }
      set
      {
        PopupContainerModel model = this;
        if (keepLocalFolder == value)
          return;
        keepLocalFolder = value;
        model.NotifyPropertyChanged("KeepLocalFolder");
      }
    }

    public string SelectedFolder
    {
      get
      {
        return selectedFolder;
      }
      set
      {
        PopupContainerModel model = this;
        // string.Equals treats null and "" as different, so going from null to "" still raises a
        // notification.
        if (string.Equals(selectedFolder, value))
          return;
        selectedFolder = value;
        model.NotifyPropertyChanged("SelectedFolder");
      }
    }

    public string MessageBoxContent
    {
      get
      {
        return messageBoxContent;
      }
      set
      {
        PopupContainerModel model = this;
        if (string.Equals(messageBoxContent, value))
          return;
        messageBoxContent = value;
        model.NotifyPropertyChanged("MessageBoxContent");
      }
    }

    public string MessageBoxText
    {
      get
      {
        return messageBoxText;
      }
      set
      {
        PopupContainerModel model = this;
        if (string.Equals(messageBoxText, value))
          return;
        messageBoxText = value;
        model.NotifyPropertyChanged("MessageBoxText");
      }
    }

    public bool ShowMountedText
    {
      get
      {
        return showMountedText;
      }
      set
      {
        PopupContainerModel model = this;
        if (showMountedText == value)
          return;
        showMountedText = value;
        model.NotifyPropertyChanged("ShowMountedText");
      }
    }

    public PopupContainerModel()
    {
      // In the designer the folder chooser is preselected, so that tab is what gets shown.
      if (GuiTools.IsDesignTime)
        SelectedPopup = PopupContainerPopups.ChooseFolder;
      CancelCommand = new DelegateCommand(x => SelectedPopup = PopupContainerPopups.None);
      OkCommand = new DelegateCommand(x =>
      {
        // Reading the property once means the delegate that is null-checked is the same one that
        // gets invoked.
        Func<bool> okAction = OkAction;
        // If the action is missing or returns false, for example because validation failed, the
        // popup stays open with its input intact.
        if (okAction == null || !okAction())
          return;
        SelectedPopup = PopupContainerPopups.None;
      });
    }

    public void Reset()
    {
      // Every property is set before OnReset is raised, so handlers already see the default state.
      SelectedPopup = PopupContainerPopups.None;
      Tresor = (Tresor) null;
      KeepLocalFolder = false;
      SelectedFolder = "";
      // After a reset, OK does nothing until a caller assigns a new action.
      OkAction = (Func<bool>) (() => false);
      OnReset.SafeInvoke();
    }

    /// <summary>
    /// Raised at the end of Reset so that views can clear state this model does not hold.
    /// </summary>
    public event Action OnReset;
  }
}
