/*
 * Serves the driver's configuration over CWS. The constructor registers four routes. Each handler
 * runs inside Guard, so an exception becomes a 500 reply instead of escaping to the server.
 * Handlers read and change driver state only through the IConfigHost and parse request bodies with
 * Deserialize. All replies, including Guard's error reply, are written by Respond as a
 * JsendResponse envelope holding a status and a data payload.
 */
using System;
using Sellevan.Crestron.Cws;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.UiDynamic.Engine.Model;
using Newtonsoft.Json;

namespace Sellevan.Chome.UiDynamic.Cws
{
    public class ConfigApi
    {
        private readonly IConfigHost _host;

        public ConfigApi(CwsController controller, IConfigHost host, string routePrefix)
        {
            _host = host;

            // The prefix is joined to each name with no separator, so a prefix of "api/" yields
            // "api/version"; any slash must already be part of the prefix.
            controller.RegisterHandler(routePrefix + "version", HandleVersion);
            controller.RegisterHandler(routePrefix + "config", HandleConfig);
            controller.RegisterHandler(routePrefix + "regenerate-token", HandleRegenerateToken);
            controller.RegisterHandler(routePrefix + "test-request", HandleTestRequest);
        }

        private void HandleVersion(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, new { version = _host.DriverVersion }));
        }

        private void HandleConfig(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // A missing method counts as GET. Any verb other than PUT or POST, DELETE
                // included, falls through to returning the current configuration.
                var verb = (request.HttpMethod ?? "GET").ToUpperInvariant();

                if (verb == "PUT" || verb == "POST")
                {
                    var incoming = Deserialize<UiDynamicConfig>(request);

                    // Null covers an empty body and a body that is JSON null. Malformed JSON
                    // throws instead, and Guard turns that into a 500.
                    if (incoming == null)
                    {
                        Respond(response, 400, ApiStatus.Failed, "The request body was not a configuration.");
                        return;
                    }

                    // Checked before ApplyConfig, so the host never receives a configuration
                    // flagged this way.
                    if (incoming.IsFromTheFuture)
                    {
                        Respond(response,
                            400,
                            ApiStatus.Failed,
                            "This configuration was written by a newer driver. Update the driver before saving it.");
                        return;
                    }

                    // The reply carries whatever ApplyConfig returns, not the incoming object as
                    // sent.
                    Respond(response, 200, ApiStatus.Success, _host.ApplyConfig(incoming));
                    return;
                }

                Respond(response, 200, ApiStatus.Success, _host.CurrentConfig);
            });
        }

        private void HandleRegenerateToken(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () => Respond(response, 200, ApiStatus.Success, new { token = _host.RegenerateWebhookToken() }));
        }

        private void HandleTestRequest(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                var action = Deserialize<OutboundAction>(request);

                // An empty body, JSON null, or an action without a target all get the same 400, so
                // RunTestAction is only called with a destination.
                if (action == null || !action.HasTarget)
                {
                    Respond(response, 400, ApiStatus.Failed, "The request had nowhere to send to — a URL, or a host and port.");
                    return;
                }

                Respond(response, 200, ApiStatus.Success, _host.RunTestAction(action));
            });
        }

        internal static void Guard(IHttpCwsResponse response, Action body)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested inner exceptions, so the client sees the
                // innermost message rather than a wrapper's.
                Respond(response, 500, ApiStatus.InternalServerError, ex.GetBaseException().Message);
            }
        }

        private static T Deserialize<T>(IHttpCwsRequest request) where T : class
        {
            var contents = request.GetContents();

            return string.IsNullOrEmpty(contents) ? null : JsonConvert.DeserializeObject<T>(contents);
        }

        internal static void Respond(IHttpCwsResponse response, int status, ApiStatus apiStatus, object data)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            response.SetContent(JsonConvert.SerializeObject(new JsendResponse { Status = apiStatus, Data = data }));
        }
    }
}
