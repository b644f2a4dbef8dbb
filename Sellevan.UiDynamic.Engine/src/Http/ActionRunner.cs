using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.UiDynamic.Engine.Http
{
    /// <summary>
    /// Sends outbound actions over HTTP or TCP. Every outcome, failures included, comes back as
    /// an <see cref="ActionResult"/> and a line in the activity log; nothing is thrown.
    /// </summary>
    public class ActionRunner
    {
        private const int DefaultTimeoutMs = 5000;

        // One client for the process avoids exhausting sockets; timeouts are per request instead.
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly ActivityLog _activity;

        /// <summary>Creates a runner that records each result in <paramref name="activity"/>.</summary>
        public ActionRunner(ActivityLog activity)
        {
            _activity = activity;
        }

        /// <summary>Runs the actions one after another, returning their results in order.</summary>
        public async Task<IList<ActionResult>> RunAllAsync(IEnumerable<OutboundAction> actions, TemplateContext context)
        {
            var results = new List<ActionResult>();
            foreach (var action in actions)
            {
                results.Add(await RunAsync(action, context).ConfigureAwait(false));
            }

            return results;
        }

        /// <summary>Runs one action: HTTP when it has a Url, otherwise TCP to its Host and Port.</summary>
        public async Task<ActionResult> RunAsync(OutboundAction action, TemplateContext context, CancellationToken cancellation = default(CancellationToken))
        {
            context = context ?? new TemplateContext();
            var result = new ActionResult();
            var timeout = action != null && action.TimeoutMs > 0 ? action.TimeoutMs : DefaultTimeoutMs;
            var watch = Stopwatch.StartNew();
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                limit.CancelAfter(timeout);
                try
                {
                    if (action == null || !action.HasTarget)
                    {
                        result.Error = "The action has no URL, or host and port.";
                    }
                    else if (!string.IsNullOrEmpty(action.Url))
                    {
                        await SendHttpAsync(action, context, result, limit.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        await SendTcpAsync(action, context, result, limit.Token).ConfigureAwait(false);
                    }

                    result.MappedState = action?.MapResponse?.Map(result.Body);
                }
                catch (Exception ex)
                {
                    // A cancelled token can surface as several exception types, so the token decides.
                    result.Ok = false;
                    result.Error = !limit.IsCancellationRequested ? ex.GetBaseException().Message
                        : cancellation.IsCancellationRequested ? "Cancelled."
                        : "Timed out after " + timeout + "ms.";
                }
            }

            result.ElapsedMs = watch.ElapsedMilliseconds;
            _activity?.Add(Describe(action, result));
            return result;
        }

        private static string Describe(OutboundAction action, ActionResult result)
        {
            var sent = result.Url == null ? "(no target)"
                : (string.IsNullOrEmpty(action.Url) ? string.Empty : Method(action) + " ") + result.Url;
            var outcome = result.Ok ? (result.StatusCode > 0 ? "HTTP " + result.StatusCode : "sent") : "failed: " + result.Error;
            return sent + " -> " + outcome + " (" + result.ElapsedMs + "ms)";
        }

        private static string Method(OutboundAction action)
        {
            return string.IsNullOrEmpty(action.Method) ? "GET" : action.Method.ToUpperInvariant();
        }

        private static async Task SendHttpAsync(OutboundAction action, TemplateContext context, ActionResult result, CancellationToken token)
        {
            result.Url = context.Render(action.Url);
            using (var request = new HttpRequestMessage(new HttpMethod(Method(action)), result.Url))
            {
                if (!string.IsNullOrEmpty(action.Body))
                {
                    request.Content = new StringContent(context.Render(action.Body), Encoding.UTF8);
                }

                foreach (var header in action.Headers ?? new Dictionary<string, string>())
                {
                    // Content headers such as Content-Type are refused on the request, so they go on the body.
                    var value = context.Render(header.Value);
                    if (request.Headers.TryAddWithoutValidation(header.Key, value) || request.Content == null) continue;
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, value);
                }

                using (var response = await Client.SendAsync(request, token).ConfigureAwait(false))
                {
                    result.StatusCode = (int)response.StatusCode;
                    result.Body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    result.Ok = response.IsSuccessStatusCode;
                    if (!result.Ok) result.Error = "HTTP " + result.StatusCode + ".";
                }
            }
        }

        private static async Task SendTcpAsync(OutboundAction action, TemplateContext context, ActionResult result, CancellationToken token)
        {
            result.Url = "tcp://" + action.Host + ":" + action.Port;
            using (var client = new TcpClient())
            using (token.Register(client.Close))
            {
                // Connect and read take no token on every framework, so closing the client is what ends them.
                await client.ConnectAsync(action.Host, action.Port).ConfigureAwait(false);
                var stream = client.GetStream();
                var bytes = Encoding.UTF8.GetBytes(context.Render(action.Body));
                await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                result.Ok = true;
                if (action.MapResponse == null) return;

                // The reply runs until the peer closes; at the timeout, what arrived so far is used.
                var reply = new MemoryStream();
                var buffer = new byte[4096];
                try
                {
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                    {
                        reply.Write(buffer, 0, read);
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                }

                result.Body = Encoding.UTF8.GetString(reply.ToArray());
            }
        }
    }
}
