using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>A loopback HTTP listener that hands every request to a handler.</summary>
    internal sealed class Loopback : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>Starts listening; a handler that never responds leaves the request hanging.</summary>
        public Loopback(Action<HttpListenerContext> handle)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                // The loop ends when Dispose closes the listener and GetContextAsync throws.
                while (true)
                {
                    handle(await _listener.GetContextAsync());
                }
            });
        }

        /// <summary>The listener's base URL, ending in a slash.</summary>
        public string Url { get; }

        /// <summary>A port nothing is bound to right now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Sends a text reply with the given status.</summary>
        public static void Reply(HttpListenerContext context, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The request body as text.</summary>
        public static string Body(HttpListenerContext context)
        {
            using (var reader = new StreamReader(context.Request.InputStream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            _listener.Close();
        }
    }
}
