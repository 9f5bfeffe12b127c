using System;
using System.IO;
using System.Threading;

namespace MiraVo.ExtensionMethods
{
    public static class ExtensionMethods
    {
        public static void SafeInvoke(this Action action)
        {
            if (action != null) action();
        }

        public static void SafeInvoke<T>(this Action<T> action, T arg)
        {
            if (action != null) action(arg);
        }

        public static void SafeInvoke<T1, T2>(this Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            if (action != null) action(arg1, arg2);
        }

        public static byte[] ReadToEndAndClose(this Stream stream)
        {
            using (stream)
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Runs action and hands any exception to the handler instead of throwing it.
        /// </summary>
        public static void TryDo(this IExceptionHandler handler, Action action)
        {
            try { action(); }
            catch (Exception ex) { handler.Handle(ex); }
        }
    }

    /// <summary>
    /// Turns callback-style calls into wait handles and blocking calls.
    /// </summary>
    public static class AsyncUtils
    {
        /// <summary>
        /// Blocks until done is called or the timeout passes; then default(T) is returned.
        /// </summary>
        public static T WaitForResult<T>(Action<Action<T>> asyncCall, int timeoutMsec)
        {
            T result = default(T);
            var ev = new ManualResetEvent(false);
            asyncCall(x => { result = x; ev.Set(); });
            return ev.WaitOne(timeoutMsec) ? result : default(T);
        }

        /// <summary>
        /// Does not block: the handle is signalled after resultSetter got the result.
        /// </summary>
        public static WaitHandle WaitForResult<T>(Action<Action<T>> asyncCall, Action<T> resultSetter)
        {
            var ev = new ManualResetEvent(false);
            asyncCall(x => { resultSetter(x); ev.Set(); });
            return ev;
        }

        public static WaitHandle WaitForIt(Action<Action> asyncCall)
        {
            var ev = new ManualResetEvent(false);
            asyncCall(() => ev.Set());
            return ev;
        }

        /// <summary>
        /// Begin/End pattern: the handle is signalled after end has run; an exception from end
        /// is swallowed, the caller checks the outcome itself.
        /// </summary>
        public static WaitHandle StartWaiting(Func<AsyncCallback, IAsyncResult> begin, Action<IAsyncResult> end)
        {
            var ev = new ManualResetEvent(false);
            begin(ar =>
            {
                try { end(ar); }
                catch { }
                ev.Set();
            });
            return ev;
        }
    }
}
