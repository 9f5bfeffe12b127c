namespace JalteNix
{
    using System.Linq;

    using MiraVo;

    public class ZenlavoExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// Where the details go besides the log: the core's error report while one is signed in.
        /// </summary>
        public static System.Action<string> ErrorDetailsSink;

        public void Handle(System.Exception exception)
        {
            // Network failures anywhere in the inner-exception chain are dropped without logging,
            // not only at the top level.
            if (GuiTools.Flatten(exception, x => x.InnerException).Any(x => x is System.Net.WebException))
            {
                return;
            }

            // A failure while logging is swallowed so the handler itself never throws.
            try
            {
                Ctx.Log.WriteLine("Exception: \r\n\r\n{0}", exception);
                ErrorDetailsSink?.Invoke(exception.ToString());
            }
            catch
            {
            }
        }
    }
}
