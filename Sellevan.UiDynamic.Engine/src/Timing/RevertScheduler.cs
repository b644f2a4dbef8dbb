/*
 * Keeps one pending auto-revert per element id and turns the elapsed ones into events. Arm reads
 * the revert of the element's current state and sets or replaces its due time. Cancel and
 * CancelAll drop entries, and Remaining reports the time left. Start runs a loop that, each
 * second, removes due entries through TakeDue, raises RevertDue for each, then raises
 * CountdownTick for every entry still pending. Callers with their own loop can call TakeDue and
 * Pending directly instead. All dictionary access holds _gate, but events are raised outside it,
 * on the loop's thread-pool thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.UiDynamic.Engine.Timing
{
    /// <summary>
    /// One-second timer state. Timers are keyed by element id. Returning to an
    /// element already inside its auto-revert window restarts that timer from the
    /// beginning.
    /// </summary>
    public class RevertScheduler : IDisposable
    {
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
        /// <summary>
        /// An injectable time source, UTC by default; every due-time comparison reads it, so a test
        /// can move time forward without waiting.
        /// </summary>
        private readonly Func<DateTime> _clock;
        private readonly Dictionary<string, PendingRevert> _pending = new Dictionary<string, PendingRevert>();
        private readonly object _gate = new object();
        private CancellationTokenSource _cancellation;
        private Task _loop;

        public event EventHandler<RevertDueEventArgs> RevertDue;
        public event EventHandler<CountdownTickEventArgs> CountdownTick;

        public RevertScheduler(Func<DateTime> clock = null)
        {
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public void Arm(Element element)
        {
            // Without an element or an id there is nothing to key the timer by.
            if (element == null || string.IsNullOrEmpty(element.Id)) return;
            var revert = element.Current?.Revert;

            lock (_gate)
            {
                // Entering a state without an enabled revert cancels any timer left over from the
                // previous state.
                if (revert == null || !revert.Enabled)
                {
                    _pending.Remove(element.Id);
                    return;
                }

                // Clamped here as well as in Element.Normalise, so AfterSeconds 0 still arms a
                // 1-second timer.
                var seconds = revert.AfterSeconds < AutoRevert.MinimumSeconds ? AutoRevert.MinimumSeconds : revert.AfterSeconds;
                // Overwrites any earlier entry, which is how re-entering the state restarts the
                // countdown; ToState is captured now, so editing the state later does not change a
                // timer already armed.
                _pending[element.Id] = new PendingRevert
                {
                    ElementId = element.Id,
                    DueAtUtc = _clock().AddSeconds(seconds),
                    ToState = revert.ToState
                };
            }
        }

        public void Cancel(string elementId)
        {
            if (string.IsNullOrEmpty(elementId)) return;
            lock (_gate)
            {
                _pending.Remove(elementId);
            }
        }

        public void CancelAll()
        {
            lock (_gate)
            {
                _pending.Clear();
            }
        }

        public TimeSpan? Remaining(string elementId)
        {
            lock (_gate)
            {
                // Null is checked before TryGetValue, which throws on a null key.
                if (elementId == null || !_pending.TryGetValue(elementId, out var pending)) return null;
                var remaining = pending.DueAtUtc - _clock();
                // Clamped to zero, so an overdue entry that has not yet been taken reads as 0
                // rather than as a negative span.
                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }
        }

        /// <summary>
        /// Removes and returns due timers without raising events, for callers
        /// that drive their own tick loop.
        /// </summary>
        public IList<PendingRevert> TakeDue()
        {
            lock (_gate)
            {
                var now = _clock();
                // Uses <= so that an entry due exactly now fires on this tick.
                var due = _pending.Values.Where(pending => pending.DueAtUtc <= now).ToList();
                foreach (var pending in due)
                {
                    // Entries are removed before any event fires, so each due entry is handed out
                    // once even if a handler throws.
                    _pending.Remove(pending.ElementId);
                }
                return due;
            }
        }

        public IList<PendingRevert> Pending()
        {
            lock (_gate)
            {
                return _pending.Values.ToList();
            }
        }

        public void Start()
        {
            lock (_gate)
            {
                // Ignored while a loop is already running.
                if (_loop != null) return;
                _cancellation = new CancellationTokenSource();
                // The token is read here, under the lock, so a quick Stop and Start can't hand
                // the loop another run's token, or none.
                var token = _cancellation.Token;
                _loop = Task.Run(() => LoopAsync(token));
            }
        }

        public void Stop()
        {
            CancellationTokenSource cancellation;
            lock (_gate)
            {
                // The fields are swapped out under the lock and the source is cancelled outside
                // it, so a new Start can run while the old loop ends on its own token.
                cancellation = _cancellation;
                _cancellation = null;
                _loop = null;
            }

            cancellation?.Cancel();
            cancellation?.Dispose();
        }

        private async Task LoopAsync(CancellationToken cancellation)
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // TakeDue returns a list and releases the lock, so RevertDue handlers can call
                    // Arm or Cancel, for example to arm the target state's own timer.
                    foreach (var due in TakeDue())
                    {
                        if (cancellation.IsCancellationRequested) break;
                        try
                        {
                            RevertDue?.Invoke(this, new RevertDueEventArgs
                            {
                                ElementId = due.ElementId,
                                ToState = due.ToState
                            });
                        }
                        catch (Exception)
                        {
                            // TakeDue has already removed the others due this tick, so a failing
                            // handler must not cost them their revert.
                        }
                    }

                    // Runs after the due pass, so an entry that a RevertDue handler has just
                    // re-armed gets a tick in the same second.
                    foreach (var pending in Pending())
                    {
                        if (cancellation.IsCancellationRequested) break;
                        var remaining = Remaining(pending.ElementId);
                        // Null when the entry was cancelled between the Pending snapshot and this
                        // read.
                        if (remaining.HasValue)
                        {
                            CountdownTick?.Invoke(this, new CountdownTickEventArgs
                            {
                                ElementId = pending.ElementId,
                                Remaining = remaining.Value
                            });
                        }
                    }

                    await Task.Delay(Tick, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // A throwing CountdownTick handler ends the pass early; the loop waits one
                    // tick and carries on.
                    try
                    {
                        await Task.Delay(Tick, cancellation).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
