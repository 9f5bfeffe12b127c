using System.ComponentModel;
using System.Windows;
using JalteNix.Windows;

namespace JalteNix
{
    /// <summary>
    /// The windows follow LoginHandler.State: the sign-in window, the registration window, then
    /// the main window. Closing the sign-in or registration window ends the program.
    /// </summary>
    public class WindowsManager
    {
        MainWindow mainWindow;
        SignInWindow signInWindow;
        RegisterWindow registerWindow;
        bool switching;

        public GuiModel Model { get; protected set; }

        /// <summary>
        /// Started with /tray: the main window waits until the user opens it.
        /// </summary>
        public bool StartHidden { get; set; }

        /// <summary>
        /// The main window once it has been shown (only such a window may own dialogs).
        /// </summary>
        public MainWindow MainWindow { get { return mainWindow != null && mainWindow.IsLoaded ? mainWindow : null; } }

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
                    CloseRegisterWindow();
                    ShowSignInWindow();
                    break;
                case LoginHandler.States.Register:
                case LoginHandler.States.AccountVerification:
                    CloseSignInWindow();
                    ShowRegisterWindow();
                    break;
                case LoginHandler.States.LoggedIn:
                    CloseSignInWindow();
                    CloseRegisterWindow();
                    if (!StartHidden) ShowMainWindow();
                    StartHidden = false;
                    break;
            }
            if (state != LoginHandler.States.LoggedIn && mainWindow != null)
                mainWindow.Hide();
        }

        void ShowSignInWindow()
        {
            if (signInWindow == null)
            {
                signInWindow = new SignInWindow { Model = Model.SignInViewModel };
                signInWindow.Closed += (s, e) => { signInWindow = null; if (!switching) Application.Current.Shutdown(); };
            }
            signInWindow.Show();
            signInWindow.Activate();
        }

        void ShowRegisterWindow()
        {
            if (registerWindow == null)
            {
                registerWindow = new RegisterWindow { Model = Model.RegisterWindowModel };
                registerWindow.Closed += (s, e) => { registerWindow = null; if (!switching) Application.Current.Shutdown(); };
            }
            registerWindow.Show();
            registerWindow.Activate();
        }

        void CloseSignInWindow()
        {
            switching = true;
            if (signInWindow != null) signInWindow.Close();
            switching = false;
        }

        void CloseRegisterWindow()
        {
            switching = true;
            if (registerWindow != null) registerWindow.Close();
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

        void MainWindowClosing(object sender, CancelEventArgs e)
        {
            if (App.IsShuttingDown || !Model.LpData.MinimizeOnExit) return;
            e.Cancel = true;
            mainWindow.Hide();
        }

        public void ShowSettingsWindow()
        {
            Model.SettingsViewModel.CurrentPage = SettingsViewModel.Pages.General;
            new SettingsWindow { Model = Model.SettingsViewModel }.ShowDialogEx();
        }
    }
}
