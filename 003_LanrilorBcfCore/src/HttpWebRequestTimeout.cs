/*
 * HttpWebRequest.Timeout holds for synchronous calls only. WithTimeout gives an asynchronous call
 * on the request the same limit, aborting the request when it runs out.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Lanrilor.Bcf.Core
{
    internal static class HttpWebRequestTimeout
    {
        /// <summary>
        /// When request.Timeout passes first, the request is aborted and a WebException with the
        /// Timeout status is thrown, as a synchronous call would; the aborted call's own failure
        /// is observed so that it is not reported as unobserved.
        /// </summary>
        internal static async Task<T> WithTimeout<T>(this Task<T> task, HttpWebRequest request)
        {
            // The delay is cancelled once the call ends, so no timer outlives it.
            using (var delay = new CancellationTokenSource())
            {
                if (await Task.WhenAny(task, Task.Delay(request.Timeout, delay.Token)).ConfigureAwait(false) != task)
                {
                    request.Abort();
                    _ = task.ContinueWith(failed => failed.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    throw new WebException("Le portail ne répond pas.", WebExceptionStatus.Timeout);
                }
                delay.Cancel();
            }
            return await task.ConfigureAwait(false);
        }
    }
}
