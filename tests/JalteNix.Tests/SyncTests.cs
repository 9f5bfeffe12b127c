using System;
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
            var timer = new NextRunTimer { Action = () => Interlocked.Increment(ref runs) };
            timer.Start();
            Thread.Sleep(300);
            Assert.Equal(0, runs);
            timer.NextRunTime = DateTime.Now;
            Assert.True(SpinWait.SpinUntil(() => runs == 1, 2000));
            timer.Stop();
        }

        [Fact]
        public void WaitIsChosenFromInternetMountSelectionUserAndSharing()
        {
            var reporter = new UsageAndLogReporter(x => new CloudPerfStat(), Path.GetTempPath());
            var manager = new SyncManager(d => new TresorSyncAlgorithm(d), new MessageChecker(new FacadeMethodWrapper(), reporter), reporter);
            var tresor = new Tresor { ReadyStatus = TresorReadyStatus.Loaded, LocalStatus = TresorLocalStatus.Mounted };
            tresor.UserPermissions = new[] { new UserPermission(), new UserPermission() };
            var algorithm = (TresorSyncAlgorithm)new TresorSyncData(manager, tresor, d => new TresorSyncAlgorithm(d)).Algorithm;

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
            var handler = new FileModificationHandler(facade, new SyncManager(d => new TresorSyncAlgorithm(d), new MessageChecker(facade, reporter), reporter), () => new[] { tresor });

            foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
            {
                File.WriteAllText(Path.Combine(folder, name), name);
                // Windows paths, as the file watcher reports them.
                handler.OnFileChanged(tresor, folder + "\\" + name, false);
            }
            Thread.Sleep(1000);
            facade.PushHints(folder);
            Assert.Equal(0UL, facade.GetCloudPerfStat().UploadedFilesCountWoConflict);

            Assert.True(SpinWait.SpinUntil(() =>
            {
                facade.PushHints(folder);
                return facade.GetCloudPerfStat().UploadedFilesCountWoConflict == 3;
            }, 6000));
        }
    }
}
