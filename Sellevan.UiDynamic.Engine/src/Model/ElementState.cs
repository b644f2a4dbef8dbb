using System.Collections.Generic;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// One state of an <see cref="Element"/>. Each state carries its own tile
    /// appearance (<see cref="Label"/>, <see cref="Icon"/>) and its own entry
    /// actions (<see cref="OnEnter"/>).
    /// </summary>
    public class ElementState
    {
        /// <summary>The tile's label while the element is in this state, e.g. "Auto".</summary>
        public string Label { get; set; }

        /// <summary>The tile's glyph while the element is in this state.</summary>
        public string Icon { get; set; }

        /// <summary>The actions run when the element enters this state.</summary>
        public List<OutboundAction> OnEnter { get; set; } = new List<OutboundAction>();

        /// <summary>
        /// Optional timed return: after <see cref="AutoRevert.AfterSeconds"/> in
        /// this state, the element moves to <see cref="AutoRevert.ToState"/>.
        /// </summary>
        public AutoRevert Revert { get; set; }
    }
}
