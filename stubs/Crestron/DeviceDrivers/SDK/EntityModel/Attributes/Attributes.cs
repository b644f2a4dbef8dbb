// Stand-in for the Crestron Home driver SDK (not available here): the attributes a driver marks its surface with.
using System;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>Marks a method as a command.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        /// <summary>The command's id.</summary>
        public string Id { get; set; }
    }

    /// <summary>Describes a command parameter.</summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        /// <summary>The lowest value allowed.</summary>
        public long RangeMinimum { get; set; }
        /// <summary>The highest value allowed.</summary>
        public long RangeMaximum { get; set; }
    }

    /// <summary>Marks an event as an entity event.</summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventAttribute : Attribute
    {
        /// <summary>The event's id.</summary>
        public string Id { get; set; }
        /// <summary>The event's name.</summary>
        public string FriendlyName { get; set; }
    }

    /// <summary>Marks a property as an entity property.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        /// <summary>The property's id.</summary>
        public string Id { get; set; }
    }

    /// <summary>How a command is offered.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        /// <summary>Whether sequences can run the command.</summary>
        public bool Programmable { get; set; }
    }

    /// <summary>How an event is offered.</summary>
    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventMetadataAttribute : Attribute
    {
        /// <summary>Whether the event can start a sequence.</summary>
        public bool Programmable { get; set; }
    }

    /// <summary>How a property is offered.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        /// <summary>Whether the extension UI binds to the property.</summary>
        public bool ExtensionUiProperty { get; set; }
    }

    /// <summary>Names a class as an entity data type.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        /// <summary>The data type's id.</summary>
        public string Id { get; set; }
    }
}
