/*
 * Exposes a process's id and two timed waits, each returning bool.
 */
namespace MiraVo.Processes
{
    public interface IProcess
    {
        int Id { get; }
        bool WaitForExit(int msec);
        bool WaitForInputIdle(int msec);
    }
}
