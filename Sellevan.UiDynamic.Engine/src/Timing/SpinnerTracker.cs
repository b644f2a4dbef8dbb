/*
 * Tracks, per element id, when a spinner should stop. Begin sets or replaces the end time.
 * IsSpinning and Spinning compare against the clock, so an expired entry already reads as stopped
 * before it is removed. Sweep deletes expired entries and reports whether any were removed, which
 * tells a caller that a redraw is due. Every access holds one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.UiDynamic.Engine.Timing
{
    /// <summary>
    /// Element-scoped pending spinner state. Expired entries are removed only
    /// when the caller sweeps.
    /// </summary>
    public class SpinnerTracker
    {
        private readonly Func<DateTime> _clock;
        private readonly Dictionary<string, DateTime> _until = new Dictionary<string, DateTime>();
        private readonly object _gate = new object();

        public SpinnerTracker(Func<DateTime> clock = null)
        {
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public void Begin(string elementId, TimeSpan duration)
        {
            // A zero or negative duration is ignored and leaves any existing entry in place.
            if (string.IsNullOrEmpty(elementId) || duration <= TimeSpan.Zero) return;
            lock (_gate)
            {
                _until[elementId] = _clock().Add(duration);
            }
        }

        public bool IsSpinning(string elementId)
        {
            lock (_gate)
            {
                // Null is checked first because TryGetValue throws on a null key.
                return elementId != null && _until.TryGetValue(elementId, out var end) && _clock() < end;
            }
        }

        public ICollection<string> Spinning
        {
            get
            {
                lock (_gate)
                {
                    var now = _clock();
                    return _until.Where(entry => now < entry.Value).Select(entry => entry.Key).ToList();
                }
            }
        }

        /// <summary>
        /// Removes expired spinners and returns true when any entry was removed.
        /// </summary>
        public bool Sweep()
        {
            lock (_gate)
            {
                var now = _clock();
                // The >= here is the exact complement of the < in IsSpinning, so at any given time
                // an entry is either spinning or ready to be swept, never both and never neither.
                var expired = _until.Where(entry => now >= entry.Value).Select(entry => entry.Key).ToList();
                foreach (var id in expired)
                {
                    _until.Remove(id);
                }
                return expired.Count > 0;
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                _until.Clear();
            }
        }
    }
}
