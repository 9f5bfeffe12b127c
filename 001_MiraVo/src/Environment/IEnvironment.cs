/*
 * Puts process-wide services behind one interface: sleeping, exiting, program version and
 * location, and starting, finding or waiting on processes, which come back as IProcess.
 */
using System.Threading;
using MiraVo.Processes;

namespace MiraVo.Environment
{
    public interface IEnvironment
    {
        void Sleep(int msec);
        void Exit();
        string Version { get; }
        string ProgramDirectory { get; }
        string CurrentExePath { get; }
        IProcess GetCurrentProcess();
        IProcess GetProcessById(int processId);
        bool WaitForHandle(WaitHandle waitHandle, int msec);
        IProcess StartProcess(string filename, string args);
    }
}
