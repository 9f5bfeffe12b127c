/*
 * Extension helpers that let whole byte arrays and streams be passed where the underlying APIs
 * take a buffer, an offset and a count. The stream overload of BlockUpdate feeds a BouncyCastle
 * signer chunk by chunk through the Read extension below, so signing or verifying does not load
 * the whole stream into memory.
 */
using System;
using System.IO;
using Ionic.Zip;
using Org.BouncyCastle.Crypto;
using UpdateCommon;

namespace GarneBex
{
    public static class SignerExtensionMethods
    {
        public static void BlockUpdate(this ISigner signer, byte[] data)
        {
            signer.BlockUpdate(data, 0, data.Length);
        }

        /// <summary>
        /// Reads from the stream's current position to its end in 4096-byte chunks; a stream
        /// already at its end adds nothing to the signer.
        /// </summary>
        public static void BlockUpdate(this ISigner signer, Stream file)
        {
            byte[] buf = new byte[4096];
            while (true)
            {
                int size = file.Read(buf);
                if (size <= 0)
                {
                    break;
                }

                signer.BlockUpdate(buf, 0, size);
            }
        }
    }

    public static class StreamExtensionMethods
    {
        public static int Read(this Stream stream, byte[] buffer)
        {
            return stream.Read(buffer, 0, buffer.Length);
        }

        public static void Write(this Stream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Starts one read of up to buffer.Length bytes and returns at once; done receives the
        /// count from EndRead, which is 0 at end of stream.
        /// </summary>
        public static void ReadAsync(this Stream stream, byte[] buffer, Action<int> done)
        {
            stream.BeginRead(buffer, 0, buffer.Length, (ar) =>
            {
                done(stream.EndRead(ar));
            }, null);
        }

        public static void WriteAsync(this Stream stream, byte[] buffer, Action done)
        {
            stream.BeginWrite(buffer, 0, buffer.Length, (ar) =>
            {
                stream.EndWrite(ar);
                done();
            }, null);
        }
    }

}
