/*
 * Keeps a background sync schedule for a set of tresors. SyncManager holds one TresorSyncData per
 * ISyncTresor, each with its own timer and an algorithm built by a factory. A polling timer checks
 * user idle time and internet reachability every 5 seconds. Whenever either flips, a wait-time
 * setting changes, or the tresor set changes, every algorithm's RecalcNextRun is called.
 * MyThreadPool runs ThreadPoolJobOld jobs: a scheduler thread sleeps until the earliest future job
 * time or a wake signal, and consumer threads claim due jobs under a lock, run them and
 * reschedule; the Old tresor classes bind one such job to an algorithm's Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraVo;
using MiraVo.ExtensionMethods;
using JalteNix.MvvmFw;
using System.Windows.Threading;
using System.Threading;

namespace GuiV3
{
    /// <summary>
    /// Owns the per-tresor sync entries and the shared user/internet state that their algorithms
    /// read when they recompute their next run.
    /// </summary>
    public class SyncManager
    {
        /// <summary>
        /// Every read or write of this list goes through LockAction, including the removal done
        /// from timer callbacks.
        /// </summary>
        public ThreadSafe<List<TresorSyncData>> TresorDatas { get; protected set; }

        /// <summary>
        /// Called once per newly seen tresor, from inside the TresorSyncData constructor.
        /// </summary>
        public Func<TresorSyncData, ITresorSyncAlgorithm> AlgorithmFactory { get; protected set; }
        public JalteNix.ThreadTimer UserAvailTimer { get; protected set; }
        /// <summary>
        /// Idle threshold in milliseconds; the default of 5 minutes is 300000.
        /// </summary>
        public int UserIdleMs { get; set; }
        /// <summary>
        /// Starts true and is cleared once the WinApi connectivity call throws
        /// MissingMethodException; nothing shown sets it back, so the error-rate fallback is used
        /// from then on.
        /// </summary>
        public bool IsConnectedToInternetAvailable { get; protected set; }
        public IInternetActionProvider InternetActionProvider { get; protected set; }
        public ISyncErrorCountProvider SyncErrorCountProvider { get; protected set; }
        /// <summary>
        /// Raised through SafeInvoke, before logging and recalculation, only when IsInternetAvail
        /// actually changes value.
        /// </summary>
        public Action OnInternetAvailabilityChanged { get; set; }

        public SyncManager(Func<TresorSyncData, ITresorSyncAlgorithm> algFactory, IInternetActionProvider internetActionProvider, ISyncErrorCountProvider syncErrorCountProvider)
        {
            TresorDatas = new ThreadSafe<List<TresorSyncData>>(new List<TresorSyncData>());
            AlgorithmFactory = algFactory;
            InternetActionProvider = internetActionProvider;
            SyncErrorCountProvider = syncErrorCountProvider;
            UserIdleMs = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
            // Poll body: it first sleeps DefaultWaitTimeMs (5000 ms), then refreshes both flags;
            // the lambda reads UserAvailTimer, which is assigned before Start can run it.
            UserAvailTimer = new JalteNix.ThreadTimer(() =>
            {
                UserAvailTimer.Wait(UserAvailTimer.DefaultWaitTimeMs);

                // Idle time below the threshold counts as active, e.g. 4 minutes idle against 5
                // minutes gives true.
                IsUserActive = JalteNix.WinApi.GetIdleTimeMs() < UserIdleMs;

                if (IsConnectedToInternetAvailable)
                {
                    try
                    {
                        IsInternetAvail = JalteNix.WinApi.IsConnectedToInternet();
                    }
                    catch (MissingMethodException)
                    {
                        IsConnectedToInternetAvailable = false;
                    }
                }

                // This is a separate check rather than an else, so in the same tick that the
                // connectivity call fails the fallback below runs at once.
                if (!IsConnectedToInternetAvailable)
                {
                    // A reported network error forces "not available" and asks the provider to
                    // check again; the flag can only come back through a later tick.
                    if (InternetActionProvider.HadNetworkConnectionError)
                    {
                        InternetActionProvider.Recheck();
                        IsInternetAvail = false;
                    }
                    else
                    {
                        // A ratio, not a percentage: 3 errors in 200 calls is 0.015, which is not
                        // below .01, so internet counts as unavailable; 1 in 200 is 0.005 and
                        // counts as available; zero calls counts as 0 and available.
                        double errorPercent = SyncErrorCountProvider.CallCount == 0 ? 0 : (double)SyncErrorCountProvider.ErrorCount / SyncErrorCountProvider.CallCount;
                        IsInternetAvail = errorPercent < .01;
                    }
                }
            }) { DefaultWaitTimeMs = 5000, ThreadName = "SyncManager: UserAvailTimer" };

            // These go through the setters, which call RecalcTresorNextRunTime; that returns at
            // once because Status is still Stopped. Setting IsUserActive from its default false
            // still writes a log line.
            IsConnectedToInternetAvailable = true;
            IsUserActive = true;
            IsInternetAvail = true;
            SharedTresorWaitTime = TimeSpan.FromSeconds(30);
            NotSharedTresorWaitTime = TimeSpan.FromMinutes(5);
            UserNotHereWaitTime = TimeSpan.FromMinutes(20);
            InternetNotAvailWaitTime = TimeSpan.FromMinutes(60);
            UnmountedNotSelectedTresorWaitTime = TimeSpan.FromMinutes(5);
            UnmountedSelectedTresorWaitTime = TimeSpan.FromMinutes(1);
        }
        /// <summary>
        /// Adds entries for tresors not seen before, marks each entry active or inactive against
        /// currentTresors, and drops inactive entries once they can be deleted.
        /// </summary>
        public void RefreshTresors(ISyncTresor[] currentTresors)
        {
            TresorDatas.LockAction(tresorDatas =>
            {
                // Except works by the default equality and yields distinct items, so a tresor
                // passed twice gets only one entry.
                ISyncTresor[] newTresors = currentTresors.Except(tresorDatas.Select(y => y.Tresor)).ToArray();
                foreach (var newTresor in newTresors)
                {
                    var data = new TresorSyncData(this, newTresor, AlgorithmFactory);
                    // For an entry that cannot be removed yet, removal happens here when its timer
                    // reports a status change and the entry has become deletable; it locks the
                    // same list again.
                    data.Timer.OnStatusChanged = (timer, status) =>
                    {
                        if (data.CanBeDeleted)
                        {
                            TresorDatas.LockAction(x => tresorDatas.Remove(data));
                        }
                    };
                    tresorDatas.Add(data);

                    // When the manager is Stopped or Stopping the timer is left alone; Start later
                    // starts every entry's timer.
                    if (Status == Statuses.Starting || Status == Statuses.Running)
                    {
                        data.Timer.Start();
                        data.Algorithm.RecalcNextRun();
                    }

                    // Only a change to selected triggers a recalc, and it recalculates all
                    // entries, not just this one.
                    newTresor.OnPropertyChanged(x => x.IsSelectedTresor, () =>
                                                                             {
                                                                                 if (newTresor.IsSelectedTresor)
                                                                                 {
                                                                                     RecalcTresorNextRunTime();
                                                                                 }
                                                                             });
                }

                // Iterates a copy because entries are removed from the list inside the loop.
                foreach (var data in tresorDatas.ToArray())
                {
                    data.IsTresorActive = currentTresors.Contains(data.Tresor);
                    if (!data.IsTresorActive)
                    {
                        // Entries whose timer is still busy are only stopped without blocking, and
                        // the status callback above removes them later.
                        if (data.CanBeDeleted)
                            tresorDatas.Remove(data);
                        else
                            data.Timer.Stop(false);
                    }
                }
            });

            // Called outside LockAction; it takes the list lock itself.
            RecalcTresorNextRunTime();
        }

        /// <summary>
        /// Kept as an int so Interlocked.CompareExchange can do the state transitions atomically.
        /// </summary>
        volatile int status;
        public Statuses Status { get { return (Statuses)status; } protected set { status = (int)value; } }
        public enum Statuses { Stopped, Starting, Running, Stopping }

        /// <summary>
        /// Only the caller that moves the state from Stopped to Starting proceeds; any other state
        /// returns false. While Starting, RefreshTresors already starts timers for new entries.
        /// </summary>
        public /* true = I've started it now */ bool Start()
        {
            int lastStatus = Interlocked.CompareExchange(ref status, (int)Statuses.Starting, (int)Statuses.Stopped);
            if (lastStatus != (int)Statuses.Stopped)
                return false;

            // Status is Starting here, so this recalculation is not skipped.
            RecalcTresorNextRunTime();

            // Timers are started on a snapshot so the list lock is not held while they start.
            foreach (var tresorData in TresorDatas.LockAction(x => x.ToArray()))
                tresorData.Timer.Start();

            UserAvailTimer.Start();
            Status = Statuses.Running;
            return true;
        }
        /// <summary>
        /// Only moves Running to Stopping; a Stop issued while still Starting returns false and
        /// does nothing.
        /// </summary>
        public /* true = I've stopped it now */ bool Stop()
        {
            int lastStatus = Interlocked.CompareExchange(ref status, (int)Statuses.Stopping, (int)Statuses.Running);
            if (lastStatus != (int)Statuses.Running)
                return false;

            UserAvailTimer.Stop(true);

            foreach (var tresorData in TresorDatas.LockAction(x => x.ToArray()))
                tresorData.Timer.Stop(true);

            Status = Statuses.Stopped;
            return true;
        }

        /// <summary>
        /// Skipped only in the Stopped state; it runs while Starting, Running and Stopping.
        /// </summary>
        protected void RecalcTresorNextRunTime()
        {
            if (Status == Statuses.Stopped)
                return;
            TresorDatas.LockAction(tresorDatas =>
            {
                foreach (var data in tresorDatas)
                    data.Algorithm.RecalcNextRun();
            });
        }

        /// <summary>
        /// The setter acts only on a real change, so the 5-second poll does not trigger a recalc on
        /// every tick.
        /// </summary>
        volatile bool isUserActive;
        public bool IsUserActive
        {
            get { return isUserActive; }
            set
            {
                if (isUserActive == value)
                    return;

                isUserActive = value;
                Ctx.Log.WriteLine("[SyncMan] User is " + (isUserActive ? "" : "not ") + "active.");
                RecalcTresorNextRunTime();
            }
        }
        volatile bool isInternetAvail;
        public bool IsInternetAvail
        {
            get { return isInternetAvail; }
            set
            {
                if (isInternetAvail == value)
                    return;

                isInternetAvail = value;
                OnInternetAvailabilityChanged.SafeInvoke();
                Ctx.Log.WriteLine("[SyncMan] Internet is " + (isInternetAvail ? "" : "not ") + "available.");
                RecalcTresorNextRunTime();
            }
        }

        /// <summary>
        /// Wait times are held as volatile uint milliseconds; values must lie between 0 and
        /// uint.MaxValue ms (about 49.7 days), as the cast does no range check.
        /// </summary>
        volatile uint userNotHereWaitTimeMs;
        public TimeSpan UserNotHereWaitTime
        {
            get { return TimeSpan.FromMilliseconds(userNotHereWaitTimeMs); }
            set
            {
                var newValue = (uint)value.TotalMilliseconds;
                if (userNotHereWaitTimeMs == newValue)
                    return;

                userNotHereWaitTimeMs = newValue;
                RecalcTresorNextRunTime();
            }
        }

        volatile uint internetNotAvailWaitTimeMs;
        public TimeSpan InternetNotAvailWaitTime
        {
            get { return TimeSpan.FromMilliseconds(internetNotAvailWaitTimeMs); }
            set
            {
                var newValue = (uint)value.TotalMilliseconds;
                if (internetNotAvailWaitTimeMs == newValue)
                    return;

                internetNotAvailWaitTimeMs = newValue;
                RecalcTresorNextRunTime();
            }
        }


        /// <summary>
        /// Unlike the two settings above, this and the following setters have no equality check, so
        /// every assignment triggers a recalc.
        /// </summary>
        volatile uint notSharedTresorWaitTimeMs;
        public TimeSpan NotSharedTresorWaitTime
        {
            get { return TimeSpan.FromMilliseconds(notSharedTresorWaitTimeMs); }
            set
            {
                notSharedTresorWaitTimeMs = (uint)value.TotalMilliseconds;
                RecalcTresorNextRunTime();
            }
        }
        volatile uint sharedTresorWaitTimeMs;
        public TimeSpan SharedTresorWaitTime
        {
            get { return TimeSpan.FromMilliseconds(sharedTresorWaitTimeMs); }
            set
            {
                sharedTresorWaitTimeMs = (uint)value.TotalMilliseconds;
                RecalcTresorNextRunTime();
            }
        }


        volatile uint unmountedSelectedTresorWaitTimeMs;
        public TimeSpan UnmountedSelectedTresorWaitTime
        {
            get { return TimeSpan.FromMilliseconds(unmountedSelectedTresorWaitTimeMs); }
            set
            {
                unmountedSelectedTresorWaitTimeMs = (uint)value.TotalMilliseconds;
                RecalcTresorNextRunTime();
            }
        }
        volatile uint unmountedNotSelectedTresorWaitTimeMs;
        public TimeSpan UnmountedNotSelectedTresorWaitTime
        {
            get { return TimeSpan.FromMilliseconds(unmountedNotSelectedTresorWaitTimeMs); }
            set
            {
                unmountedNotSelectedTresorWaitTimeMs = (uint)value.TotalMilliseconds;
                RecalcTresorNextRunTime();
            }
        }


        /// <summary>
        /// Looks up the entry with == against the stored tresor. An unknown tresor does nothing;
        /// otherwise setting the timer's next run to now asks for an immediate run.
        /// </summary>
        public void SyncNow(JalteNix.Model.Tresor tresor)
        {
            TresorDatas.LockAction(list =>
                {
                    var data = list.FirstOrDefault(x => x.Tresor == tresor);
                    if (data == null)
                        return;
                    data.Timer.NextRunTime = DateTime.Now;
                });
        }
    }

    /// <summary>
    /// A schedulable unit: NextRunTime of DateTime.MaxValue means not scheduled, and IsRunning
    /// marks that a consumer currently owns it.
    /// </summary>
    public class ThreadPoolJobOld
    {
        public MyThreadPool ThreadPool { get; internal set; }

        public Action<ThreadPoolJobOld> Action { get; protected set; }

        bool isRunning;
        /// <summary>
        /// The callback fires on every assignment, even when the value does not change.
        /// </summary>
        public bool IsRunning { get { return isRunning; } set { isRunning = value; OnIsRunningChanged.SafeInvoke(this, isRunning); } }
        public Action<ThreadPoolJobOld, bool> OnIsRunningChanged;

        DateTime nextRunTime;
        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set
            {
                nextRunTime = value;
                // Only a real time set on an idle job that belongs to a pool wakes the scheduler;
                // a job setting its own next time while running relies on the reschedule after it
                // finishes.
                if (ThreadPool != null && value != DateTime.MaxValue && !IsRunning)
                    ThreadPool.RescheduleJobs();
            }
        }
        public bool WillRun { get { return NextRunTime != DateTime.MaxValue; } }
        public ThreadPoolJobOld(Action<ThreadPoolJobOld> action)
        {
            nextRunTime = DateTime.MaxValue;
            Action = action;
        }
    }

    /// <summary>
    /// One scheduler thread plus consumerCount consumer threads that share the Jobs list, which is
    /// guarded by lock(Jobs).
    /// </summary>
    public class MyThreadPool : IDisposable
    {
        public enum Statuses { Stopped, Running, Stopping }
        public Statuses Status { get; protected set; }

        /// <summary>
        /// Each Set releases one waiting consumer; SchedulerEvent wakes the scheduler before its
        /// timeout.
        /// </summary>
        protected AutoResetEvent ConsumeEvent = new AutoResetEvent(false);
        protected AutoResetEvent SchedulerEvent = new AutoResetEvent(false);
        /// <summary>
        /// The time the scheduler is currently sleeping until, which RescheduleJobs compares
        /// against.
        /// </summary>
        protected DateTime NextScheduleTime = DateTime.MaxValue;

        protected List<ThreadPoolJobOld> Jobs { get; set; }

        protected JalteNix.ThreadTimer Scheduler;
        protected JalteNix.ThreadTimer[] Consumers;
        protected JalteNix.ThreadTimer[] AllTimers;

        public MyThreadPool(int consumerCount, string name = "unnamed")
        {
            Jobs = new List<ThreadPoolJobOld>();
            Consumers = new JalteNix.ThreadTimer[consumerCount];
            NextScheduleTime = DateTime.MaxValue;
            Scheduler = new JalteNix.ThreadTimer(SchedulerAction);

            for (int i = 0; i < consumerCount; i++)
            {
                var consumer = new JalteNix.ThreadTimer { ThreadName = "MyThreadPool[" + name + "].Consumer[" + i + "]" };
                // consumer is declared inside the loop, so each lambda captures its own timer.
                consumer.Action = () => ConsumerAction(consumer);
                Consumers[i] = consumer;
            }

            // Union removes only duplicate references; all timers here are distinct, giving
            // consumerCount + 1 entries.
            AllTimers = new[] { Scheduler }.Union(Consumers).ToArray();
            foreach (var timer in AllTimers)
            {
                // The pool reports Stopped only once every timer, scheduler included, has stopped.
                timer.OnStatusChanged = (t, newStatus) =>
                {
                    if (newStatus == JalteNix.ThreadTimer.Statuses.Stopped)
                    {
                        if (AllTimers.All(x => x.Status == JalteNix.ThreadTimer.Statuses.Stopped))
                            Status = Statuses.Stopped;
                    }
                };
            }
        }
        /// <summary>
        /// Works only from Stopped, which is also the initial value of Status.
        /// </summary>
        public void Start()
        {
            if (Status != Statuses.Stopped)
                return;

            foreach (var timer in AllTimers)
                timer.Start();

            Status = Statuses.Running;
            RescheduleJobs();
        }
        /// <summary>
        /// Wakes the scheduler only when the earliest idle job is earlier than the time it sleeps
        /// until, e.g. sleeping until 10:05 with a job now at 10:01 wakes it, and a job at 10:07
        /// does not. With no idle jobs it returns.
        /// </summary>
        public void RescheduleJobs()
        {
            if (Status != Statuses.Running)
                return;

            DateTime nextRunTime;

            lock (Jobs)
            {
                var listOfRunTimes = Jobs.Where(x => !x.IsRunning).Select(x => x.NextRunTime).OrderBy(x => x).Take(1).ToArray();
                if (!listOfRunTimes.Any())
                    return;
                nextRunTime = listOfRunTimes.FirstOrDefault();
            }

            if (nextRunTime < NextScheduleTime) SchedulerEvent.Set();
        }

        protected enum JobFilterModes { NeedToRun, NotElapsedYet }
        /// <summary>
        /// A job at MaxValue will not run, so it is not pending either.
        /// </summary>
        protected ThreadPoolJobOld[] FilterJobs(DateTime now, JobFilterModes mode = JobFilterModes.NeedToRun)
        {
            // NeedToRun selects idle jobs due at or before now; NotElapsedYet selects idle jobs in
            // the future. Callers already holding the lock can call this, since Monitor locks are
            // reentrant.
            lock (Jobs)
                return Jobs.Where(x => !x.IsRunning && (mode == JobFilterModes.NeedToRun ? x.NextRunTime <= now : x.NextRunTime > now && x.WillRun)).ToArray();
        }

        /// <summary>
        /// Claims and runs at most one due job, like ConsumerAction, but without waiting
        /// afterwards; it always returns -1.
        /// </summary>
        protected int ActAsFollower()
        {
            ThreadPoolJobOld jobToExecute = null;

            lock (Jobs)
            {
                jobToExecute = FilterJobs(DateTime.Now, JobFilterModes.NeedToRun).FirstOrDefault();
                if (jobToExecute != null)
                {
                    // Setting MaxValue and IsRunning under the lock is what keeps other threads
                    // from claiming the same job; the MaxValue assignment does not reschedule.
                    jobToExecute.NextRunTime = DateTime.MaxValue;
                    jobToExecute.IsRunning = true;
                }
            }

            // If further due jobs remain, this wakes another consumer, so due work passes from one
            // thread to the next.
            ConsumeIfNeeded(DateTime.Now);

            if (jobToExecute != null)
            {
                // A failing job is reported and still released, so it can be picked again.
                try { jobToExecute.Action(jobToExecute); }
                catch (Exception ex) { Ctx.Exception.Handle(ex); }
                jobToExecute.IsRunning = false;
                RescheduleJobs();
            }
            return -1;
        }
        protected void ConsumeIfNeeded(DateTime now)
        {
            if (FilterJobs(now, JobFilterModes.NeedToRun).Any())
                ConsumeEvent.Set();
        }

        protected int ActAsScheduler()
        {
            DateTime now = DateTime.Now;
            var scheduledJobs = FilterJobs(now, JobFilterModes.NotElapsedYet);
            NextScheduleTime = scheduledJobs.Any() ? scheduledJobs.Select(x => x.NextRunTime).Min() : DateTime.MaxValue;
            // For example, the nearest job 1500 ms away gives 1500; with no future job the result
            // is -1.
            int msToWait = scheduledJobs.Any() ? (int)(NextScheduleTime - now).TotalMilliseconds : -1;

            ConsumeIfNeeded(now);

            return msToWait;
        }
        /// <summary>
        /// Recomputes the nearest future job time, hands any due jobs to the consumers, then blocks
        /// on SchedulerEvent for up to msToWait.
        /// </summary>
        protected void SchedulerAction()
        {
            DateTime now = DateTime.Now;
            var scheduledJobs = FilterJobs(now, JobFilterModes.NotElapsedYet);
            NextScheduleTime = scheduledJobs.Any() ? scheduledJobs.Select(x => x.NextRunTime).Min() : DateTime.MaxValue;
            int msToWait = scheduledJobs.Any() ? (int)(NextScheduleTime - now).TotalMilliseconds : -1;

            ConsumeIfNeeded(now);
            Scheduler.WaitForEvents(msToWait, SchedulerEvent);
        }
        /// <summary>
        /// Claims at most one due job, runs it, releases it, and then waits for the next consume
        /// signal.
        /// </summary>
        protected void ConsumerAction(JalteNix.ThreadTimer consumer)
        {
            ThreadPoolJobOld jobToExecute = null;

            lock (Jobs)
            {
                jobToExecute = FilterJobs(DateTime.Now, JobFilterModes.NeedToRun).FirstOrDefault();
                if (jobToExecute != null)
                {
                    jobToExecute.NextRunTime = DateTime.MaxValue;
                    jobToExecute.IsRunning = true;
                }
            }

            ConsumeIfNeeded(DateTime.Now);

            if (jobToExecute != null)
            {
                // A failing job is reported and still released, so it can be picked again.
                try { jobToExecute.Action(jobToExecute); }
                catch (Exception ex) { Ctx.Exception.Handle(ex); }
                jobToExecute.IsRunning = false;
                RescheduleJobs();
            }

            // Waits without a timeout; only a ConsumeEvent signal releases it.
            consumer.WaitForEvents(-1, ConsumeEvent);
        }
        protected void TimerAction(JalteNix.ThreadTimer consumer)
        {
        }

        /// <summary>
        /// Sets only Stopping; the change to Stopped comes from the timers' status callbacks once
        /// all have stopped.
        /// </summary>
        public void Stop(bool blocking = true)
        {
            if (Status != Statuses.Running)
                return;

            Status = Statuses.Stopping;

            for (int i = 0; i < AllTimers.Length; i++)
            {
                var timer = AllTimers[i];
                timer.Stop(blocking);
            }
        }

        public void AddJob(ThreadPoolJobOld job)
        {
            // The back-reference is set first so later NextRunTime assignments on the job can
            // reschedule the pool.
            job.ThreadPool = this;

            lock (Jobs)
                Jobs.Add(job);
            RescheduleJobs();
        }
        /// <summary>
        /// The job keeps its ThreadPool reference, and the scheduler is not woken.
        /// </summary>
        public void RemoveJob(ThreadPoolJobOld job)
        {
            lock (Jobs)
                Jobs.Remove(job);
        }

        /// <summary>
        /// A blocking stop, which does nothing if the pool is not Running.
        /// </summary>
        public void Dispose()
        {
            Stop(true);
        }
    }

    /// <summary>
    /// Backoff level, push flag and full-push state for one TresorSyncDataOld.
    /// </summary>
    public class TresorSyncAlgorithmOld : ITresorSyncAlgorithm
    {
        public TresorSyncDataOld SyncData { get; protected set; }
        public int BackoffLevel { get; set; }
        public bool MustPush { get; set; }
        public bool IsFullPush { get; protected set; }

        public TresorSyncAlgorithmOld(TresorSyncDataOld syncData)
        {
            SyncData = syncData;
        }

        public void Run()
        {
        }

        public void RecalcNextRun()
        {
        }

        /// <summary>
        /// Ignored for an inactive tresor; otherwise it resets the backoff level and marks a full
        /// push.
        /// </summary>
        public void FullPush()
        {
            if (!SyncData.IsTresorActive)
                return;

            BackoffLevel = 0;
            IsFullPush = true;
        }
    }

    public class TresorSyncDataOld
    {
        public SyncManager SyncMan { get; protected set; }
        public ISyncTresor Tresor { get; protected set; }
        public ThreadPoolJobOld Job { get; protected set; }

        public ITresorSyncAlgorithm Algorithm { get; protected set; }

        public bool IsTresorActive { get; set; }
        /// <summary>
        /// Removable only when the tresor is gone from the current set and its job is not mid-run.
        /// </summary>
        public bool CanBeDeleted { get { return !IsTresorActive && !Job.IsRunning; } }

        public TresorSyncDataOld(SyncManager syncMan, ISyncTresor tresor, Func<TresorSyncDataOld, ITresorSyncAlgorithm> algFactory)
        {
            SyncMan = syncMan;
            Tresor = tresor;
            // The job lambda reads Algorithm only when it runs, after the factory has assigned it;
            // the factory receives this while Algorithm is still null.
            Job = new ThreadPoolJobOld((job) => Algorithm.Run());
            Algorithm = algFactory.Invoke(this);
        }
    }
}
