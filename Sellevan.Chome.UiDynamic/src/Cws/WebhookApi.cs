/*
 * Turns an inbound "hook" request into a WebhookRequest and passes it to the host. The constructor
 * registers HandleHook under the given route prefix, and each call runs inside ConfigApi.Guard.
 * The handler logs the action and element, checks the token, and matches the action name. It then
 * takes one of two paths: Fire and SetVariable need a name, while every other action needs an
 * existing element and, for SetState or SetDisplay, a state that element can find. Each rejection
 * sends one JSend failure and returns without calling ApplyWebhook, so the host only sees fully
 * decoded requests.
 */
using System;
using Sellevan.Crestron.Cws;
using Sellevan.Cws;
using Sellevan.Cws.Interfaces;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Cws
{
    /// <summary>
    /// Receives inbound webhooks on the "hook" route, checks the token, decodes the query string
    /// into a <see cref="WebhookRequest"/> and hands it to the driver. Replies are JSend, as in
    /// <see cref="ConfigApi"/>.
    /// </summary>
    public class WebhookApi
    {
        private readonly IWebhookHost _host;

        /// <summary>Registers the hook route on the controller.</summary>
        public WebhookApi(CwsController controller, IWebhookHost host, string routePrefix)
        {
            _host = host;
            controller.RegisterHandler(routePrefix + "hook", HandleHook);
        }

        private void HandleHook(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            ConfigApi.Guard(response, () =>
            {
                var query = request.QueryString;
                var actionText = query["action"];
                var elementText = query["element"];

                // The token is left out so the activity log never exposes it.
                _host.Activity.Add("Webhook in: action=" + actionText + " element=" + elementText);

                // The log line is written before this check, so requests with a wrong token still
                // appear in the activity log. The comparison is ordinal, so the token is
                // case-sensitive.
                if (!string.Equals(query["token"], _host.WebhookToken, StringComparison.Ordinal))
                {
                    ConfigApi.Respond(response, 401, ApiStatus.Failed, "The webhook token is wrong.");
                    return;
                }

                // Only a name matches: Enum.TryParse would also accept numbers and comma lists.
                var actionName = Array.Find(Enum.GetNames(typeof(WebhookAction)),
                    n => string.Equals(n, actionText, StringComparison.OrdinalIgnoreCase));
                if (actionName == null)
                {
                    ConfigApi.Respond(response, 400, ApiStatus.Failed, "Unknown or missing action.");
                    return;
                }

                // The name passed here comes from Enum.GetNames, so a query such as "setstate" has
                // already been matched to "SetState" and parses without error.
                var action = (WebhookAction)Enum.Parse(typeof(WebhookAction), actionName);

                var decoded = new WebhookRequest { Action = action };

                if (action == WebhookAction.Fire || action == WebhookAction.SetVariable)
                {
                    var name = query["name"];
                    if (string.IsNullOrEmpty(name))
                    {
                        ConfigApi.Respond(response, 400, ApiStatus.Failed, "The name is missing.");
                        return;
                    }

                    // Both actions read the same name parameter, so it is stored as the event name
                    // and as the variable name whatever the action.
                    decoded.EventName = name;
                    decoded.VariableName = name;
                    decoded.VariableValue = query["value"];
                }
                else
                {
                    // A missing or non-numeric element, such as "abc", gets a 400 here. A number
                    // with no matching element, such as 7 in a set holding 1 to 3, passes and gets
                    // the 404 below.
                    if (!int.TryParse(elementText, out var index))
                    {
                        ConfigApi.Respond(response, 400, ApiStatus.Failed, "The element index is missing.");
                        return;
                    }

                    decoded.Element = _host.Elements.ByIndex(index);
                    if (decoded.Element == null)
                    {
                        ConfigApi.Respond(response, 404, ApiStatus.Failed, "No element " + index + ".");
                        return;
                    }

                    if (action == WebhookAction.SetState || action == WebhookAction.SetDisplay)
                    {
                        // FindState gets the raw state text. A null result means the element
                        // matched nothing, which gives a 400. Otherwise its value becomes the
                        // StateIndex.
                        var state = decoded.Element.FindState(query["state"]);
                        if (state == null)
                        {
                            ConfigApi.Respond(response, 400, ApiStatus.Failed, "Unknown or missing state.");
                            return;
                        }

                        decoded.StateIndex = state.Value;
                    }
                }

                _host.ApplyWebhook(decoded);
                // The reply echoes the enum's own spelling of the action, not the text the caller
                // sent.
                ConfigApi.Respond(response, 200, ApiStatus.Success, new { accepted = action.ToString() });
            });
        }
    }
}
