/*
 * Serves a named pipe with up to 25 concurrent server instances, all driven by one background
 * thread. ThreadAction creates a client for each slot and registers wait handles for connection
 * and message reads. A dictionary maps each handle to its continuation plus that slot's restart
 * action. The thread loops on WaitHandle.WaitAny and runs the continuation for whichever handle
 * fires. Framed messages go to MessageReceived and TextReceived, and a disconnect or failed read
 * recreates that slot's pipe instance. Stop signals the loop and joins the thread.
 */
using MiraVo;
using MiraVo.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Text;
using System.IO.Pipes;

namespace GarneBex
{

    public class NamedPipeServer
    {
        public string PipeName { get; protected set; }
        public Action<Client> ClientConnected { get; set; }
        public Action<Client, byte[]> MessageReceived { get; set; }
        public Action<Client, string> TextReceived { get; set; }
        public Action<Exception> ThreadError { get; set; }
        public Thread Thread { get; protected set; }
        /// <summary>
        /// The worker clears Thread itself when it exits, so this becomes false once ThreadAction
        /// has returned.
        /// </summary>
        public bool IsRunning { get { return Thread != null; } }

        /// <summary>
        /// Created by each Start and cleared when the thread ends; setting it ends the wait loop
        /// and blocks further restarts.
        /// </summary>
        ManualResetEvent stopEvent;

        /// <summary>
        /// True once Stop has signalled; restartClient checks it so no new pipe instance is created
        /// during shutdown.
        /// </summary>
        public bool StopAfterCurrentMessageProcess
        {
            get { return stopEvent != null && stopEvent.WaitOne(0); }
        }

        public NamedPipeServer(string pipeName)
        {
            PipeName = pipeName;
            // The default handler wraps exceptions that escape ThreadAction before reporting them;
            // callers may replace it.
            ThreadError = exc => MiraVo.Ctx.Exception.Handle(new Exception("NamedPipeServer Exception", exc));
        }

        public void Start()
        {
            if (IsRunning) return;

            stopEvent = new ManualResetEvent(false);

            this.Thread = Ctx.Thread.Create(() =>
            {
                try { ThreadAction(); }
                catch (Exception ex) { ThreadError.SafeInvoke(ex); }

                // Clearing both fields lets Start run again after the loop ends, whether through
                // Stop or an exception.
                stopEvent = null;
                this.Thread = null;
            }
            , "NamedPipeServer");

            this.Thread.Start();
        }

        public void ThreadAction()
        {
            // Maps each pending wait handle to its continuation and the restart action of its
            // slot; only the server thread touches it.
            var waitEvents = new Dictionary<WaitHandle, Tuple<Action, Action>>();

            const int maxClientCount = 25;
            using (var autoFree = new Zenlavo.Facade.AutoFree())
            {
                for (int i = 0; i < maxClientCount; i++)
                {
                    Client client = null;
                    Action restartClient = null;
                    // Pairs a continuation with this slot's restartClient, so the loop can restart
                    // the slot if the continuation throws.
                    Func<Action, Tuple<Action, Action>> genAction =
                        (a) =>
                        {
                            return Tuple.Create(a, restartClient);
                        };

                    restartClient = delegate
                    {

                        if (StopAfterCurrentMessageProcess)
                            return;

                        if (client != null)
                            client.Dispose();
                        // maxClientCount is also the pipe's instance limit, matching the 25 slots
                        // created in this loop.
                        client = new Client(new NamedPipeServerStream(PipeName, PipeDirection.InOut, maxClientCount, PipeTransmissionMode.Byte, PipeOptions.Asynchronous));
                        autoFree.Add(client);

                        var conWaitEvent = AsyncUtils.StartWaiting(cb => client.Stream.BeginWaitForConnection(cb, null), client.Stream.EndWaitForConnection);
                        byte[] msg = null;

                        Action readNewMessage = null;
                        readNewMessage = delegate
                        {

                            if (!client.IsConnected)
                            {
                                restartClient();
                                return;
                            }

                            // The callback stores the result in msg before readMsgWaitEvent is
                            // signalled, so the continuation sees this read's result; null means a
                            // failed read.
                            var readMsgWaitEvent = AsyncUtils.WaitForResult<byte[]>(client.ReadMessageAsync, x => msg = x);
                            waitEvents[readMsgWaitEvent] = genAction(() =>
                            {
                                if (msg == null) { restartClient(); return; }
                                try
                                {
                                    MessageReceived.SafeInvoke(client, msg);
                                    // Each message is also decoded as UTF-8 text when a
                                    // TextReceived handler is set, whatever the client's
                                    // DefaultEncoding is.
                                    if (TextReceived != null)
                                        TextReceived.SafeInvoke(client, Encoding.UTF8.GetString(msg));
                                }
                                catch (Exception ex) { Ctx.Exception.Handle(ex); }
                                // Queues the next read after the handlers run; handler exceptions
                                // are reported but do not stop this client.
                                readNewMessage();
                            });
                        };

                        waitEvents[conWaitEvent] = genAction(delegate
                        {

                            if (!client.IsConnected)
                            {
                                restartClient();
                                return;
                            }

                            ClientConnected.SafeInvoke(client);
                            readNewMessage();
                        });
                    };
                    restartClient();
                }

                while (true)
                {
                    // Rebuilt on every pass because continuations add and remove handles.
                    // stopEvent comes first, so if several handles are signalled at once WaitAny
                    // returns it and the loop ends.
                    var waitHandles = new[] { stopEvent }.Union(waitEvents.Keys).ToArray();
                    var i = WaitHandle.WaitAny(waitHandles);
                    var waitHandle = waitHandles[i];

                    if (waitHandle == stopEvent)
                        break;

                    Tuple<Action, Action> pair;
                    // The handle is removed before its continuation runs, and the continuation may
                    // register a new handle for the same slot.
                    waitEvents.TryGetValue(waitHandle, out pair);
                    waitEvents.Remove(waitHandle);
                    if (pair != null)
                        try
                        {
                            if (pair.Item1 != null)
                                pair.Item1();
                        }
                        catch (Exception ex)
                        {
                            Ctx.Exception.Handle(ex);
                            // A throwing continuation restarts its slot, so the slot keeps
                            // accepting connections.
                            pair.Item2();
                        }
                }
            }

        }

        public void Stop()
        {
            if (stopEvent == null)
                return;

            var thread = Thread;

            stopEvent.Set();

            // Join is skipped when Stop runs on the server thread itself, such as from a message
            // handler, because that join would never return.
            if(thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        /// <summary>
        /// Wraps one server pipe instance as an IMessageStream with UTF-8 as its text encoding; the
        /// read and write timeouts stay 0 unless set.
        /// </summary>
        public class Client : IDisposable, IMessageStream
        {

            public Encoding DefaultEncoding { get; set; }
            public NamedPipeServerStream Stream { get; protected set; }
            public int DefaultReadTimeout { get; set; }
            public int DefaultWriteTimeout { get; set; }

            Stream IMessageStream.Stream { get { return Stream; } }

            public bool IsConnected { get { return Stream.IsConnected; } }

            public Client(NamedPipeServerStream stream)
            {
                Stream = stream;
                DefaultEncoding = Encoding.UTF8;
            }

            public void Dispose()
            {
                Stream.Dispose();
            }

        }

    }

}
