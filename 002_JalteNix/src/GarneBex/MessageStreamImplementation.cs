using MiraVo.ExtensionMethods;
using System;
using System.IO;
using System.Text;

namespace GarneBex
{
    public static class MessageStreamImplementation
    {

        public static void ReadMessageAsync(this IMessageStream intfObj, Action<byte[]> done)
        {
            var lenBuf = new byte[4];
            intfObj.Stream.ReadAsync(lenBuf,
                lenBufReaded =>
                {
                    try
                    {
                        if (lenBufReaded != lenBuf.Length) { done(null); return; }
                        var msgLen = BitConverter.ToInt32(lenBuf, 0);
                        if (msgLen < 0) { done(null); return; }
                        ReadBodyAsync(intfObj, new MemoryStream(), msgLen, done);
                    }
                    catch
                    {
                        done(null);
                    }
                });
        }

        private static void ReadBodyAsync(IMessageStream intfObj, MemoryStream received, int remaining, Action<byte[]> done)
        {
            if (remaining == 0) { done(received.ToArray()); return; }
            var chunk = new byte[Math.Min(remaining, 81920)];
            intfObj.Stream.ReadAsync(chunk,
                chunkReaded =>
                {
                    if (chunkReaded != chunk.Length) { done(null); return; }
                    received.Write(chunk, 0, chunk.Length);
                    ReadBodyAsync(intfObj, received, remaining - chunk.Length, done);
                });
        }

        public static void SendMessageAsync(this IMessageStream intfObj, byte[] message, Action done)
        {
            intfObj.Stream.WriteAsync(BitConverter.GetBytes(message.Length),
                () =>
                {
                    intfObj.Stream.WriteAsync(message, done);
                });
        }

        public static byte[] ReadMessage(this IMessageStream intfObj, int timeoutMsec)
        {
            return AsyncUtils.WaitForResult<byte[]>(intfObj.ReadMessageAsync, timeoutMsec);
        }

        public static void SendMessage(this IMessageStream intfObj, byte[] message, int timeoutMsec)
        {
            AsyncUtils.WaitForIt(done => SendMessageAsync(intfObj, message, done)).WaitOne(timeoutMsec);
        }

        public static void ReadTextAsync(this IMessageStream intfObj, Action<string> done)
        {
            ReadMessageAsync(intfObj, msg => done(msg == null ? null : intfObj.DefaultEncoding.GetString(msg)));
        }

        public static void SendTextAsync(this IMessageStream intfObj, string text, Action done)
        {
            SendMessageAsync(intfObj, intfObj.DefaultEncoding.GetBytes(text), done);
        }

        public static string ReadText(this IMessageStream intfObj, int timeoutMsec)
        {
            return AsyncUtils.WaitForResult<string>(intfObj.ReadTextAsync, timeoutMsec);
        }

        public static void SendText(this IMessageStream intfObj, string text, int timeoutMsec)
        {
            AsyncUtils.WaitForIt(done => SendTextAsync(intfObj, text, done)).WaitOne(timeoutMsec);
        }

        public static byte[] ReadMessage(this IMessageStream intfObj)
        {
            return ReadMessage(intfObj, intfObj.DefaultReadTimeout);
        }

        public static string ReadText(this IMessageStream intfObj)
        {
            return ReadText(intfObj, intfObj.DefaultReadTimeout);
        }

        public static void SendMessage(this IMessageStream intfObj, byte[] message)
        {
            SendMessage(intfObj, message, intfObj.DefaultWriteTimeout);
        }

        public static void SendText(this IMessageStream intfObj, string text)
        {
            SendText(intfObj, text, intfObj.DefaultWriteTimeout);
        }

    }

}
