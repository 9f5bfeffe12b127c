using MiraVo.Environment;
using MiraVo.FileSystem;
using MiraVo.Log;
using MiraVo.Threading;
using MiraVo.WebRequest;

namespace MiraVo
{
    /// <summary>
    /// Service locator: every service starts with its real implementation, and the program or a
    /// test may replace any of them.
    /// </summary>
    public static class Ctx
    {
        public static IFileSystem Fs { get; set; } = new LocalFileSystem();
        public static IEnvironment Env { get; set; } = new LocalEnvironment();
        public static IWebClient Web { get; set; } = new NetWebClient();
        public static IThreadManager Thread { get; set; } = new ThreadManager();
        public static ILog Log { get; set; } = new FileLog(System.IO.Path.Combine(Env.ProgramDirectory, "logs", "zenlavo.log"));
        public static IExceptionHandler Exception { get; set; } = new LogExceptionHandler();
    }
}
