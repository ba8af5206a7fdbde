/*
 * Exercises SocketManager over loopback. xUnit makes a new instance per test, so each test gets a
 * freshly started manager: the constructor waits until it listens, and Dispose shuts it down. Send
 * addresses the manager itself, with TestReceiver answering, so one process plays both peers. The
 * tests cover a shutdown and restart, malformed length prefixes sent on a raw socket, a throwing
 * receiver, a receiver slower than the timeout, and cancellation.
 */
using POPsServiceClient.Models;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace POPsServiceClient.Tests
{
    // The socket tests share port 41255 and a static event: one class, so they never run in parallel.
    public class SocketManagerTests : IDisposable
    {
        private readonly SocketManager manager = new SocketManager(TimeSpan.FromSeconds(5), new TestReceiver());

        public SocketManagerTests()
        {
            manager.StartReceiving();
            // .Result because a constructor cannot await. Failing here fails the test before its
            // body runs.
            Assert.True(TestReceiver.WaitUntil(() => manager.IsListening).Result);
        }

        public void Dispose()
        {
            manager.SutdownListener();
        }

        private Task<Response> Send(string commandName, object[] commandData, int? timeoutInSecond = null, CancellationTokenSource cancellationTokenSource = null)
        {
            return manager.SendAndWaitForResponse(IPAddress.Loopback, new Request(commandName, commandData, "test"), timeoutInSecond, cancellationTokenSource);
        }

        [Fact]
        public async Task ListensAndAnswersUntilShutDownAndAgainAfterRestart()
        {
            var response = await Send("Add", new object[] { 2, 3 });
            Assert.Equal(5L, response.CommandResult);
            Assert.False(response.CommandProcessError);

            manager.SutdownListener();
            Assert.False(manager.IsListening);
            // With the listener down the connection attempt fails, so any SocketException subtype
            // is accepted.
            await Assert.ThrowsAnyAsync<SocketException>(() => Send("Add", new object[] { 1 }));

            await Task.Delay(1000); // StartReceiving restarts only once the stopped listening task has ended
            manager.StartReceiving();
            Assert.True(await TestReceiver.WaitUntil(() => manager.IsListening));
            Assert.Equal(7L, (await Send("Add", new object[] { 3, 4 })).CommandResult);
        }

        [Fact]
        public void LengthPrefixOutOfRangeClosesTheConnection()
        {
            // Both lengths lie outside what the manager accepts, so each connection must close
            // with no reply. Receive returning 0 means the peer shut down, while the 5-second
            // ReceiveTimeout turns a hang into an exception instead of a stuck test.
            foreach (var length in new[] { -1, int.MaxValue })
                using (var client = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 })
                {
                    client.Connect(IPAddress.Loopback, 41255);
                    client.Send(BitConverter.GetBytes(length));
                    Assert.Equal(0, client.Receive(new byte[1]));
                }
        }

        [Fact]
        public async Task ReceiverThatThrowsGivesCommandProcessError()
        {
            var response = await Send("Unknown", new object[0]);
            Assert.True(response.CommandProcessError);
            // No result accompanies the error flag.
            Assert.Null(response.CommandResult);
        }

        [Fact]
        public async Task PeerSlowerThanTheTimeoutGivesTimeoutException()
        {
            // A 3000 ms sleep outlasts the one-second timeout.
            await Assert.ThrowsAsync<TimeoutException>(() => Send("Sleep", new object[] { 3000 }, 1));
        }

        [Fact]
        public async Task CancellingTheTokenSourceGivesOperationCanceledException()
        {
            var cancellationTokenSource = new CancellationTokenSource(300);
            // The token fires after 300 ms, while the 3-second sleep and 10-second timeout are
            // both still running.
            await Assert.ThrowsAsync<OperationCanceledException>(() => Send("Sleep", new object[] { 3000 }, 10, cancellationTokenSource));
        }
    }
}
