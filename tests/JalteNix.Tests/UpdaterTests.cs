/*
 * Tests the updater's client side on files in a temporary folder for each test. Update lists and
 * packages are zipped and signed with key pairs generated once: Keys is the trusted pair and
 * OtherKeys yields signatures that must be refused. Signature checks, version selection and
 * ordering, backup and restore, and a whole update that rolls back are covered. The pipe commands
 * are tested too, with ActiveClient's static callbacks and Ctx.Env set per test and reset in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GarneBex;
using GuiV1.src.Updater.Clients;
using GuiV1.Windows;
using Ionic.Zip;
using MiraVo;
using MiraVo.Environment;
using MiraVo.Processes;
using Org.BouncyCastle.Crypto;
using UpdateCommon;
using Xunit;

namespace JalteNix.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes. The trailing slash lets file names be appended directly.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "jnx-" + Guid.NewGuid().ToString("N")) + "/";
        static readonly AsymmetricCipherKeyPair Keys = BcSignUtils.GenerateKeys(1024);
        static readonly AsymmetricCipherKeyPair OtherKeys = BcSignUtils.GenerateKeys(1024);

        public UpdaterTests() { Directory.CreateDirectory(dir); }
        public void Dispose() { Directory.Delete(dir, true); }

        static byte[] Sign(byte[] data, AsymmetricCipherKeyPair keys) { return BcSignUtils.Sign(new MemoryStream(data), keys.Private); }

        /// <summary>
        /// Returns the zip as a file URI, which the updater functions below take as a download URL.
        /// </summary>
        string WriteZip(string name, params Tuple<string, byte[]>[] entries)
        {
            var path = dir + name;
            using (var zip = new ZipFile())
            {
                foreach (var e in entries) zip.AddEntry(e.Item1, e.Item2);
                zip.Save(path);
            }
            return new Uri(path).AbsoluteUri;
        }

        string WriteUpdaterInfo(string name, AsymmetricCipherKeyPair signer, params VersionChangeInfo[] infos)
        {
            var xml = Zenlavo.Utils.Serialize(new UpdaterInfo { VersionChangeInfos = infos });
            return WriteZip(name, Tuple.Create("updaterinfo.xml", xml), Tuple.Create("updaterinfo.xml.sig", Sign(xml, signer)));
        }

        [Fact]
        public void FindUpdatesSkipsBadSignatureAndCompatibleVersionsAreOrdered()
        {
            // A validly formed list offering 9.0 but signed by OtherKeys.
            var bad = WriteUpdaterInfo("bad.zip", OtherKeys, new VersionChangeInfo { FromVersion = "*", ToVersion = "9.0" });
            var good = WriteUpdaterInfo("good.zip", Keys,
                new VersionChangeInfo { FromVersion = "*", ToVersion = "0.9" },
                new VersionChangeInfo { FromVersion = "1.0", ToVersion = "1.1" },
                new VersionChangeInfo { FromVersion = "*", ToVersion = "2.0" },
                new VersionChangeInfo { FromVersion = "0.5", ToVersion = "3.0" });

            // The badly signed list is skipped and the good one's four entries are returned; with
            // only the bad list there is no result.
            var info = ActiveClient.FindUpdates(Keys.Public, "updaterinfo.xml", bad, good);
            Assert.Equal(4, info.VersionChangeInfos.Length);
            Assert.Null(ActiveClient.FindUpdates(Keys.Public, "updaterinfo.xml", bad));

            // Worked from 1.0: "*"→0.9 is dropped because 0.9 is not newer, 1.0→1.1 matches
            // exactly, "*"→2.0 matches, and 0.5→3.0 is dropped because its FromVersion is not 1.0.
            // The result comes back ascending: 1.1, 2.0.
            var compatible = ActiveClient.FindCompatibleVersions(info.VersionChangeInfos, "1.0");
            Assert.Equal(new[] { "1.1", "2.0" }, compatible.Select(x => x.ToVersion));
        }

        [Fact]
        public void DownloadVersionExtractsSignedPackageAndRefusesBadSignature()
        {
            var url = WriteZip("pkg.zip", Tuple.Create("files/app.txt", new byte[] { 1, 2, 3 }), Tuple.Create("other/skip.txt", new byte[] { 4 }));
            // The package bytes that each VersionChangeInfo.Signature is computed over.
            var package = File.ReadAllBytes(dir + "pkg.zip");
            var downloads = dir + "downloads";
            Directory.CreateDirectory(downloads);
            var extractDir = dir + "extracted/";

            var badInfo = new VersionChangeInfo { FromVersion = "*", ToVersion = "2.0", Url = url, Signature = Sign(package, OtherKeys) };
            Assert.False(ActiveClient.DownloadVersion(badInfo, Keys.Public, downloads, extractDir));
            // out _ discards the downloaded file's path.
            Assert.Equal(ActiveClient.DownloadResult.LastSignatureError, ActiveClient.DownloadToFile(badInfo, downloads, TimeSpan.FromDays(1), Keys.Public, out _));

            // File.Delete does nothing when the file is missing. Removing any copy left by the
            // refused attempt makes the next download start clean.
            File.Delete(Path.Combine(downloads, "pkg.zip"));
            var goodInfo = new VersionChangeInfo { FromVersion = "*", ToVersion = "2.0", Url = url, Signature = Sign(package, Keys) };
            Assert.True(ActiveClient.DownloadVersion(goodInfo, Keys.Public, downloads, extractDir));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(extractDir + "app.txt"));
            // The other/ entry does not reach the extraction root.
            Assert.False(File.Exists(extractDir + "skip.txt"));

            // A partial package left by an earlier run is downloaded again, not reused unverified.
            File.WriteAllBytes(Path.Combine(downloads, "pkg.zip"), package.Take(package.Length / 2).ToArray());
            Assert.Equal(ActiveClient.DownloadResult.OK, ActiveClient.DownloadToFile(goodInfo, downloads, TimeSpan.FromDays(1), Keys.Public, out _));
            // A complete, verified copy now in the downloads folder is reported as AlreadyExists.
            Assert.Equal(ActiveClient.DownloadResult.AlreadyExists, ActiveClient.DownloadToFile(goodInfo, downloads, TimeSpan.FromDays(1), Keys.Public, out _));
        }

        [Fact]
        public void BackupRestoresChangedFilesButNeverShellExtensions()
        {
            var client = dir + "client/";
            Directory.CreateDirectory(client);
            File.WriteAllText(client + "app.exe", "old");
            File.WriteAllText(client + "ZenlavoExt64_1.dll", "ext-old");
            File.WriteAllText(client + "app.pdb", "symbols");
            // The backup is taken while all three files hold their old content; the .pdb is left
            // out of it.
            UpdaterClient.CreateBackup(client, dir + "backup.zip");

            // An unchanged file needs no update, and a file missing from the client folder does.
            Assert.False(UpdaterClient.IsUpdateNeeded(client, "app.exe", System.Text.Encoding.UTF8.GetBytes("old")));
            Assert.True(UpdaterClient.IsUpdateNeeded(client, "new.dll", new byte[0]));
            File.WriteAllText(client + "app.exe", "new");
            File.WriteAllText(client + "ZenlavoExt64_1.dll", "ext-new");
            // Restore brings app.exe back to "old" but leaves the extension DLL with its new
            // content.
            UpdaterClient.RestoreBackup(dir + "backup.zip", client);

            Assert.Equal("old", File.ReadAllText(client + "app.exe"));
            Assert.Equal("ext-new", File.ReadAllText(client + "ZenlavoExt64_1.dll"));
            using (var zip = ZipFile.Read(dir + "backup.zip"))
                Assert.DoesNotContain(zip.Entries, x => x.FileName == "app.pdb");
        }

        /// <summary>
        /// This machine, except that the clients the updater closes and starts are pipe servers
        /// in this process: the new version never opens its pipe, the restored one answers.
        /// </summary>
        class UpdaterEnvironment : IEnvironment, IProcess
        {
            /// <summary>
            /// Every call not overridden below goes to the local environment.
            /// </summary>
            readonly IEnvironment real = new LocalEnvironment();
            public string PipeName;
            public NamedPipeServer Running;
            public void Sleep(int msec) { real.Sleep(msec); }
            /// <summary>
            /// Does nothing, so a call to exit does not end the test process.
            /// </summary>
            public void Exit() { }
            public string Version { get { return real.Version; } }
            public string ProgramDirectory { get { return real.ProgramDirectory; } }
            public string CurrentExePath { get { return real.CurrentExePath; } }
            public IProcess GetCurrentProcess() { return real.GetCurrentProcess(); }
            /// <summary>
            /// Every process the updater looks up is this object, so its waits end up in
            /// WaitForExit below.
            /// </summary>
            public IProcess GetProcessById(int processId) { return this; }
            public bool WaitForHandle(WaitHandle waitHandle, int msec) { return real.WaitForHandle(waitHandle, msec); }
            public IProcess StartProcess(string filename, string args)
            {
                // Only a start whose arguments begin with UpdateErrorParam brings a pipe server up
                // again; any other start leaves nothing listening.
                if (args.StartsWith(UpdaterClient.UpdateErrorParam)) Running = ActiveClient.StartPipeServer(PipeName);
                return this;
            }
            public int Id { get { return 0; } }
            /// <summary>
            /// A process counts as exited once the current pipe server has stopped, within msec.
            /// </summary>
            public bool WaitForExit(int msec) { return SpinWait.SpinUntil(() => !Running.IsRunning, msec); }
            public bool WaitForInputIdle(int msec) { return true; }
        }

        [Fact]
        public void UpdateRestoresTheBackupWhenTheNewVersionDoesNotAnswer()
        {
            var env = new UpdaterEnvironment { PipeName = "jnx-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) };
            Directory.CreateDirectory(dir + "client");
            Directory.CreateDirectory(dir + "new");
            File.WriteAllText(dir + "client/app.exe", "old");
            File.WriteAllText(dir + "new/app.exe", "new");
            // Ctx.Env is static and is put back in finally, so later tests get the real
            // environment.
            var oldEnv = Ctx.Env;
            Ctx.Env = env;
            env.Running = ActiveClient.StartPipeServer(env.PipeName);
            // When the updater closes the running client, the server stops and WaitForExit
            // returns. Functionality checks pass for any client that does answer.
            ActiveClient.ExitCallback = () => env.Running.Stop();
            ActiveClient.CheckFunctionalityCallback = () => true;
            try
            {
                // The new version never answers, so StartUpdate restores the backup, and app.exe
                // holds "old" again.
                Assert.Equal(UpdaterClient.UpdateResult.OldClientRestored, UpdaterClient.StartUpdate(env.PipeName, dir + "client/app.exe", dir.TrimEnd('/'), dir + "new/", ""));
                Assert.Equal("old", File.ReadAllText(dir + "client/app.exe"));
            }
            finally
            {
                Ctx.Env = oldEnv;
                env.Running.Stop();
                ActiveClient.ExitCallback = null;
                ActiveClient.CheckFunctionalityCallback = null;
            }
        }

        [Fact]
        public void VersionComparerOrdersNumericallyAndIgnoresTrailingZeros()
        {
            // Parts are compared as numbers, so 10 beats 9, and a trailing ".0" makes no
            // difference.
            Assert.Equal(VersionComparerResult.FirstIsNewer, VersionComparer.CompareVersions("0.10", "0.9"));
            Assert.Equal(VersionComparerResult.Equal, VersionComparer.CompareVersions("1.2.0", "1.2"));
            Assert.Equal(VersionComparerResult.SecondIsNewer, VersionComparer.CompareVersions("1.2beta", "1.2c"));
            // As an IComparer it sorts ascending: 0.9, 0.10, 2.
            Assert.Equal(new[] { "0.9", "0.10", "2" }, new[] { "2", "0.10", "0.9" }.OrderBy(x => x, new VersionComparer()));
        }

        [Fact]
        public void PipeServerAnswersUpdaterCommands()
        {
            // A random short name keeps this pipe apart from other tests and from a running
            // instance.
            var pipeName = "jnx-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            bool exited = false;
            // With no callback, CheckFunctionality answers false; once a callback returning true
            // is set, it answers true.
            ActiveClient.CheckFunctionalityCallback = null;
            ActiveClient.ExitCallback = () => exited = true;
            var server = ActiveClient.StartPipeServer(pipeName);
            try
            {
                using (var client = UpdaterClient.GetClient(pipeName))
                {
                    Assert.Equal(Ctx.Env.Version, client.GetVersion());
                    // The server reports the environment's version and this process's id.
                    Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().Id, client.GetProcessId());
                    Assert.False(client.CheckFunctionality());
                    ActiveClient.CheckFunctionalityCallback = () => true;
                    Assert.True(client.CheckFunctionality());
                    Assert.True(client.CloseApp(5000));
                }
                // CloseApp answers first and the exit callback may run afterwards, so exited is
                // polled for up to five seconds.
                Assert.True(SpinWait.SpinUntil(() => exited, 5000));
            }
            finally
            {
                server.Stop();
                ActiveClient.CheckFunctionalityCallback = null;
            }
        }
    }
}
