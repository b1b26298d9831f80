/*
 * Builds the Polly retry policies wrapped around each client request: one catches a 401 web
 * service error, runs a sign-in delegate and resends once, and one waits with exponential backoff
 * and retries failures chosen by a shared filter. Each policy comes in a synchronous and an async
 * form, to be paired with the matching Execute or ExecuteAsync. The client wraps the backoff
 * policy outside the 401 policy, so every backoff retry can trigger one more sign-in.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Fennedor.Client.Log;
using ServiceStack;

namespace Solterix.Client.Base
{
    public class PollyPolicy
    {
        private static readonly ILogger _log = Logger.Factory.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Retries once after a 401, calling the sign-in delegate first. Its result is ignored, so
        /// the request is resent even if sign-in failed.
        /// </summary>
        public static RetryPolicy GetAuthorisationEnsuringPolicy(Func<bool> reAuthDelegate)
        {
            // Only a WebServiceException with status 401 is handled; any other exception passes
            // straight out to the enclosing policy or caller.
            return Policy.Handle<WebServiceException>(r => r.StatusCode == (int)HttpStatusCode.Unauthorized).Retry(1, (outcome, retryNumber, context) =>
            {
                reAuthDelegate();
            });
        }

        public static Polly.Retry.AsyncRetryPolicy GetAuthorisationEnsuringPolicyAsync(Func<Task<bool>> reAuthDelegate)
        {
            return Polly.Policy.Handle<WebServiceException>(r => r.StatusCode == (int)HttpStatusCode.Unauthorized)
                .RetryAsync(1, async (outcome, retryNumber, context) =>
                {
                    // The sign-in is awaited, so it completes before the request is resent; its
                    // bool result is discarded.
                    await reAuthDelegate();
                });
        }

        /// <summary>
        /// Waits 2^attempt seconds: with 3 retries the delays are 2, 4 and 8 seconds.
        /// </summary>
        public static Polly.Policy GetDefaultRetryPolicy(int retryCount)
        {
            return Polly.Policy.Handle<System.Exception>(DefaultRetryPolicyExceptionFilter)
            .WaitAndRetry(
                retryCount,
                retryAttempt =>
                {
                    // Polly numbers attempts from 1, so with the default RetryCount of 1 the
                    // single retry waits 2 seconds.
                    return TimeSpan.FromSeconds(System.Math.Pow(2, retryAttempt));
                });
        }

        public static Polly.AsyncPolicy GetDefaultRetryPolicyAsync(int retryCount)
        {
            return Polly.Policy.Handle<System.Exception>(DefaultRetryPolicyExceptionFilter)
            .WaitAndRetryAsync(
                retryCount,
                retryAttempt =>
                {
                    return TimeSpan.FromSeconds(System.Math.Pow(2, retryAttempt));
                });
        }

        /// <summary>
        /// Retries only 502 responses, HTTP request failures and timeouts (TaskCanceledException).
        /// Other status codes, including 401, are left to the other policy or the caller.
        /// </summary>
        private static bool DefaultRetryPolicyExceptionFilter(System.Exception ex)
        {
            var forceRetryStatus = new int[] { (int)HttpStatusCode.BadGateway };
            bool retry = false;

            // Only one level of AggregateException is unwrapped; a nested aggregate falls to the
            // last branch and is not retried.
            if (ex is AggregateException)
            {
                _log.LogDebug("Use inner exception from: [{Name}] {Message}", ex.GetType().Name, ex.Message);
                ex = ex.InnerException;
            }

            if (ex is WebServiceException wEx)
            {
                _log.LogError(ex, "Web Service Exception: [{StatusCode}] {Message}", wEx.StatusCode, wEx.Message);
                // For example, a 502 returns true, while a 500 or 404 returns false and surfaces
                // at once.
                retry = forceRetryStatus.Contains(wEx.StatusCode);
            }
            else if (ex is HttpRequestException)
            {
                _log.LogError(ex, "HTTP Request Exception: {Message}", ex.Message);
                retry = true;
            }
            else if (ex is TaskCanceledException)
            {
                _log.LogWarning("Timeout: {Message}", ex.Message);
                retry = true;
            }
            else
            {
                // Unrecognised exceptions are logged and leave retry false, so they reach the
                // caller without delay.
                _log.LogError(ex, "Unknown Exception: {Message}", ex.Message);
            }

            return retry;
        }

    }
}
