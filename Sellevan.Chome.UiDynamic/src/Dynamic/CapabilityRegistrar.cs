/*
 * Keeps the driver's Dynamic Events and Dynamic Commands matched to the configured elements. Sync
 * turns the elements into two desired maps, one for events and one for commands, each keyed by id.
 * It then reconciles each map against the registrations it already holds: ids that vanished or
 * whose friendly name changed are removed from the host, and missing ids are added as fresh
 * instances. The host hears RaiseDefinitionChanged only when something was added or removed.
 * DynamicEvent forwards Raise to the one handler subscribed to it, and DynamicCommand runs a
 * callback and reports completion or failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Sellevan.Chome.UiDynamic.Ui;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.Chome.UiDynamic.Dynamic
{
    /// <summary>
    /// A Dynamic Event, a typed event the driver raises.
    /// </summary>
    public sealed class DynamicEvent : EventInstance
    {
        /// <summary>
        /// Holds one handler at a time; null means no subscriber, and Raise then drops the event.
        /// </summary>
        private Action<DriverEntityEvent> _sink;

        /// <summary>
        /// Built with an empty property map, so the event declares no payload fields. Id is kept
        /// separately because Raise needs it to label each DriverEntityEvent.
        /// </summary>
        public DynamicEvent(string id, string friendlyName)
            : base(new DriverEntityEventDefinition(
                       new Dictionary<string, DriverEntityPropertyDefinition>(),
                       new DriverEntityLocalizedString(friendlyName, null)),
                   new DriverEntityEventMetadata(true, new string[0]))
        {
            Id = id;
        }

        public string Id { get; }

        /// <summary>
        /// A later Subscribe replaces the earlier handler rather than adding to it. The returned
        /// unsubscribe action clears the field, whichever handler is current by then.
        /// </summary>
        public override Action Subscribe(
            object instance,
            Action<DriverEntityEvent> eventHandler,
            EntityTypeLookup typeLookup)
        {
            _sink = eventHandler;

            return () => _sink = null;
        }

        /// <summary>Raises the event. Dropped when nothing is subscribed to it.</summary>
        public void Raise(DriverEntityValue? value = null)
        {
            // The value defaults to null, so a plain Raise() sends an event with no value.
            _sink?.Invoke(new DriverEntityEvent(Id, value));
        }
    }

    /// <summary>
    /// A Dynamic Command, an action that can be run on this driver.
    /// </summary>
    public sealed class DynamicCommand : CommandInstance
    {
        private readonly Action _action;

        public DynamicCommand(string id, string friendlyName, Action action, bool programmable = true)
            : base(id,
                   new DriverEntityCommandDefinition(
                       new Dictionary<string, DriverEntityParameterDefinition>(),
                       null,
                       null,
                       new DriverEntityLocalizedString(friendlyName, null)),
                   new DriverEntityCommandMetadata(programmable, false),
                   new string[0])
        {
            _action = action;
        }

        /// <summary>
        /// The args dictionary is not read; the command runs the same captured action on every
        /// call.
        /// </summary>
        public override void Execute(
            object instance,
            IDictionary<string, DriverEntityValue> args,
            EntityTypeLookup typeLookup,
            Action<DriverEntityCommandResult> resultCallback)
        {
            try
            {
                _action?.Invoke();

                if (resultCallback != null)
                {
                    resultCallback(DriverEntityCommandResult.Completed);
                }
            }
            catch (Exception)
            {
                // Any exception is swallowed and reported as Failure; with no callback, the
                // failure goes unreported.
                if (resultCallback != null)
                {
                    resultCallback(DriverEntityCommandResult.Failure);
                }
            }
        }
    }

    /// <summary>
    /// Builds the driver's Dynamic Events and Dynamic Commands out of the configured elements, and
    /// keeps them in step as elements come and go or are renamed.
    ///
    /// <para>Every element raises a pressed event, and each of its states gets two more: one for
    /// entering the state and one for passing through it.</para>
    ///
    /// <para>Every element also gets a single command that presses it.</para>
    /// </summary>
    public class CapabilityRegistrar
    {
        /// <summary>
        /// The slice of the driver that registration drives.
        /// </summary>
        public interface IHost
        {
            void AddEntityEvent(string id, DynamicEvent instance);
            void RemoveEntityEvent(string id);
            void AddEntityCommand(string id, DynamicCommand instance);
            void RemoveEntityCommand(string id);
            void RaiseDefinitionChanged();
            void Log(string message);
        }

        private readonly IHost _host;
        private readonly Action<int> _press;
        /// <summary>
        /// Keyed by event id. The stored friendly name is what ReconcileEvents compares to detect a
        /// rename.
        /// </summary>
        private readonly Dictionary<string, Registration<DynamicEvent>> _events
            = new Dictionary<string, Registration<DynamicEvent>>();
        private readonly Dictionary<string, Registration<DynamicCommand>> _commands
            = new Dictionary<string, Registration<DynamicCommand>>();

        /// <summary>
        /// The press callback receives the element index that each press command was built around.
        /// </summary>
        public CapabilityRegistrar(IHost host, Action<int> press)
        {
            _host = host;
            _press = press;
        }

        /// <summary>
        /// Brings the registered events and commands into line with <paramref name="elements"/>.
        /// </summary>
        public void Sync(IEnumerable<Element> elements)
        {
            // The elements are enumerated twice, once per desired map. A lazy sequence is
            // therefore evaluated twice and should yield the same items both times for the two
            // maps to agree.
            bool changed = false;

            var desiredEvents = DesiredEvents(elements);
            var desiredCommands = DesiredCommands(elements);

            changed |= ReconcileEvents(desiredEvents);
            changed |= ReconcileCommands(desiredCommands);

            if (changed)
            {
                // Skipped when nothing changed, so a repeated Sync with the same elements produces
                // no definition-change notice and no log line.
                _host.RaiseDefinitionChanged();

                _host.Log("Programming surface synced: "
                          + _events.Count + " events, "
                          + _commands.Count + " commands across the configured elements.");
            }
        }

        /// <summary>
        /// Raises a registered event. A no-op for an id that isn't registered.
        /// </summary>
        public void Raise(string eventId)
        {
            // TryGetValue throws on a null id, which EventId returns for an unrecognised kind.
            if (_events.TryGetValue(eventId, out var registration))
            {
                registration.Instance.Raise();
            }
        }

        /// <summary>
        /// Generates the id of a Dynamic Event from its element, kind and state.
        /// </summary>
        public static string EventId(Element element, ElementEventKind kind, int stateIndex)
        {
            // For an element with Id 7, Pressed gives "evt_7_pressed", EnterState with state 2
            // gives "evt_7_entered_2" and Passthru with state 2 gives "evt_7_passthru_2". The
            // state index is ignored for Pressed.
            switch (kind)
            {
                case ElementEventKind.Pressed:
                    return "evt_" + element.Id + "_pressed";

                case ElementEventKind.EnterState:
                    return "evt_" + element.Id + "_entered_" + stateIndex;

                case ElementEventKind.Passthru:
                    return "evt_" + element.Id + "_passthru_" + stateIndex;

                default:
                    return null;
            }
        }

        private static Dictionary<string, string> DesiredEvents(IEnumerable<Element> elements)
        {
            var desired = new Dictionary<string, string>();

            foreach (var element in elements)
            {
                // Unnamed elements fall back to their index, so element 3 with no name is labelled
                // "Element 3".
                var elementName = string.IsNullOrEmpty(element.Name)
                    ? "Element " + element.Index
                    : element.Name;

                // Assigning by indexer means two elements with the same Id collapse into one entry
                // carrying the later element's name, instead of throwing.
                desired[EventId(element, ElementEventKind.Pressed, 0)] = elementName + " - pressed";

                // An element named "Lamp" with state labels "On" and "" yields five events: "Lamp
                // - pressed", "Lamp - On", "Lamp - On (passthru)", "Lamp - state 1" and "Lamp -
                // state 1 (passthru)".
                for (int s = 0; s < element.States.Count; s++)
                {
                    var label = element.States[s].Label;

                    if (string.IsNullOrEmpty(label))
                    {
                        label = "state " + s;
                    }

                    desired[EventId(element, ElementEventKind.EnterState, s)]
                        = elementName + " - " + label;

                    desired[EventId(element, ElementEventKind.Passthru, s)]
                        = elementName + " - " + label + " (passthru)";
                }
            }

            return desired;
        }

        private Dictionary<string, CommandSpec> DesiredCommands(IEnumerable<Element> elements)
        {
            var desired = new Dictionary<string, CommandSpec>();

            foreach (var element in elements)
            {
                // Copied into a local declared inside the loop body, so each lambda captures its
                // own element's index rather than a shared variable.
                var index = element.Index;
                var elementName = string.IsNullOrEmpty(element.Name)
                    ? "Element " + index
                    : element.Name;

                // Two elements whose index gives the same id keep only the later entry.
                var id = ElementUi.PressCommand(index);

                desired[id] = new CommandSpec
                {
                    FriendlyName = "Press " + elementName,
                    Action = () => _press(index),
                    Programmable = true
                };
            }

            return desired;
        }

        private bool ReconcileEvents(Dictionary<string, string> desired)
        {
            bool changed = false;

            // Keys are copied to a list first, because removing from a Dictionary while
            // enumerating its keys throws.
            foreach (var id in _events.Keys.ToList())
            {
                // A renamed event is removed here. Its id is then missing from the registrations,
                // so the loop below re-adds it as a new instance with the new name.
                if (!desired.TryGetValue(id, out var friendlyName)
                    || friendlyName != _events[id].FriendlyName)
                {
                    _host.RemoveEntityEvent(id);
                    _events.Remove(id);
                    changed = true;
                }
            }

            // Runs after removal, so every id that was dropped for a rename counts as missing and
            // is rebuilt.
            foreach (var pair in desired)
            {
                if (!_events.ContainsKey(pair.Key))
                {
                    var instance = new DynamicEvent(pair.Key, pair.Value);

                    _host.AddEntityEvent(pair.Key, instance);
                    _events[pair.Key] = new Registration<DynamicEvent>
                    {
                        Instance = instance,
                        FriendlyName = pair.Value
                    };

                    changed = true;
                }
            }

            return changed;
        }

        private bool ReconcileCommands(Dictionary<string, CommandSpec> desired)
        {
            bool changed = false;

            foreach (var id in _commands.Keys.ToList())
            {
                // Only the friendly name is compared, so a changed Action or Programmable flag
                // under the same name keeps the existing instance.
                if (!desired.TryGetValue(id, out var spec)
                    || spec.FriendlyName != _commands[id].FriendlyName)
                {
                    _host.RemoveEntityCommand(id);
                    _commands.Remove(id);
                    changed = true;
                }
            }

            foreach (var pair in desired)
            {
                if (!_commands.ContainsKey(pair.Key))
                {
                    var instance = new DynamicCommand(
                        pair.Key,
                        pair.Value.FriendlyName,
                        pair.Value.Action,
                        pair.Value.Programmable);

                    // The host is told before the registration is recorded; if AddEntityCommand
                    // throws, the command is not recorded here.
                    _host.AddEntityCommand(pair.Key, instance);
                    _commands[pair.Key] = new Registration<DynamicCommand>
                    {
                        Instance = instance,
                        FriendlyName = pair.Value.FriendlyName
                    };

                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Remembers the friendly name each instance was built with, so reconciliation can spot
        /// renames without asking the instance or the host.
        /// </summary>
        private class Registration<T>
        {
            public T Instance;
            public string FriendlyName;
        }

        /// <summary>
        /// Describes one desired command before it is built. Its Action captures the element's
        /// index for the press callback.
        /// </summary>
        private class CommandSpec
        {
            public string FriendlyName;
            public Action Action;
            public bool Programmable;
        }
    }
}
