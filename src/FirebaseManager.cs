/*
 * Exchanges commands with other users through a Firebase Realtime Database. Each user has a node
 * with Request, Response and Notification children, and Alive_Users is a shared presence list. A
 * sender posts a serialized Request and polls Response for the same push key. A listener polls
 * Request, runs each command through ExecuteCommand and writes the result under that key. Listener
 * loops keep running only while their username stays in listOfSubscribes or listOfNotifier.
 */
using Firebase.Database;
using Firebase.Database.Query;
using Newtonsoft.Json;
using POPsServiceClient.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace POPsServiceClient
{
    public class FirebaseManager : ManagerBase, IDisposable
    {
        private const string REQUEST = "Request";
        private const string RESPONSE = "Response";
        private const string NOTIFICATION = "Notification";
        private const string ALIVE_USERS = "Alive_Users";

        FirebaseClient m_firebaseClient = null;

        private TimeSpan timeout;
        private readonly string BASE_URL;
        private readonly string APP_SECRET;

        /// <summary>
        /// Usernames whose request-polling loops should keep running; each loop checks this list
        /// before every pass.
        /// </summary>
        List<string> listOfSubscribes = new List<string>();
        List<string> listOfNotifier = new List<string>();

        event Action<string> Error;

        public FirebaseManager(string baseURL, string appSecret, TimeSpan defaultTimeout, ICommandReceiver commandReceiver = null) : base(commandReceiver)
        {
            this.BASE_URL = baseURL;
            this.APP_SECRET = appSecret;
            this.m_firebaseClient = new FirebaseClient(BASE_URL, new FirebaseOptions { AuthTokenAsyncFactory = () => Task.FromResult(APP_SECRET) });

            this.timeout = defaultTimeout;
        }

        /// <summary>
        /// Removing the name ends the matching polling loop when it next checks the list; a pass
        /// already in progress still finishes.
        /// </summary>
        public void DisposeResponseListener(string targetUsername)
        {
            if (listOfSubscribes.Contains(targetUsername))
            {
                listOfSubscribes.RemoveAll(x => x == targetUsername);
            }
        }

        public void DisposeNotificationListener(string targetUsername)
        {
            if (listOfNotifier.Contains(targetUsername))
            {
                listOfNotifier.RemoveAll(x => x == targetUsername);
            }
        }

        /// <summary>
        /// Turns an optional number of seconds into a TimeSpan, e.g. 5 gives five seconds and null
        /// gives the default timeout from the constructor.
        /// </summary>
        private TimeSpan GetTimeout(int? second)
        {
            TimeSpan timeSpan;
            if (second != null)
            {
                timeSpan = TimeSpan.FromSeconds(second.Value);
            }
            else
            {
                timeSpan = this.timeout;
            }

            return timeSpan;
        }

        public async Task ClearAll(string targetUsername)
        {
            await m_firebaseClient.Child(targetUsername).DeleteAsync();
        }

        public async Task ClearRequests(string targetUsername)
        {
            await m_firebaseClient.Child(targetUsername).Child(REQUEST).DeleteAsync();
        }

        public async Task ClearResponse(string targetUsername)
        {
            await m_firebaseClient.Child(targetUsername).Child(RESPONSE).DeleteAsync();
        }

        public async Task ClearNoftification(string targetUsername)
        {
            await m_firebaseClient.Child(targetUsername).Child(NOTIFICATION).DeleteAsync();
        }

        /// <summary>
        /// Presence is marked by writing 0 under Alive_Users/username; disconnecting removes that
        /// entry, so only its existence matters.
        /// </summary>
        public async Task SetConnectedUser(string username, bool isConnect)
        {
            if (isConnect)
                await m_firebaseClient.Child(ALIVE_USERS).Child(username).PutAsync(0);
            else
                await m_firebaseClient.Child(ALIVE_USERS).Child(username).DeleteAsync();
        }

        public async Task<List<string>> GetConnectedUsers()
        {
            List<string> users = new List<string>();
            var firebaseUsers = await m_firebaseClient.Child(ALIVE_USERS).OnceAsync<int>();
            foreach (var item in firebaseUsers)
            {
                users.Add(item.Key);
            }
            return users;
        }

        public async Task<bool> IsUserConnected(string user)
        {
            // A missing node reads as null, so any stored value, including 0, counts as connected.
            var data = await m_firebaseClient.Child(ALIVE_USERS).Child(user).OnceSingleAsync<int?>();
            return data != null;
        }

        #region Send And Wait For Response

        /// <summary>
        /// TimeoutAfter cancels tokenSource on timeout, so the polling loop stops at its next
        /// cancellation check; a source is created when the caller gives none.
        /// </summary>
        public async Task<Response> SendAndWaitForResponse(string targetUsername, Request request, int? deleteAfterSecond = null, int? timeoutInSecond = null, CancellationTokenSource cancellationTokenSource = null)
        {
            try
            {
                CancellationTokenSource tokenSource = cancellationTokenSource == null ? new CancellationTokenSource() : cancellationTokenSource;
                return await this.SendAndWaitForResponse_Logic(targetUsername, request, deleteAfterSecond, timeoutInSecond, tokenSource).TimeoutAfter(tokenSource, this.GetTimeout(timeoutInSecond));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns only when a response appears under the request's push key, or throws
        /// OperationCanceledException once cancellation is seen.
        /// </summary>
        private async Task<Response> SendAndWaitForResponse_Logic(string targetUsername, Request request, int? deleteRequestAfterSecond, int? timeoutInSecond, CancellationTokenSource cancellationTokenSource)
        {
            // PostAsync creates a new push key; the listener writes its response under Response
            // with this same key, which links the reply to this request.
            var post = await m_firebaseClient.Child(targetUsername).Child(REQUEST).PostAsync(JsonConvert.SerializeObject(request));

            if (deleteRequestAfterSecond != null)
            {
                DeleteAfterRequset(deleteRequestAfterSecond.Value, targetUsername, post.Key);
            }

            Response response = null;
            // Polls every 100 ms; the node reads as null until the listener has written a
            // response.
            while ((response = await m_firebaseClient.Child(targetUsername).Child(RESPONSE).Child(post.Key).OnceSingleAsync<Response>()) == null)
            {
                await Task.Delay(100);
                CheckWaitForResponseCancellation(cancellationTokenSource, targetUsername, post.Key);
            }

            // Catches a cancellation that arrived during the final read, so a response is not
            // returned after the caller cancelled.
            CheckWaitForResponseCancellation(cancellationTokenSource, targetUsername, post.Key);

            // The delete is not awaited, so the response is returned without waiting for the node
            // to be removed.
            m_firebaseClient.Child(targetUsername).Child(RESPONSE).Child(post.Key).DeleteAsync();
            return response;
        }

        /// <summary>
        /// Fire-and-forget: runs after the delay, and any delete failure is swallowed because no
        /// caller awaits it.
        /// </summary>
        private async void DeleteAfterRequset(int delayInSecond, string targetUsername, string key)
        {
            await Task.Delay(TimeSpan.FromSeconds(delayInSecond));
            try
            {
                await m_firebaseClient.Child(targetUsername).Child(REQUEST).Child(key).DeleteAsync();
            }
            catch { }
        }

        /// <summary>
        /// Restarts every listener from copies of both lists, since each Start call removes and
        /// re-adds its name, then raises Error.
        /// </summary>
        private void OnError(Exception obj)
        {
            this.listOfSubscribes.ToList().ForEach((o) =>
            {
                this.StartReceiveRequestFrom(o);
            });

            this.listOfNotifier.ToList().ForEach((o) =>
            {
                this.StartReceiveNotificationFrom(o);
            });
            Error?.Invoke(obj.ToString());
        }
        #endregion

        #region Notification

        [Obsolete("Use Push Notification func instead")]
        public async Task SendNotification(string username, Request request, int? deleteAfterSecond)
        {
            var post = await m_firebaseClient.Child(username).Child(NOTIFICATION).PostAsync(JsonConvert.SerializeObject(request));
            if (deleteAfterSecond.HasValue)
            {
                // Awaiting this task means the method does not complete until the delay has passed
                // and the notification has been deleted.
                await Task.Run(async () =>
                {
                    await Task.Delay(TimeSpan.FromSeconds(deleteAfterSecond.Value));
                    await m_firebaseClient.Child(username).Child(NOTIFICATION).Child(post.Key).DeleteAsync();
                });
            }
        }

        /// <summary>
        /// Each notification is deleted right after being added to the list, so a second call
        /// returns only ones posted since.
        /// </summary>
        public async Task<List<Request>> GetNotifications(string username)
        {
            List<Request> requests = new List<Request>();
            var data = await m_firebaseClient.Child(username).Child(NOTIFICATION).OnceAsync<Request>();
            foreach (var item in data)
            {
                requests.Add(item.Object);
                await m_firebaseClient.Child(username).Child(NOTIFICATION).Child(item.Key).DeleteAsync();
            }

            return requests;
        }

        #endregion

        #region Receive Response

        /// <summary>
        /// Removes then re-adds the name so it appears exactly once, then starts a background loop
        /// that repeatedly reads all pending requests for this user.
        /// </summary>
        public void StartReceiveRequestFrom(string targetUsername)
        {
            if (listOfSubscribes.Any(o => o == targetUsername))
            {
                listOfSubscribes.RemoveAll(o => o == targetUsername);
            }

            listOfSubscribes.Add(targetUsername);

            Task.Run(async () =>
            {
                // Each pass reads the whole Request node; the loop ends only when the name is
                // removed from listOfSubscribes, for example by DisposeResponseListener or
                // Dispose.
                while (listOfSubscribes.Contains(targetUsername))
                {
                    try
                    {
                        var requests = await m_firebaseClient.Child(targetUsername).Child(REQUEST).OnceAsync<Request>();

                        foreach (var request in requests)
                        {
                            // Entries whose Object is null are neither executed nor deleted.
                            if (request.Object != null)
                            {
                                // Response asap
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        // Writes the response under the request's key so the
                                        // sender's poll in SendAndWaitForResponse_Logic finds it;
                                        // the write is not awaited.
                                        Response response = this.ExecuteCommand(request.Object);
                                        m_firebaseClient.Child(targetUsername).Child(RESPONSE).Child(request.Key).PutAsync(JsonConvert.SerializeObject(response));
                                    }
                                    catch { }
                                });

                                // Deleting the request right after handing it off keeps the next
                                // pass from executing it again; the command may still be running
                                // when this completes.
                                await m_firebaseClient.Child(targetUsername).Child(REQUEST).Child(request.Key).DeleteAsync();
                            }
                        }
                    }
                    catch { }
                }
            });
        }

        #endregion

        #region Receive Notification

        /// <summary>
        /// Works like StartReceiveRequestFrom on the Notification node, except the command result
        /// is discarded and nothing is written back.
        /// </summary>
        public void StartReceiveNotificationFrom(string targetUsername)
        {
            if (listOfNotifier.Any(o => o == targetUsername))
            {
                listOfNotifier.RemoveAll(o => o == targetUsername);
            }

            listOfNotifier.Add(targetUsername);

            Task.Run(async () =>
            {
                while (listOfNotifier.Contains(targetUsername))
                {
                    try
                    {
                        var notifications = await m_firebaseClient.Child(targetUsername).Child(NOTIFICATION).OnceAsync<Request>();

                        foreach (var item in notifications)
                        {
                            if (item.Object != null)
                            {
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        this.ExecuteCommand(item.Object);
                                    }
                                    catch { }
                                });

                                await m_firebaseClient.Child(targetUsername).Child(NOTIFICATION).Child(item.Key).DeleteAsync();
                            }
                        }
                    }
                    catch { }
                }
            });
        }

        #endregion

        /// <summary>
        /// On cancellation it removes any response node for the key without awaiting, disposes the
        /// token source and throws OperationCanceledException.
        /// </summary>
        private void CheckWaitForResponseCancellation(CancellationTokenSource cancellationTokenSource, string targetUsernme, string postKey)
        {
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                m_firebaseClient.Child(targetUsernme).Child(RESPONSE).Child(postKey).DeleteAsync();
                cancellationTokenSource.Dispose();
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Iterates over copies because each listener-dispose call removes entries; afterwards both
        /// lists are empty, so every polling loop stops.
        /// </summary>
        public void Dispose()
        {
            this.listOfSubscribes.ToList().ForEach((o) =>
            {
                this.DisposeResponseListener(o);
            });
            this.listOfNotifier.ToList().ForEach((o) =>
            {
                this.DisposeNotificationListener(o);
            });
        }
    }
}
