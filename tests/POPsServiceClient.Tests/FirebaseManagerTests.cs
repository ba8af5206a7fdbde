using POPsServiceClient.Models;
using System;
using System.Threading.Tasks;
using Xunit;

namespace POPsServiceClient.Tests
{
    // Each test has user names of its own and disposes its managers, whose polling loops run until then.
    public class FirebaseManagerTests : IClassFixture<FirebaseServerFixture>
    {
        private static FirebaseManager NewManager(TestReceiver receiver = null)
        {
            return new FirebaseManager(FirebaseServerFixture.Url, "test-secret", TimeSpan.FromSeconds(10), receiver ?? new TestReceiver());
        }

        [Fact]
        public async Task RequestIsAnsweredByTheListeningUser()
        {
            using (var peer = NewManager())
            using (var sender = NewManager())
            {
                peer.StartReceiveRequestFrom("answer-user");
                var response = await sender.SendAndWaitForResponse("answer-user", new Request("Add", new object[] { 2, 3 }, "sender"));
                Assert.Equal(5L, response.CommandResult);
                Assert.False(response.CommandProcessError);
            }
        }
    }
}
