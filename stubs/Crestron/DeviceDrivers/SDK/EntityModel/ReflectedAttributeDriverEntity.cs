// Stand-in for the Crestron Home driver SDK (not available here): the entity base that finds a driver's surface by reflection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A driver entity whose [EntityCommand] methods and [EntityEvent] events are found by reflection.</summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, CommandInstance> _commands = new Dictionary<string, CommandInstance>();
        private readonly Dictionary<string, Action> _unsubscribes = new Dictionary<string, Action>();
        private readonly Dictionary<string, PropertyInstance> _properties = new Dictionary<string, PropertyInstance>();
        private readonly List<string> _reflectedEvents = new List<string>();

        /// <summary>Reflects over the subclass and hooks its events.</summary>
        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            foreach (var method in GetType().GetMethods())
            {
                var command = method.GetCustomAttribute<EntityCommandAttribute>();
                if (command != null)
                {
                    _commands[command.Id] = new ReflectedCommand(command.Id, method);
                }
            }

            // What the handlers relay reaches the host once it has hooked EventRaisedToHost.
            foreach (var info in GetType().GetEvents())
            {
                var evt = info.GetCustomAttribute<EntityEventAttribute>();
                if (evt != null)
                {
                    _reflectedEvents.Add(evt.Id);
                    info.AddEventHandler(this, info.EventHandlerType == typeof(EventHandler)
                        ? new EventHandler((s, a) => Relay(evt.Id, a))
                        : (Delegate)typeof(ReflectedAttributeDriverEntity).GetMethod(nameof(HandlerFor), BindingFlags.NonPublic | BindingFlags.Instance)
                            .MakeGenericMethod(info.EventHandlerType.GetGenericArguments()[0]).Invoke(this, new object[] { evt.Id }));
                }
            }
        }

        /// <summary>Raised with an event id and its plain value; the host's hook.</summary>
        internal event Action<string, object> EventRaisedToHost;

        /// <summary>Raised with a property id and its plain value; the host's hook.</summary>
        internal event Action<string, object> PropertyChangedToHost;

        /// <summary>Raised when the entity's commands or events change; the host's hook.</summary>
        internal event Action DefinitionChangedToHost;

        /// <summary>The ids of every command and event the entity offers now.</summary>
        internal IList<string> DefinitionIds()
        {
            lock (_gate)
            {
                return _commands.Keys.Concat(_reflectedEvents).Concat(_unsubscribes.Keys).ToList();
            }
        }

        /// <summary>The entity's controller id.</summary>
        public string ControllerId { get; }

        /// <summary>A command by id, reflected or added; null when none.</summary>
        public CommandInstance GetCommand(string id)
        {
            lock (_gate)
            {
                CommandInstance command;
                return id != null && _commands.TryGetValue(id, out command) ? command : null;
            }
        }

        /// <summary>Adds a command. The host runs every command on this entity, so instance is not kept.</summary>
        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_gate)
            {
                _commands[id] = command;
            }
        }

        /// <summary>Removes a command.</summary>
        protected void RemoveCommand(string id)
        {
            lock (_gate)
            {
                _commands.Remove(id);
            }
        }

        /// <summary>Adds an event, relaying its raises to the host.</summary>
        protected void AddEvent(object instance, string id, EventInstance evt)
        {
            RemoveEvent(id);
            var unsubscribe = evt.Subscribe(instance, e => Relay(id, e.Value.HasValue ? e.Value.Value.Value : null), new EntityTypeLookup());
            lock (_gate)
            {
                _unsubscribes[id] = unsubscribe;
            }
        }

        /// <summary>Unsubscribes and removes an event.</summary>
        protected void RemoveEvent(string id)
        {
            Action unsubscribe;
            lock (_gate)
            {
                if (_unsubscribes.TryGetValue(id, out unsubscribe))
                {
                    _unsubscribes.Remove(id);
                }
            }

            unsubscribe?.Invoke();
        }

        /// <summary>Adds a property.</summary>
        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_gate)
            {
                _properties[id] = property;
            }
        }

        /// <summary>Tells the host a property changed.</summary>
        protected void NotifyPropertyChanged(string id, DriverEntityValue value) => PropertyChangedToHost?.Invoke(id, value.Value);

        /// <summary>Tells the host the surface changed, so it reads the definition again.</summary>
        protected void RaiseDefinitionChangedEvent() => DefinitionChangedToHost?.Invoke();

        /// <summary>Unsubscribes every added event.</summary>
        public virtual void Dispose()
        {
            List<string> ids;
            lock (_gate)
            {
                ids = _unsubscribes.Keys.ToList();
            }

            ids.ForEach(RemoveEvent);
        }

        private EventHandler<T> HandlerFor<T>(string id) => (s, a) => Relay(id, a);

        private void Relay(string id, object value) => EventRaisedToHost?.Invoke(id, ReferenceEquals(value, EventArgs.Empty) ? null : value);

        /// <summary>A public method run with its arguments converted by name.</summary>
        private sealed class ReflectedCommand : CommandInstance
        {
            private readonly MethodInfo _method;

            public ReflectedCommand(string id, MethodInfo method)
                : base(id, null, new DriverEntityCommandMetadata(method.GetCustomAttribute<EntityCommandMetadataAttribute>()?.Programmable ?? false, false),
                    method.GetParameters().Select(p => p.Name).ToArray())
            {
                _method = method;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup typeLookup, Action<DriverEntityCommandResult> resultCallback)
            {
                var result = DriverEntityCommandResult.Completed;
                try
                {
                    _method.Invoke(instance, _method.GetParameters().Select(p => Convert(args, p)).ToArray());
                }
                catch (Exception)
                {
                    // A bad argument or a throwing method (wrapped in TargetInvocationException) fails the command.
                    result = DriverEntityCommandResult.Failure;
                }

                resultCallback?.Invoke(result);
            }

            private static object Convert(IDictionary<string, DriverEntityValue> args, ParameterInfo parameter)
            {
                DriverEntityValue value;
                var given = args != null && args.TryGetValue(parameter.Name, out value) ? value.Value : null;
                if (given == null)
                {
                    return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
                }

                return System.Convert.ChangeType(given, parameter.ParameterType, CultureInfo.InvariantCulture);
            }
        }
    }
}
