namespace JalteNix
{
    using System.Linq;

    using MiraVo;

    public class ZenlavoExceptionHandler : IExceptionHandler
    {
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
            }
            catch
            {
            }
        }
    }
}
