// Stand-in for the Crestron Home driver SDK (not available here): the host's side — entry point, creation arguments and the loaded driver's handle.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host gives a driver it loads.</summary>
    public class DriverControllerCreationArgs
    {
        /// <summary>The driver instance's id.</summary>
        public string DriverId { get; set; }
        /// <summary>The folder the driver keeps its data in.</summary>
        public string DriverDataDirectoryPath { get; set; }
    }

    /// <summary>The SDK's console logger.</summary>
    public class DriverLogger
    {
        private readonly string _name;

        /// <summary>Prints under name.</summary>
        public DriverLogger(string name)
        {
            _name = name;
        }

        /// <summary>Prints one line to the console.</summary>
        public void Print(string message) => CrestronConsole.PrintLine("[" + _name + "] " + message);
    }

    /// <summary>The resources of a driver's assembly.</summary>
    public class DriverImplementationResources
    {
        /// <summary>The logger for start-up.</summary>
        public DriverLogger InitLogger { get; private set; }
        /// <summary>The logger for running.</summary>
        public DriverLogger Logger { get; private set; }

        /// <summary>The resources of the driver whose entry point is entryPointType.</summary>
        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPointType)
            => new DriverImplementationResources { InitLogger = new DriverLogger(entryPointType.Name + " init"), Logger = new DriverLogger(entryPointType.Name) };
    }

    /// <summary>An event or property change as the host sees it.</summary>
    public class DriverHostEventArgs : EventArgs
    {
        /// <summary>The event or property id.</summary>
        public string Id { get; set; }
        /// <summary>The plain value, or null.</summary>
        public object Value { get; set; }
    }

    /// <summary>The host's handle on a loaded driver.</summary>
    public abstract class DriverController : IDisposable
    {
        /// <summary>Every event the driver raises.</summary>
        public event EventHandler<DriverHostEventArgs> EventRaised;

        /// <summary>Every property change and configuration value the driver pushes.</summary>
        public event EventHandler<DriverHostEventArgs> PropertyChanged;

        /// <summary>Raised when the driver's commands or events change.</summary>
        public event EventHandler DefinitionChanged;

        /// <summary>The ids of every command and event the driver offers now.</summary>
        public abstract IList<string> Definition { get; }

        /// <summary>Runs a command by id with named values; Failure for an unknown command or a throw.</summary>
        public abstract DriverEntityCommandResult RunCommand(string commandId, IDictionary<string, string> values);

        /// <summary>Runs one configuration pass; null when it succeeded.</summary>
        public abstract ConfigurationItemErrors RunConfiguration(string stepId, bool reverse, IDictionary<string, string> values);

        /// <summary>Unloads the driver.</summary>
        public abstract void Dispose();

        /// <summary>Raises DefinitionChanged.</summary>
        protected void OnDefinitionChanged() => DefinitionChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Raises EventRaised.</summary>
        protected void OnEventRaised(string id, object value) => EventRaised?.Invoke(this, new DriverHostEventArgs { Id = id, Value = value });

        /// <summary>Raises PropertyChanged.</summary>
        protected void OnPropertyChanged(string id, object value) => PropertyChanged?.Invoke(this, new DriverHostEventArgs { Id = id, Value = value });
    }

    /// <summary>A driver assembly's entry point.</summary>
    public abstract class DriverAssemblyEntryPoint
    {
        /// <summary>Loads one driver instance.</summary>
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>Dispatches the host's calls into a configurable entity.</summary>
    public class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _runtime;

        /// <summary>Hooks the entity's events and properties and the configuration's values.</summary>
        public DispatchingDeviceController(ConfigurableDriverEntity runtime, DriverControllerCreationArgs args, object options)
        {
            _runtime = runtime;
            _runtime.Entity.EventRaisedToHost += OnEventRaised;
            _runtime.Entity.PropertyChangedToHost += OnPropertyChanged;
            _runtime.Entity.DefinitionChangedToHost += OnDefinitionChanged;
            _runtime.Configuration.ValuesChangedToHost += OnValuesChanged;
        }

        /// <inheritdoc />
        public override IList<string> Definition => _runtime.Entity.DefinitionIds();

        /// <inheritdoc />
        public override DriverEntityCommandResult RunCommand(string commandId, IDictionary<string, string> values)
        {
            var command = _runtime.Entity.GetCommand(commandId);
            if (command == null)
            {
                return DriverEntityCommandResult.Failure;
            }

            // The commands here report through their callback before Execute returns; no report is a Failure.
            var result = DriverEntityCommandResult.Failure;
            try
            {
                var args = (values ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => new DriverEntityValue(p.Value));
                command.Execute(_runtime.Entity, args, new EntityTypeLookup(), r => result = r);
            }
            catch (Exception)
            {
                result = DriverEntityCommandResult.Failure;
            }

            return result;
        }

        /// <inheritdoc />
        public override ConfigurationItemErrors RunConfiguration(string stepId, bool reverse, IDictionary<string, string> values)
        {
            var items = (values ?? new Dictionary<string, string>()).ToDictionary(p => p.Key, p => (DriverEntityValue?)new DriverEntityValue(p.Value));
            return _runtime.Configuration.ApplyConfiguration(reverse
                ? DataDrivenConfigurationController.ApplyConfigurationAction.ReverseApplyConfiguration
                : DataDrivenConfigurationController.ApplyConfigurationAction.ApplyConfiguration, stepId, items);
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _runtime.Entity.EventRaisedToHost -= OnEventRaised;
            _runtime.Entity.PropertyChangedToHost -= OnPropertyChanged;
            _runtime.Entity.DefinitionChangedToHost -= OnDefinitionChanged;
            _runtime.Configuration.ValuesChangedToHost -= OnValuesChanged;
            _runtime.Entity.Dispose();
        }

        private void OnValuesChanged(IDictionary<string, DriverEntityValue?> values)
        {
            foreach (var pair in values)
            {
                OnPropertyChanged(pair.Key, pair.Value?.Value);
            }
        }
    }
}
