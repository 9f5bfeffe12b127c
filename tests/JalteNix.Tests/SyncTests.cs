/*
 * Checks the timing rules of sync scheduling, with sleeps and SpinUntil polling bounded in
 * milliseconds. The two timers run their actions on their own threads, so counters go through
 * Interlocked. Wait-time selection is read live from a TresorSyncAlgorithm while its SyncManager
 * and Tresor are changed. A running SyncManager and a FileModificationHandler are observed through
 * a counting ISyncTresor and the core's upload statistics.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using GuiV3;
using JalteNix.Model;
using Xunit;
using Zenlavo.Facade;

namespace JalteNix.Tests
{
    public class SyncTests
    {
        [Fact]
        public void UnscheduledNextRunTimerDoesNotRun()
        {
            int runs = 0;
            // A NextRunTimer that has never been given a NextRunTime must stay idle through the
            // 300 ms sleep.
            var timer = new NextRunTimer { Action = () => Interlocked.Increment(ref runs) };
            timer.Start();
            Thread.Sleep(300);
            Assert.Equal(0, runs);
            // Making it due now should produce exactly one run within two seconds.
            timer.NextRunTime = DateTime.Now;
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 2000));
            timer.Stop();
        }

        [Fact]
        public void TimerStartsOneLoopAndRestartsAfterANonBlockingStop()
        {
            // inside counts the actions executing at the same moment and most records its peak.
            // most == 1 therefore shows that the second Start did not add a second loop.
            int inside = 0, most = 0, runs = 0;
            var timer = new ThreadTimer(() =>
            {
                most = Math.Max(most, Interlocked.Increment(ref inside));
                Interlocked.Increment(ref runs);
                Thread.Sleep(50);
                Interlocked.Decrement(ref inside);
            }, 0);
            timer.Start();
            timer.Start();
            Thread.Sleep(300);
            Assert.Equal(1, most);

            // Stop(false) is followed at once by Start. More than two further runs within two
            // seconds, with Status back at Running, show the timer restarted.
            timer.Stop(false);
            timer.Start();
            int before = runs;
            Assert.True(SpinWait.SpinUntil(() => runs > before + 2, 2000));
            Assert.Equal(ThreadTimer.Statuses.Running, timer.Status);
            timer.Stop();
        }

        /// <summary>
        /// Makes the protected ActAsScheduler callable. Its result is read as the wait in
        /// milliseconds, with -1 meaning no timeout.
        /// </summary>
        class Pool : MyThreadPool
        {
            public Pool() : base(1) { }
            public int SchedulerWaitMs() { return ActAsScheduler(); }
        }

        [Fact]
        public void PoolSchedulerWaitsWithoutTimeoutWhenNoJobIsScheduled()
        {
            var pool = new Pool();
            pool.AddJob(new ThreadPoolJobOld(job => { }));
            // A job given no time of its own sets no deadline, so the scheduler waits without
            // timeout.
            Assert.Equal(-1, pool.SchedulerWaitMs());
        }

        [Fact]
        public void WaitIsChosenFromInternetMountSelectionUserAndSharing()
        {
            var reporter = new UsageAndLogReporter(x => new CloudPerfStat(), Path.GetTempPath());
            // The reporter and MessageChecker exist only so that a SyncManager can be built.
            var manager = new SyncManager(d => new TresorSyncAlgorithm(d), new MessageChecker(new FacadeMethodWrapper(), reporter), reporter);
            var tresor = new Tresor { ReadyStatus = TresorReadyStatus.Loaded, LocalStatus = TresorLocalStatus.Mounted };
            tresor.UserPermissions = new[] { new UserPermission(), new UserPermission() };
            // WaitTime is read afresh on each assert, so the later changes to the tresor and the
            // manager take effect without rebuilding anything.
            var algorithm = (TresorSyncAlgorithm)new TresorSyncData(manager, tresor, d => new TresorSyncAlgorithm(d)).Algorithm;

            // Each step adds one condition and keeps the earlier ones, and each time the newest
            // condition decides. In these combinations: internet off beats an unmounted tresor;
            // unmounted, split by selection, beats the user being away; the user being away beats
            // the sharing check. Two permission entries count as shared and one as not shared.
            Assert.Equal(manager.SharedTresorWaitTime, algorithm.WaitTime);
            tresor.UserPermissions = new[] { new UserPermission() };
            Assert.Equal(manager.NotSharedTresorWaitTime, algorithm.WaitTime);
            manager.IsUserActive = false;
            Assert.Equal(manager.UserNotHereWaitTime, algorithm.WaitTime);
            tresor.LocalStatus = TresorLocalStatus.Unmounted;
            Assert.Equal(manager.UnmountedNotSelectedTresorWaitTime, algorithm.WaitTime);
            tresor.IsSelectedTresor = true;
            Assert.Equal(manager.UnmountedSelectedTresorWaitTime, algorithm.WaitTime);
            manager.IsInternetAvail = false;
            Assert.Equal(manager.InternetNotAvailWaitTime, algorithm.WaitTime);
        }

        /// <summary>
        /// Counts SyncNow calls. DuringRun runs once, inside the first run that finds it set, and
        /// is then cleared.
        /// </summary>
        class SyncTresor : ISyncTresor
        {
            public int Runs;
            public Action DuringRun;
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public bool IsMountedOrSyncing { get { return true; } }
            public string LocalPath { get { return null; } }
            public string Name { get { return "Docs"; } }
            public bool IsSharedTresor { get { return false; } }
            public bool IsSelectedTresor { get { return false; } }
            public void SyncNow() { Interlocked.Increment(ref Runs); DuringRun?.Invoke(); DuringRun = null; }
        }

        [Fact]
        public void RefreshesDoNotPostponeADueRunAndASyncNowDuringARunIsKept()
        {
            var reporter = new UsageAndLogReporter(x => new CloudPerfStat(), Path.GetTempPath());
            var manager = new SyncManager(d => new TresorSyncAlgorithm(d), new MessageChecker(new FacadeMethodWrapper(), reporter), reporter);
            var tresor = new SyncTresor();
            manager.Start();
            manager.RefreshTresors(new[] { tresor });
            // The wait is set after the first RefreshTresors. Fifteen refreshes 100 ms apart span
            // about 1.5 s, so at least two runs at 400 ms intervals happen only if a refresh does
            // not restart the countdown.
            manager.NotSharedTresorWaitTime = TimeSpan.FromMilliseconds(400);
            for (int i = 0; i < 15; i++)
            {
                manager.RefreshTresors(new[] { tresor });
                Thread.Sleep(100);
            }
            Assert.True(tresor.Runs >= 2);

            // With an hour's wait only explicit NextRunTime changes trigger runs. The 300 ms pause
            // lets any run already under way finish before runs is read.
            manager.NotSharedTresorWaitTime = TimeSpan.FromHours(1);
            var timer = manager.TresorDatas.LockAction(x => x.Single()).Timer;
            Thread.Sleep(300);
            int runs = tresor.Runs;
            // What SyncManager.SyncNow does, once before and once during the run.
            tresor.DuringRun = () => timer.NextRunTime = DateTime.Now;
            timer.NextRunTime = DateTime.Now;
            // Two runs where one was requested before the run and one during it: the request made
            // during a run is kept and served afterwards.
            Assert.True(SpinWait.SpinUntil(() => tresor.Runs == runs + 2, 2000));
            manager.Stop();
        }
    }

    [Collection("Core")]
    public class FileChangeTests : CoreTest
    {
        [Fact]
        public void BurstOfFileChangesGivesOneBatchOfHints()
        {
            SignUp("ann@example.com");
            var uri = facade.CreateTresor("Docs", "");
            var folder = dir + "Docs";
            facade.MountTresor(uri, folder);
            // Left unmounted: a mounted Tresor starts its file watcher, which asks WPF whether
            // it runs in the designer. The hints reach the core all the same.
            var tresor = new Tresor { TresorUri = uri, LocalPath = folder };
            var reporter = new UsageAndLogReporter(facade.GetCloudPerfStat, dir);
            // The handler is given its tresors through a delegate that returns the one unmounted
            // Tresor.
            var handler = new FileModificationHandler(facade, new SyncManager(d => new TresorSyncAlgorithm(d), new MessageChecker(facade, reporter), reporter), () => new[] { tresor });

            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                // Windows paths, as the file watcher reports them.
                handler.OnFileChanged(tresor, folder + "\\" + name, false);
            }
            // One second after the burst, a push still uploads nothing, so the handler has not yet
            // handed the changes to the core.
            Thread.Sleep(1000);
            facade.PushHints(folder);
            Assert.Equal(0UL, facade.GetCloudPerfStat().UploadedFilesCountWoConflict);

            // Hints are pushed repeatedly until the core counts all three uploads without
            // conflict, for at most six seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                facade.PushHints(folder);
                return facade.GetCloudPerfStat().UploadedFilesCountWoConflict == 3;
            }, 6000));
        }
    }
}
