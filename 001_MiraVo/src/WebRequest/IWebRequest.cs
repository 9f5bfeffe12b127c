/*
 * A request from IWebClient, and GetResponse yields a disposable IWebResponse.
 */
namespace MiraVo.WebRequest
{
    public interface IWebRequest
    {
        IWebResponse GetResponse();
    }
}
