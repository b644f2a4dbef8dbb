/*
 * Event payloads the revert scheduler raises: a revert falling due, and a once-a-second countdown
 * update.
 */
using System;

namespace Sellevan.UiDynamic.Engine.Timing
{
    public class RevertDueEventArgs : EventArgs
    {
        public string ElementId { get; set; }
        public int ToState { get; set; }
    }

    public class CountdownTickEventArgs : EventArgs
    {
        public string ElementId { get; set; }
        public TimeSpan Remaining { get; set; }
    }
}
