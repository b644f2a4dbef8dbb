// Stand-in for the Crestron Home driver SDK (not available here): the entity model's definitions, events and results.
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>A text shown to users, with an optional localisation key.</summary>
    public class DriverEntityLocalizedString
    {
        /// <summary>Holds the text and key.</summary>
        public DriverEntityLocalizedString(string text, string key)
        {
            Text = text;
            Key = key;
        }

        /// <summary>The default text.</summary>
        public string Text { get; }
        /// <summary>The localisation key.</summary>
        public string Key { get; }
    }

    /// <summary>One property of an event's value.</summary>
    public class DriverEntityPropertyDefinition
    {
    }

    /// <summary>One command parameter.</summary>
    public class DriverEntityParameterDefinition
    {
    }

    /// <summary>What an event carries and its name.</summary>
    public class DriverEntityEventDefinition
    {
        /// <summary>Holds the definition.</summary>
        public DriverEntityEventDefinition(IDictionary<string, DriverEntityPropertyDefinition> properties, DriverEntityLocalizedString friendlyName)
        {
            Properties = properties;
            FriendlyName = friendlyName;
        }

        /// <summary>The properties of the event's value.</summary>
        public IDictionary<string, DriverEntityPropertyDefinition> Properties { get; }
        /// <summary>The event's name.</summary>
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    /// <summary>How an event is offered to programmers.</summary>
    public class DriverEntityEventMetadata
    {
        /// <summary>Holds the metadata.</summary>
        public DriverEntityEventMetadata(bool programmable, string[] tags)
        {
            Programmable = programmable;
            Tags = tags;
        }

        /// <summary>Whether the event can start a sequence.</summary>
        public bool Programmable { get; }
        /// <summary>The event's tags.</summary>
        public string[] Tags { get; }
    }

    /// <summary>What a command takes and returns, and its name.</summary>
    public class DriverEntityCommandDefinition
    {
        /// <summary>Holds the definition.</summary>
        public DriverEntityCommandDefinition(IDictionary<string, DriverEntityParameterDefinition> parameters,
            string resultTypeId, DriverEntityLocalizedString description, DriverEntityLocalizedString friendlyName)
        {
            Parameters = parameters;
            ResultTypeId = resultTypeId;
            Description = description;
            FriendlyName = friendlyName;
        }

        /// <summary>The parameters by name.</summary>
        public IDictionary<string, DriverEntityParameterDefinition> Parameters { get; }
        /// <summary>The result's data type id, or null.</summary>
        public string ResultTypeId { get; }
        /// <summary>The description, or null.</summary>
        public DriverEntityLocalizedString Description { get; }
        /// <summary>The command's name.</summary>
        public DriverEntityLocalizedString FriendlyName { get; }
    }

    /// <summary>How a command is offered to programmers.</summary>
    public class DriverEntityCommandMetadata
    {
        /// <summary>Holds the metadata.</summary>
        public DriverEntityCommandMetadata(bool programmable, bool hidden)
        {
            Programmable = programmable;
            Hidden = hidden;
        }

        /// <summary>Whether sequences can run the command.</summary>
        public bool Programmable { get; }
        /// <summary>Whether the command is hidden from users.</summary>
        public bool Hidden { get; }
    }

    /// <summary>One raised event.</summary>
    public class DriverEntityEvent
    {
        /// <summary>Holds the event.</summary>
        public DriverEntityEvent(string id, DriverEntityValue? value)
        {
            Id = id;
            Value = value;
        }

        /// <summary>The event's id.</summary>
        public string Id { get; }
        /// <summary>The event's value, if any.</summary>
        public DriverEntityValue? Value { get; }
    }

    /// <summary>The outcome of a command.</summary>
    public sealed class DriverEntityCommandResult
    {
        /// <summary>The command ran.</summary>
        public static readonly DriverEntityCommandResult Completed = new DriverEntityCommandResult(true);
        /// <summary>The command did not run, or threw.</summary>
        public static readonly DriverEntityCommandResult Failure = new DriverEntityCommandResult(false);

        private DriverEntityCommandResult(bool succeeded)
        {
            Succeeded = succeeded;
        }

        /// <summary>Whether the command ran.</summary>
        public bool Succeeded { get; }

        /// <summary>"Completed" or "Failure".</summary>
        public override string ToString() => Succeeded ? "Completed" : "Failure";
    }

    /// <summary>The host's catalogue of data types; the stand-in has none.</summary>
    public class EntityTypeLookup
    {
    }
}
