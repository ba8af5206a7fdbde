// Example: dotnet run --project example -- <firebase url> <command> <data...>
// Sends the request once through SocketManager to 127.0.0.1 and once through FirebaseManager to a user it listens for itself.
using POPsServiceClient;
using POPsServiceClient.Models;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace Example
{
    class AddReceiver : ICommandReceiver
    {
        public object CommandReceived(string commandName, object[] commandData, string senderAddress)
        {
            if (commandName != "Add")
                throw new NotSupportedException(commandName);
            return commandData.Sum(o => Convert.ToDouble(o));
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            var receiver = new AddReceiver();
            // With fewer than two arguments this indexing throws IndexOutOfRangeException.
            // ToArray<object> boxes each remaining string as one item of command data.
            var request = new Request(args[1], args.Skip(2).ToArray<object>(), "example");

            var socketManager = new SocketManager(TimeSpan.FromSeconds(10), receiver);
            socketManager.StartReceiving();
            // IsListening can still be false right after StartReceiving, so this polls every 50 ms
            // before the loopback send, which could otherwise find nothing listening.
            while (!socketManager.IsListening)
                Thread.Sleep(50);
            // .Result blocks Main until the answer arrives, and a failure comes out wrapped in an
            // AggregateException.
            Print("Socket", socketManager.SendAndWaitForResponse(IPAddress.Loopback, request).Result);
            socketManager.SutdownListener();

            using (var firebaseManager = new FirebaseManager(args[0], "example-secret", TimeSpan.FromSeconds(10), receiver))
            {
                // The same manager listens as "example-user" and then sends to that user, so it
                // answers its own request.
                firebaseManager.StartReceiveRequestFrom("example-user");
                Print("Firebase", firebaseManager.SendAndWaitForResponse("example-user", request).Result);
            }
        }

        static void Print(string transport, Response response)
        {
            Console.WriteLine($"{transport}: CommandResult {response.CommandResult}, CommandProcessError {response.CommandProcessError}");
        }
    }
}
