using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;

namespace Sellevan.Chome.UiDynamic
{
    /// <summary>
    /// The value received from a webhook set via the REST API.
    /// </summary>
    [EntityDataType(Id = "uiDynamic:Webhook")]
    public class WebhookArgs : EventArgs
    {
        /// <summary>
        /// The webhook name.
        /// </summary>
        [EntityProperty(Id = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The webhook value.
        /// </summary>
        [EntityProperty(Id = "value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Entry point class. It defines no events.
    /// </summary>
    public class UiDynamicEntryPoint : DriverAssemblyEntryPoint
    {
        /// <summary>
        /// Method for creating a driver controller instance.
        /// </summary>
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            // Resources are resolved against this entry point's type, so they come from this
            // driver's own assembly.
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(UiDynamicEntryPoint));

            // The entity is built first because the runtime and controller below both take their
            // id and configuration controller from it.
            var uiDynamicEntity = new UiDynamicEntity(args, resources);

            // One entity serves as both the device the runtime drives and its configuration
            // source, under the entity's own controller id.
            var driverRuntime = new ConfigurableDriverEntity(
                uiDynamicEntity.ControllerId,
                uiDynamicEntity,
                uiDynamicEntity.ConfigurationController);

            // The driver framework calls this dispatching controller, and it forwards into the
            // configurable runtime.
            return new DispatchingDeviceController(driverRuntime, args, null);
        }
    }
}
