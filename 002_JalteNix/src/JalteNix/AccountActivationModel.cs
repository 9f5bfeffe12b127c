/*
 * Polls an activation check on a background timer while a waiting control is active, and slows the
 * polling as time passes. State changes on the waiting model start and stop the timer. Each start
 * records StartTime and resets the interval to 5 seconds. Every tick measures the minutes elapsed
 * since StartTime to choose the next interval. CheckActivation is supplied by the caller, and the
 * timer is stopped when it returns true.
 */
using System;
using JalteNix.MvvmFw;
using JalteNix.Windows.RegisterPages;

namespace JalteNix
{
    public class AccountActivationModel : MvvmBase
    {
        private string _emailAddress;
        private WaitingControlModel _waitingControlModel;
        private DateTime _startTime;
        public ThreadTimer Timer;

        public AccountActivationModel()
        {
            // Five seconds is the interval for the first three minutes, because the tick action
            // only lengthens it once more than three minutes have passed.
            Timer = new ThreadTimer {DefaultWaitTimeMs = 5000, ThreadName = @"AccountActivationCheck"};
            Timer.Action = () =>
                               {
                                   // When CheckActivation is null this is skipped, so the timer
                                   // keeps ticking and never stops itself.
                                   if (CheckActivation != null && CheckActivation())
                                   {
                                       Timer.Stop(true);
                                   }

                                   // The elapsed minutes pick the next interval. Above 3 and up to
                                   // 6 gives 10 s, up to 10 gives 15 s, up to 15 gives 30 s, up to
                                   // 30 gives 1 min, up to 60 gives 5 min, and beyond that 10 min.
                                   // For example, a tick at 12 minutes sets 30 s. The interval is
                                   // changed inside a tick, so it only governs the waits that
                                   // follow.
                                   var totalMinutes = (DateTime.Now - StartTime).TotalMinutes;

                                   if (totalMinutes > 3 && totalMinutes <= 6)
                                   {
                                       Timer.DefaultWaitTimeMs = 10 * 1000;
                                       return;
                                   }

                                   if (totalMinutes > 6 && totalMinutes <= 10)
                                   {
                                       Timer.DefaultWaitTimeMs = 15 * 1000;
                                       return;
                                   }

                                   if (totalMinutes > 10 && totalMinutes <= 15)
                                   {
                                       Timer.DefaultWaitTimeMs = 30 * 1000;
                                       return;
                                   }

                                   if (totalMinutes > 15 && totalMinutes <= 30)
                                   {
                                       Timer.DefaultWaitTimeMs = 1 * 60 * 1000;
                                       return;
                                   }

                                   if (totalMinutes > 30 && totalMinutes <= 60)
                                   {
                                       Timer.DefaultWaitTimeMs = 5 * 60 * 1000;
                                       return;
                                   }

                                   if (totalMinutes > 60)
                                   {
                                       Timer.DefaultWaitTimeMs = 10 * 60 * 1000;
                                   }
                               };

            WaitingControlModel = new WaitingControlModel();
            // Reaching Stopped stops polling. Any other state restarts polling with a fresh start
            // time, but only if the timer is currently stopped, so repeated state changes do not
            // reset the schedule.
            WaitingControlModel.OnPropertyChanged(
                x => x.State,
                () =>
                    {
                        if (WaitingControlModel.State == WaitingControlModel.States.Stopped)
                        {
                            Timer.Stop(false);
                        }
                        else
                        {
                            if (Timer.Status == ThreadTimer.Statuses.Stopped)
                            {
                                StartTime = DateTime.Now;
                                Timer.DefaultWaitTimeMs = 5000;
                                Timer.Start();
                            }
                        }
                    });
        }


        /// <summary>
        /// Should return true once the account is active; a true result stops the polling timer.
        /// </summary>
        public Func<bool> CheckActivation;

        public string EmailAddress
        {
            get { return _emailAddress; }
            set
            {
                if (string.Equals(_emailAddress, value)) return;
                _emailAddress = value;
                NotifyPropertyChanged(@"EmailAddress");
            }
        }


        public WaitingControlModel WaitingControlModel
        {
            get { return _waitingControlModel; }
            protected set
            {
                if (Equals(_waitingControlModel, value)) return;
                _waitingControlModel = value;
                NotifyPropertyChanged(@"WaitingControlModel");
            }
        }

        public DateTime StartTime
        {
            get { return _startTime; }
            protected set
            {
                if (Equals(_startTime, value)) return;
                _startTime = value;
                NotifyPropertyChanged(@"StartTime");
            }
        }

        /// <summary>
        /// Clears only the e-mail address; the timer and the waiting state are left as they are.
        /// </summary>
        public void Reset()
        {
            EmailAddress = "";
        }
    }
}
