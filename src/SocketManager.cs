/*
 * Sends commands to a peer over TCP and serves incoming ones. Each message is a 4-byte length from
 * BitConverter followed by that many bytes of UTF-8 JSON. The sender writes a Request, reads the
 * Response and sends one byte back. The listener reads size, then body, through chained callbacks,
 * runs ExecuteCommand, replies, and closes after that byte arrives.
 */
using Newtonsoft.Json;
using POPsServiceClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace POPsServiceClient
{
    public class SocketManager : ManagerBase
    {
        /// <summary>
        /// Set true once the listener is bound and listening; set false when WaitForConnections
        /// fails or SutdownListener runs.
        /// </summary>
        public bool IsListening { get; set; }
        private const int PORT = 41255;
        private const int MAX_DATA_LENGTH = 16 * 1024 * 1024; // longest request taken from a peer

        private Socket listener = null;

        private TimeSpan timeout;

        private Task waitForConnectionTask;

        /// <summary>
        /// Static, so shared by every SocketManager instance; it holds the accept loop until
        /// AcceptCallback signals that a connection was taken.
        /// </summary>
        private static ManualResetEvent allDone = new ManualResetEvent(false);

        public SocketManager(TimeSpan defaultTimeout, ICommandReceiver commandReceiver = null) : base(commandReceiver)
        {
            this.timeout = defaultTimeout;
        }

        /// <summary>
        /// Starts the accept loop on a new task unless one is currently running; a task that has
        /// ended, for example after the listener failed, is replaced.
        /// </summary>
        public void StartReceiving()
        {
            if (waitForConnectionTask == null || waitForConnectionTask.Status != TaskStatus.Running)
            {
                waitForConnectionTask = new Task(new Action(this.WaitForConnections));
                waitForConnectionTask.Start();
            }
        }

        public async Task<Response> SendAndWaitForResponse(IPAddress target, Request request, int? timeoutInSecond = null, CancellationTokenSource cancellationTokenSource = null)
        {
            try
            {
                Socket client = new Socket(SocketType.Stream, ProtocolType.Tcp);

                int totalReceived = 0;

                byte[] sizeBuffer = new byte[4];
                byte[] dataBuffer = null;

                // Checks the caller's token once per second; the one-shot timer restarts itself,
                // and on cancellation shuts the socket so the blocking Send or Receive fails.
                System.Timers.Timer cancellationTimer = new System.Timers.Timer(1000) { AutoReset = false };
                cancellationTimer.Elapsed += (o, e) =>
                {
                    if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
                    {
                        SutdownSocket(client);

                        cancellationTimer.Stop();
                    }
                    else
                        cancellationTimer.Start();
                };
                cancellationTimer.Start();

                // Socket timeouts are in milliseconds, e.g. timeoutInSecond 10 gives 10000;
                // without it the constructor's default is used.
                if (timeoutInSecond.HasValue)
                {
                    client.SendTimeout = client.ReceiveTimeout = (int)TimeSpan.FromSeconds(timeoutInSecond.Value).TotalMilliseconds;
                }
                else
                {
                    client.SendTimeout = client.ReceiveTimeout = (int)this.timeout.TotalMilliseconds;
                }

                await Task.Run(() =>
                {
                    client.Connect(target, PORT);

                    string dataString = JsonConvert.SerializeObject(request);
                    var dataBytes = Encoding.UTF8.GetBytes(dataString);
                    // The length prefix counts encoded bytes, not characters, e.g. 120 bytes of
                    // JSON send the value 120 in four bytes.
                    var sizeBytes = BitConverter.GetBytes(dataBytes.Length);
                    client.Send(sizeBytes);
                    client.Send(dataBytes);

                    totalReceived = 0;
                    // Reads exactly four bytes of the reply's length prefix, then allocates the
                    // body buffer from it.
                    WaitUntilFullDataBack(client, ref totalReceived, ref sizeBuffer);

                    totalReceived = 0;
                    dataBuffer = new byte[BitConverter.ToInt32(sizeBuffer, 0)];
                    WaitUntilFullDataBack(client, ref totalReceived, ref dataBuffer);

                    // Acknowledges the full reply; the listener's SendCallback waits for this byte
                    // before closing the connection.
                    client.Send(new byte[] { 1 });
                });

                cancellationTimer.Stop();
                cancellationTimer.Dispose();

                string dataReceivedString = Encoding.UTF8.GetString(dataBuffer);

                Response response = JsonConvert.DeserializeObject<Response>(dataReceivedString);
                return response;
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.Shutdown || se.SocketErrorCode == SocketError.Interrupted || se.SocketErrorCode == SocketError.ConnectionAborted)
            {
                //timeout or cancellation
                throw new OperationCanceledException();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Closing the listener completes any pending BeginAccept with an error, and the accept
        /// loop's next BeginAccept throws, which ends WaitForConnections.
        /// </summary>
        public void SutdownListener()
        {
            try
            {
                listener?.Shutdown(SocketShutdown.Both);
                listener?.Close();
            }
            catch { }
            finally
            {
                IsListening = false;
            }
        }

        /// <summary>
        /// Binds to all local addresses and posts one BeginAccept at a time; the loop stops only
        /// when an exception, such as a busy port or a closed listener, escapes.
        /// </summary>
        private void WaitForConnections()
        {
            try
            {
                // Create a TCP/IP socket.  
                this.listener = new Socket(SocketType.Stream, ProtocolType.Tcp);

                listener.Bind(new IPEndPoint(IPAddress.Any, PORT));
                listener.Listen(0);
                IsListening = true;

                while (true)
                {
                    allDone.Reset();  // Set the event to nonsignaled state.  
                    Console.WriteLine("Waiting for a connection...");
                    // Start an asynchronous socket to listen for connections.  
                    listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);

                    allDone.WaitOne();  // Wait until a connection is made before continuing.
                }
            }
            catch (Exception)
            {
                IsListening = false;
            }
        }

        private void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                allDone.Set();  // Signal the main thread to continue.  
                var listener = (Socket)ar.AsyncState;
                var handler = listener.EndAccept(ar);

                StateObject state = new StateObject();
                state.workSocket = handler;
                // Starts the per-connection chain: ReadSizeCallback, then ReadDataCallback, then
                // SendResponse and SendCallback, all sharing this StateObject.
                handler.BeginReceive(state.sizeBuffer, 0, state.sizeBuffer.Length, SocketFlags.None, new AsyncCallback(this.ReadSizeCallback), state);
            }
            catch { }
        }

        private void ReadSizeCallback(IAsyncResult ar)
        {
            try
            {
                var state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                // One receive may deliver fewer than four bytes; the rest is read synchronously,
                // e.g. 2 received asks for 2 more at offset 2. A read of 0 drops the connection
                // below.
                state.receivedSizeLength += handler.EndReceive(ar);
                if (state.receivedSizeLength > 0)
                {
                    WaitUntilFullDataBack(handler, ref state.receivedSizeLength, ref state.sizeBuffer);
                }

                if (state.receivedSizeLength < state.sizeBuffer.Length)
                {
                    SutdownSocket(handler);
                    return;
                }

                int dataLength = BitConverter.ToInt32(state.sizeBuffer, 0);
                // Rejects lengths outside 0 to 16,777,216 before allocating, e.g. bytes FF FF FF
                // FF read as -1.
                if (dataLength < 0 || dataLength > MAX_DATA_LENGTH)
                {
                    SutdownSocket(handler);
                    return;
                }

                state.dataBuffer = new byte[dataLength];
                handler.BeginReceive(state.dataBuffer, 0, state.dataBuffer.Length, SocketFlags.None, new AsyncCallback(ReadDataCallback), state);
            }
            catch { }
        }

        private void ReadDataCallback(IAsyncResult ar)
        {
            try
            {
                var state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;

                state.receivedDataLength += handler.EndReceive(ar);
                if (state.receivedDataLength > 0)
                {
                    WaitUntilFullDataBack(handler, ref state.receivedDataLength, ref state.dataBuffer);
                }

                // A short body means the peer closed before sending the announced length, so
                // nothing is executed.
                if (state.receivedDataLength < state.dataBuffer.Length)
                {
                    SutdownSocket(handler);
                    return;
                }

                // Command failures come back in the Response through CommandProcessError;
                // exceptions from parsing or sending are swallowed by the catch below.
                Request request = JsonConvert.DeserializeObject<Request>(Encoding.UTF8.GetString(state.dataBuffer));

                Response response = this.ExecuteCommand(request);
                SendResponse(handler, response);
            }
            catch { }
        }

        /// <summary>
        /// Writes the length prefix and the JSON body in one buffer, matching the format the sender
        /// reads in SendAndWaitForResponse.
        /// </summary>
        private void SendResponse(Socket handler, object data)
        {
            try
            {
                List<byte> bytes = new List<byte>();
                var dataBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data));
                bytes.AddRange(BitConverter.GetBytes(dataBytes.Length));
                bytes.AddRange(dataBytes);

                handler.BeginSend(bytes.ToArray(), 0, bytes.Count, SocketFlags.None, new AsyncCallback(SendCallback), handler);
            }
            catch { }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;

                handler.EndSend(ar);

                byte[] buffer = new byte[1];
                // Blocks for the sender's one-byte acknowledgement so the socket is not closed
                // before the reply has been read in full.
                handler.Receive(buffer);
                SutdownSocket(handler);
            }
            catch { }
        }

        /// <summary>
        /// Shuts down both directions and closes; errors, for example on an already closed socket,
        /// are ignored.
        /// </summary>
        private void SutdownSocket(Socket handler)
        {
            try
            {
                handler?.Shutdown(SocketShutdown.Both);
                handler?.Close();
            }
            catch { }
        }

        /// <summary>
        /// Fills buffer from offset totalReceived until full, updating the caller's count through
        /// ref; a read of 0 means the peer closed, leaving the buffer short for the caller to
        /// check.
        /// </summary>
        private void WaitUntilFullDataBack(Socket sock, ref int totalReceived, ref byte[] buffer)
        {
            try
            {
                while (totalReceived < buffer.Length)
                {
                    Thread.Sleep(100);
                    var result = sock.Receive(buffer, totalReceived, buffer.Length - totalReceived, SocketFlags.None);
                    if (result == 0)
                    {
                        break;
                    }

                    totalReceived += result;
                }
            }
            catch (SocketException se) when (se.SocketErrorCode == SocketError.TimedOut)
            {
                // Converts a receive timeout into TimeoutException, which SendAndWaitForResponse
                // passes on to its caller.
                throw new TimeoutException();
            }
        }

        // State object for reading client data asynchronously  
        private class StateObject
        {
            // Size of receive buffer.
            public byte[] sizeBuffer = new byte[4];
            public byte[] dataBuffer;
            /// <summary>
            /// Bytes of the length prefix read so far; reaching 4 lets the body be read.
            /// </summary>
            public int receivedSizeLength;
            public int receivedDataLength;
            // Client socket.
            public Socket workSocket = null;
        }
    }
}
