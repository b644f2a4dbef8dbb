using System.Linq;
using Sellevan.UiDynamic.Engine.Model;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>The element state machine: what each transition changes, raises and queues.</summary>
    public class ElementControllerTests
    {
        /// <summary>A press raises Pressed, then enters the wrapped next state, queuing OnPress before OnEnter.</summary>
        [Fact]
        public void PressWrapsToTheFirstStateAndQueuesPressThenEnterActions()
        {
            var el = Make(3, 2);
            el.UpdatesTile = true;

            var t = ElementController.Press(el);

            Assert.True(t.Changed);
            Assert.True(t.TileUpdated);
            Assert.Equal(2, t.FromState);
            Assert.Equal(0, t.ToState);
            Assert.Equal(0, el.CurrentState);
            Assert.Equal("Pressed:2,EnterState:0,Passthru:0", Events(t));
            Assert.Equal(new[] { "press", "enter0" }, t.Actions.Select(a => a.Url));
        }

        /// <summary>Landing on the state already shown only passes through it.</summary>
        [Fact]
        public void SetStateToTheCurrentStateRaisesOnlyPassthru()
        {
            var el = Make(3, 1);
            el.UpdatesTile = true;

            var t = ElementController.SetState(el, 1);

            Assert.False(t.Changed);
            Assert.False(t.TileUpdated);
            Assert.Equal("Passthru:1", Events(t));
            Assert.Empty(t.Actions);
        }

        /// <summary>Toggle sends state 0 to 1 and any other state to 0; a single state stays at 0.</summary>
        [Theory]
        [InlineData(3, 0, 1)]
        [InlineData(3, 2, 0)]
        [InlineData(1, 0, 0)]
        public void ToggleFlipsBetweenTheFirstTwoStates(int states, int from, int to)
        {
            var el = Make(states, from);

            Assert.Equal(to, ElementController.Toggle(el).ToState);
            Assert.Equal(to, el.CurrentState);
        }

        /// <summary>A display-only change moves the state without events or actions.</summary>
        [Fact]
        public void SetDisplayOnlyMovesTheStateSilently()
        {
            var el = Make(3, 0);

            var t = ElementController.SetDisplayOnly(el, 2);

            Assert.True(t.Changed);
            Assert.Equal(2, el.CurrentState);
            Assert.Empty(t.Events);
            Assert.Empty(t.Actions);
        }

        /// <summary>A state the element lacks is refused and changes nothing.</summary>
        [Fact]
        public void MissingStateIsRefused()
        {
            var el = Make(3, 1);

            foreach (var t in new[] { ElementController.SetState(el, 7), ElementController.SetDisplayOnly(el, 7) })
            {
                Assert.Equal("Element 3 has no state 7.", t.Refusal);
                Assert.False(t.Changed);
                Assert.Equal(1, t.FromState);
                Assert.Equal(1, t.ToState);
                Assert.Empty(t.Events);
                Assert.Empty(t.Actions);
            }

            Assert.Equal(1, el.CurrentState);
        }

        /// <summary>Boot forces the configured state and refires its entry; the tile always shows the boot state.</summary>
        [Fact]
        public void ApplyBootForcesRefiresAndUpdatesTheTile()
        {
            var forced = Make(3, 0);
            forced.OnReboot = RebootAction.ForceState;
            forced.ForcedState = 2;
            forced.RefireOnBoot = true;
            forced.UpdatesTile = true;
            var kept = Make(3, 1);
            kept.UpdatesTile = true;

            var t = ElementController.ApplyBoot(forced);
            var k = ElementController.ApplyBoot(kept);

            Assert.True(t.Changed);
            Assert.True(t.TileUpdated);
            Assert.Equal(2, forced.CurrentState);
            Assert.Equal("EnterState:2", Events(t));
            Assert.Equal(new[] { "enter2" }, t.Actions.Select(a => a.Url));
            Assert.False(k.Changed);
            Assert.True(k.TileUpdated);
            Assert.Equal(1, kept.CurrentState);
            Assert.Empty(k.Events);
        }

        private static Element Make(int states, int current)
        {
            var el = new Element { Index = 3, CurrentState = current };
            el.OnPress.Add(new OutboundAction { Url = "press" });
            for (var i = 0; i < states; i++)
            {
                var state = new ElementState { Label = "S" + i };
                state.OnEnter.Add(new OutboundAction { Url = "enter" + i });
                el.States.Add(state);
            }

            return el;
        }

        private static string Events(Transition t)
        {
            return string.Join(",", t.Events.Select(e => e.Kind + ":" + e.StateIndex));
        }
    }
}
