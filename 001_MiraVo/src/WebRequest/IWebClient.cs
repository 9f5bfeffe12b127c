/*
 * Entry point for web access, turning a URL string into an IWebRequest.
 */
namespace MiraVo.WebRequest
{
    public interface IWebClient
    {
        IWebRequest CreateRequest(string url);
    }
}
