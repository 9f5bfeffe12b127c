using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MiraVo;
using MiraVo.FileSystem;
using MiraVo.Processes;
using GarneBex;
using GuiV1.src.Updater.Clients;
using PelroNix;

namespace JalteNix
{
    public static class UpdaterTools
    {
        /// <summary>
        /// Both the pipe server and the updater client use this name, so they must agree on it.
        /// </summary>
        public const string PipeName = "JalteNix-v0.5";

        /// <summary>
        /// Raised on the pipe's thread with the arguments that a second start sent
        /// (ZenlavoPipeClient.SendArgs).
        /// </summary>
        public static event EventHandler<ArgumentsReceivedEventArgs> ArgumentsReceived;

        public static NamedPipeServer StartPipeServer()
        {
            var server = ActiveClient.StartPipeServer(PipeName);
            server.TextReceived += (client, text) =>
            {
                if (text.StartsWith("args "))
                    ArgumentsReceived?.Invoke(server, new ArgumentsReceivedEventArgs { Args = ZenlavoPipeClient.StringArrayConv(text.Substring("args ".Length)) });
            };
            return server;
        }

        public static void StartUpdaterClient(string exePath, string exeArgs)
        {
            // Directory of the running executable: the new version, whose files the updater copies
            // over the old one.
            string sourceDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Backups go under the data directory; ProvidePath is expected to create the folder.
            string backupDir = Ctx.Fs.ProvidePath(GuiTools.GetZenlavoDataDir() + "\\backup\\");

            GarneBex.UpdaterClient.UpdateResult res = GarneBex.UpdaterClient.StartUpdate(PipeName, exePath, backupDir, sourceDir, exeArgs);
            Ctx.Log.WriteLine("Updater client result: " + res);
            Ctx.Log.WriteLine("Updater client exiting...");
        }

        /// <summary>
        /// Downloads and starts the update process
        /// </summary>
        /// <param name="verInfo"></param>
        /// <returns>The updater process or null if an error occured</returns>
        public static IProcess InstallUpdate(VersionChangeInfo verInfo, bool isSilent = true)
        {
            string updatesDir = Ctx.Fs.ProvidePath(GuiTools.GetZenlavoDataDir() + "\\updates\\");

            // The download is checked against the public key before it starts; a null return means
            // failure.
            return ActiveClient.DownloadAndTryStartUpdate(verInfo, ActiveClient.PublicKey, updatesDir, isSilent);
        }

        /// <summary>
        /// Retrieves updaterinfo.xml from the given site and finds version info for the current application
        /// </summary>
        /// <returns></returns>
        public static VersionChangeInfo GetNewVersion()
        {
            // Returns null when no signed update info could be fetched from the configured URL.
            UpdaterInfo upd = ActiveClient.FindUpdates(
                ActiveClient.PublicKey,
                "updaterinfo.xml",
                new[] { AppSettings.UpdateUrl });

            if (upd == null) return null;

            VersionChangeInfo[] verInfos = ActiveClient.FindCompatibleVersions(upd.VersionChangeInfos, Ctx.Env.Version);
            // Takes the first compatible version; null when none fits the running version.
            return verInfos.FirstOrDefault();
        }
    }
}
