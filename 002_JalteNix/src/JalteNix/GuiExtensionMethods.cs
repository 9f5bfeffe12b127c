/*
 * Window extensions that bring a window to the front by its native handle, or show it modally,
 * owned by the active window or else the main window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Panel = System.Windows.Controls.Panel;

namespace JalteNix
{
	public static class GuiExtensionMethods
	{
		public static void SetForegroundWindow(this Window wnd) {
			WinApi.SetForegroundWindow(WinApi.GetWindowHandle(wnd));
		}

		public static void ShowDialogEx(this Window wnd, Action actionAfterShown = null) {
			// The handler is attached before ShowDialog, which blocks until the window closes, so
			// the handler runs once the window loads.
			wnd.Loaded += (s,e) => {
				actionAfterShown?.Invoke();
				wnd.SetForegroundWindow();
			};
			wnd.Owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive) ??
				App.GuiModel.WindowsManager.MainWindow;
			wnd.ShowInTaskbar = false;
			wnd.ShowDialog();
		}
	}
}
