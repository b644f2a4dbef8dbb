using Sellevan.UiDynamic.Engine.Model;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>Replacing the live elements.</summary>
    public class ElementSetTests
    {
        /// <summary>Null, out-of-range and duplicate indexes are dropped; the rest keep their order and are normalised.</summary>
        [Fact]
        public void ReplaceAllKeepsValidUniqueIndexesInOrder()
        {
            var first = new Element { Index = 5 };
            var second = new Element { Index = 2, States = null, CurrentState = 9 };
            var set = new ElementSet(null);

            set.ReplaceAll(new[]
            {
                null, new Element { Index = 0 }, first, new Element { Index = 1000 }, new Element { Index = 5 }, second
            });

            Assert.Equal(new[] { first, second }, set.Elements);
            Assert.Same(first, set.ByIndex(5));
            Assert.Same(second, set.ById(second.Id));
            Assert.Single(second.States);
            Assert.Equal(0, second.CurrentState);
        }
    }
}
