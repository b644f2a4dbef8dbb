/*
 * Runs outbound actions through ActionRunner against loopback listeners. The HTTP tests use the
 * Loopback helper, and the TCP test uses a TcpListener on a port the OS picks. Each action is
 * rendered with the same template context: element 3 whose state 1 is labelled "On", and variable
 * X set to "abc". The tests check what reached the listener, the mapped state and the activity log
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Http;
using Sellevan.UiDynamic.Engine.Model;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>Outbound HTTP and TCP actions against loopback listeners.</summary>
    public class ActionRunnerTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test sees only its own entries.
        /// </summary>
        private readonly ActivityLog _activity = new ActivityLog();

        /// <summary>URL, header and body are templated; the reply maps to a state and is logged.</summary>
        [Fact]
        public async Task HttpActionIsTemplatedAndItsReplyMapped()
        {
            string path = null, header = null, body = null;
            // The handler captures the request's path and query, header and body so they can be
            // checked after the call.
            using (var server = new Loopback(c =>
            {
                path = c.Request.Url.PathAndQuery;
                header = c.Request.Headers["X-State"];
                body = Loopback.Body(c);
                Loopback.Reply(c, 200, "Power is ON");
            }))
            {
                // Rendered with Context(): {element.index} becomes 3, {var.X} "abc" and
                // {state.label} "On". {unknown} has no value and stays as written. The rule "on"
                // matches the reply "Power is ON", mapping to state 1.
                var action = new OutboundAction
                {
                    Method = "POST",
                    Url = server.Url + "el/{element.index}?v={var.X}",
                    Headers = new Dictionary<string, string> { { "X-State", "{state.label}" } },
                    Body = "{element.index}:{state.label}:{var.X}:{unknown}",
                    MapResponse = Map("on", 1)
                };

                var result = await new ActionRunner(_activity).RunAsync(action, Context());

                Assert.True(result.Ok, result.Error);
                Assert.Equal(200, result.StatusCode);
                Assert.Equal(1, result.MappedState);
                Assert.Equal("/el/3?v=abc", path);
                Assert.Equal("On", header);
                Assert.Equal("3:On:abc:{unknown}", body);
                // One call produces exactly one entry, holding the rendered URL and the status.
                Assert.Contains("POST " + server.Url + "el/3?v=abc -> HTTP 200", Assert.Single(_activity.Entries));
            }
        }

        /// <summary>A non-2xx reply, a timeout and a missing target all come back as errors, never throws.</summary>
        [Fact]
        public async Task FailuresComeBackAsErrors()
        {
            // One listener answers 500. The other never replies, so a short timeout expires.
            using (var failing = new Loopback(c => Loopback.Reply(c, 500, "boom")))
            using (var silent = new Loopback(c => { }))
            {
                var runner = new ActionRunner(_activity);

                var rejected = await runner.RunAsync(new OutboundAction { Url = failing.Url }, Context());
                var timedOut = await runner.RunAsync(new OutboundAction { Url = silent.Url, TimeoutMs = 200 }, Context());
                // A default action has no URL or host, so there is nowhere to send it.
                var nowhere = await runner.RunAsync(new OutboundAction(), Context());

                Assert.False(rejected.Ok);
                Assert.Equal(500, rejected.StatusCode);
                Assert.Equal("Timed out after 200ms.", timedOut.Error);
                Assert.False(timedOut.Ok);
                Assert.NotNull(nowhere.Error);
                // Each of the three failures is logged with "failed".
                Assert.All(_activity.Entries, entry => Assert.Contains("failed", entry));
                Assert.Equal(3, _activity.Entries.Count);
            }
        }

        /// <summary>A TCP action sends the rendered body and maps the reply read until the peer closes.</summary>
        [Fact]
        public async Task TcpActionSendsTheBodyAndMapsTheReply()
        {
            // Port 0 lets the OS pick a free port, read back below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var received = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                {
                    var stream = client.GetStream();
                    var text = string.Empty;
                    var buffer = new byte[64];
                    // TCP may split the data, so reads go on until at least five characters
                    // arrive. "PWR?3" is exactly five.
                    while (text.Length < 5)
                    {
                        text += Encoding.UTF8.GetString(buffer, 0, await stream.ReadAsync(buffer, 0, buffer.Length));
                    }

                    var reply = Encoding.UTF8.GetBytes("STATUS OPEN");
                    // The reply is written, then disposing the client closes the connection, and
                    // the runner reads its reply until that close.
                    await stream.WriteAsync(reply, 0, reply.Length);
                    return text;
                }
            });

            try
            {
                var action = new OutboundAction { Host = "127.0.0.1", Port = port, Body = "PWR?{element.index}", MapResponse = Map("open", 1) };

                var result = await new ActionRunner(_activity).RunAsync(action, Context());

                Assert.True(result.Ok, result.Error);
                Assert.Equal("tcp://127.0.0.1:" + port, result.Url);
                Assert.Equal("STATUS OPEN", result.Body);
                Assert.Equal(1, result.MappedState);
                Assert.Equal("PWR?3", await received);
            }
            finally
            {
                // Stops the listener even when an assertion fails.
                listener.Stop();
            }
        }

        /// <summary>A map with one rule.</summary>
        internal static ResponseMap Map(string contains, int state)
        {
            // The initializer adds the rule to the map's existing Rules collection.
            return new ResponseMap { Rules = { new ResponseRule { Contains = contains, State = state } } };
        }

        private static TemplateContext Context()
        {
            // Two states, so StateIndex 1 selects the "On" label.
            var el = new Element { Index = 3 };
            el.States.Add(new ElementState { Label = "Off" });
            el.States.Add(new ElementState { Label = "On" });
            return new TemplateContext
            {
                Element = el,
                StateIndex = 1,
                Variables = new Dictionary<string, string> { { "X", "abc" } },
                Timestamp = DateTime.UtcNow
            };
        }
    }
}
