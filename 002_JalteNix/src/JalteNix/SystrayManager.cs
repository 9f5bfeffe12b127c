  /*
   * Drives the tray icon. InitIcon loads the icon, sets the tooltip, shows the icon and hooks the
   * balloon-click handler. Each balloon stores its click action in BalloonAction. The handler runs
   * that action only while the provider reports a login, then clears it, so a stored action fires
   * at most once and a newer balloon replaces it. Warnings go through BalloonWarning, whose click
   * opens the main window's warning popup and reports its checkbox to a callback.
   */
  using System;
  using System.Linq;
  using Hardcodet.Wpf.TaskbarNotification;
  using MiraVo;
  using MiraVo.ExtensionMethods;
  using JalteNix.Model;
  using JalteNix.Windows.Popups;
  using QualeDex;
  using JalteNix.Windows;
  using System.Windows.Controls;

  namespace JalteNix
  {
  	public class SystrayManager
  	{
  		public Action BalloonAction { get; protected set; }
  		public ISystrayManagerProvider Provider { get; protected set; }

  		public SystrayManager(ISystrayManagerProvider provider)
  		{
  			Provider = provider;
  		}

  		public void ShowBalloon(string title, string text, Action action = null, BalloonIcon symbol = BalloonIcon.Info) 
  		{
  			// Only the latest balloon's action can run, because a new balloon overwrites it.
  			BalloonAction = action;
  			App.Current.SystrayIcon.ShowBalloonTip(title, text, symbol);
  		}
  		public void InitIcon() 
  		{
  			Ctx.Exception.TryDo(() => 
  			{
  				var systrayIcon = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Images/zenlavo.ico"));
  				// A missing resource stream leaves Icon null instead of building an icon from it.
  				App.Current.SystrayIcon.Icon = systrayIcon != null ? new System.Drawing.Icon(systrayIcon.Stream) : null;
  				RefreshTrayTooltip();
  				App.Current.SystrayIcon.Visibility = System.Windows.Visibility.Visible;
  				// Each InitIcon call adds another handler. A click while logged out still clears
  				// the stored action, so it is discarded rather than kept.
  				App.Current.SystrayIcon.TrayBalloonTipClicked += (s, e) => {
  					if (Provider.IsLoggedIn)
  						BalloonAction.SafeInvoke();
  					BalloonAction = null;
  				};
  			});
  		}
  		public void ShowNewInvitationBalloon(ShareRequest sr, Action clickAction)
  		{
  			ShowBalloon(string.Format("{0} shared \"{1}\" with you.", sr.InviterName, sr.TresorName), "Click here to accept the invitation", clickAction, BalloonIcon.Info);
  		}
  		public void ShowInvitationAcceptedBalloon(string userEmail, Tresor tresor)
  		{
  			ShowBalloon("Invitation accepted.", string.Format("{0} has accepted your invitation to \"{1}\"", userEmail, tresor.Name), null, BalloonIcon.Info);
  		}
  		public void ShowUpdateInProgressBalloon() 
  		{
  			ShowBalloon("Zenlavo is currently updating", "Please wait a few seconds while the new version starts.", null, BalloonIcon.Info);
  		}
  		public void RefreshTrayTooltip() 
  		{
  			var text = "Zenlavo";
  			try {
  				// The checks run in priority order: connectivity, then syncing, then downloading.
  				// Any provider failure leaves the tooltip as just "Zenlavo".
  				if (Provider.IsLoggedIn) {
  					text += Environment.NewLine;
  					if (!Provider.IsInternetAvail)
  						text += "Connecting...";
  					else if (Provider.Tresors.Any(x => x.ShowSyncing))
  						text += "Synchronizing...";
  					else if (Provider.Tresors.Any(x => x.Status == Tresor.Statuses.Downloading))
  						text += "Loading...";
  					else
  						text += "All files are up to date.";
  				}
  			} catch {}
  			// Example: logged in and online, with one tresor syncing and another downloading, the
  			// tooltip is "Zenlavo", a newline, then "Synchronizing...".
  			GuiTools.RunOnGuiThread(() => App.Current.SystrayIcon.ToolTipText = text, true);
  		}
  		protected void BalloonWarning(string title, string content, Action<bool> doNotShowChanged = null) {
  			GuiTools.RunOnGuiThread(() => {
  				// Carriage returns become spaces only in the balloon text. The popup gets the
  				// original content after the upper-cased title and two "\r", e.g. "FILE SIZE
  				// LIMIT!\r\rThis tresor...".
  				ShowBalloon(title, content.Replace("\r", " "), () => {
  					Provider.OpenZenlavo();
  					var popup = Provider.WarningPopup;
  					var chkBox = popup != null ? popup.MessageContent as CheckBox : null;
  					// The popup is filled only when it exists and its content is a CheckBox.
  					// Otherwise the click just opens the main window.
  					if (popup == null || chkBox == null) return;
  					popup.MessageText = title.ToUpper() + "\r\r" + content;
  					// OK passes the checkbox state to the callback, treating an indeterminate null
  					// as false, then hides the popup.
  					popup.OkCommand = new DelegateCommand(x => {
  						if (doNotShowChanged != null)
  							doNotShowChanged(chkBox.IsChecked ?? false);
  						popup.Visibility = System.Windows.Visibility.Collapsed;
  					});
  					popup.Visibility = System.Windows.Visibility.Visible;
  				}, BalloonIcon.Warning);
  			}, true);
  		}
  		public void ShowFileSizeWarning()
  		{
  			if (Provider.LpData.ShowFileSizeWarning) {
  				var title = "File size limit!";
  				var content = "This tresor contains file(s) exceeding the current 1.5GB limit,\rthus they will not be synched.";
  				// A checked box means do not show again: x = true stores ShowFileSizeWarning =
  				// false and saves, so later calls show nothing.
  				BalloonWarning(title, content, x => { Provider.LpData.ShowFileSizeWarning = !x; Provider.LpData.Save(); });
  			}
  		}
  	}
  }
