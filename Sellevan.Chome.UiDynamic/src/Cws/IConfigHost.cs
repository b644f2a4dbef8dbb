using Sellevan.Cws.Interfaces;
using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Http;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Cws
{
    /// <summary>
    /// What the configuration API needs from the driver.
    /// </summary>
    public interface IConfigHost
    {
        string DriverVersion { get; }

        UiDynamicConfig CurrentConfig { get; }

        /// <summary>
        /// Replaces the configuration.
        /// </summary>
        UiDynamicConfig ApplyConfig(UiDynamicConfig incoming);

        string RegenerateWebhookToken();

        ActionResult RunTestAction(OutboundAction action);
    }
}
