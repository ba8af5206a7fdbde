// Stand-in for the FirebaseDatabase.net child query: GET, PUT and DELETE on {baseUrl}/{path}.json?auth={token},
// the Realtime Database REST protocol. PostAsync makes its own key and PUTs under it.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        private static readonly HttpClient http = new HttpClient();
        private static readonly object keyLock = new object();
        private static long lastKeyTicks;

        private readonly FirebaseClient client;
        private readonly string path;

        internal ChildQuery(FirebaseClient client, string path)
        {
            this.client = client;
            this.path = path;
        }

        public ChildQuery Child(string name)
        {
            return new ChildQuery(client, path + "/" + name);
        }

        // A string is JSON already; any other value is serialized.
        public Task PutAsync<T>(T value)
        {
            return SendAsync(HttpMethod.Put, value as string ?? JsonConvert.SerializeObject(value));
        }

        public async Task<FirebaseObject<string>> PostAsync(string data)
        {
            string key;
            lock (keyLock)
            {
                // Keys sort in the order they were made: fixed-width ticks, then a random part for other clients.
                lastKeyTicks = Math.Max(DateTime.UtcNow.Ticks, lastKeyTicks + 1);
                key = lastKeyTicks.ToString("D19") + Guid.NewGuid().ToString("N").Substring(0, 8);
            }

            await Child(key).PutAsync(data);
            return new FirebaseObject<string>(key, data);
        }

        public Task DeleteAsync()
        {
            return SendAsync(HttpMethod.Delete);
        }

        public async Task<T> OnceSingleAsync<T>()
        {
            return JsonConvert.DeserializeObject<T>(await SendAsync(HttpMethod.Get));
        }

        public async Task<IReadOnlyCollection<FirebaseObject<T>>> OnceAsync<T>()
        {
            var children = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(await SendAsync(HttpMethod.Get));
            if (children == null)
                return new List<FirebaseObject<T>>();

            return children.Select(o => new FirebaseObject<T>(o.Key, o.Value.ToObject<T>())).ToList();
        }

        private async Task<string> SendAsync(HttpMethod method, string json = null)
        {
            string token = await client.Options.AuthTokenAsyncFactory();
            var request = new HttpRequestMessage(method, $"{client.BaseUrl}/{path}.json?auth={Uri.EscapeDataString(token ?? "")}");
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using (var response = await http.SendAsync(request))
            {
                // A refused status throws HttpRequestException here, whereas FirebaseDatabase.net
                // wraps such failures in its own FirebaseException.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
