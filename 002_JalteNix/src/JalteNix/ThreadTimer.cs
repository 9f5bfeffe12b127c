/*
 * Runs an action repeatedly on its own thread, sleeping between runs on an AutoResetEvent that
 * RunJobNow and Stop signal to wake it early. Status is kept in a volatile int so Stop can switch
 * Running to Stopping atomically. Start and the loop's exit coordinate under lock(this), and a
 * restarted timer's new thread first joins the old one. NextRunTimer puts its own loop into the
 * base Action: it waits until NextRunTime, runs its hidden Action once that time has passed, and
 * is woken when the time moves earlier. A plain ThreadTimer needs Action set before Start, which
 * throws otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using MiraVo;
using MiraVo.ExtensionMethods;

namespace JalteNix
{
    public class ThreadTimer
    {
        public enum Statuses
        {
            Stopped, Starting, Running, Stopping
        }

        public enum WaitStatuses
        {
            NotWaiting, ManualWaiting, AutoWaiting
        }

        public Action<ThreadTimer, Statuses> OnStatusChanged;
        /// <summary>
        /// Holds Status as an int so Interlocked.CompareExchange can operate on it. Volatile lets
        /// the loop thread and callers see each other's updates outside the lock.
        /// </summary>
        volatile int status;

        public virtual Action Action { get; set; }
        public int DefaultWaitTimeMs { get; set; }
        public Thread Thread { get; protected set; }
        public AutoResetEvent WakeUpEvent { get; protected set; }
        /// <summary>
        /// WaitForEvents sets this. When Action waited by itself during a cycle, the loop skips its
        /// automatic wait for that cycle.
        /// </summary>
        public bool WaitedInThisCycle { get; protected set; }
        /// <summary>
        /// The loop checks this after each cycle. Stop sets it, and the loop's exit clears it under
        /// the lock.
        /// </summary>
        public bool StopAfterThisCycle { get; protected set; }
        public string ThreadName { get; set; }

        public Statuses Status
        {
            get { return (Statuses) status; }
            protected set { status = (int) value; }
        }

        public WaitStatuses WaitStatus { get; protected set; }

        public ThreadTimer() : this(null) { }

        public ThreadTimer(Action action) : this(action, -1) { }

        // if defaultWaitTimeMs is negative, delay will be infinite,
        // so you have to call RunJobNow manually
        public ThreadTimer(Action action, int defaultWaitTimeMs)
        {
            Action = action;
            DefaultWaitTimeMs = defaultWaitTimeMs;
            ThreadName = "Unnamed Zenlavo thread";

            // Starts unsignalled. A Set releases one wait, or stays set until the next wait, so a
            // wake-up requested while Action runs ends the following wait at once.
            WakeUpEvent = new AutoResetEvent(false);
        }

        protected void StatusChanged()
        {
            OnStatusChanged.SafeInvoke(this, Status);
        }

        /// <summary>
        /// Does nothing if already starting or running. If a stop was requested, a new thread is
        /// started that first joins the old one, so the two loops never run Action at once.
        /// </summary>
        public void Start()
        {
            if (Action == null) throw new Exception("Action cannot be null!");


            Thread oldThreadToStop = null;

            lock (this)
            {
                // Starting, or Running without a pending stop, means a live loop already exists,
                // so this call returns. Only Stopping, or a Running loop already told to stop,
                // leads to a new thread.
                if (Status == Statuses.Starting) return;
                if (Status == Statuses.Running || Status == Statuses.Stopping)
                {
                    if (Status == Statuses.Running && !StopAfterThisCycle) return;
                    
                    // No join is arranged when Start runs on the timer's own thread, since a
                    // thread joining itself would never return.
                    if (Thread.CurrentThread != Thread)
                        oldThreadToStop = Thread;
                }

                Status = Statuses.Starting;
            }

            StatusChanged();


            Thread = Ctx.Thread.Create(delegate
                {
                    try
                    {
                        if (oldThreadToStop != null)
                            oldThreadToStop.Join();
                    }
                    catch (Exception ex)
                    {
                        Ctx.Exception.Handle(new Exception("ThreadTimer (" + ThreadName + ") thread could not stop!", ex));
                    }
                    
                    // Running is set only after any old thread has ended. Until then Stop sees
                    // Starting and does nothing.
                    Status = Statuses.Running;
                    StatusChanged();

                    
                    while (!StopAfterThisCycle)
                    {
                        WaitedInThisCycle = false;

                        try
                        {
                            // An exception from Action is reported and the loop continues with its
                            // usual wait, so one failing run does not end the timer.
                            Action();
                        }
                        catch (Exception ex)
                        {
                            Ctx.Exception.Handle(new Exception("Exception in ThreadTimer thread (" + ThreadName + ")", ex));
                        }

                        if (!WaitedInThisCycle)
                        {
                            WaitStatus = WaitStatuses.AutoWaiting;

                            // With the default of -1 this waits until RunJobNow or Stop signals.
                            // With 5000, Action runs about every 5 seconds plus its own run time.
                            Wait(DefaultWaitTimeMs);

                            WaitStatus = WaitStatuses.NotWaiting;
                        }
                    }

                    // This loop's own thread, whose stopping flag is reset below even when a new
                    // thread has taken over Thread.
                    var t = System.Threading.Thread.CurrentThread;
                    lock (this)
                    {
                        StopAfterThisCycle = false;
                        // A Start during the stop has already handed on to a new thread, which
                        // joins this one and keeps its own Thread and status.
                        if (Status != Statuses.Starting)
                        {
                            Thread = null;
                            Status = Statuses.Stopped;
                        }
                    }

                    Ctx.Thread.SetThreadStopping(t, false);
                    StatusChanged();
                }, ThreadName, true);

            Thread.Start();
        }

        /// <summary>
        /// Only acts when the status was Running. It is then switched to Stopping in
        /// the same atomic step, so concurrent calls stop only once.
        /// </summary>
        public void Stop(bool blocking = true)
        {
            if (Interlocked.CompareExchange(ref status, 
                (int)Statuses.Stopping, (int)Statuses.Running) != (int)Statuses.Running)
                return;

            var thread = Thread;

            Ctx.Thread.SetThreadStopping(thread, true);

            StopAfterThisCycle = true;
            // The signal ends a wait in progress, or the next one if Action is still running. The
            // loop then reaches its StopAfterThisCycle check without sleeping out the full delay.
            WakeUpEvent.Set();

            // A Stop called from inside Action does not block, since joining its own thread would
            // never return.
            if (blocking && thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void RunJobNow()
        {
            // Outside Running the request is dropped. While Action runs, the event stays set and
            // the next wait returns at once, so the request is not lost.
            if (Status != Statuses.Running) return;

            WakeUpEvent.Set();
        }

        public bool Wait(int timeoutMs)
        {
            // True only when WakeUpEvent fired at index 0. A timeout returns
            // WaitHandle.WaitTimeout, and the result is then false.
            return WaitForEvents(timeoutMs) == 0;
        }

        public int WaitForEvents(int timeoutMs, params WaitHandle[] handles)
        {
            WaitedInThisCycle = true;
            if (WaitStatus != WaitStatuses.AutoWaiting)
                WaitStatus = WaitStatuses.ManualWaiting;

            // WakeUpEvent is always index 0, so the caller's handles start at index 1. Union drops
            // duplicates, which would shift later indexes. WaitAny takes at most 64 handles.
            var waitHandles = (new[] { WakeUpEvent }).Union(handles).ToArray();

            int result = WaitHandle.WaitAny(waitHandles, timeoutMs);

            // Cleared after each wait, so the AutoWaiting value the loop sets before Wait lasts
            // only as long as that wait.
            WaitStatus = WaitStatuses.NotWaiting;

            return result;
        }
    }


    public class NextRunTimer : ThreadTimer
    {
        /// <summary>
        /// DateTime.MaxValue means nothing is scheduled.
        /// </summary>
        DateTime nextRunTime;

        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set
            {
                bool reschedule;

                lock (this)
                {
                    // Only an earlier time needs a wake-up, because the loop may be sleeping until
                    // the old, later time. A later value is read when the current wait ends and
                    // the delay is recomputed.
                    reschedule = value < nextRunTime;
                    nextRunTime = value;
                }

                if (reschedule)
                    Reschedule();
            }
        }

        /// <summary>
        /// Hides the base Action rather than overriding it, so the base loop keeps calling
        /// TimerAction while this property holds the job to run.
        /// </summary>
        public new Action Action { get; set; }

        public NextRunTimer()
        {
            nextRunTime = DateTime.MaxValue;
            // With the base Action set here, Start does not throw for this class even while the
            // hidden Action is null.
            base.Action = TimerAction;
        }

        protected void Reschedule()
        {
            // RunJobNow ignores the signal unless the loop is Running, so an earlier time set
            // before Start takes effect only when the loop first computes its delay.
            RunJobNow();
        }

        protected void TimerAction()
        {
            // -1 is WaitAny's infinite timeout.
            int delay = -1;

            while (!StopAfterThisCycle)
            {
                bool waitIndefinitely;

                lock (this)
                {
                    // MaxValue (nothing scheduled) waits without a timeout; a far time is capped
                    // so the cast to int cannot overflow into a negative, "due" delay.
                    delay = nextRunTime == DateTime.MaxValue ? -1 : (int)Math.Min((nextRunTime - DateTime.Now).TotalMilliseconds, int.MaxValue);
                    // waitIndefinitely is true when a scheduled time has already passed. A time 10
                    // ms ago gives a delay of -10, so the schedule is cleared and Action runs. A
                    // time 1500 ms ahead gives 1500, and the loop breaks to wait that long.
                    waitIndefinitely = nextRunTime != DateTime.MaxValue && delay < 0;

                    if (waitIndefinitely)
                    {
                        // The schedule is cleared before Action runs, so Action can set
                        // NextRunTime for its next run. This loop then picks up the new value.
                        nextRunTime = DateTime.MaxValue;
                        delay = -1;
                    }
                }

                if (!waitIndefinitely)
                    break;

                // Runs outside the lock, so other threads setting NextRunTime are not held up
                // while Action runs.
                Action.SafeInvoke();
            }

            // This Wait sets WaitedInThisCycle, so the base loop adds no default wait, and after
            // the delay or a wake-up TimerAction runs again. A delay of exactly 0 returns at once,
            // and the next pass sees a negative value and runs Action.
            Wait(delay);
        }
    }
}
