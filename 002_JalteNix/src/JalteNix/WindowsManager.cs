using System.ComponentModel;
using System.Windows;
using JalteNix.Windows;

namespace JalteNix
{
    /// <summary>
    /// The windows follow LoginHandler.State: the sign-in window, the registration window, then
    /// the main window. Closing the sign-in window ends the program, closing the registration
    /// window returns to it.
    /// </summary>
    public class WindowsManager
    {
        MainWindow mainWindow;
        SignInWindow signInWindow;
        RegisterWindow registerWindow;
        SettingsWindow settingsWindow;
        bool switching;

        public GuiModel Model { get; protected set; }

        /// <summary>
        /// Started with /tray: the main window waits until the user opens it.
        /// </summary>
        public bool StartHidden { get; set; }

        /// <summary>
        /// The main window once it has been shown (only such a window may own dialogs).
        /// </summary>
        public MainWindow MainWindow { get { return mainWindow != null && (mainWindow.IsLoaded || mainWindow.IsVisible) ? mainWindow : null; } }

        public WindowsManager(GuiModel model)
        {
            Model = model;
        }

        public void OnLoginStateChanged(LoginHandler.States state)
        {
            switch (state)
            {
                case LoginHandler.States.Login:
                case LoginHandler.States.UserDeletedNotification:
                    CloseQuietly(registerWindow);
                    ShowSignInWindow();
                    break;
                case LoginHandler.States.Register:
                case LoginHandler.States.AccountVerification:
                    CloseQuietly(signInWindow);
                    ShowRegisterWindow();
                    break;
                case LoginHandler.States.LoggedIn:
                    CloseQuietly(signInWindow);
                    CloseQuietly(registerWindow);
                    if (!StartHidden) ShowMainWindow();
                    StartHidden = false;
                    break;
            }
            if (state == LoginHandler.States.LoggedIn) return;
            if (settingsWindow != null) settingsWindow.Close();
            if (mainWindow != null) mainWindow.Hide();
        }

        void ShowSignInWindow()
        {
            if (signInWindow == null)
            {
                signInWindow = new SignInWindow { Model = Model.SignInViewModel };
                signInWindow.Closed += (s, e) => { signInWindow = null; if (!switching) App.Current.ExitApp(); };
            }
            signInWindow.Show();
            signInWindow.Activate();
        }

        void ShowRegisterWindow()
        {
            if (registerWindow == null)
            {
                registerWindow = new RegisterWindow { Model = Model.RegisterWindowModel };
                registerWindow.Closed += (s, e) => { registerWindow = null; if (!switching) Model.LoginHandler.GoToLoginScreen(); };
            }
            registerWindow.Show();
            registerWindow.Activate();
        }

        /// <summary>
        /// Closes a step's window on the way to the next step, without its closing reaction.
        /// </summary>
        void CloseQuietly(Window window)
        {
            switching = true;
            if (window != null) window.Close();
            switching = false;
        }

        /// <summary>
        /// Brings up the main window when signed in, else the window of the current step.
        /// </summary>
        public void ShowMainWindow()
        {
            if (!Model.IsLoggedIn)
            {
                OnLoginStateChanged(Model.LoginHandler.State);
                return;
            }
            if (mainWindow == null)
            {
                mainWindow = new MainWindow { DataContext = Model };
                mainWindow.Closing += MainWindowClosing;
            }
            mainWindow.Show();
            if (mainWindow.WindowState == WindowState.Minimized) mainWindow.WindowState = WindowState.Normal;
            mainWindow.Activate();
            mainWindow.SetForegroundWindow();
        }

        /// <summary>
        /// With MinimizeOnExit the window only hides (the program stays in the tray), otherwise
        /// closing it ends the program.
        /// </summary>
        void MainWindowClosing(object sender, CancelEventArgs e)
        {
            if (App.IsShuttingDown) return;
            e.Cancel = true;
            if (Model.LpData.MinimizeOnExit) mainWindow.Hide();
            else App.Current.Dispatcher.BeginInvoke(new System.Action(App.Current.ExitApp));
        }

        public void ShowSettingsWindow(SettingsViewModel.Pages page = SettingsViewModel.Pages.General)
        {
            Model.SettingsViewModel.CurrentPage = page;
            if (settingsWindow != null) { settingsWindow.Activate(); return; }
            settingsWindow = new SettingsWindow { Model = Model.SettingsViewModel };
            settingsWindow.Closed += (s, e) => settingsWindow = null;
            settingsWindow.ShowDialogEx();
        }
    }
}
