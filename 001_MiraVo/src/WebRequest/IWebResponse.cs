/*
 * The response body is read through GetStream, and because the response is IDisposable, callers
 * should dispose it.
 */
using System;
using System.IO;

namespace MiraVo.WebRequest
{
    public interface IWebResponse : IDisposable
    {
        Stream GetStream();
    }
}
