/*
 * One armed revert: the element, when it falls due in UTC, and its target state.
 */
using System;

namespace Sellevan.UiDynamic.Engine.Timing
{
    public class PendingRevert
    {
        public string ElementId { get; set; }
        public DateTime DueAtUtc { get; set; }
        public int ToState { get; set; }
    }
}
