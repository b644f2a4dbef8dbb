/*
 * Drives RevertScheduler, SpinnerTracker and Countdown against a clock lambda that reads the
 * mutable _now field, so time moves only when a test advances it. The scheduler tests arm an
 * element whose current state carries a ten-second revert, then check remaining time, the due list
 * and cancellation. The loop test relies on the started scheduler reading that same clock from its
 * own loop. The spinner and countdown tests check expiry at exact boundaries and the formatting of
 * remaining time.
 */
using System;
using System.Threading.Tasks;
using Sellevan.UiDynamic.Engine.Model;
using Sellevan.UiDynamic.Engine.Timing;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>Auto-revert scheduling, spinner tracking and countdown text.</summary>
    public class TimingTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts from this same UTC
        /// instant.
        /// </summary>
        private DateTime _now = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>An armed revert falls due once the clock passes it; a state without a revert cancels it.</summary>
        [Fact]
        public void ArmedRevertFallsDueAndIsCancelledByAStateWithoutOne()
        {
            var scheduler = new RevertScheduler(() => _now);
            var el = Reverting();

            scheduler.Arm(el);
            Assert.Equal(TimeSpan.FromSeconds(10), scheduler.Remaining(el.Id));
            Assert.Empty(scheduler.TakeDue());
            // Advancing exactly ten seconds reaches the due time, which counts as due.
            _now = _now.AddSeconds(10);
            var due = Assert.Single(scheduler.TakeDue());
            Assert.Equal(el.Id, due.ElementId);
            Assert.Equal(0, due.ToState);

            // Re-arm, then move to state 0, which has no revert; arming again clears the pending
            // entry, so Remaining reports null.
            scheduler.Arm(el);
            el.CurrentState = 0;
            scheduler.Arm(el);
            Assert.Null(scheduler.Remaining(el.Id));
        }

        /// <summary>The running loop ticks the countdown, then raises the revert when due.</summary>
        [Fact]
        public async Task StartedSchedulerTicksThenRaisesTheRevert()
        {
            using (var scheduler = new RevertScheduler(() => _now))
            {
                var el = Reverting();
                var tick = new TaskCompletionSource<TimeSpan>();
                var revert = new TaskCompletionSource<int>();
                // Ticks repeat on every loop pass, so only the first one is kept.
                scheduler.CountdownTick += (s, e) => tick.TrySetResult(e.Remaining);
                scheduler.RevertDue += (s, e) => revert.TrySetResult(e.ToState);
                scheduler.Arm(el);
                scheduler.Start();

                // The first tick comes before the clock moves, so it still shows the full ten
                // seconds.
                Assert.Equal(TimeSpan.FromSeconds(10), await Within(tick.Task));
                // Eleven seconds puts the revert past due, however the loop's passes line up with
                // this change.
                _now = _now.AddSeconds(11);
                Assert.Equal(0, await Within(revert.Task));
            }
        }

        /// <summary>A spinner spins until its duration passes, then a sweep removes it once.</summary>
        [Fact]
        public void SpinnerRunsForItsDurationThenSweeps()
        {
            var tracker = new SpinnerTracker(() => _now);

            tracker.Begin("a", TimeSpan.FromMilliseconds(1500));
            Assert.True(tracker.IsSpinning("a"));
            Assert.Equal(new[] { "a" }, tracker.Spinning);
            // Sweep reports false while nothing has expired.
            Assert.False(tracker.Sweep());

            _now = _now.AddMilliseconds(1500);
            Assert.False(tracker.IsSpinning("a"));
            Assert.Empty(tracker.Spinning);
            // At exactly 1500 ms the spinner counts as stopped; the first sweep removes it and
            // reports true, and the second finds nothing.
            Assert.True(tracker.Sweep());
            Assert.False(tracker.Sweep());
        }

        /// <summary>Countdown text rounds up, and switches units at a minute and an hour.</summary>
        [Theory]
        [InlineData(0, "")]
        [InlineData(0.2, "1s remaining")]
        [InlineData(60, "1 min remaining")]
        [InlineData(61, "2 mins remaining")]
        [InlineData(3599, "1h 00m remaining")]
        [InlineData(7500, "2h 05m remaining")]
        public void CountdownFormats(double seconds, string expected)
        {
            // For example, 0.2 s rounds up to 1s, 61 s to 2 mins, 3599 s to one full hour, and
            // 7500 s gives 2h 05m because 7500 = 2×3600 + 300.
            Assert.Equal(expected, Countdown.Format(TimeSpan.FromSeconds(seconds)));
        }

        private static Element Reverting()
        {
            // CurrentState 1 selects "Open", whose revert returns to state 0 after ten seconds.
            var el = new Element { Index = 1, CurrentState = 1 };
            el.States.Add(new ElementState { Label = "Closed" });
            el.States.Add(new ElementState { Label = "Open", Revert = new AutoRevert { Enabled = true, AfterSeconds = 10, ToState = 0 } });
            return el;
        }

        private static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(5000)));
            return await task;
        }
    }
}
