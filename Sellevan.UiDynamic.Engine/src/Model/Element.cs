using System;
using System.Collections.Generic;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// One automation element shown as an icon tile and a status label.
    ///
    /// The element has N states (<see cref="States"/>); each state carries its
    /// own label, icon and entry actions, so what the user sees depends only on
    /// which state the element is in.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Defaults to a fresh 32-hex-digit GUID so every element has a distinct key for timers and
        /// polls.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public int Index { get; set; }
        public string Name { get; set; }
        public ElementKind Kind { get; set; } = ElementKind.MultiStep;

        /// <summary>
        /// The states this element can be in. Read by index through
        /// <see cref="State"/>, so an out-of-range index reads as absent rather
        /// than throwing.
        /// </summary>
        public List<ElementState> States { get; set; } = new List<ElementState>();

        /// <summary>Which state the element is in, as an index into <see cref="States"/>.</summary>
        public int CurrentState { get; set; }

        /// <summary>The actions run when the element is pressed.</summary>
        public List<OutboundAction> OnPress { get; set; } = new List<OutboundAction>();

        public bool Visible { get; set; } = true;

        /// <summary>When true the tile's glyph is driven from the element's state.</summary>
        public bool UpdatesTile { get; set; }

        /// <summary>The element's powerup behaviour.</summary>
        public RebootAction OnReboot { get; set; }

        /// <summary>
        /// A state index into <see cref="States"/>; clamped into range by
        /// <see cref="Normalise"/>.
        /// </summary>
        public int ForcedState { get; set; }

        /// <summary>Run the on-enter actions of the element's current state once when the program loads.</summary>
        public bool RefireOnBoot { get; set; }

        /// <summary>Optional periodic HTTP status check.</summary>
        public Poll Poll { get; set; }

        /// <summary>True when the element has at least one state.</summary>
        public bool HasStates => States != null && States.Count > 0;

        /// <summary>Marks the element as out of service.</summary>
        public bool Ignored { get; set; }

        /// <summary>
        /// Only meaningful for an ignored tile: show a warning instead of
        /// disabling the tile.
        /// </summary>
        public bool ShowWarningWhenIgnored { get; set; }

        /// <summary>
        /// The state at <paramref name="index"/>, or null when the index is out of
        /// range.
        /// </summary>
        public ElementState State(int index)
        {
            // A null list or any out-of-range index yields null instead of throwing.
            return States == null || index < 0 || index >= States.Count ? null : States[index];
        }

        /// <summary>
        /// The index of the state labelled <paramref name="wanted"/> (ignoring case), else
        /// <paramref name="wanted"/> read as an index in range; null when neither matches.
        /// </summary>
        public int? FindState(string wanted)
        {
            if (string.IsNullOrEmpty(wanted) || !HasStates)
            {
                return null;
            }

            // Labels are checked first, so a state labelled "1" wins over index 1.
            for (var i = 0; i < States.Count; i++)
            {
                if (string.Equals(States[i].Label, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return int.TryParse(wanted, out var index) && State(index) != null ? index : (int?)null;
        }

        /// <summary>The element's current state, or null if <see cref="CurrentState"/> is out of range.</summary>
        public ElementState Current => State(CurrentState);

        /// <summary>
        /// Brings the kind in line with the known kinds, guarantees at least one
        /// state and clamps every state index into range.
        /// </summary>
        public void Normalise()
        {
            // An unknown kind falls back to MultiStep.
            if (Kind != ElementKind.StatusAndButton && Kind != ElementKind.MultiStep) Kind = ElementKind.MultiStep;
            if (States == null) States = new List<ElementState>();

            // Added before any clamping, so Clamp below always sees at least one state.
            if (States.Count == 0) States.Add(new ElementState { Label = "On" });

            foreach (var state in States)
            {
                state.OnEnter = state.OnEnter ?? new List<OutboundAction>();
                if (state.Revert != null)
                {
                    // Revert times below the minimum are raised to it.
                    if (state.Revert.AfterSeconds < AutoRevert.MinimumSeconds) state.Revert.AfterSeconds = AutoRevert.MinimumSeconds;
                    // Revert targets are clamped like other indexes: 7 with three states becomes
                    // 2.
                    state.Revert.ToState = Clamp(state.Revert.ToState);
                }
            }

            OnPress = OnPress ?? new List<OutboundAction>();
            CurrentState = Clamp(CurrentState);
            ForcedState = Clamp(ForcedState);
            // An id cleared by deserialisation is regenerated, keeping ids non-empty.
            if (string.IsNullOrEmpty(Id)) Id = Guid.NewGuid().ToString("N");
        }

        private int Clamp(int index)
        {
            if (index < 0) return 0;
            // Overlarge indexes go to the last state; an empty list gives 0.
            if (index >= States.Count) return States.Count == 0 ? 0 : States.Count - 1;
            return index;
        }
    }
}
