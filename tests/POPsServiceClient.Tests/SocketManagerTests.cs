using POPsServiceClient.Models;
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace POPsServiceClient.Tests
{
    // The socket tests share port 41255 and a static event: one class, so they never run in parallel.
    public class SocketManagerTests
    {
        [Fact]
        public async Task ListensAndAnswersWithTheReceiversResult()
        {
            var manager = new SocketManager(TimeSpan.FromSeconds(5), new TestReceiver());
            manager.StartReceiving();
            Assert.True(await TestReceiver.WaitUntil(() => manager.IsListening));

            var response = await manager.SendAndWaitForResponse(IPAddress.Loopback, new Request("Add", new object[] { 2, 3 }, "test"));
            Assert.Equal(5L, response.CommandResult);
            Assert.False(response.CommandProcessError);
            manager.SutdownListener();
        }
    }
}
