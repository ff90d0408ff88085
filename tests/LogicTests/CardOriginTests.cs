/*
 * Checks how CardOrigin reads a mod name out of a card object's name and whether it reports the
 * card as modded.
 */
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class CardOriginTests
    {
        [Theory]
        [InlineData("__Mod__X", "Mod")]
        [InlineData("__Mod__X__Y", "Mod")]
        [InlineData("Card", "Vanilla")]
        [InlineData("_Mod__X", "Vanilla")]
        [InlineData("__ModX", "Vanilla")] // no closing marker
        [InlineData("____X", "Vanilla")] // empty mod name
        [InlineData(null, "Vanilla")]
        public void ModIsTheNameBetweenTheLeadingMarkers(string objectName, string mod)
        {
            // Mod is the text between a leading double underscore and the next one. Anything else,
            // including an empty name between the markers or null, gives Vanilla.
            CardOrigin origin = CardOrigin.Parse(objectName);

            Assert.Equal(mod, origin.Mod);
            Assert.Equal(mod != "Vanilla", origin.IsModded);
        }
    }
}
