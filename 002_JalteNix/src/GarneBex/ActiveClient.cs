/*
 * Finds, verifies, downloads and launches application updates, and answers updater commands sent
 * over a named pipe. FindUpdates fetches a zip holding a signed XML description, and
 * FindCompatibleVersions narrows its version changes to those that apply to the running version.
 * DownloadToFile keeps a verified package under a temp folder, DownloadVersion extracts its
 * "files/" entries, and TryStartUpdate starts a known installer exe from there with the current
 * exe path. StartPipeServer answers "updater ..." text messages using the static ExitCallback and
 * CheckFunctionalityCallback, which callers set before clients connect.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Globalization;
using MiraVo;
using MiraVo.FileSystem;
using MiraVo.Processes;
using MiraVo.WebRequest;
using Ionic.Zip;
using UpdateCommon;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using System;
using System.Linq;
using MiraVo.ExtensionMethods;
using GarneBex;
using System.Configuration;
using GuiV1.Windows;
using System.Diagnostics;
using System.Collections.Generic;
using Zenlavo;

namespace GarneBex
{
	public static class ActiveClient
	{
		/// <summary>
		/// Parsed from the embedded PEM resource on the first read of PublicKey and reused
		/// afterwards.
		/// </summary>
		private static AsymmetricKeyParameter _publicKey;

		public static AsymmetricKeyParameter PublicKey
		{
			get
			{
				if (_publicKey == null)
				{
					string pemstring = Encoding.Default.GetString(Utils.GetResource("garnebex-public.key").ReadToEndAndClose());
					// The PEM must hold a bare public key; a different PEM object type makes this
					// cast throw.
					_publicKey = (AsymmetricKeyParameter)new PemReader(new StringReader(pemstring)).ReadObject();
				}
				return _publicKey;
			}
		}

		/// <summary>
		/// Tries urls in order and returns the first UpdaterInfo whose XML verifies against
		/// publicKey. A null stream or a failed signature skips to the next URL. If nothing was
		/// returned, the last caught exception is rethrown, or null is returned when no URL threw.
		/// </summary>
		public static UpdaterInfo FindUpdates(AsymmetricKeyParameter publicKey, string xmlFilename, params string[] urls)
		{
			Exception lastException = null;

			foreach (string url in urls)
			{
				try
				{
					using (Stream zipRs = Ctx.Web.Get(url))
					{
						if (zipRs == null) continue;

						// The download is buffered in memory and rewound so ZipFile.Read gets a
						// stream it can seek.
						MemoryStream zipRsMs = new MemoryStream();
						zipRs.CopyTo(zipRsMs);
						zipRsMs.Seek(0, SeekOrigin.Begin);

						ZipFile zipF = ZipFile.Read(zipRsMs);
						byte[] xmlBytes = zipF[xmlFilename].GetContent();
						byte[] sig = zipF[xmlFilename + ".sig"].GetContent();
						// The signature covers the raw XML bytes, so nothing is deserialized until
						// they verify.
						if (!BcSignUtils.Verify(new MemoryStream(xmlBytes), sig, publicKey))
							continue;

						UpdaterInfo loadedInfo = Utils.Deserialize<UpdaterInfo>(new MemoryStream(xmlBytes));
						return loadedInfo;
					}
				}
				catch (Exception ex)
				{
					// With a debugger attached the first failure propagates at once instead of
					// moving on to the next URL.
					if (Debugger.IsAttached) throw;
					// A WebException with no HTTP response, such as a failed connection, is not
					// logged. HTTP error responses and other exceptions are logged. Every case is
					// kept as lastException.
					if (!(ex is System.Net.WebException && (ex as System.Net.WebException).Response as System.Net.HttpWebResponse == null))
						Common.ErrorLog(ex);
					lastException = ex;
				}
			}

			if (lastException != null)
				throw lastException;
			else
				return null;
		}

		/// <summary>
		/// Returns entries starting exactly at currentVersion, then wildcard "*" entries whose
		/// ToVersion is newer than currentVersion. When the updater_no_version_check setting is
		/// "true" in any letter case, every wildcard entry is returned. Example with current "1.2"
		/// and entries {1.2→1.3, *→1.4, *→1.1}: the result is [1.2→1.3, *→1.4]. Each part is sorted
		/// newest first, but direct matches always come before wildcards.
		/// </summary>
		public static VersionChangeInfo[] FindCompatibleVersions(VersionChangeInfo[] infos, string currentVersion)
		{
			VersionChangeInfo[] orderedInfos = infos.OrderByDescending(x => x.ToVersion, new VersionComparer()).ToArray();
			var directResult = orderedInfos
				.Where(i => i.FromVersion == currentVersion)
				.ToArray();

			bool noVersionCheck = (ConfigurationManager.AppSettings["updater_no_version_check"] ?? "false").ToLower() == "true";
			var indirectResult = orderedInfos
				.Where(i => i.FromVersion == "*" && (noVersionCheck || VersionComparer.CompareVersions(i.ToVersion, currentVersion) == VersionComparerResult.FirstIsNewer))
				.ToArray();

			return directResult.Union(indirectResult).ToArray();
		}

		/// <summary>
		/// Outcomes of DownloadToFile; zipFn is set only for OK and AlreadyExists.
		/// </summary>
		public enum DownloadResult
		{
			Unknown,
			AlreadyExists,
			DownloadError,
			SignatureError,
			LastSignatureError,
			OK
		}

		/// <summary>
		/// The package is saved under tmpPath with the URL's last segment as its name, so a URL
		/// ending in "app-2.0.zip" is stored as tmpPath\app-2.0.zip. The package is verified
		/// against info.Signature.
		/// </summary>
		public static DownloadResult DownloadToFile(VersionChangeInfo info, string tmpPath, TimeSpan badUpdateWaitTime, AsymmetricKeyParameter publicKey, out string zipFn)
		{
			Uri url = new Uri(info.Url);
			string filename = url.Segments.Last();
			string fullfn = tmpPath + "\\" + filename;
			zipFn = null;

			// A file written within badUpdateWaitTime is reused instead of downloaded again, once
			// its signature verifies. This also remembers a failed signature check for that long.
			if (Ctx.Fs.FileExists(fullfn) && (DateTime.Now - Ctx.Fs.GetLastWriteTime(fullfn)) < badUpdateWaitTime)
			{
				// The size is compared first, so only a file exactly as long as the marker is read
				// back as text.
				if (Ctx.Fs.GetSize(fullfn) == "SIGN_ERROR".Length && FileSystemImplementation.ReadAllText(Ctx.Fs, fullfn) == "SIGN_ERROR")
				{
					return DownloadResult.LastSignatureError;
				}
				else
				{
					// A partial or unverified file left by an earlier run is downloaded again.
					bool cachedSignatureOk;
					using (Stream cachedStream = Ctx.Fs.OpenRead(fullfn))
						cachedSignatureOk = BcSignUtils.Verify(cachedStream, info.Signature, publicKey);
					if (cachedSignatureOk)
					{
						zipFn = fullfn;
						return DownloadResult.AlreadyExists;
					}
				}
			}

			try
			{
				using (Stream remoteStream = Ctx.Web.Get(info.Url))
				{
					// A null stream returns DownloadError before any local file is created.
					if (remoteStream == null) return DownloadResult.DownloadError;
					using (Stream localStream = Ctx.Fs.Create(fullfn))
					{
						remoteStream.CopyTo(localStream);
					}
				}
			}
			catch
			{
				// Removes the partial file. A failed delete is ignored, and DownloadError is
				// returned either way.
				try
				{
					Ctx.Fs.Delete(fullfn);
				}
				catch
				{ }
				return DownloadResult.DownloadError;
			}

			bool signatureOk;
			using (Stream packageStream = Ctx.Fs.OpenRead(fullfn))
			{
				signatureOk = BcSignUtils.Verify(packageStream, info.Signature, publicKey);
			}
			if (!signatureOk)
			{
				// The package, closed above, is replaced by the marker text, so the next call
				// within the wait time returns LastSignatureError without downloading again.
				Ctx.Fs.WriteAllText(fullfn, "SIGN_ERROR");
				return DownloadResult.SignatureError;
			}

			zipFn = fullfn;
			return DownloadResult.OK;
		}

		/// <summary>
		/// Clears extractDir, then gets the package through DownloadToFile, which reuses a local
		/// copy for up to one day. Returns false for any outcome that leaves no verified package,
		/// and true once the files are extracted.
		/// </summary>
		public static bool DownloadVersion(VersionChangeInfo verInfo, AsymmetricKeyParameter publicKey, string zipFileDir, string extractDir)
		{
			Ctx.Log.WriteLine("[Updater] Deleting extractDir: " + extractDir);
			if (Ctx.Fs.DirectoryExists(extractDir))
				Ctx.Fs.DeleteDirectory(extractDir, true);

			Ctx.Log.WriteLine("[Updater] Download new version");
			string zipFn;
			DownloadToFile(verInfo, zipFileDir, TimeSpan.FromDays(1), publicKey, out zipFn);
			if (zipFn == null)
				return false;

			Ctx.Log.WriteLine("[Updater] Extracting new version");
			using (Stream zipFS = Ctx.Fs.OpenRead(zipFn))
			using (ZipFile zip = ZipFile.Read(zipFS))
			{
				if (verInfo.IsPatch)
				{
					throw new NotImplementedException("Update patches not implemented!");
				}
				else
				{
					// Only file entries under "files/" are written, with that prefix stripped. For
					// example, "files/bin/a.dll" goes to extractDir + "bin/a.dll", so extractDir
					// must end with a separator.
					var applicationFiles = zip.Entries.Where(x => !x.IsDirectory && x.FileName.StartsWith("files/")).ToArray();
					foreach (var file in applicationFiles)
					{
						string destFn = extractDir + file.FileName.Substring("files/".Length);
						using (Stream fs = Ctx.Fs.Create(Ctx.Fs.ProvidePath(destFn)))
						{
							file.Extract(fs);
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Looks only at the top level of updatePath and picks the first exe, in GetFiles order,
		/// whose lowercased name is on the fixed list. Returns null when none matches. updatePath
		/// must end with a separator because the name is appended directly.
		/// </summary>
		public static IProcess TryStartUpdate(string updatePath, bool isSilent = true)
		{
			Ctx.Log.WriteLine("[Updater] Trying start update from path: " + updatePath);
			// getting exes
			string[] exeFiles = Ctx.Fs.GetFiles(updatePath, false).Where(x => x.ToLower().EndsWith(".exe")).Select(x => Path.GetFileName(x.ToLower())).ToArray();
			string runExeName = exeFiles.FirstOrDefault(x => x == "guiv1.exe" || x == "zenlavo.exe" || x == "garrimex.exe" || x == "update.exe" || x == "updater.exe" || x == "garnebex.exe");
			Ctx.Log.WriteLine("[Updater] Will run exe: " + (runExeName ?? "no exe found"));

			// not found
			if (runExeName == null)
				return null;


			string exePath = updatePath + runExeName;
			string mainExeFilename = Ctx.Env.CurrentExePath;
			// The installer gets the running exe path so it knows what to update. /silent is added
			// only when isSilent is true.
            // For example, this gives: /update "C:\App\app.exe" /silent
			string args = "/update \"" + mainExeFilename + "\"" + (isSilent ? " /silent" : "");

			Ctx.Log.WriteLine("[Updater] Starting process...");
			return Ctx.Env.StartProcess(exePath, args);
		}

		/// <summary>
		/// Extracts into tmpPath\extracted\ and starts the installer found there. Any exception is
		/// logged and then rethrown to the caller.
		/// </summary>
		public static IProcess DownloadAndTryStartUpdate(VersionChangeInfo verInfo, AsymmetricKeyParameter publicKey, string tmpPath, bool isSilent = true)
		{
			try
			{
				string extractDir = tmpPath + "\\extracted\\";
				DownloadVersion(verInfo, publicKey, tmpPath, extractDir);
				return TryStartUpdate(extractDir, isSilent);
			}
			catch (Exception ex)
			{
				Common.ErrorLog(ex);
				throw;
			}
		}

		public static Action ExitCallback;

		public static NamedPipeServer StartPipeServer(string pipeName)
		{
			Common.Log("Starting pipe server...");
			NamedPipeServer pipeServer = new NamedPipeServer(pipeName);
			Common.Log("Server started.");

			// Each connected client gets 2-second read and write timeouts.
			pipeServer.ClientConnected = client =>
			{
				client.DefaultReadTimeout = 2000;
				client.DefaultWriteTimeout = 2000;
			};

			pipeServer.TextReceived = (client, msg) =>
			{
				// Messages are split on single spaces and lowercased, so "Updater GET-VERSION"
				// selects get-version. Messages not starting with "updater" are ignored, and
				// unknown subcommands get no reply.
				string[] allParams = msg.Split(' ');
				string[] commands = allParams.Select(x => x.ToLower()).ToArray();

				if (!(commands.Length >= 1 && commands[0] == "updater"))
					return;

				commands = commands.Skip(1).ToArray();

				if (commands.Length >= 1 && commands[0] == "close")
				{
					Common.Log("Sending close done signal");

					// The reply is sent before disconnecting and exiting, so the client waiting
					// for "close ok" receives it.
					MessageStreamImplementation.SendText(client, "close ok");

					Common.Log("Close stream...");
					client.Stream.Disconnect();

					Common.Log("App closing...");

					ExitCallback.SafeInvoke();
				}
				else if (commands.Length >= 1 && commands[0] == "get-version")
				{
					var mainExecVersion = Ctx.Env.Version;
					Common.Log("Sending version: " + mainExecVersion);
					MessageStreamImplementation.SendText(client, mainExecVersion);
				}
				else if (commands.Length >= 1 && commands[0] == "get-processid")
				{
					var curProcessId = Ctx.Env.GetCurrentProcess().Id;
					Common.Log("Sending processid: " + curProcessId);
					// Invariant-culture digits keep the reply parsable by the client's int.Parse.
					MessageStreamImplementation.SendText(client, curProcessId.ToString(CultureInfo.InvariantCulture));
				}
				else if (commands.Length >= 1 && commands[0] == "check-functionality")
				{
					Common.Log("Check functionality");
					// An unset callback is reported as "error", the same as a failed check.
					if (CheckFunctionalityCallback == null)
					{
						MessageStreamImplementation.SendText(client, "error");
					}
					else
					{
						if (CheckFunctionalityCallback())
							MessageStreamImplementation.SendText(client, "ok");
						else
							MessageStreamImplementation.SendText(client, "error");
					}
				}

				return;
			};

			pipeServer.ThreadError = (exc) =>
			{
				Common.Log("Exception: " + exc);
			};

			pipeServer.Start();
			return pipeServer;
		}

		public static Func<bool> CheckFunctionalityCallback;
	}
}
