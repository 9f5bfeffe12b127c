using System;

namespace MiraVo
{
    /// <summary>
    /// Holds a value that is only reached under its (re-entrant) lock.
    /// </summary>
    public class ThreadSafe<T>
    {
        readonly T value;

        public ThreadSafe(T value) { this.value = value; }

        public void LockAction(Action<T> action)
        {
            lock (this) action(value);
        }

        public TResult LockAction<TResult>(Func<T, TResult> func)
        {
            lock (this) return func(value);
        }
    }
}
