/*
 * Wraps System.Net requests and responses behind IWebClient, IWebRequest and IWebResponse. Get
 * downloads a whole response body into memory, so the connection is closed before the caller reads
 * it.
 */
using System.IO;

namespace MiraVo.WebRequest
{
    /// <summary>
    /// IWebClient over System.Net.WebRequest; errors surface as WebException.
    /// </summary>
    public class NetWebClient : IWebClient
    {
        public IWebRequest CreateRequest(string url) { return new NetWebRequest(System.Net.WebRequest.Create(url)); }
    }

    public class NetWebRequest : IWebRequest
    {
        readonly System.Net.WebRequest request;

        public NetWebRequest(System.Net.WebRequest request) { this.request = request; }

        /// <summary>
        /// The request is sent here, and the call blocks until the server answers or the request
        /// fails.
        /// </summary>
        public IWebResponse GetResponse() { return new NetWebResponse(request.GetResponse()); }
    }

    public class NetWebResponse : IWebResponse
    {
        readonly System.Net.WebResponse response;

        public NetWebResponse(System.Net.WebResponse response) { this.response = response; }

        public Stream GetStream() { return response.GetResponseStream(); }
        public void Dispose() { response.Dispose(); }
    }

    public static class WebClientExtensionMethods
    {
        /// <summary>
        /// The response body in memory, or null when the server sent none.
        /// </summary>
        public static Stream Get(this IWebClient web, string url)
        {
            using (var response = web.CreateRequest(url).GetResponse())
            using (var stream = response.GetStream())
            {
                if (stream == null) return null;
                // The body is copied so that the response and its stream can be disposed when the
                // using blocks end. The copy is rewound so the caller reads from its start.
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return ms;
            }
        }
    }
}
