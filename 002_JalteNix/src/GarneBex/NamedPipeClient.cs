using System;
using MiraVo.Processes;
using System.IO;
using System.Text;
using System.IO.Pipes;
using MiraVo;
using MiraVo.ExtensionMethods;
using System.Reflection;

namespace GarneBex
{
    /// <summary>
    /// Module IPC - Client (running in App initialization)
    /// </summary>
    public class NamedPipeClient : IDisposable, IMessageStream
    {
        public string PipeName { get; protected set; }

        public NamedPipeClientStream Client { get; protected set; }

        public int DefaultReadTimeout { get; set; }

        public int DefaultWriteTimeout { get; set; }

        public Encoding DefaultEncoding { get; private set; }

        Stream IMessageStream.Stream { get { return Client; } }

        /// <summary>
        /// This reflects the state of the underlying stream. It is false before Connect succeeds.
        /// </summary>
        public bool IsConnected { get { return Client.IsConnected; } }

        public NamedPipeClient(string pipeName)
        {
            PipeName = pipeName;
            DefaultEncoding = Encoding.UTF8;
            // The server is on the local machine ("."), and the pipe is opened for both directions
            // with asynchronous I/O.
            Client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        /// <summary>
        /// Ha kapcsolatban van akkor true-t ad, ha nem akkor false-t ad
        /// 
        /// Folyamatban létrejön a NamedPipe Stream.
        /// </summary>
        /// <param name="timeout">Meddig tartson kísérleti időbe a kapcsolat felépítése, ha -1, akkor végtelen.</param>
        /// <returns></returns>
        public bool Connect(int timeout = -1)
        {
            // Any failure, including a timeout, is reported as false rather than thrown.
            try
            {
                Client.Connect(timeout);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public void Dispose()
        {
            Client.Dispose();
        }
    }
}
