/*
 * Command handler shared by both manager test classes. Each call records its command name in a
 * concurrent queue before acting, so tests can count received commands that arrive on other
 * threads. WaitUntil polls a condition every 50 ms until it holds or the given seconds pass. It
 * then returns the condition's final value rather than throwing, so callers assert on the result.
 */
using POPsServiceClient;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace POPsServiceClient.Tests
{
    // "Add" sums its data, "Sleep" waits its data in milliseconds; any other command throws.
    class TestReceiver : ICommandReceiver
    {
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();

        public object CommandReceived(string commandName, object[] commandData, string senderAddress)
        {
            Received.Enqueue(commandName);
            switch (commandName)
            {
                case "Add":
                    return commandData.Sum(o => Convert.ToInt64(o));
                case "Sleep":
                    Thread.Sleep(Convert.ToInt32(commandData[0]));
                    return null;
                default:
                    throw new NotSupportedException(commandName);
            }
        }

        public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 10)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !condition() && DateTime.Now < end;)
                await Task.Delay(50);
            return condition();
        }
    }
}
