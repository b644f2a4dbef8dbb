/*
 * Watches elements whose poll settings are complete and reports when an HTTP status check maps to
 * a state other than the element's current one. Start launches a single background loop. Once a
 * second, that loop re-reads the element list through the supplied delegate, polls each element
 * whose interval has elapsed, and raises StateObserved on the thread-pool thread. It never changes
 * the element itself. Per-element due times live only inside the loop, keyed by Id, so after a
 * Stop and Start every element is due at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Http;
using Sellevan.UiDynamic.Engine.Model;

namespace Sellevan.UiDynamic.Engine.Polling
{
    public class PolledEventArgs : EventArgs
    {
        public Element Element { get; set; }
        /// <summary>
        /// The state index the response mapped to; whenever the event is raised, it differs from
        /// Element.CurrentState.
        /// </summary>
        public int State { get; set; }
    }

    public class Poller : IDisposable
    {
        private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);
        private readonly ActionRunner _runner;
        private readonly Func<IEnumerable<Element>> _elements;
        /// <summary>
        /// Guards only _cancellation and _loop; the loop works from the token passed to it.
        /// </summary>
        private readonly object _gate = new object();
        private CancellationTokenSource _cancellation;
        private Task _loop;

        public event EventHandler<PolledEventArgs> StateObserved;

        public Poller(ActionRunner runner, Func<IEnumerable<Element>> elements)
        {
            _runner = runner;
            _elements = elements;
        }

        public void Start()
        {
            lock (_gate)
            {
                // A second Start while a loop is running is ignored.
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
                // it, so Start can begin a fresh loop at once while the old one winds down on its
                // own cancelled token.
                cancellation = _cancellation;
                _cancellation = null;
                _loop = null;
            }

            cancellation?.Cancel();
            cancellation?.Dispose();
        }

        private async Task LoopAsync(CancellationToken cancellation)
        {
            var due = new Dictionary<string, DateTime>();
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    foreach (var element in Pollable())
                    {
                        if (cancellation.IsCancellationRequested) break;
                        // An element with no entry yet is polled on its first pass; otherwise it
                        // waits until now reaches its due time.
                        if (due.TryGetValue(element.Id, out var next) && now < next) continue;
                        // The next due time is set before the request, so a failing or slow poll
                        // still waits a full interval; for example, with IntervalSeconds 30, a
                        // poll at time t is next due at t + 30 s.
                        due[element.Id] = now.Add(IntervalOf(element));
                        // Polls are awaited one after another, so one slow response holds back the
                        // rest of this pass.
                        await PollAsync(element, cancellation).ConfigureAwait(false);
                    }

                    await Task.Delay(Tick, cancellation).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception)
                {
                    // Any other failure skips the rest of the pass and retries after one tick;
                    // elements polled before the failure keep their new due times.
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

        private IEnumerable<Element> Pollable()
        {
            // ToList takes a snapshot, so the pass walks a fixed list; a null delegate or a null
            // result gives nothing to poll.
            return _elements?.Invoke()
                ?.Where(element => element.Poll != null
                    && element.Poll.Enabled
                    && !string.IsNullOrEmpty(element.Poll.Url)
                    && element.Poll.Map != null)
                .ToList() ?? Enumerable.Empty<Element>();
        }

        private static TimeSpan IntervalOf(Element element)
        {
            var seconds = element.Poll.IntervalSeconds;
            // For example, IntervalSeconds 2 or 0 becomes 5 seconds.
            if (seconds < Poll.MinimumIntervalSeconds) seconds = Poll.MinimumIntervalSeconds;
            return TimeSpan.FromSeconds(seconds);
        }

        private async Task PollAsync(Element element, CancellationToken cancellation)
        {
            // A GET with a 10-second timeout; the runner maps the response to a state index
            // through the poll's map.
            var action = new OutboundAction
            {
                Method = "GET",
                Url = element.Poll.Url,
                TimeoutMs = 10000,
                MapResponse = element.Poll.Map
            };
            var context = new TemplateContext { Element = element };
            var result = await _runner.RunAsync(action, context, cancellation).ConfigureAwait(false);
            // A failed request, or a response the map could not place, reports nothing.
            if (!result.Ok || !result.MappedState.HasValue) return;

            var observed = result.MappedState.Value;
            // A mapped state equal to the current one is no change, so no event is raised.
            if (observed == element.CurrentState) return;

            StateObserved?.Invoke(this, new PolledEventArgs { Element = element, State = observed });
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
