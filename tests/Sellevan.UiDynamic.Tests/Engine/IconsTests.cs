using Sellevan.UiDynamic.Engine;
using Xunit;

namespace Sellevan.UiDynamic.Tests.Engine
{
    /// <summary>The icon catalogue's buckets, lookup and glyph literals.</summary>
    public class IconsTests
    {
        /// <summary>The first matching bucket wins, and an unmatched name falls to Other.</summary>
        [Theory]
        [InlineData("icGateClosed", "Garage & gates")]
        [InlineData("icDoorLocked", "Doors & locks")]
        [InlineData("icGenericScene3", "Scenes")]
        [InlineData("icLightsOnRegular", "Lighting")]
        [InlineData("icTvOn", "Media")]
        [InlineData("icPlaceholder", "Other")]
        public void CategoryBucketsByKeyword(string icon, string expected)
        {
            Assert.Equal(expected, Icons.Category(icon));
        }

        /// <summary>Lookup ignores case; a literal gains a single leading #.</summary>
        [Fact]
        public void IsKnownIgnoresCaseAndLiteralPrefixesOnce()
        {
            Assert.True(Icons.IsKnown("ICSPINNER"));
            Assert.False(Icons.IsKnown("icNoSuchIcon"));
            Assert.Equal("#icSun", Icons.Literal("icSun"));
            Assert.Equal("#icSun", Icons.Literal("#icSun"));
            Assert.Equal(string.Empty, Icons.Literal(null));
        }
    }
}
