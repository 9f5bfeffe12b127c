/*
 * Code-behind for the registration window. It sets the view model's CancelCommand to close the
 * window while a model is attached, and clears it otherwise. It shows the tab that matches the
 * model's CurrentPage. It moves keyboard focus to the message-box OK button while that button is
 * visible. It sends the Return key in the tabs to the model's NextCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QualeDex;
using JalteNix.Windows;
using JalteNix.Windows.RegisterPages.Popups;
using JalteNix.Windows.RegisterPages;

namespace JalteNix
{
    public partial class RegisterWindow
    {
        public RegisterWindow()
        {
            // The handler is subscribed before InitializeComponent, so a DataContext assigned
            // while the XAML loads also receives its CancelCommand.
            DataContextChanged += ExtensionMethods.AutoAttachDetachProp<RegisterWindowModel>((model, isAttach) =>
                {
                    model.CancelCommand = isAttach
                                              ? new DelegateCommand(x => Close())
                                              : null;
                });

            InitializeComponent();

            tabs.SetTabEnumBinding(
                Model,
                x => x.CurrentPage,
                s =>
                    {
                        // Only Done, AccountActivation and PersonalData have tabs; any other page
                        // value maps to null.
                        switch (s)
                        {
                            case RegisterWindowPage.Done:
                                return tabDone;
                            case RegisterWindowPage.AccountActivation:
                                return tabAccountActivation;
                            case RegisterWindowPage.PersonalData:
                                return tabPersonalData;
                        }

                        return null;
                    });

            // The lambda captures this local, so it persists between the button being shown and
            // hidden and holds the element to give focus back to.
            IInputElement oldFocus = null;
            btnMsgBoxOk.IsVisibleChanged += (sender, args) =>
            {
                if ((bool)args.NewValue)
                {
                    oldFocus = Keyboard.FocusedElement;
                    Keyboard.Focus(btnMsgBoxOk);
                }
                else
                {
                    // If nothing had focus when the button appeared, focus is left wherever it is
                    // when the button hides.
                    if (oldFocus != null)
                        Keyboard.Focus(oldFocus);
                }
            };
        }

        public RegisterWindowModel Model
        {
            // The direct cast throws if DataContext holds some other type; a null DataContext
            // yields null.
            get { return (RegisterWindowModel)DataContext; }
            set { DataContext = value; }
        }

        private void tabsKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) 
                return;

            // The key is marked handled before the command runs, so Return goes no further than
            // the tabs.
            e.Handled = true;
            Model.NextCommand.Execute(null);
        }
    }
}
