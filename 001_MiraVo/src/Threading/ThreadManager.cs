using System;
using System.Collections.Generic;
using System.Threading;

namespace MiraVo.Threading
{
    public interface IThreadManager
    {
        Thread Create(Action body, string name, bool isBackground = false);
        void QueueItem(Action work);
        bool IsCurrentThreadStopping { get; }
        void SetThreadStopping(Thread thread, bool stopping);
    }

    /// <summary>
    /// Names threads and keeps a stopping flag per thread, which work running on a thread that
    /// is being stopped can read to give up early.
    /// </summary>
    public class ThreadManager : IThreadManager
    {
        readonly HashSet<Thread> stopping = new HashSet<Thread>();

        public Thread Create(Action body, string name, bool isBackground = false)
        {
            return new Thread(() => body()) { Name = name, IsBackground = isBackground };
        }

        public void QueueItem(Action work)
        {
            ThreadPool.QueueUserWorkItem(_ => work());
        }

        public bool IsCurrentThreadStopping
        {
            get { lock (stopping) return stopping.Contains(Thread.CurrentThread); }
        }

        public void SetThreadStopping(Thread thread, bool isStopping)
        {
            if (thread == null) return;
            lock (stopping)
            {
                if (isStopping) stopping.Add(thread);
                else stopping.Remove(thread);
            }
        }
    }
}
