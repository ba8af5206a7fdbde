// Stand-in for the FirebaseDatabase.net client, which NuGet does not serve here: only what POPsServiceClient calls.
using Firebase.Database.Query;
using System;
using System.Threading.Tasks;

namespace Firebase.Database
{
    public class FirebaseOptions
    {
        public Func<Task<string>> AuthTokenAsyncFactory { get; set; }
    }

    public class FirebaseObject<T>
    {
        public FirebaseObject(string key, T obj)
        {
            this.Key = key;
            this.Object = obj;
        }

        public string Key { get; }
        public T Object { get; }
    }

    public class FirebaseClient
    {
        public FirebaseClient(string baseUrl, FirebaseOptions options)
        {
            this.BaseUrl = baseUrl.TrimEnd('/');
            this.Options = options;
        }

        internal string BaseUrl { get; }
        internal FirebaseOptions Options { get; }

        public ChildQuery Child(string name)
        {
            return new ChildQuery(this, name);
        }
    }
}
