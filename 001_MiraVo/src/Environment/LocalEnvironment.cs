/*
 * Gives the IEnvironment calls their real effect. Version and paths come from the entry assembly,
 * and processes are wrapped in LocalProcess so callers only deal with IProcess. Sleep and
 * WaitForHandle block the calling thread.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using MiraVo.Processes;

namespace MiraVo.Environment
{
    /// <summary>
    /// The running program: its entry assembly's version and folder, and real processes.
    /// </summary>
    public class LocalEnvironment : IEnvironment
    {
        /// <summary>
        /// The entry assembly can be null when the process was not started from a managed exe, and
        /// then the executing assembly is used instead.
        /// </summary>
        static Assembly MainAssembly { get { return Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly(); } }

        public void Sleep(int msec) { Thread.Sleep(msec); }
        /// <summary>
        /// The exit code is always 0, and the call does not return.
        /// </summary>
        public void Exit() { System.Environment.Exit(0); }
        public string Version { get { return MainAssembly.GetName().Version.ToString(); } }
        public string CurrentExePath { get { return MainAssembly.Location; } }

        /// <summary>
        /// Ends with a directory separator, so file names can be appended directly.
        /// </summary>
        public string ProgramDirectory { get { return System.AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar; } }

        public IProcess GetCurrentProcess() { return new LocalProcess(Process.GetCurrentProcess()); }
        public IProcess GetProcessById(int processId) { return new LocalProcess(Process.GetProcessById(processId)); }
        public bool WaitForHandle(WaitHandle waitHandle, int msec) { return waitHandle.WaitOne(msec); }

        public IProcess StartProcess(string filename, string args)
        {
            var process = Process.Start(filename, args);
            // Process.Start can return null when no new process was started, and that null is
            // passed on rather than wrapped.
            return process == null ? null : new LocalProcess(process);
        }
    }

    public class LocalProcess : IProcess
    {
        readonly Process process;

        public LocalProcess(Process process) { this.process = process; }

        public int Id { get { return process.Id; } }
        public bool WaitForExit(int msec) { return process.WaitForExit(msec); }
        public bool WaitForInputIdle(int msec) { return process.WaitForInputIdle(msec); }
    }
}
