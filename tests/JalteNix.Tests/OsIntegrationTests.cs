/*
 * Tests two OS-side pieces without the core. The first is TresorOSManager building favourite links
 * for tresors and mapping paths back to them. The second is the reporting code posting usage and
 * zipped logs to the registration server. Provider gives a fixed user and tresor list and records
 * the popup text. LinkRecorder claims two links already exist and records what would be created or
 * deleted. Serve runs a local listener, performs the send, and returns each request's path, user
 * agent and body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using GarneBex;
using Ionic.Zip;
using JalteNix.Model;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    public class OsIntegrationTests
    {
        class Provider : ITresorManagerProvider
        {
            public string UserEmail { get { return "ann@example.com"; } }
            public IEnumerable<Tresor> Tresors { get; set; }
            public string Message;
            public void ShowMessagePopup(string message) { Message = message; }
        }

        class LinkRecorder : ITresorLinkManager
        {
            public List<string> Created = new List<string>(), Deleted = new List<string>();
            /// <summary>
            /// Old matches no tresor, so the manager must delete it. Docs is already taken, so
            /// generated names have to avoid it.
            /// </summary>
            public string[] GetLinkNames(string linkDir) { return new[] { "Old", "Docs" }; }
            public void CreateLink(string linkDir, string linkName, string linkTarget, string iconPath = null) { Created.Add(linkName + " -> " + linkTarget); }
            public void DeleteLink(string linkDir, string linkName) { Deleted.Add(linkName); }
        }

        [Fact]
        public void FavouritesNameSameNamedTresorsAndLeadBackToThem()
        {
            var home = Path.Combine(Path.GetTempPath(), "jnx-home-" + Guid.NewGuid().ToString("N"));
            // The variable is process-wide, so its old value is kept and restored in the finally
            // block.
            var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // The profile folder is found from the application data folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "user", "AppData", "Roaming"));
            try
            {
                var provider = new Provider
                {
                    Tresors = new[]
                    {
                        new Tresor { Name = "Docs", TresorUri = "u2", LocalPath = @"C:\Docs2" },
                        new Tresor { Name = "Docs", TresorUri = "u1", LocalPath = @"C:\Docs1" },
                        new Tresor { Name = "Photos", TresorUri = "u3", LocalPath = null },
                        new Tresor { Name = "Docs", TresorUri = "u3", LocalPath = @"C:\Docs3" },
                        // A generated name skips one that a tresor has.
                        new Tresor { Name = "Docs (2)", TresorUri = "u4", LocalPath = @"C:\DocsTwo" },
                    }
                };
                var manager = new TresorOSManager(provider);
                var links = new LinkRecorder();
                // The last step, the Links folder's shortcut, is a Windows shell link.
                try { manager.CreateFavoritesForTresors(links); } catch (Exception) { }

                // Only Old goes, because Docs still names a tresor.
                Assert.Equal(new[] { "Old" }, links.Deleted);
                // No new link is made for u1, and the existing Docs link is kept. Docs (2) belongs
                // to the tresor of that name. That leaves Docs (3) for C:\Docs2 and Docs (4) for
                // C:\Docs3, while Photos, with no local path, gets no link.
                Assert.Equal(new[] { @"Docs (2) -> C:\DocsTwo", @"Docs (3) -> C:\Docs2", @"Docs (4) -> C:\Docs3" }, links.Created.OrderBy(x => x));

                // Mono gives the favourites folder with this system's separators.
                var favourite = Path.Combine(home, "user", ".zenlavo", "ann@example.com", "Tresors", "Docs (3)") + @"\Letters";
                // A path under a favourite link is no conflict and is rewritten through ref to the
                // tresor's real folder: Docs (3)\Letters becomes C:\Docs2\Letters.
                Assert.False(manager.CheckLocalPathConflict(ref favourite));
                Assert.Equal(@"C:\Docs2\Letters", favourite);
                // Neither letter case nor a trailing separator hides a conflict: c:\docs3\ is a
                // Docs tresor's folder, and the popup names it.
                var taken = @"c:\docs3\";
                Assert.True(manager.CheckLocalPathConflict(ref taken));
                Assert.Contains("Docs", provider.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }

    /// <summary>
    /// Usage and log posts to the registration server, which reg_server_hostname (App.config)
    /// points at this machine.
    /// </summary>
    public class ReportingTests
    {
        /// <summary>
        /// Answers exactly the given number of requests on a background task while send runs on
        /// this thread. If a request never arrives, the 10-second Wait fails the test instead of
        /// hanging it. Disposing the listener then ends the blocked GetContext.
        /// </summary>
        static List<Tuple<string, string, byte[]>> Serve(Action send, int requests)
        {
            var received = new List<Tuple<string, string, byte[]>>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:48766/");
                listener.Start();
                var serving = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < requests; i++)
                    {
                        var context = listener.GetContext();
                        using (var ms = new MemoryStream())
                        {
                            context.Request.InputStream.CopyTo(ms);
                            received.Add(Tuple.Create(context.Request.Url.AbsolutePath, context.Request.UserAgent, ms.ToArray()));
                        }
                        // Closing the response completes it, so the sender's GetResponse returns.
                        context.Response.Close();
                    }
                });
                send();
                Assert.True(serving.Wait(10000));
            }
            return received;
        }

        [Fact]
        public void UsageAndZippedLogsReachTheServerAndLogsGoUnlessKept()
        {
            // Static setting; the user-agent check below expects this id.
            GuiTools.FacadeMachineId = "machine-1";
            // The body is the stat as JSON, so DownloadedFilesCount 3 reads back as 3. The machine
            // id travels in the user agent.
            var usage = Serve(() => GuiTools.CreateRegServerRequest("v1/sendusage", new CloudPerfStat { DownloadedFilesCount = 3 }).GetResponse().Close(), 1).Single();
            Assert.Equal("/v1/sendusage", usage.Item1);
            Assert.Contains("machine-1", usage.Item2);
            Assert.Equal(3, (int)JObject.Parse(System.Text.Encoding.UTF8.GetString(usage.Item3))["DownloadedFilesCount"]);

            var logs = Path.Combine(Path.GetTempPath(), "jnx-logs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(logs);
            File.WriteAllText(Path.Combine(logs, "zenlavo.log"), "line");
            var reporter = new UsageAndLogReporter(x => new CloudPerfStat(), logs);
            try
            {
                AppSettings.DoNotDeleteLogs = true;
                var upload = Serve(reporter.SendZippedLogs, 1).Single();
                Assert.Equal("/v1/sendlogs", upload.Item1);
                // The upload body is a zip whose zenlavo.log entry holds the file's text.
                using (var zip = ZipFile.Read(new MemoryStream(upload.Item3)))
                    Assert.Equal("line", System.Text.Encoding.UTF8.GetString(zip["zenlavo.log"].GetContent()));
                Assert.True(File.Exists(Path.Combine(logs, "zenlavo.log")));

                AppSettings.DoNotDeleteLogs = false;
                // With no server to take them, the logs stay for the next send.
                reporter.SendZippedLogs();
                Assert.True(File.Exists(Path.Combine(logs, "zenlavo.log")));
                // Once a server takes the upload with DoNotDeleteLogs off, the logs folder is
                // emptied.
                Serve(reporter.SendZippedLogs, 1);
                Assert.Empty(Directory.GetFiles(logs));
            }
            finally
            {
                // Reset even when an assertion fails, because the setting is static and would
                // carry into other tests.
                AppSettings.DoNotDeleteLogs = false;
                Directory.Delete(logs, true);
            }
        }
    }
}
