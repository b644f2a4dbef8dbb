// Stand-in for the Crestron Home driver SDK (not available here): data-driven configuration (the setup steps' values).
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>The errors of a configuration pass.</summary>
    public class ConfigurationItemErrors
    {
        /// <summary>Holds the errors.</summary>
        public ConfigurationItemErrors(IDictionary<string, string> itemErrors, string generalError)
        {
            ItemErrors = itemErrors;
            GeneralError = generalError;
        }

        /// <summary>Errors by item id.</summary>
        public IDictionary<string, string> ItemErrors { get; }
        /// <summary>An error for the whole step, or null.</summary>
        public string GeneralError { get; }
    }

    /// <summary>What a configuration controller is built with.</summary>
    public class DataDrivenConfigurationControllerArgs
    {
        /// <summary>The controller id the configuration belongs to.</summary>
        public string ControllerId { get; private set; }

        /// <summary>The arguments for one controller of a driver.</summary>
        public static DataDrivenConfigurationControllerArgs FromResources(DriverControllerCreationArgs args, DriverImplementationResources resources, string controllerId)
            => new DataDrivenConfigurationControllerArgs { ControllerId = controllerId };
    }

    /// <summary>Applies configuration passes and pushes values back to the host.</summary>
    public abstract class DataDrivenConfigurationController
    {
        /// <summary>Holds the controller id.</summary>
        protected DataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args)
        {
            ControllerId = args?.ControllerId;
        }

        /// <summary>Raised with the values a driver pushes; the host's hook.</summary>
        internal event Action<IDictionary<string, DriverEntityValue?>> ValuesChangedToHost;

        /// <summary>The direction of a pass.</summary>
        public enum ApplyConfigurationAction
        {
            /// <summary>Forward, as the user steps through.</summary>
            ApplyConfiguration,
            /// <summary>Back, re-applying saved values.</summary>
            ReverseApplyConfiguration
        }

        /// <summary>The controller id.</summary>
        public string ControllerId { get; }

        /// <summary>Pushes values to the host.</summary>
        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values) => ValuesChangedToHost?.Invoke(values);

        /// <summary>Runs one pass; null when it succeeded.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    /// <summary>A configuration controller whose passes run a delegate.</summary>
    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;
        private readonly Action _beforeApply;
        private readonly Action _afterApply;

        /// <summary>Runs apply for each pass, between the optional beforeApply and afterApply.</summary>
        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            Action beforeApply, Action afterApply)
            : base(args)
        {
            _apply = apply;
            _beforeApply = beforeApply;
            _afterApply = afterApply;
        }

        /// <inheritdoc />
        public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            _beforeApply?.Invoke();
            var errors = _apply(action, stepId, values);
            _afterApply?.Invoke();
            return errors;
        }
    }

    /// <summary>An entity with its configuration, as the host drives it.</summary>
    public class ConfigurableDriverEntity
    {
        /// <summary>Holds the parts.</summary>
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            ControllerId = controllerId;
            Entity = entity;
            Configuration = configuration;
        }

        /// <summary>The controller id.</summary>
        public string ControllerId { get; }
        /// <summary>The driver's entity.</summary>
        public ReflectedAttributeDriverEntity Entity { get; }
        /// <summary>The entity's configuration.</summary>
        public DataDrivenConfigurationController Configuration { get; }
    }
}
