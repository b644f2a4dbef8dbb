// Stand-in for the maker's CWS library (not available here): a loopback HTTP server for the routes under /cws/.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.Logging.Abstractions;
using Handler = System.Action<Sellevan.Cws.Interfaces.IHttpCwsRequest, Sellevan.Cws.Interfaces.IHttpCwsResponse>;

namespace Sellevan.Crestron.Cws
{
    /// <summary>Serves one path's routes at http://127.0.0.1:CWS_PORT/cws/&lt;path&gt;/&lt;route&gt;.</summary>
    public class CwsController
    {
        // Controllers in one process share the port, so there is one listener and route table per port.
        private static readonly object Gate = new object();
        private static readonly Dictionary<int, Host> Hosts = new Dictionary<int, Host>();

        private readonly string _path;
        private readonly ILog _log;
        private readonly int _port;
        private readonly Dictionary<string, Handler> _routes = new Dictionary<string, Handler>();
        private bool _started;

        /// <summary>A controller for path, on the port CWS_PORT names (50080 when unset).</summary>
        public CwsController(string path, ILog log)
        {
            _path = path;
            _log = log;
            int port;
            _port = int.TryParse(Environment.GetEnvironmentVariable("CWS_PORT"), out port) ? port : 50080;
        }

        /// <summary>Serves route (which may contain slashes) with handler, also after Start.</summary>
        public void RegisterHandler(string route, Handler handler)
        {
            lock (Gate)
            {
                _routes[route] = handler;
                if (_started)
                {
                    Hosts[_port].Routes[_path + "/" + route] = handler;
                }
            }
        }

        /// <summary>Publishes the routes, starting the port's listener for the first controller.</summary>
        public void Start()
        {
            lock (Gate)
            {
                if (_started)
                {
                    return;
                }

                Host host;
                if (!Hosts.TryGetValue(_port, out host))
                {
                    host = new Host();
                    host.Listener.Prefixes.Add("http://127.0.0.1:" + _port + "/cws/");
                    host.Listener.Start();
                    Hosts[_port] = host;
                    Task.Run(() => Listen(host));
                }

                foreach (var pair in _routes)
                {
                    host.Routes[_path + "/" + pair.Key] = pair.Value;
                }

                _started = true;
            }

            _log?.Event(LogEventLevel.Information, "CWS serving http://127.0.0.1:" + _port + "/cws/" + _path + "/");
        }

        /// <summary>Withdraws the routes, stopping the port's listener when none remain.</summary>
        public void Stop()
        {
            lock (Gate)
            {
                if (!_started)
                {
                    return;
                }

                var host = Hosts[_port];
                foreach (var route in _routes.Keys)
                {
                    host.Routes.Remove(_path + "/" + route);
                }

                if (host.Routes.Count == 0)
                {
                    host.Listener.Close();
                    Hosts.Remove(_port);
                }

                _started = false;
            }
        }

        private static async Task Listen(Host host)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await host.Listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }

                var serving = Task.Run(() => Serve(host, context));
            }
        }

        private static void Serve(Host host, HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var key = path.Substring(Math.Min("/cws/".Length, path.Length)).TrimEnd('/');
            Handler handler;
            lock (Gate)
            {
                host.Routes.TryGetValue(key, out handler);
            }

            var response = new Response();
            try
            {
                if (handler == null)
                {
                    response.Jsend(404, ApiStatus.Failed, "No route '" + key + "'.");
                }
                else
                {
                    handler(new Request(context.Request), response);
                }
            }
            catch (Exception ex)
            {
                response.Jsend(500, ApiStatus.InternalServerError, ex.GetBaseException().Message);
            }

            try
            {
                var body = Encoding.UTF8.GetBytes(response.Content ?? string.Empty);
                context.Response.StatusCode = response.StatusCode;
                context.Response.ContentType = response.ContentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away; there is no one left to answer.
            }
        }

        private sealed class Host
        {
            public readonly HttpListener Listener = new HttpListener();
            public readonly Dictionary<string, Handler> Routes = new Dictionary<string, Handler>();
        }

        private sealed class Request : IHttpCwsRequest
        {
            private readonly HttpListenerRequest _request;

            public Request(HttpListenerRequest request)
            {
                _request = request;
            }

            public string HttpMethod => _request.HttpMethod;

            public NameValueCollection QueryString => _request.QueryString;

            public string GetContents()
            {
                using (var reader = new StreamReader(_request.InputStream, _request.ContentEncoding ?? Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private sealed class Response : IHttpCwsResponse
        {
            public int StatusCode = 200;
            public string ContentType = "text/plain";
            public string Content;

            public void SetStatusCode(int statusCode) => StatusCode = statusCode;

            public void SetContentType(string contentType) => ContentType = contentType;

            public void SetContent(string content) => Content = content;

            public void Jsend(int statusCode, ApiStatus status, string message)
            {
                StatusCode = statusCode;
                ContentType = "application/json";
                Content = JsonConvert.SerializeObject(new JsendResponse { Status = status, Data = message });
            }
        }
    }
}
