/*
 * ICommand that forwards Execute and CanExecute to delegates supplied at construction; with no
 * predicate, the command is always executable.
 */
using System;
using System.Windows.Input;

namespace QualeDex
{
    public class DelegateCommand : ICommand
    {
        readonly Predicate<object> _canExecute;
        readonly Action<object> _execute;

        public event EventHandler CanExecuteChanged;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {

        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if(_canExecute == null)
            {
                return true;
            }

            return _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// CanExecuteChanged is raised only here, so callers must invoke this after anything the
        /// predicate reads has changed; with no subscribers, nothing happens.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if(CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
