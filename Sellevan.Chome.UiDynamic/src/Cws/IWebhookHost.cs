using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Cws
{
    /// <summary>
    /// What the webhook receiver needs from the driver: the current token, the elements to act on,
    /// and a record of what arrived.
    /// </summary>
    public interface IWebhookHost
    {
        /// <summary>
        /// The current webhook token. The configuration API's regenerate-token endpoint issues a
        /// new one.
        /// </summary>
        string WebhookToken { get; }

        ElementSet Elements { get; }

        ActivityLog Activity { get; }

        /// <summary>The instance's CWS path.</summary>
        string InstanceCwsPath { get; }

        /// <summary>
        /// Applies a decoded directive.
        /// </summary>
        void ApplyWebhook(WebhookRequest request);
    }
}
