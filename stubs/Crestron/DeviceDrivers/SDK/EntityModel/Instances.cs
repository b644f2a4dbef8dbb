// Stand-in for the Crestron Home driver SDK (not available here): commands, events and properties added at run time.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A command the host can run.</summary>
    public abstract class CommandInstance
    {
        /// <summary>Holds the command's description.</summary>
        protected CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata, string[] parameterOrder)
        {
            Id = id;
            Definition = definition;
            Metadata = metadata;
            ParameterOrder = parameterOrder;
        }

        /// <summary>The command's id.</summary>
        public string Id { get; }
        /// <summary>What the command takes.</summary>
        public DriverEntityCommandDefinition Definition { get; }
        /// <summary>How the command is offered.</summary>
        public DriverEntityCommandMetadata Metadata { get; }
        /// <summary>The parameter names in call order.</summary>
        public string[] ParameterOrder { get; }

        /// <summary>Runs the command on instance and reports the outcome through resultCallback.</summary>
        public abstract void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback);
    }

    /// <summary>An event the host can subscribe to.</summary>
    public abstract class EventInstance
    {
        /// <summary>Holds the event's description.</summary>
        protected EventInstance(DriverEntityEventDefinition definition, DriverEntityEventMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        /// <summary>What the event carries.</summary>
        public DriverEntityEventDefinition Definition { get; }
        /// <summary>How the event is offered.</summary>
        public DriverEntityEventMetadata Metadata { get; }

        /// <summary>Sends every raise to eventHandler; returns the action that stops it.</summary>
        public abstract Action Subscribe(object instance, Action<DriverEntityEvent> eventHandler, EntityTypeLookup typeLookup);
    }

    /// <summary>A property the host can read.</summary>
    public abstract class PropertyInstance
    {
        /// <summary>The property's current value.</summary>
        public abstract DriverEntityValue GetValue(object instance);
    }

    /// <summary>Runs the command named by the "command" argument; the extension UI's buttons send it.</summary>
    public class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly string _argument;
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        /// <summary>Looks commands up through getCommand.</summary>
        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : this("extension:doCommand", "command", getCommand, logger)
        {
        }

        /// <summary>An executor whose target command is named by the argument called argument.</summary>
        protected ExtensionDoCommandExecutor(string id, string argument, Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base(id, null, new DriverEntityCommandMetadata(false, true), new[] { argument })
        {
            _argument = argument;
            _getCommand = getCommand;
            _logger = logger;
        }

        /// <summary>Runs the named command with the same arguments; Failure when there is none.</summary>
        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
        {
            DriverEntityValue name;
            var id = args != null && args.TryGetValue(_argument, out name) ? name.ToString() : null;
            var command = string.IsNullOrEmpty(id) ? null : _getCommand(id);
            if (command == null)
            {
                _logger?.Print("No command '" + id + "'.");
                resultCallback?.Invoke(DriverEntityCommandResult.Failure);
                return;
            }

            command.Execute(instance, args, typeLookup, resultCallback);
        }
    }

    /// <summary>Sets the property named by the "property" argument: runs the command of that id with the arguments ("value" among them).</summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionDoCommandExecutor
    {
        /// <summary>Looks commands up through getCommand.</summary>
        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("extension:setPropertyValue", "property", getCommand, logger)
        {
        }
    }

    /// <summary>Serves the UI definition file's text, read when asked.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _path;
        private readonly DriverLogger _logger;

        /// <summary>Serves the file at path.</summary>
        public UiDefinitionProperty(string path, DriverLogger logger)
        {
            _path = path;
            _logger = logger;
        }

        /// <summary>The file's text; empty when it is missing.</summary>
        public override DriverEntityValue GetValue(object instance)
        {
            if (!File.Exists(_path))
            {
                _logger?.Print("No UI definition at " + _path + ".");
                return new DriverEntityValue(string.Empty);
            }

            return new DriverEntityValue(File.ReadAllText(_path));
        }
    }
}
