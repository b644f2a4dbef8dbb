namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// The element state machine. Each method changes the element and returns what that caused:
    /// the events to raise and the actions to run.
    /// </summary>
    public static class ElementController
    {
        /// <summary>Raises Pressed, queues OnPress, then moves to the next state (wrapping) as SetState does.</summary>
        public static Transition Press(Element el)
        {
            var t = new Transition { FromState = el.CurrentState };
            t.Events.Add(Event(el, ElementEventKind.Pressed, el.CurrentState));
            t.Actions.AddRange(el.OnPress);
            Enter(el, t, (el.CurrentState + 1) % el.States.Count);
            // A press always actuates, even when a single-state element stays where it is.
            t.Changed = true;
            return Finish(el, t);
        }

        /// <summary>Moves to state n: Passthru always, EnterState and its OnEnter actions when it differs.</summary>
        public static Transition SetState(Element el, int n)
        {
            var t = new Transition { FromState = el.CurrentState };
            if (!Refused(el, n, t)) Enter(el, t, n);
            return Finish(el, t);
        }

        /// <summary>Shows state n without raising events or running actions.</summary>
        public static Transition SetDisplayOnly(Element el, int n)
        {
            var t = new Transition { FromState = el.CurrentState };
            if (!Refused(el, n, t))
            {
                t.Changed = n != el.CurrentState;
                el.CurrentState = n;
            }

            return Finish(el, t);
        }

        /// <summary>State 0 goes to 1 and any other to 0, then as SetState.</summary>
        public static Transition Toggle(Element el)
        {
            // A single-state element has no state 1, so it stays at 0.
            return SetState(el, el.CurrentState == 0 && el.States.Count > 1 ? 1 : 0);
        }

        /// <summary>Applies the element's reboot behaviour, refiring its state's entry when asked.</summary>
        public static Transition ApplyBoot(Element el)
        {
            var t = new Transition { FromState = el.CurrentState };
            var target = el.OnReboot == RebootAction.ForceState ? el.ForcedState : el.CurrentState;
            t.Changed = target != el.CurrentState;
            el.CurrentState = target;
            if (el.RefireOnBoot)
            {
                t.Events.Add(Event(el, ElementEventKind.EnterState, target));
                t.Actions.AddRange(el.Current.OnEnter);
            }

            Finish(el, t);
            // The tile shows the boot state even when it did not change.
            t.TileUpdated = el.UpdatesTile;
            return t;
        }

        private static bool Refused(Element el, int n, Transition t)
        {
            if (el.State(n) != null) return false;
            t.Refusal = "Element " + el.Index + " has no state " + n + ".";
            return true;
        }

        private static void Enter(Element el, Transition t, int n)
        {
            if (n != el.CurrentState)
            {
                t.Events.Add(Event(el, ElementEventKind.EnterState, n));
                t.Actions.AddRange(el.State(n).OnEnter);
                el.CurrentState = n;
                t.Changed = true;
            }

            t.Events.Add(Event(el, ElementEventKind.Passthru, n));
        }

        private static Transition Finish(Element el, Transition t)
        {
            t.ToState = el.CurrentState;
            t.TileUpdated = el.UpdatesTile && t.Changed;
            return t;
        }

        private static ElementEvent Event(Element el, ElementEventKind kind, int state)
        {
            return new ElementEvent { Kind = kind, ElementId = el.Id, ElementIndex = el.Index, StateIndex = state };
        }
    }
}
