using System.IO;
using System.Text;

namespace GarneBex
{
    /// <summary>
    /// A stream that carries length-prefixed messages (MessageStreamImplementation) with the
    /// text encoding and timeouts to use for them.
    /// </summary>
    public interface IMessageStream
    {
        Stream Stream { get; }
        Encoding DefaultEncoding { get; }
        int DefaultReadTimeout { get; }
        int DefaultWriteTimeout { get; }
    }
}
