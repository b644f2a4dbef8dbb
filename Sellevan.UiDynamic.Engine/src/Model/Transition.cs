using System.Collections.Generic;

namespace Sellevan.UiDynamic.Engine.Model
{
    /// <summary>
    /// What pressing an element did, for the test UI to log and for the runtime
    /// to turn into client messages.
    /// </summary>
    public class Transition
    {
        /// <summary>
        /// False when nothing changed and nothing should be actuated.
        /// </summary>
        public bool Changed { get; set; }
        /// <summary>
        /// Both indexes refer to the element's States list.
        /// </summary>
        public int FromState { get; set; }
        public int ToState { get; set; }
        public List<OutboundAction> Actions { get; } = new List<OutboundAction>();

        /// <summary>
        /// Why a jump without a valid state was refused; null otherwise.
        /// </summary>
        public string Refusal { get; set; }
        /// <summary>
        /// Refused exactly when Refusal has text; an empty string counts as not refused.
        /// </summary>
        public bool WasRefused => !string.IsNullOrEmpty(Refusal);

        /// <summary>Tile rendering/countdown/revert events caused by this transition.</summary>
        public List<ElementEvent> Events { get; } = new List<ElementEvent>();

        /// <summary>
        /// True when the element's rendered tile changed, so the runtime must
        /// resend it.
        /// </summary>
        public bool TileUpdated { get; set; }
    }
}
