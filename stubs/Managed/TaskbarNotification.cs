// Stand-in for Hardcodet.Wpf.TaskbarNotification (the package is not served here): a tray icon
// over WinForms NotifyIcon with only the members the program uses.
using System;
using System.Windows;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None, Info, Warning, Error
    }

    /// <summary>
    /// Shown while Visible; a click on a balloon raises TrayBalloonTipClicked, a double click on
    /// the icon TrayMouseDoubleClick, and a right click opens the ContextMenu.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            "TrayBalloonTipClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "TrayMouseDoubleClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add { AddHandler(TrayBalloonTipClickedEvent, value); }
            remove { RemoveHandler(TrayBalloonTipClickedEvent, value); }
        }

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { AddHandler(TrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TrayMouseDoubleClickEvent, value); }
        }

        public TaskbarIcon()
        {
            // Starts hidden in this stub, so the tray icon appears only once Visibility is set to
            // Visible. The library's TaskbarIcon keeps the element's default, Visible.
            Visibility = Visibility.Collapsed;
            notifyIcon.BalloonTipClicked += (s, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
            notifyIcon.MouseDoubleClick += (s, e) => RaiseEvent(new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            notifyIcon.MouseUp += (s, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                    ContextMenu.IsOpen = true;
            };
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
                notifyIcon.Visible = Visibility == Visibility.Visible;
        }

        public System.Drawing.Icon Icon
        {
            get { return notifyIcon.Icon; }
            set { notifyIcon.Icon = value; }
        }

        /// <summary>
        /// NotifyIcon takes at most 63 characters.
        /// </summary>
        public string ToolTipText
        {
            get { return notifyIcon.Text; }
            set { notifyIcon.Text = value == null || value.Length < 64 ? value : value.Substring(0, 63); }
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(5000, title, message, symbol == BalloonIcon.Info ? Forms.ToolTipIcon.Info :
                symbol == BalloonIcon.Warning ? Forms.ToolTipIcon.Warning : symbol == BalloonIcon.Error ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.None);
        }

        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }
    }
}
