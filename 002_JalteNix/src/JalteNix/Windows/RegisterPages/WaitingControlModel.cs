/*
 * View model for a registration waiting step: it starts or retries a supplied action through
 * GuiTools.Busy, lets the user switch to typing a code, and checks that code with a supplied
 * predicate. A check that returns false moves State to Error, and the check command's enabled flag
 * is cleared while the check is busy. Every change of State to EnterCode clears Code.
 */
using System;
using System.Windows.Input;
using JalteNix.MvvmFw;
using QualeDex;
using MiraVo;
using MiraVo.ExtensionMethods;

namespace JalteNix.Windows.RegisterPages
{
    public class WaitingControlModel : MvvmBase
    {
        /// <summary>
        /// StartWaiting invokes StartAction. Retry invokes RetryAction, or StartAction when
        /// RetryAction is null.
        /// </summary>
        public Action StartAction;
        public Action RetryAction;

        private States state;
        private ICommand checkCodeCommand;
        private ICommand enterCodeManuallyCommand;
        private ICommand enterAgainCommand;
        private string code;
        private ICommand retryCommand;
        private bool isCheckCodeEnabled;
        private Func<string, bool> checkCode;

        public enum States
        {
            Waiting,
            EnterCode,
            Error,
            Stopped
        }

        /// <summary>
        /// Unlike the other setters, this one notifies even when the value is unchanged, so setting
        /// EnterCode again still clears Code.
        /// </summary>
        public States State { get { return state; } set { state = value; NotifyPropertyChanged("State"); } }

        public ICommand CheckCodeCommand { get { return checkCodeCommand; } set { if (checkCodeCommand == value) return; checkCodeCommand = value; NotifyPropertyChanged("CheckCodeCommand"); } }

        public ICommand EnterCodeManuallyCommand { get { return enterCodeManuallyCommand; } set { if (enterCodeManuallyCommand == value) return; enterCodeManuallyCommand = value; NotifyPropertyChanged("EnterCodeManuallyCommand"); } }

        public ICommand EnterAgainCommand { get { return enterAgainCommand; } set { if (enterAgainCommand == value) return; enterAgainCommand = value; NotifyPropertyChanged("EnterAgainCommand"); } }

        public string Code { get { return code; } set { if (string.Equals(code, value)) return; code = value; NotifyPropertyChanged("Code"); } }

        public ICommand RetryCommand { get { return retryCommand; } set { if (retryCommand == value) return; retryCommand = value; NotifyPropertyChanged("RetryCommand"); } }

        public bool IsCheckCodeEnabled { get { return isCheckCodeEnabled; } set { if (isCheckCodeEnabled == value) return; isCheckCodeEnabled = value; NotifyPropertyChanged("IsCheckCodeEnabled"); } }

        public Func<string, bool> CheckCode { get { return checkCode; } set { if (checkCode == value) return; checkCode = value; NotifyPropertyChanged("CheckCode"); } }

        public WaitingControlModel()
        {
            // Both this command and EnterAgainCommand just switch State to EnterCode, which clears
            // Code through the handler below.
            EnterCodeManuallyCommand = new DelegateCommand(x => State = States.EnterCode);
            EnterAgainCommand = new DelegateCommand(x => State = States.EnterCode);
            RetryCommand = new DelegateCommand(x => Retry());
            IsCheckCodeEnabled = true;
            this.OnPropertyChanged(x => x.State, () => { if (State == States.EnterCode) Code = ""; });
            CheckCodeCommand = new DelegateCommand(x =>
            {
                // With no checker assigned, the command does nothing and State is left unchanged.
                if (CheckCode == null)
                {
                    return;
                }
                // The check result is handed to the second callback, where false switches State to
                // Error. The third callback disables the command's enabled flag while the check is
                // busy.
                GuiTools.Busy(() => CheckCode.Invoke(Code), success =>
                {
                    if (!success)
                    {
                        State = States.Error;
                    }
                }, isBusy => IsCheckCodeEnabled = !isBusy);
            });
        }

        public void StartWaiting()
        {
            Reset();
            // Code is cleared first, and State is set to Waiting after the busy call.
            GuiTools.Busy(() => StartAction.SafeInvoke());
            State = States.Waiting;
        }

        public void Retry()
        {
            GuiTools.Busy(() => { (RetryAction ?? StartAction).SafeInvoke(); });
            State = States.Waiting;
        }

        public void Reset()
        {
            Code = "";
        }
    }
}
