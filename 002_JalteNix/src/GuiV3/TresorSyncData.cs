using System;
using System.ComponentModel;
using MiraVo;

namespace GuiV3
{
    /// <summary>
    /// What the sync manager needs of a tresor.
    /// </summary>
    public interface ISyncTresor : INotifyPropertyChanged
    {
        bool IsMountedOrSyncing { get; }
        string LocalPath { get; }
        string Name { get; }
        void SyncNow();
        bool IsSharedTresor { get; }
        bool IsSelectedTresor { get; }
    }

    public interface ITresorSyncAlgorithm
    {
        void Run();
        void RecalcNextRun();
    }

    /// <summary>
    /// Tells whether the last network call failed, and asks for a new try.
    /// </summary>
    public interface IInternetActionProvider
    {
        bool HadNetworkConnectionError { get; }
        void Recheck();
    }

    /// <summary>
    /// Calls and errors of the last sampling period.
    /// </summary>
    public interface ISyncErrorCountProvider
    {
        int CallCount { get; }
        int ErrorCount { get; }
    }

    /// <summary>
    /// One tresor in the sync manager: its timer runs the algorithm at the time the algorithm
    /// chose.
    /// </summary>
    public class TresorSyncData
    {
        public SyncManager SyncMan { get; protected set; }
        public ISyncTresor Tresor { get; protected set; }
        public JalteNix.NextRunTimer Timer { get; protected set; }
        public ITresorSyncAlgorithm Algorithm { get; protected set; }
        public bool IsTresorActive { get; set; }

        /// <summary>
        /// An inactive tresor's data goes once its timer has stopped.
        /// </summary>
        public bool CanBeDeleted { get { return !IsTresorActive && Timer.Status == JalteNix.ThreadTimer.Statuses.Stopped; } }

        public TresorSyncData(SyncManager syncMan, ISyncTresor tresor, Func<TresorSyncData, ITresorSyncAlgorithm> algFactory)
        {
            SyncMan = syncMan;
            Tresor = tresor;
            IsTresorActive = true;
            Timer = new JalteNix.NextRunTimer { ThreadName = "Sync: " + tresor.Name };
            Timer.Action = () => Algorithm.Run();
            Algorithm = algFactory(this);
        }
    }

    /// <summary>
    /// Picks the next run from the manager's wait times: no internet, then an unmounted tresor
    /// (selected or not), then an absent user, then shared or not. The wait counts from the last
    /// run, and each failed run doubles it, up to 2^MaxBackoffLevel times.
    /// </summary>
    public class TresorSyncAlgorithm : ITresorSyncAlgorithm
    {
        public const int MaxBackoffLevel = 4;

        public TresorSyncData SyncData { get; protected set; }
        public int BackoffLevel { get; protected set; }
        DateTime lastRun = DateTime.Now;

        public TresorSyncAlgorithm(TresorSyncData syncData)
        {
            SyncData = syncData;
        }

        public TimeSpan WaitTime
        {
            get
            {
                var man = SyncData.SyncMan;
                var tresor = SyncData.Tresor;
                if (!man.IsInternetAvail) return man.InternetNotAvailWaitTime;
                if (!tresor.IsMountedOrSyncing)
                    return tresor.IsSelectedTresor ? man.UnmountedSelectedTresorWaitTime : man.UnmountedNotSelectedTresorWaitTime;
                if (!man.IsUserActive) return man.UserNotHereWaitTime;
                return tresor.IsSharedTresor ? man.SharedTresorWaitTime : man.NotSharedTresorWaitTime;
            }
        }

        /// <summary>
        /// A run that is already due (a sync-now, also one asked for during a run) is kept.
        /// </summary>
        public void RecalcNextRun()
        {
            var timer = SyncData.Timer;
            lock (timer)
                if (timer.NextRunTime > DateTime.Now)
                    timer.NextRunTime = lastRun + TimeSpan.FromTicks(WaitTime.Ticks << BackoffLevel);
        }

        public void Run()
        {
            lastRun = DateTime.Now;
            try
            {
                SyncData.Tresor.SyncNow();
                BackoffLevel = 0;
            }
            catch (Exception ex)
            {
                BackoffLevel = Math.Min(BackoffLevel + 1, MaxBackoffLevel);
                Ctx.Exception.Handle(new Exception("Sync of " + SyncData.Tresor.Name + " failed", ex));
            }
            RecalcNextRun();
        }
    }
}
