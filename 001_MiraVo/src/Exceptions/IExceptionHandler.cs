namespace MiraVo
{
    public interface IExceptionHandler
    {
        void Handle(System.Exception exception);
    }

    /// <summary>
    /// Writes the exception to Ctx.Log; used until the program sets its own handler.
    /// </summary>
    public class LogExceptionHandler : IExceptionHandler
    {
        public void Handle(System.Exception exception)
        {
            Ctx.Log.WriteLine("Exception: {0}", exception);
        }
    }
}
