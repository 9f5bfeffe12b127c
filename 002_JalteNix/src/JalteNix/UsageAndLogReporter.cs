/*
 * Samples cloud performance statistics every five seconds on a timer thread and keeps the change
 * in API calls and network errors since the previous sample for the sync error count interface.
 * Once more than an hour has passed since the last successful send, it uploads the statistics,
 * then zips and uploads the log folder. Other threads count GetMessages calls through a shared
 * counter, which is reset whenever an hourly send is due. Start and Stop run the timer.
 */
using MiraVo;
using Ionic.Zip;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Zenlavo;
using Zenlavo.Facade;

namespace JalteNix
{
    public class UsageAndLogReporter : GuiV3.ISyncErrorCountProvider
    {
        int GuiV3.ISyncErrorCountProvider.CallCount { get { return LastSyncCallCount; } }
        int GuiV3.ISyncErrorCountProvider.ErrorCount { get { return LastSyncErrorCount; } }

        public Func<bool, CloudPerfStat> GetCloudPerfStat { get; protected set; }
        public int LastSyncErrorCount { get; protected set; }
        public int LastSyncCallCount { get; protected set; }
        public ThreadTimer Timer { get; protected set; }
        public string LogsPath { get; protected set; }

        /// <summary>
        /// Incremented atomically by GetMessagesHappened from any thread; between hourly sends it
        /// holds a running total.
        /// </summary>
        private long getMessagesCount = 0;

        public UsageAndLogReporter(Func<bool, CloudPerfStat> getCloudPerfStat, string logsPath)
        {
            GetCloudPerfStat = getCloudPerfStat;
            LogsPath = logsPath;
            Timer = new ThreadTimer(PerfStatsAction, (int)TimeSpan.FromSeconds(5).TotalMilliseconds) { ThreadName = "PerfStatTimer" };
        }

        public void Start()
        {
            Timer.Start();
        }

        public void Stop()
        {
            Timer.Stop(true);
        }

        public void GetMessagesHappened()
        {
            Interlocked.Increment(ref getMessagesCount);
        }

        /// <summary>
        /// Set at construction, so the first upload happens more than an hour after the object is
        /// created, not when Start is called.
        /// </summary>
        private DateTime lastSendTime = DateTime.Now;
        private CloudPerfStat lastPerfStat = new CloudPerfStat();
        private void PerfStatsAction()
        {
            // The flag is also handed to the statistics source, so it knows which samples are the
            // hourly ones.
            bool send = (DateTime.Now - lastSendTime) > TimeSpan.FromMinutes(60);

            var perfStat = GetCloudPerfStat(send);
            if (send)
                perfStat.GetMessagesCount = (ulong)Interlocked.Exchange(ref getMessagesCount, 0);
            else
                perfStat.GetMessagesCount = (ulong)getMessagesCount;

            // Deltas against the previous sample: 120 calls before and 135 now gives
            // LastSyncCallCount 15.
            LastSyncCallCount = (int)(perfStat.GoogleAPICallCount - lastPerfStat.GoogleAPICallCount);
            LastSyncErrorCount = (int)(perfStat.NetworkErrorCount - lastPerfStat.NetworkErrorCount);
            lastPerfStat = perfStat;

            // for debugging purposes write perfstat in logs/perf.log
            var filePath = Utils.ProvidePath(Ctx.Env.ProgramDirectory + @"\logs\perf.log");
            if (GuiTools.IsDebugVersion)
            {
                var stat = Newtonsoft.Json.JsonConvert.SerializeObject(perfStat, Formatting.Indented);
                File.AppendAllText(filePath, "[" + DateTime.Now.ToString("yyyy.MM.dd. HH:mm:ss") + "] " + stat + Environment.NewLine);
            }

            Stopwatch sw;
            if (send)
            {
                try
                {
                    sw = new Stopwatch();
                    sw.Start();

                    using (GuiTools.CreateRegServerRequest("v1/sendusage", perfStat).GetResponse())
                    {
                    }

                    sw.Stop();
                    // Updated only after the request returns, so after a failed request the next
                    // tick, five seconds later, tries again.
                    lastSendTime = DateTime.Now;
                    if (GuiTools.IsDebugVersion)
                        File.AppendAllText(filePath, "Last RegServer request time: " + sw.ElapsedMilliseconds + " ms\r\n");
                }
                catch (Exception)
                {
                }

                // Runs in its own try block, so the logs are sent even when the usage request
                // failed.
                try
                {
                    SendZippedLogs();
                }
                catch (Exception)
                {
                }
            }
        }

        public void SendZippedLogs()
        {
            try
            {
                using (var ms = new MemoryStream())
                using (var zip = new ZipFile())
                {
                    zip.AddDirectory(LogsPath);
                    zip.Save(ms);

                    // A copy of the archive is written to logs.zip in the working directory before
                    // upload.
                    File.WriteAllBytes("logs.zip", ms.ToArray());
                    // Save leaves the stream at its end, so it is rewound before the upload reads
                    // it.
                    ms.Seek(0, SeekOrigin.Begin);
                    using (GuiTools.RegServerSendLogs(ms))
                    {
                    }
                }
            }
            catch
            {
                // The logs stay for the next send.
                return;
            }

            // Deletion runs only after the upload. Files still locked by a writer fail to delete
            // and are skipped one by one.
            if (!AppSettings.DoNotDeleteLogs)
            {
                // Only files directly in the log folder are deleted, and any path containing \tmp\
                // is kept.
                foreach (var item in Directory.GetFiles(LogsPath).Where(x => !x.Contains(@"\tmp\")))
                {
                    try
                    {
                        File.Delete(item);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
