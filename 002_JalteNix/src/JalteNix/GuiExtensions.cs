/*
 * Extension helpers for running actions on the dispatcher that owns a WPF object, and for
 * executing commands that may be null. Invoke runs the action synchronously, and BeginInvoke
 * queues it.
 */
using System.Windows.Input;
using System.Windows.Threading;

namespace JalteNix
{
    public static class GuiExtensions
    {
        public static void Invoke(this DispatcherObject obj, System.Action action)
        {
            InvokeIfNeeded(obj.Dispatcher, action);
        }

        public static void InvokeIfNeeded(this Dispatcher dispatcher, System.Action action)
        {
            // When called on the dispatcher's own thread, the action runs directly. Otherwise
            // Invoke blocks until the action has run on that thread.
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        public static void BeginInvoke(this DispatcherObject obj, System.Action action)
        {
            obj.Dispatcher.BeginInvoke(action);
        }


        public static void SafeExec(this ICommand command, object parameter = null)
        {
            if (command != null)
                command.Execute(parameter);
        }
    }
   
}
