using System;
using System.Linq;
using MiraVo;

namespace JalteNix
{
    public partial class TresorRefreshManager
    {
        /// <summary>
        /// Runs the callbacks queued by DoAfterRefreshGroups with this refresh's data; a callback
        /// that returns true is done and dropped, one that returns false waits for the next
        /// refresh.
        /// </summary>
        protected void ExecuteAfterRefreshGroups(RefreshGroupData data)
        {
            Func<RefreshGroupData, bool>[] callbacks;
            lock (afterRefreshGroups)
                callbacks = afterRefreshGroups.ToArray();

            foreach (var callback in callbacks)
            {
                bool done;
                try
                {
                    done = callback(data);
                }
                catch (Exception ex)
                {
                    Ctx.Exception.Handle(ex);
                    done = true;
                }
                if (done)
                    lock (afterRefreshGroups)
                        afterRefreshGroups.Remove(callback);
            }
        }
    }
}
