/*
 * Replaces a running client's installed files with a new set while keeping a way back. StartUpdate
 * runs the whole sequence. It asks the running client over a named pipe to close, zips the install
 * directory as a backup, and copies changed files from the source directory, retrying each file.
 * It then starts the new executable and checks it over the same pipe. If copying or that check
 * fails, the backup is unpacked over the install directory and the old executable is started and
 * checked again, with the outcome reported as an UpdateResult.
 */
using System;
using System.Linq;
using GuiV1.src.Updater.Clients;
using System.Threading;
using MiraVo.Processes;
using MiraVo;
using MiraVo.FileSystem;
using System.IO;

namespace GarneBex {
    public static class UpdaterClient {
        /// <summary>
        /// Passed to a client started on the old or restored files; passed alone, without the
        /// caller's arguments, when restoring failed or an unexpected exception occurred.
        /// </summary>
        public const string UpdateErrorParam = "/updateError";
        /// <summary>
        /// Passed to the newly copied executable on its first start, ahead of the caller's
        /// arguments.
        /// </summary>
        public const string AfterUpdateParam = "/afterUpdate";        
        private static string backupFilename = "backup.zip";
        /// <summary>
        /// Ok means the new client started and passed its check; every other value names the stage
        /// where the sequence stopped.
        /// </summary>
        public enum UpdateResult { Unknown, CantCloseClient, BackupError, ClientErrorAfterBackupFail, OldClientRestored, BackupRestoreError, NewClientStucked, OldClientNonFunctional, Ok }

        /// <summary>
        /// Never throws: an unexpected exception is logged, the old executable is started with only
        /// UpdateErrorParam, and Unknown is returned.
        /// </summary>
        public static UpdateResult StartUpdate(string pipeName, string oldExePath, string backupDir, string sourceDir, string exeArgs) {
            try {
                Common.Log("Update for: " + oldExePath);

                // With no pipe connection, CloseClient returns false here, so a client that cannot
                // be reached also ends the update.
                if (!CloseClient(pipeName)) {
                    return UpdateResult.CantCloseClient;
                }

                // The trailing backslash lets relative file names and zip entry names be appended
                // directly.
                var destDir = Path.GetDirectoryName(oldExePath) + @"\";

                bool backupCreated = false;
                try {
                    CreateBackup(destDir, backupDir + @"\" + backupFilename);
                    backupCreated = true;
                }
                catch (Exception ex) {
                    Common.Log("Exception while backuping, skipping update: " + ex);
                }
                if (!backupCreated) {
                    // No files were touched, so the old client is only restarted; BackupError
                    // means it still works and ClientErrorAfterBackupFail means it does not.
                    return StartClientAndTestFunctionality(oldExePath, pipeName, true, exeArgs) ? UpdateResult.BackupError : UpdateResult.ClientErrorAfterBackupFail;
                }

                bool updateOk = true;
                try {
                    Common.Log("Updating files...");
                    // Recursive listing; removing the sourceDir text turns each full path into a
                    // name that is appended to both sourceDir and destDir.
                    var files = Ctx.Fs.GetFiles(sourceDir, true).Select(x => x.Replace(sourceDir, "")).ToArray();
                    foreach (var fn in files) {
                        bool fileUpdated = false;
                        // Up to six attempts per file, sleeping 100, 500, 1000, 2000, 5000 and
                        // then 10000 ms after each failure, so a file that stays locked costs 18.6
                        // seconds, the last sleep included.
                        foreach (var delay in new[] { 100, 500, 1000, 2000, 5000, 10 * 1000}) {
                            try {
                                Common.Log("Update file: " + fn);
                                // A file whose bytes already match is not copied but still counts
                                // as updated.
                                if (IsUpdateNeeded(destDir, fn, Ctx.Fs.ReadAllBytes(sourceDir + fn))) {
                                    Ctx.Fs.CopyOverwrite(sourceDir + fn, destDir + fn);
                                }
                                fileUpdated = true;
                                break;
                            }
                            catch (Exception ex) {
                                Common.Log("Update file error: " + ex);
                            }
                            Thread.Sleep(delay);
                        }
                        // One file failing every attempt stops the loop; files already copied stay
                        // in place until the backup is restored.
                        if (!fileUpdated) {
                            updateOk = false;
                            break;
                        }
                    }
                }
                catch (Exception ex) {
                    Common.Log("Update error: " + ex);
                    updateOk = false;
                }

                if (updateOk) {
                    // Files totally updated, test newverion:
                    var currentExePath = Ctx.Env.CurrentExePath;
                    // The new executable is taken from destDir under the file name of the
                    // currently running executable, not that of oldExePath.
                    var newExePath = destDir + Path.GetFileName(currentExePath);
                    if (StartClientAndTestFunctionality(newExePath, pipeName, false, exeArgs)) {
                        return UpdateResult.Ok;
                    }
                    else {
                        // New version cannot start? Try to close...: one that never opened its
                        // pipe has nothing to close, so the backup is restored below.
                        if (!UpdaterClient.CloseClient(pipeName, true)) {
                            // Returned without restoring the backup or starting the old client.
                            return UpdateResult.NewClientStucked;
                        }
                    }
                }
                    
                // Restore backup if something goes wrong:
                try {
                    // Reached when copying failed, or when the new client failed its check and was
                    // then closed or never connected.
                    UpdaterClient.RestoreBackup(backupDir + @"\" + backupFilename, destDir);
                }
                catch (Exception ex) {
                    Ctx.Log.WriteLine("Cannot restore backup: {0}", ex);
                    // The client started here is not checked.
                    StartClient(oldExePath, UpdaterClient.UpdateErrorParam);
                    return UpdateResult.BackupRestoreError;
                }
                return StartClientAndTestFunctionality(oldExePath, pipeName, true, exeArgs) ? UpdateResult.OldClientRestored : UpdateResult.OldClientNonFunctional;
            }
            catch (Exception ex) {
                Ctx.Log.WriteLine("Unkown exception while updating files: {0}", ex);
                try {
                    StartClient(oldExePath, UpdaterClient.UpdateErrorParam);
                }
                catch (Exception ex2) {
                    Ctx.Log.WriteLine("Cannot restart client: {0}", ex2);
                }
                return UpdateResult.Unknown;
            }
        }
        /// <summary>
        /// Example: two identical 10-byte files give false and the copy is skipped; one changed
        /// byte gives true.
        /// </summary>
        public static bool IsUpdateNeeded(string destDir, string filename, byte[] newContent) {
            var currentFn = destDir + filename;
            if (!Ctx.Fs.FileExists(currentFn)) {
                return true;
            }
            // An existing file whose name contains "zenlavoext" is never overwritten. This applies
            // to both the update and the restore, since both call this method.
            if (filename.ToLower().Contains("zenlavoext")) {
                return false;
            }
            var currentContent = Ctx.Fs.ReadAllBytes(currentFn);
            return !newContent.SequenceEqual(currentContent);
        }        
        /// <summary>
        /// A failed start, a failed pipe connection or any exception yields false; otherwise the
        /// result is the client's own functionality check, after its reported version is logged.
        /// </summary>
        public static bool StartClientAndTestFunctionality(string exePath, string pipeName, bool isRestoredVersion, string exeArgs) {
            try {
                if (StartClient(exePath, (isRestoredVersion ? UpdateErrorParam : AfterUpdateParam) + " " + exeArgs)) {
                    using (var client = GetClient(pipeName)) {
                        if (client == null) {
                            return false;
                        }

                        var version = client.GetVersion();
                        Common.Log("Program version after update: " + version);

                        return client.CheckFunctionality();
                    }
                }
                return false;
            }
            catch {
                return false;
            }
        }
        /// <summary>
        /// Callers own and dispose the returned client; on a failed connection it is disposed here
        /// and null is returned.
        /// </summary>
        public static ZenlavoPipeClient GetClient(string pipeName, int connectTimeout = 5000) {
            var client = new ZenlavoPipeClient(pipeName) { 
                DefaultReadTimeout = 2000,
                DefaultWriteTimeout = 2000,
            };
            if (!client.Connect(connectTimeout)) {
                Common.Log("Cannot connect, exit.");
                client.Dispose();
                return null;
            }
            return client;
        }
        /// <summary>
        /// isClosedWithoutClient is the result when no connection is made: false for the first
        /// close in StartUpdate, true for the close after a failed check.
        /// </summary>
        public static bool CloseClient(string pipeName, bool isClosedWithoutClient = false) {
            using (var client = GetClient(pipeName)) {
                if (client == null) {
                    return isClosedWithoutClient;
                }
                
                // The process id is read before CloseApp, while the pipe still answers, so its
                // exit can be awaited afterwards.
                int processId = client.GetProcessId();

                // CloseApp gets 60 seconds to report success, then the process gets another 30
                // seconds to exit.
                if (!client.CloseApp(60 * 1000)) {
                    return false;
                }
                // A null process or any exception while looking it up or waiting counts as closed.
                try {
                    var clientProcess = Ctx.Env.GetProcessById(processId);
                    if (clientProcess != null && !clientProcess.WaitForExit(30 * 1000)) {
                        Common.Log("Client process does not terminated.");
                        return false;
                    }
                }
                catch { }

                Common.Log("Client closed.");
                return true;
            }
        }
        public static void CreateBackup(string clientDir, string backupFn) {
            Common.Log("Creating backup...");
            
            using (var zip = new Ionic.Zip.ZipFile()) {
                // Files ending in .pdb, .lib or .ilk are left out; the suffix test is
                // case-sensitive.
                Common.AddDirectory(zip, clientDir, "", fn => !fn.EndsWith(".pdb") && !fn.EndsWith(".lib") && !fn.EndsWith(".ilk"));
                using (var stream = Ctx.Fs.Create(backupFn)) {
                    zip.Save(stream);
                }
            }
        }
        /// <summary>
        /// Only entries whose file is missing or differs are written, so files the update added
        /// that are not in the archive remain in clientDir.
        /// </summary>
        public static void RestoreBackup(string backupFn, string clientDir) {
            Common.Log("Restoring backup...");
            using (var stream = Ctx.Fs.OpenRead(backupFn))
            using (var zip = Ionic.Zip.ZipFile.Read(stream))
                foreach (var entry in zip.Where(x => !x.IsDirectory)) {
                    // Each entry is extracted to memory first so its bytes can be compared before
                    // anything is written.
                    using (var filestream = new MemoryStream()) {
                        entry.Extract(filestream);
                        var content = filestream.ToArray();
                        var name = clientDir + entry.FileName;
                        if (IsUpdateNeeded(clientDir, entry.FileName, content)) {
                            Ctx.Fs.WriteAllBytes(name, content);
                        }
                    }
                }
        }
        /// <summary>
        /// True only when a process was started and reached input idle within 30 seconds; the
        /// process object is not kept.
        /// </summary>
        public static bool StartClient(string exePath, string args) {
            Common.Log("Restarting client...");
            var process = Ctx.Env.StartProcess(exePath, args);
            if (process == null || !process.WaitForInputIdle(30 * 1000)) {
                Common.Log("Client cannot start.");
                return false;
            }
            return true;
        }
    }
}
