/*
 * Frames messages on an IMessageStream as a 4-byte length prefix, in BitConverter's machine byte
 * order, followed by that many body bytes. The callback readers pass null to done when a read
 * reports fewer bytes than requested or the length is negative. The blocking wrappers wait through
 * AsyncUtils for up to a timeout. The text variants convert with the stream's DefaultEncoding, and
 * the parameterless overloads use the stream's default timeouts.
 */
using MiraVo.ExtensionMethods;
using System;
using System.IO;
using System.Text;

namespace GarneBex
{
    public static class MessageStreamImplementation
    {

        public static void ReadMessageAsync(this IMessageStream messageStream, Action<byte[]> done)
        {
            var lenBuf = new byte[4];
            messageStream.Stream.ReadAsync(lenBuf,
                lenBufReaded =>
                {
                    try
                    {
                        // A reported count other than 4 means no complete prefix, so the caller
                        // gets null.
                        if (lenBufReaded != lenBuf.Length) { done(null); return; }
                        var msgLen = BitConverter.ToInt32(lenBuf, 0);
                        // A negative length, such as prefix bytes FF FF FF FF giving -1, is
                        // rejected; zero is allowed and ends with an empty array.
                        if (msgLen < 0) { done(null); return; }
                        ReadBodyAsync(messageStream, new MemoryStream(), msgLen, done);
                    }
                    catch
                    {
                        done(null);
                    }
                });
        }

        /// <summary>
        /// Reads the body recursively in chunks of at most 81920 bytes, appending each to received
        /// until remaining reaches zero; 200000 bytes take reads of 81920, 81920 and 36160. Any
        /// chunk whose reported count differs from its size ends the read with null.
        /// </summary>
        private static void ReadBodyAsync(IMessageStream messageStream, MemoryStream received, int remaining, Action<byte[]> done)
        {
            if (remaining == 0) { done(received.ToArray()); return; }
            var chunk = new byte[Math.Min(remaining, 81920)];
            messageStream.Stream.ReadAsync(chunk,
                chunkReaded =>
                {
                    if (chunkReaded != chunk.Length) { done(null); return; }
                    received.Write(chunk, 0, chunk.Length);
                    ReadBodyAsync(messageStream, received, remaining - chunk.Length, done);
                });
        }

        /// <summary>
        /// Writes the length prefix, then starts the body write from the prefix write's completion,
        /// so done fires only after both writes; a null message throws at message.Length.
        /// </summary>
        public static void SendMessageAsync(this IMessageStream messageStream, byte[] message, Action done)
        {
            messageStream.Stream.WriteAsync(BitConverter.GetBytes(message.Length),
                () =>
                {
                    messageStream.Stream.WriteAsync(message, done);
                });
        }

        /// <summary>
        /// Blocks on ReadMessageAsync for up to timeoutMsec through AsyncUtils.WaitForResult.
        /// </summary>
        public static byte[] ReadMessage(this IMessageStream messageStream, int timeoutMsec)
        {
            return AsyncUtils.WaitForResult<byte[]>(messageStream.ReadMessageAsync, timeoutMsec);
        }

        public static void SendMessage(this IMessageStream messageStream, byte[] message, int timeoutMsec)
        {
            // WaitOne's result is not checked, so this returns after timeoutMsec whether or not
            // the send finished.
            AsyncUtils.WaitForIt(done => SendMessageAsync(messageStream, message, done)).WaitOne(timeoutMsec);
        }

        public static void ReadTextAsync(this IMessageStream messageStream, Action<string> done)
        {
            // A failed read passes through as null instead of being decoded.
            ReadMessageAsync(messageStream, msg => done(msg == null ? null : messageStream.DefaultEncoding.GetString(msg)));
        }

        public static void SendTextAsync(this IMessageStream messageStream, string text, Action done)
        {
            SendMessageAsync(messageStream, messageStream.DefaultEncoding.GetBytes(text), done);
        }

        public static string ReadText(this IMessageStream messageStream, int timeoutMsec)
        {
            return AsyncUtils.WaitForResult<string>(messageStream.ReadTextAsync, timeoutMsec);
        }

        public static void SendText(this IMessageStream messageStream, string text, int timeoutMsec)
        {
            AsyncUtils.WaitForIt(done => SendTextAsync(messageStream, text, done)).WaitOne(timeoutMsec);
        }

        public static byte[] ReadMessage(this IMessageStream messageStream)
        {
            return ReadMessage(messageStream, messageStream.DefaultReadTimeout);
        }

        public static string ReadText(this IMessageStream messageStream)
        {
            return ReadText(messageStream, messageStream.DefaultReadTimeout);
        }

        public static void SendMessage(this IMessageStream messageStream, byte[] message)
        {
            SendMessage(messageStream, message, messageStream.DefaultWriteTimeout);
        }

        public static void SendText(this IMessageStream messageStream, string text)
        {
            SendText(messageStream, text, messageStream.DefaultWriteTimeout);
        }

    }

}
