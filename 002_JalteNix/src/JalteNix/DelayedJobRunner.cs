using System;
using MiraVo.ExtensionMethods;

namespace JalteNix
{
    /// <summary>
    /// Runs the job on its own thread once MinimumWaitTime has passed since the last RerunJob,
    /// so a burst of reruns gives one run. Enabled is for the job to read; the runner runs the
    /// job either way.
    /// </summary>
    public class DelayedJobRunner
    {
        readonly ThreadTimer timer;
        Action job;
        DateTime lastRerun;
        bool pending;

        public bool Enabled { get; set; }
        public TimeSpan MinimumWaitTime { get; set; }

        public DelayedJobRunner()
        {
            Enabled = true;
            timer = new ThreadTimer(TimerAction, -1) { ThreadName = "DelayedJobRunner" };
        }

        /// <summary>
        /// runNow runs the job at once, without waiting for a rerun.
        /// </summary>
        public void SetJob(Action job, bool runNow)
        {
            this.job = job;
            if (timer.Status == ThreadTimer.Statuses.Stopped)
                timer.Start();
            if (runNow)
            {
                lock (this) { pending = true; lastRerun = DateTime.MinValue; }
                timer.RunJobNow();
            }
        }

        public void RerunJob()
        {
            lock (this) { pending = true; lastRerun = DateTime.Now; }
            timer.RunJobNow();
        }

        void TimerAction()
        {
            while (true)
            {
                TimeSpan left;
                lock (this)
                {
                    if (!pending) return;
                    left = lastRerun == DateTime.MinValue ? TimeSpan.Zero : lastRerun + MinimumWaitTime - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                    {
                        pending = false;
                        break;
                    }
                }
                timer.Wait((int)Math.Ceiling(left.TotalMilliseconds));
            }
            job.SafeInvoke();
        }
    }
}
