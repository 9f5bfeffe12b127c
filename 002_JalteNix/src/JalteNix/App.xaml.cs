using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarneBex;
using GuiV3.ViewModels;
using Hardcodet.Wpf.TaskbarNotification;
using MiraVo;
using MiraVo.ExtensionMethods;
using PelroNix;
using MenuItem = System.Windows.Controls.MenuItem;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace JalteNix
{
    /// <summary>
    /// The start: services first, then the updater and single-instance switches, the pipe
    /// server, the model and the tray icon.
    /// </summary>
    public partial class App : Application
    {
        public static GuiModel GuiModel { get { return GuiModel.Instance; } }
        public new static App Current { get { return (App)Application.Current; } }
        public static bool IsShuttingDown { get; protected set; }

        public TaskbarIcon SystrayIcon { get; protected set; }
        public NamedPipeServer PipeServer { get; protected set; }

        /// <summary>
        /// Raised on the GUI thread with the arguments of a second start.
        /// </summary>
        public event EventHandler<ArgumentsReceivedEventArgs> ArgumentsReceived;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Ctx.Exception = new ZenlavoExceptionHandler();
            AppDomain.CurrentDomain.UnhandledException += (s, args) => Ctx.Exception.Handle(args.ExceptionObject as Exception);
            DispatcherUnhandledException += (s, args) =>
            {
                Ctx.Exception.Handle(args.Exception);
                args.Handled = true;
            };

            var args = e.Args;
            // The installer of a new version runs this exe with /update "<old exe>" [/silent].
            int update = Array.FindIndex(args, x => x.Equals("/update", StringComparison.OrdinalIgnoreCase));
            if (update >= 0 && update + 1 < args.Length)
            {
                // The package folder that this exe runs from is copied over the installation, so
                // the updater logs in the data folder.
                Ctx.Log = new MiraVo.Log.FileLog(GuiTools.GetZenlavoDataDir() + "logs\\updater.log");
                UpdaterTools.StartUpdaterClient(args[update + 1], string.Join(" ", args.Where((x, i) => i != update && i != update + 1)));
                Shutdown();
                return;
            }

            if (AppSettings.IsSingleInstance && SendArgsToRunningInstance(args))
            {
                Shutdown();
                return;
            }

            PipeServer = UpdaterTools.StartPipeServer();
            ActiveClient.ExitCallback = () => Dispatcher.BeginInvoke(new Action(ExitApp));
            ActiveClient.CheckFunctionalityCallback = () => Dispatcher.Invoke(() => GuiModel != null, System.Windows.Threading.DispatcherPriority.Normal, default(System.Threading.CancellationToken), TimeSpan.FromSeconds(30));
            UpdaterTools.ArgumentsReceived += (server, received) => Dispatcher.BeginInvoke(new Action(() => ArgumentsReceived?.Invoke(this, received)));
            ArgumentsReceived += (s, a) => GuiModel.OpenZenlavo();

            var model = new GuiModel(Facade.FacadeSelector.Create(AppSettings.FakeFacade));
            model.WindowsManager.StartHidden = args.Contains("/tray");
            new ShellExtManager(PipeServer);
            ShellExtInstaller.RegisterDll();
            // The tray icon is set to stay visible rather than hide among the inactive ones.
            Ctx.Exception.TryDo(() => GuiV3.Utils.NotifyTraySettings.QuickProgramSet("zenlavo.exe"));

            SystrayIcon = new TaskbarIcon { ToolTipText = "Zenlavo" };
            var menu = new ContextMenu();
            menu.Items.Add(NewMenuItem("Open Zenlavo", () => model.OpenZenlavo()));
            menu.Items.Add(NewMenuItem("Settings", () => { if (model.IsLoggedIn) model.WindowsManager.ShowSettingsWindow(); }));
            menu.Items.Add(NewMenuItem("Exit", ExitApp));
            SystrayIcon.ContextMenu = menu;
            SystrayIcon.TrayMouseDoubleClick += (s, a) => model.OpenZenlavo();
            model.SystrayManager.InitIcon();

            if (args.Contains(GarneBex.UpdaterClient.AfterUpdateParam))
                model.SystrayManager.ShowBalloon("Zenlavo has been updated", "Version " + Ctx.Env.Version + " is running.");
            if (args.Contains(GarneBex.UpdaterClient.UpdateErrorParam))
                model.SystrayManager.ShowBalloon("Update failed", "The previous version has been restored.", null, BalloonIcon.Warning);

            if (AppSettings.UseSampleData)
                SampleGuiModel.FillSampleData(model);
            model.Start();
        }

        static MenuItem NewMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            return item;
        }

        /// <summary>
        /// True when another instance took the arguments.
        /// </summary>
        static bool SendArgsToRunningInstance(string[] args)
        {
            using (var client = UpdaterClient.GetClient(UpdaterTools.PipeName, 500))
            {
                if (client == null) return false;
                client.SendArgs(args);
                return true;
            }
        }

        public void ExitApp()
        {
            // Closing the sign-in window on the way out calls this again.
            if (IsShuttingDown) return;
            IsShuttingDown = true;
            Ctx.Exception.TryDo(() => { if (GuiModel != null) GuiModel.Shutdown(); });
            if (SystrayIcon != null) SystrayIcon.Dispose();
            if (PipeServer != null) PipeServer.Stop();
            Shutdown();
        }
    }
}
