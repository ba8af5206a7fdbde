/*
 * Integration tests for FirebaseManager against the local database server that
 * FirebaseServerFixture starts, with TestReceiver answering commands. Most tests pair a listening
 * manager with a sending one over a user node named for that test. Node reads or writes that node
 * directly through the Firebase client, so a test can check what the manager left behind. One test
 * stands up its own HttpListener on port 5001 to refuse deletes. The timing tests bound both
 * timeouts and cancellation.
 */
using Firebase.Database;
using Firebase.Database.Query;
using POPsServiceClient.Models;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

#pragma warning disable CS0618 // SendNotification is obsolete, and still public

namespace POPsServiceClient.Tests
{
    // Each test has user names of its own and disposes its managers, whose polling loops run until then.
    public class FirebaseManagerTests : IClassFixture<FirebaseServerFixture>
    {
        /// <summary>
        /// A null receiver is replaced, so every manager can answer. The secret is the same token
        /// that Node sends.
        /// </summary>
        private static FirebaseManager NewManager(TestReceiver receiver = null)
        {
            return new FirebaseManager(FirebaseServerFixture.Url, "test-secret", TimeSpan.FromSeconds(10), receiver ?? new TestReceiver());
        }

        // A user's node, read or written without the library.
        private static ChildQuery Node(string username)
        {
            // A fresh client on each call. Its token factory gives the secret, which ChildQuery
            // appends as the auth query parameter.
            return new FirebaseClient(FirebaseServerFixture.Url, new FirebaseOptions { AuthTokenAsyncFactory = () => Task.FromResult("test-secret") }).Child(username);
        }

        [Fact]
        public async Task RequestIsAnsweredByTheListeningUserAndAThrowingReceiverGivesCommandProcessError()
        {
            using (var peer = NewManager())
            using (var sender = NewManager())
            {
                peer.StartReceiveRequestFrom("answer-user");
                var response = await sender.SendAndWaitForResponse("answer-user", new Request("Add", new object[] { 2, 3 }, "sender"));
                // The expected value is a long because TestReceiver sums with Convert.ToInt64. A
                // boxed int 5 would not equal the object that CommandResult holds.
                Assert.Equal(5L, response.CommandResult);
                Assert.False(response.CommandProcessError);

                // "Unknown" makes TestReceiver throw. The error comes back as the
                // CommandProcessError flag, not as an exception from SendAndWaitForResponse.
                response = await sender.SendAndWaitForResponse("answer-user", new Request("Unknown", new object[0], "sender"));
                Assert.True(response.CommandProcessError);
            }
        }

        [Fact]
        public async Task UnansweredRequestTimesOutAndIsDeletedAfterDeleteAfterSecond()
        {
            using (var peer = NewManager())
            using (var sender = NewManager())
            {
                peer.StartReceiveRequestFrom("timeout-user");
                // The peer stops listening right after starting, so the request goes unanswered.
                // The half-second delay lets that stop take effect before the send.
                peer.DisposeResponseListener("timeout-user");
                await Task.Delay(500);

                var watch = Stopwatch.StartNew();
                // With the numeric arguments 1 and 2, the check below expects the TimeoutException
                // no sooner than 1.9 seconds, so the wait covers the larger value. Afterwards the
                // Request node must be empty.
                await Assert.ThrowsAsync<TimeoutException>(() => sender.SendAndWaitForResponse("timeout-user", new Request("Add", new object[] { 1 }, "sender"), 1, 2));
                Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 9);
                // OnceAsync gives an empty list when the node reads as null, which is what a
                // deleted node returns.
                Assert.Empty(await Node("timeout-user").Child("Request").OnceAsync<Request>());
            }
        }

        [Fact]
        public async Task RefusedDeleteAfterSecondDoesNotEscape()
        {
            // A database that takes the request and refuses its delete.
            var database = new HttpListener();
            // Port 5001 keeps this fake apart from the fixture's server on 5000.
            database.Prefixes.Add("http://127.0.0.1:5001/");
            database.Start();
            // Every reply has an empty body, so each GET deserializes to null and no response ever
            // appears. Only the DELETE is answered with an error.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await database.GetContextAsync();
                    context.Response.StatusCode = context.Request.HttpMethod == "DELETE" ? 403 : 200;
                    context.Response.Close();
                }
            });
            using (var sender = new FirebaseManager("http://127.0.0.1:5001/", "test-secret", TimeSpan.FromSeconds(10)))
                await Assert.ThrowsAsync<TimeoutException>(() => sender.SendAndWaitForResponse("refused-user", new Request("Add", new object[] { 1 }, "sender"), 1, 2));
            database.Stop();
        }

        [Fact]
        public async Task CancellingTheTokenSourceGivesOperationCanceledException()
        {
            using (var sender = NewManager())
            {
                // Cancels after 300 ms, long before any timeout. Nobody listens for cancel-user,
                // so only the cancellation can end the call.
                var cancellationTokenSource = new CancellationTokenSource(300);
                await Assert.ThrowsAsync<OperationCanceledException>(() => sender.SendAndWaitForResponse("cancel-user", new Request("Add", new object[] { 1 }, "sender"), null, 10, cancellationTokenSource));
            }
        }

        [Fact]
        public async Task ConnectedUsersAreListedUntilDisconnected()
        {
            using (var manager = NewManager())
            {
                await manager.SetConnectedUser("present-a", true);
                await manager.SetConnectedUser("present-b", true);
                Assert.Contains("present-a", await manager.GetConnectedUsers());
                Assert.Contains("present-b", await manager.GetConnectedUsers());
                Assert.True(await manager.IsUserConnected("present-a"));

                // Disconnecting one user leaves the other listed and connected.
                await manager.SetConnectedUser("present-a", false);
                Assert.False(await manager.IsUserConnected("present-a"));
                Assert.DoesNotContain("present-a", await manager.GetConnectedUsers());
                Assert.True(await manager.IsUserConnected("present-b"));
            }
        }

        [Fact]
        public async Task GetNotificationsReturnsEachNotificationOnce()
        {
            using (var manager = NewManager())
            {
                await manager.SendNotification("notified-user", new Request("Add", new object[] { 1 }, "sender"), null);
                await manager.SendNotification("notified-user", new Request("Add", new object[] { 2 }, "sender"), null);

                var notifications = await manager.GetNotifications("notified-user");
                Assert.Equal(2, notifications.Count);
                Assert.All(notifications, o => Assert.Equal("Add", o.CommandName));
                // Reading the notifications also removes them, so the second call finds none.
                Assert.Empty(await manager.GetNotifications("notified-user"));
            }
        }

        [Fact]
        public async Task NotificationListenerRunsNotificationsUntilDisposed()
        {
            var receiver = new TestReceiver();
            using (var listener = NewManager(receiver))
            using (var sender = NewManager())
            {
                listener.StartReceiveNotificationFrom("listening-user");
                await sender.SendNotification("listening-user", new Request("Add", new object[] { 1 }, "sender"), null);
                Assert.True(await TestReceiver.WaitUntil(() => receiver.Received.Count == 1));

                // Once the listener stops, the second notification stays in the node. The receiver
                // keeps a single entry, and GetNotifications still finds the unread one.
                listener.DisposeNotificationListener("listening-user");
                await Task.Delay(500);
                await sender.SendNotification("listening-user", new Request("Add", new object[] { 2 }, "sender"), null);
                await Task.Delay(500);
                Assert.Single(receiver.Received);
                Assert.Single(await sender.GetNotifications("listening-user"));
            }
        }

        [Fact]
        public async Task ClearRequestsLeavesTheOtherNodesAndClearAllEmptiesTheUser()
        {
            using (var manager = NewManager())
            {
                // One entry under each of the three child nodes, so the checks can show that
                // ClearRequests touches only Request.
                foreach (var node in new[] { "Request", "Response", "Notification" })
                    await Node("cleared-user").Child(node).Child("key").PutAsync(1);

                await manager.ClearRequests("cleared-user");
                // A deleted node reads back as JSON null, which OnceSingleAsync turns into null.
                Assert.Null(await Node("cleared-user").Child("Request").OnceSingleAsync<object>());
                Assert.NotNull(await Node("cleared-user").Child("Response").OnceSingleAsync<object>());
                Assert.NotNull(await Node("cleared-user").Child("Notification").OnceSingleAsync<object>());

                await manager.ClearAll("cleared-user");
                Assert.Null(await Node("cleared-user").OnceSingleAsync<object>());
            }
        }
    }
}
