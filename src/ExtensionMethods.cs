/*
 * Races a response task against a timer; if the timer wins, the caller's cancellation source is
 * cancelled and a TimeoutException is thrown.
 */
using POPsServiceClient.Models;
using System.Threading;
using System.Threading.Tasks;

namespace POPsServiceClient
{
    internal static class ExtensionMethods
    {
        internal static async Task<Response> TimeoutAfter(this Task<Response> task, CancellationTokenSource cancellationTokenSource, System.TimeSpan timeout)
        {
            using (var timeoutCancellationTokenSource = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(timeout, timeoutCancellationTokenSource.Token)) == task)
                {
                    // Stops the pending delay so its timer does not keep running; awaiting the
                    // finished task then returns its result or rethrows its exception.
                    timeoutCancellationTokenSource.Cancel();
                    return await task;
                }
                else
                {
                    if (!cancellationTokenSource.IsCancellationRequested)
                        cancellationTokenSource?.Cancel();

                    throw new System.TimeoutException("The operation has timed out.");
                }
            }
        }
    }
}
