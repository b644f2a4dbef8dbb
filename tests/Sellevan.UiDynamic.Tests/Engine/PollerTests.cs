/*
 * Checks end to end that a Poller, given its elements through a callback, fetches an element's
 * poll URL from a loopback device, maps the reply text through the poll map, and raises
 * StateObserved with the resulting state index.
 */
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Activity;
using Sellevan.UiDynamic.Engine.Http;
using Sellevan.UiDynamic.Engine.Model;
using Sellevan.UiDynamic.Engine.Polling;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>Polling a device and mapping its answer to a state.</summary>
    public class PollerTests
    {
        /// <summary>A polled answer mapping to a state other than the current one is observed.</summary>
        [Fact]
        public async Task PollerRaisesTheMappedStateWhenItDiffers()
        {
            using (var device = new Loopback(c => Loopback.Reply(c, 200, "gate open")))
            {
                var el = new Element { Index = 1 };
                el.States.Add(new ElementState { Label = "Closed" });
                el.States.Add(new ElementState { Label = "Open" });
                // The map pairs "open" with state 1, so the reply "gate open" should resolve to
                // "Open", which differs from the element's starting state and so should be
                // reported.
                el.Poll = new Poll { Enabled = true, Url = device.Url, Map = ActionRunnerTests.Map("open", 1) };
                var observed = new TaskCompletionSource<int>();

                using (var poller = new Poller(new ActionRunner(new ActivityLog()), () => new[] { el }))
                {
                    // TrySetResult tolerates repeated polls raising the event more than once.
                    poller.StateObserved += (s, e) => observed.TrySetResult(e.State);
                    poller.Start();

                    // Racing a five-second delay makes the test fail instead of hanging if no
                    // state is ever observed.
                    Assert.Same(observed.Task, await Task.WhenAny(observed.Task, Task.Delay(5000)));
                    Assert.Equal(1, await observed.Task);
                }
            }
        }
    }
}
