/*
 * Runs web requests for Grasshopper components off the solve thread. GETAsync and POSTAsync build
 * a request and pass it to Send. Send starts an unawaited task with its own HttpClient, stores the
 * body or an error text with RequestState Done or Error, and then queues ExpireSolution on Rhino's
 * UI thread. GETBytesAsync instead awaits the response and leaves state handling to its caller.
 * The three protected fields are written from the background task and read by the next solve.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;

namespace Dorreno.Templates
{
    /// <summary>
    /// Base of the components that talk to web services. GETAsync and POSTAsync return at once;
    /// the answer lands in _response and _currentState, then the component expires on the UI
    /// thread with _shouldExpire set so its next solve consumes the answer.
    /// </summary>
    public abstract class GH_Component_HTTPAsync : GH_Component
    {
        protected RequestState _currentState = RequestState.Off;
        protected bool _shouldExpire = false;
        protected string _response = "";

        protected GH_Component_HTTPAsync(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        protected void GETAsync(string url, string authorization, int timeout)
        {
            Send(new HttpRequestMessage(HttpMethod.Get, url), authorization, timeout);
        }

        protected void POSTAsync(string url, string body, string contentType, string authorization, int timeout)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(body ?? "", Encoding.UTF8, contentType)
            };
            Send(request, authorization, timeout);
        }

        /// <summary>
        /// Returns the body's bytes; faults on an HTTP error. State and expiry stay with the
        /// caller, which tracks its own state per URL.
        /// </summary>
        protected async Task<byte[]> GETBytesAsync(string url, string authorization, int timeout, CancellationToken token)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                SetAuthorization(request, authorization);
                using (var response = await client.SendAsync(request, token).ConfigureAwait(false))
                {
                    // A non-success status throws here, so the returned task faults instead of
                    // yielding the bytes of an error page.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
        }

        private void Send(HttpRequestMessage request, string authorization, int timeout)
        {
            SetAuthorization(request, authorization);
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeout) })
                    using (var response = await client.SendAsync(request).ConfigureAwait(false))
                    {
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            _response = body;
                            _currentState = RequestState.Done;
                        }
                        else
                        {
                            // For example, a 404 with body "missing" stores "HTTP 404 Not Found:
                            // missing" with state Error.
                            _response = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}";
                            _currentState = RequestState.Error;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // HttpClient reports its timeout as a TaskCanceledException, which is shown as
                    // "timed out"; any other failure reports the message of its innermost
                    // exception.
                    _response = "Request failed: " + (ex is TaskCanceledException ? "timed out" : ex.GetBaseException().Message);
                    _currentState = RequestState.Error;
                }
                finally
                {
                    // Send owns the request and disposes it once it has been sent, so a caller
                    // must not reuse it.
                    request.Dispose();
                }
                // The flag is set before the expiry is queued, so the solve that the expiry
                // triggers finds the answer waiting.
                _shouldExpire = true;
                RhinoApp.InvokeOnUiThread((Action)(() => ExpireSolution(true)));
            });
        }

        private static void SetAuthorization(HttpRequestMessage request, string authorization)
        {
            if (!string.IsNullOrEmpty(authorization))
                request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
    }
}
