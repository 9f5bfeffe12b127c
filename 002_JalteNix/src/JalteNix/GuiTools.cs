/*
 * Static helpers for the WPF client: guarded delegates, GUI-thread dispatch, background work,
 * invite parsing from installer filenames, and registration-server HTTP requests. Busy runs work
 * through Ctx.Thread and delivers results through RunOnGuiThread, so its GUI callbacks depend on
 * DisableGuiThreadInvoke, on thread stopping state and on Application.Current. Both
 * CreateRegServerRequest overloads and PostRegServerStream share one base setup of host, timeout,
 * user agent and POST method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using MiraVo;
using MiraVo.FileSystem;
using Newtonsoft.Json;
using Zenlavo;
using WinFormsVisualStyles = System.Windows.Forms.VisualStyles;

namespace JalteNix
{
	public static class GuiTools
	{
		private static readonly Random random = new Random();
		public static string FacadeMachineId = "GUIerror";

		private static bool? _isDesignTime;

		/// <summary>
		/// Returns a wrapper with its own captured flag, so a call made while the wrapped action is
		/// still running is silently ignored; the finally block clears the flag even when the
		/// action throws.
		/// </summary>
		public static Action DisableRecursion(Action action) {
			bool callDisabled = false;
			return () => {
				if (callDisabled) return;
				callDisabled = true;
				try {
					action();
				}
				finally {
					callDisabled = false;
				}
			};
		}

		/// <summary>
		/// The arguments are stored in captured variables before the guarded parameterless wrapper
		/// runs, so a re-entrant call with new arguments is ignored too.
		/// </summary>
		public static Action<T1, T2> DisableRecursion<T1, T2>(Action<T1, T2> action) {
			T1 arg1 = default(T1);
			T2 arg2 = default(T2);
			var del = DisableRecursion(() => action(arg1, arg2));
			return (arg1x, arg2x) => {
				arg1 = arg1x;
				arg2 = arg2x;
				del();
			};
		}

		/// <summary>
		/// Lazily yields baseObj and then each object that childGetter returns, until null; a null
		/// baseObj yields nothing.
		/// </summary>
		public static IEnumerable<T> Flatten<T>(T baseObj, Func<T,T> childGetter) where T:class {
			while (baseObj != null) {
				yield return baseObj;
				baseObj = childGetter(baseObj);
			}
		}

		public static void CenterWindow(Window child, Window parent) {
			child.Left = parent.Left + (parent.Width - child.Width)/2;
			child.Top = parent.Top + (parent.Height - child.Height)/2;
		}

		public static bool IsDesignTime {
			get {
				return (_isDesignTime ?? 
				        (_isDesignTime = DesignerProperties.GetIsInDesignMode(new DependencyObject()))) ==
				       true;
			}
		}

		public static bool IsDebugVersion {
			get { return Debugger.IsAttached; }
		}

		public static string GetZenlavoDataDir() {
			var appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
			return Ctx.Fs.ProvidePath(appData + "\\Zenlavo\\v0.5\\");
		}

		public static LazyInviteData GetLazyInviteDataFromFilename(string filename, bool containsEmailToo = true) {
			// File extensions only exe and msi
			if (!filename.EndsWith(".exe") && !filename.EndsWith(".msi")) { return null; }

			var filenameBase = Path.GetFileNameWithoutExtension(filename);
			var fileNameParts = filenameBase.Split(new[] { "-", "_" }, StringSplitOptions.RemoveEmptyEntries);

			if (fileNameParts.Length < (containsEmailToo ? 3 : 2)) { return null; }

			var app = fileNameParts.First().ToLower();
			var code = fileNameParts.Last();
			var email = containsEmailToo ?
				filenameBase.Substring(app.Length + 1, filenameBase.Length - app.Length - code.Length - 2) :
				null;

			var valid = (app.Contains("zenlavo") || app.Contains("garrimex")) &&
				(!containsEmailToo || (email.Contains(".") && email.Contains("@")));
			if (!valid) { return null; }

			return new LazyInviteData { Email = email, Code = code };
		}

		public static System.Windows.Threading.Dispatcher GuiDispatcher {
			get { return Application.Current != null ? Application.Current.Dispatcher : null; }
		}

		/// <summary>
		/// The action is dropped, not queued, when invoking is disabled, the current thread is
		/// stopping or no Application exists. With syncCall it goes through InvokeIfNeeded;
		/// otherwise BeginInvoke returns at once.
		/// </summary>
		public static void RunOnGuiThread(Action action, bool syncCall = true) {
			if(DisableGuiThreadInvoke || Ctx.Thread.IsCurrentThreadStopping) { return; }
			
			var dispather = GuiDispatcher;
			if(dispather == null) { return; }

			if(syncCall) {
				dispather.InvokeIfNeeded(action);
			}
			else {
				dispather.BeginInvoke(action);
			}
		}

		public static void OpenUrl(string url) {
			Process.Start(url);
		}

		public static string ProfilesDirectory {
			get {
				return (Ctx.Env.ProgramDirectory + "\\Profiles\\").ProvidePath();
			}
		}

		public static string GetUserProfilePath(string userEmail) {
			return ProfilesDirectory + userEmail + "\\";
		}

		public static bool DisableGuiThreadInvoke = false;

		/// <summary>
		/// Adapts to Busy&lt;object&gt; with null as the result, and passes no sync callback when
		/// sync is null.
		/// </summary>
		public static void Busy(Action async, Action sync = null, Action<bool> busySetter = null, Action<Exception> exceptionHandler = null) {
			Busy<object>(() => {async(); return null;}, sync != null ? x=>sync() : (Action<object>)null, busySetter, exceptionHandler);
		}

		public static Action<Exception> DefaultExceptionHandler = exc => Ctx.Exception.Handle(new Exception("Busy Exception", exc));

		/// <summary>
		/// busySetter(true) runs on the caller and async runs in a Ctx.Thread queue item. On
		/// success, busySetter(false) and sync(result) run on the GUI thread, and sync errors go to
		/// the handler. If async throws, the handler runs on the worker thread and
		/// busySetter(false) is then sent to the GUI thread.
		/// </summary>
		public static void Busy<T>(Func<T> async, Action<T> sync, Action<bool> busySetter = null, Action<Exception> exceptionHandler = null) {
			exceptionHandler = exceptionHandler ?? DefaultExceptionHandler;

			if(busySetter != null) { busySetter(true); }
			Ctx.Thread.QueueItem(delegate {
				Action finish = null;
				try {
					var result = async();					
					GuiTools.RunOnGuiThread(() => {
						if(busySetter != null) { busySetter(false); }
						if(sync != null) {
							try {
								sync(result);
							}
							catch(Exception exc) {
								if(exceptionHandler != null) { exceptionHandler(exc); }
							}
						}
					});
				}
				catch(Exception exc) {					
					if(exceptionHandler != null) { exceptionHandler(exc); }

					if(busySetter != null) {
						if(finish == null) {
							finish = () => busySetter(false);
						}
						GuiTools.RunOnGuiThread(finish);
					}
				}
			});
		}

		/// <summary>
		/// Each random byte gives two hex digits and an odd count adds one more, e.g. 5 gives two
		/// bytes (4 digits) plus one digit.
		/// </summary>
		public static string GetRandomHexNumber(int digits) {
			var buffer = new byte[digits/2];
			random.NextBytes(buffer);
			var result = String.Concat(buffer.Select(x => x.ToString("X2")).ToArray());
			if (digits % 2 == 0)
				return result;
			return result + random.Next(16).ToString("X");
		}

		public static bool IsValidEmailAddress(string emailAddress)
		{
			// Null is matched as an empty string, so it returns false.
			return Regex.IsMatch(emailAddress ?? "", @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$", RegexOptions.IgnoreCase);
		}

		public static string TrimEmailAddress(string emailAddress)
		{
			return emailAddress.Trim(',', ' ', ';');
		}

		public static void SetFolderIcon(string folderPath, string icoFile) {
			try {
				WinApi.LPSHFOLDERCUSTOMSETTINGS settings = new WinApi.LPSHFOLDERCUSTOMSETTINGS();
				// Reads the folder's current settings, adds mask bit 16u and the icon path, then
				// writes them back; errors are reported, not thrown.
				WinApi.SHGetSetFolderCustomSettings(ref settings, folderPath, 1u);
				settings.dwMask |= 16u;
				settings.pszIconFile = icoFile;
				WinApi.SHGetSetFolderCustomSettings(ref settings, folderPath, 2u);
			}
			catch (Exception exc) {
				Ctx.Exception.Handle(exc);
			}
        }

		public static HttpWebRequest CreateRegServerRequest(string path) {
			// reg_server_hostname, when set, names the registration server (e.g. one on this machine).
			var host = AppSettings.RegServerHostName;
			// An empty RegServerHostName selects the built-in HTTPS server; any other value is
			// used as a plain HTTP host.
			var req = (HttpWebRequest)WebRequest.Create((host != "" ? "http://" + host + "/" : "https://registration-server.example/") + path);
			req.Timeout = 4800000; //80 minutes
			req.AllowWriteStreamBuffering = false;
			req.UserAgent = "Zenlavo/" + Assembly.GetExecutingAssembly().GetName().Version + " (Windows" +
			                (GuiTools.IsDebugVersion ? "-Debug" : "") + "; " + FacadeMachineId + ")";
			req.Method = "POST";
			return req;
		}

		public static HttpWebRequest CreateRegServerRequest(string path, object inputJson) {
			var req = CreateRegServerRequest(path);
			req.SendChunked = false;
			req.ContentType = "application/json";
			var json = JsonConvert.SerializeObject(inputJson);
			// ContentLength is set up front because write buffering is off. StreamWriter's default
			// UTF-8 writes no byte order mark, so this count matches the bytes sent.
			req.ContentLength = Encoding.UTF8.GetByteCount(json);
			// Closing the writer closes the request stream, also when the write fails; the caller
			// still must call GetResponse.
			using (var wr = new StreamWriter(req.GetRequestStream()))
				wr.Write(json);
			return req;
		}

		public static HttpWebResponse PostRegServerStream(string path, Stream data) {
			var req = CreateRegServerRequest(path);
			// Chunked encoding lets the stream be sent without knowing its length; the caller gets
			// the response and must dispose it.
			req.SendChunked = true;
			req.ContentType = "application/octet-stream";
			using (var stream = req.GetRequestStream()) {
				data.CopyTo(stream);
			}
			return (HttpWebResponse)req.GetResponse();
		}

		public static HttpWebResponse RegServerSendLogs(Stream data) {
			return PostRegServerStream("v1/sendlogs", data);
		}

		public static bool HideFolder(string path) {
			try
			{
				DirectoryInfo d = new DirectoryInfo(path);
				// Returns true also when the directory does not exist; only an exception gives
				// false, after it is logged.
				if (d.Exists)
					d.Attributes = d.Attributes | FileAttributes.Hidden;
				return true;
			}
			catch (Exception ex)
			{
				Ctx.Log.WriteLine("Error while hiding '{0}' directory: {1}", path, ex);
				return false;
			}
        }

		public static void OpenRedirectLink(string id) {
			OpenUrl($"http://referral-link.example/r/{id}");
		}
	}
}
