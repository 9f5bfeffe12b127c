using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using Ionic.Zip;
using MiraVo.WebRequest;
using MiraVo;
using MiraVo.FileSystem;
using Org.BouncyCastle.Crypto;
using UpdateCommon;
using Org.BouncyCastle.OpenSsl;
using MiraVo.ExtensionMethods;
using System.Diagnostics;
using MiraVo.Processes;
using GuiV1.Windows;
using System.Configuration;
using GarneBex;

namespace GarneBex
{
    /// <summary>
    /// ActiveClient is a static helper for the updater: it fetches and verifies signed update
    /// manifests and packages, extracts a package, starts the installer, and answers commands on
    /// the local pipe.
    /// </summary>
    public static class ActiveClient
    {
        private static AsymmetricKeyParameter _publicKey;

        public static AsymmetricKeyParameter PublicKey
        {
            get
            {
                if (_publicKey == null)
                {
                    string pemstring = Encoding.Default.GetString(Utils.GetResource("garnebex-public.key").ReadToEndAndClose());
                    // The PEM public key comes from an embedded resource and is parsed on first
                    // use only; after that the cached object is returned.
                    _publicKey = (AsymmetricKeyParameter)new PemReader(new StringReader(pemstring)).ReadObject();
                }
                return _publicKey;
            }
        }

        /// <summary>
        /// The URLs are tried in order, and the first manifest whose detached signature verifies is
        /// returned. A signature mismatch just moves on to the next URL.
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

                        // The body is buffered in memory because ZipFile.Read needs a seekable
                        // stream, and a web response is not.
                        MemoryStream zipRsMs = new MemoryStream();
                        zipRs.CopyTo(zipRsMs);
                        zipRsMs.Seek(0, SeekOrigin.Begin);

                        ZipFile zipF = ZipFile.Read(zipRsMs);
                        byte[] xmlBytes = zipF[xmlFilename].GetContent();
                        byte[] sig = zipF[xmlFilename + ".sig"].GetContent();
                        // The XML is deserialized only after the signature over these exact bytes
                        // has verified.
                        if (!BcSignUtils.Verify(new MemoryStream(xmlBytes), sig, publicKey))
                            continue;

                        UpdaterInfo loadedInfo = Utils.Deserialize<UpdaterInfo>(new MemoryStream(xmlBytes));
                        return loadedInfo;
                    }
                }
                catch (Exception ex)
                {
                    // Under a debugger the exception is rethrown at once, so the remaining URLs
                    // are not tried.
                    if (Debugger.IsAttached) throw;
                    // A WebException without an HTTP response, such as a connect or DNS failure,
                    // is left out of the log. It is still kept as lastException.
                    if (!(ex is System.Net.WebException && (ex as System.Net.WebException).Response as System.Net.HttpWebResponse == null))
                        Common.ErrorLog(ex);
                    lastException = ex;
                }
            }

            // This throws only if no URL gave a verified manifest and some attempt threw. If every
            // URL returned null or had a bad signature, the result is null.
            if (lastException != null)
                throw lastException;
            else
                return null;
        }

        /// <summary>
        /// The result lists packages built from exactly the current version first, then "*"
        /// packages whose target is newer. Both groups are ordered newest target first.
        /// </summary>
        public static VersionChangeInfo[] FindCompatibleVersions(VersionChangeInfo[] infos, string currentVersion)
        {
            VersionChangeInfo[] orderedInfos = infos.OrderByDescending(x => x.ToVersion, new VersionComparer()).ToArray();
            var directResult = orderedInfos
                .Where(i => i.FromVersion == currentVersion)
                .ToArray();

            // When updater_no_version_check is "true" (any case), the newer-than check is skipped
            // for "*" packages.
            bool noVersionCheck = (ConfigurationManager.AppSettings["updater_no_version_check"] ?? "false").ToLower() == "true";
            var indirectResult = orderedInfos
                .Where(i => i.FromVersion == "*" && (noVersionCheck || VersionComparer.CompareVersions(i.ToVersion, currentVersion) == VersionComparerResult.FirstIsNewer))
                .ToArray();

            // Union drops duplicate references and keeps direct matches ahead of "*" ones.
            var aggrResult = directResult.Union(indirectResult).ToArray();

            return aggrResult;
        }

        public enum DownloadResult
        {
            Unknown,
            AlreadyExists,
            DownloadError,
            SignatureError,
            LastSignatureError,
            OK
        }

        public static DownloadResult DownloadToFile(VersionChangeInfo info, string tmpPath, TimeSpan badUpdateWaitTime, AsymmetricKeyParameter publicKey, out string zipFn)
        {
            Uri url = new Uri(info.Url);
            string filename = url.Segments.Last();
            string fullfn = tmpPath + "\\" + filename;
            zipFn = null;

            // A file written less than badUpdateWaitTime ago is reused. If it holds the error
            // marker, the bad package is not fetched again until that time has passed.
            if (Ctx.Fs.FileExists(fullfn) && (DateTime.Now - Ctx.Fs.GetLastWriteTime(fullfn)) < badUpdateWaitTime)
            {
                // Comparing the size first avoids reading a whole package as text.
                if (Ctx.Fs.GetSize(fullfn) == "SIGN_ERROR".Length && Ctx.Fs.ReadAllText(fullfn) == "SIGN_ERROR")
                {
                    return DownloadResult.LastSignatureError;
                }
                else
                {
                    zipFn = fullfn;
                    return DownloadResult.AlreadyExists;
                }
            }

            try
            {
                using (Stream remoteStream = Ctx.Web.Get(info.Url))
                {
                    if (remoteStream == null) return DownloadResult.DownloadError;
                    using (Stream localStream = Ctx.Fs.Create(fullfn))
                    {
                        remoteStream.CopyTo(localStream);
                    }
                }
            }
            catch
            {
                try
                {
                    // A partly written file is deleted so that a later call does not return it as
                    // AlreadyExists. Any error from the delete is ignored.
                    Ctx.Fs.Delete(fullfn);
                }
                catch
                { }
                return DownloadResult.DownloadError;
            }

            using (Stream packageStream = Ctx.Fs.OpenRead(fullfn))
            {
                if (!BcSignUtils.Verify(packageStream, info.Signature, publicKey))
                {
                    // The package contents are overwritten with the marker. This is the state that
                    // the reuse check above detects.
                    Ctx.Fs.WriteAllText(fullfn, "SIGN_ERROR");
                    return DownloadResult.SignatureError;
                }
            }

            zipFn = fullfn;
            return DownloadResult.OK;
        }

        public static bool DownloadVersion(VersionChangeInfo verInfo, AsymmetricKeyParameter publicKey, string zipFileDir, string extractDir)
        {
            Ctx.Log.WriteLine("[Updater] Deleting extractDir: " + extractDir);
            if (Ctx.Fs.DirectoryExists(extractDir))
                Ctx.Fs.DeleteDirectory(extractDir, true);

            Ctx.Log.WriteLine("[Updater] Download new version");
            string zipFn;
            // The returned code is not checked. A null zipFn, from any error or
            // LastSignatureError, stops the update here.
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
                    // Only non-directory entries under "files/" are extracted, with that prefix
                    // stripped. extractDir must end with a separator.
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

        public static IProcess TryStartUpdate(string updatePath, bool isSilent = true)
        {
            Ctx.Log.WriteLine("[Updater] Trying start update from path: " + updatePath);
            // getting exes
			string[] exeFiles = Ctx.Fs.GetFiles(updatePath, false).Where(x => x.EndsWith(".exe")).Select(x => Path.GetFileName(x.ToLower())).ToArray();
			// The first match in the directory order wins, not the order of the names listed here.
			string runExeName = exeFiles.FirstOrDefault(x => x == "guiv1.exe" || x == "zenlavo.exe" || x == "garrimex.exe" || x == "update.exe" || x == "updater.exe" || x == "garnebex.exe");
			Ctx.Log.WriteLine("[Updater] Will run exe: " + (runExeName ?? "no exe found"));

            // not found
			if (runExeName == null)
                return null;


			// This relies on updatePath ending with a separator.
			string exePath = updatePath + runExeName;
            string mainExeFilename = Ctx.Env.CurrentExePath;
            // For example, this gives: /update "C:\App\app.exe" /silent
            string args = "/update \"" + mainExeFilename + "\"" + (isSilent ? " /silent" : "");

            Ctx.Log.WriteLine("[Updater] Starting process...");
            return Ctx.Env.StartProcess(exePath, args);
        }

        public static IProcess DownloadAndTryStartUpdate(VersionChangeInfo verInfo, AsymmetricKeyParameter publicKey, string tmpPath, bool isSilent = true)
        {
            try
            {
                string extractDir = tmpPath + "\\extracted\\";
                // The bool result is ignored. If nothing was extracted, TryStartUpdate finds no
                // exe and returns null.
                DownloadVersion(verInfo, publicKey, tmpPath, extractDir);
                var process = TryStartUpdate(extractDir, isSilent);

                return process;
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

            pipeServer.ClientConnected = client =>
            {
                // Both timeouts are 2000 ms for every connecting client.
                client.DefaultReadTimeout = 2000;
                client.DefaultWriteTimeout = 2000;
            };

            pipeServer.TextReceived = (server, msg) =>
            {
                string[] allParams = msg.Split(' ');
                string[] commands = allParams.Select(x => x.ToLower()).ToArray();

                // A message whose first word is not "updater" (case-insensitive) gets no reply.
                if (!(commands.Length >= 1 && commands[0] == "updater"))
                    return;
                                        
                commands = commands.Skip(1).ToArray();

                if (commands.Length >= 1 && commands[0] == "close")
                {
                    Common.Log("Sending close done signal");
                    
                    // The reply goes out and the stream is disconnected before the exit callback,
                    // so the client can read "close ok" before the process ends.
                    MessageStreamImplementation.SendText(server, "close ok");

                    Common.Log("Close stream...");
                    server.Stream.Disconnect();

                    Common.Log("App closing...");

                    ExitCallback.SafeInvoke();
                }
                else if (commands.Length >= 1 && commands[0] == "get-version")
                {
                    var mainExecVersion = Ctx.Env.Version;
                    Common.Log("Sending version: " + mainExecVersion);
                    MessageStreamImplementation.SendText(server, mainExecVersion);
                }
                else if (commands.Length >= 1 && commands[0] == "get-processid")
                {
                    var curProcessId = Ctx.Env.GetCurrentProcess().Id;
                    Common.Log("Sending processid: " + curProcessId);
                    MessageStreamImplementation.SendText(server, curProcessId.ToString(CultureInfo.InvariantCulture));
                }
                else if (commands.Length >= 1 && commands[0] == "check-functionality")
                {
                    Common.Log("Check functionality");
                    // With no callback set, the reply is "error", never "ok".
                    if (CheckFunctionalityCallback == null)
                    {
                        MessageStreamImplementation.SendText(server, "error");
                    }
                    else
                    {
                        if (CheckFunctionalityCallback())
                            MessageStreamImplementation.SendText(server, "ok");
                        else
                            MessageStreamImplementation.SendText(server, "error");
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
