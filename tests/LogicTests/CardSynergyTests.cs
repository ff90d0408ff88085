/*
 * Checks CardSynergy's scoring of a candidate card against the cards already owned: bonuses from
 * synergy rows, a large penalty for clashing pairs, and the filter that keeps cards tagged as not
 * for bots away from bots.
 */
using System.Collections.Generic;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class CardSynergyTests
    {
        /// <summary>
        /// A candidate gains a row's bonus once when any partner in that row is owned, and bonuses
        /// from several matching rows add up. A clash anywhere replaces the total with −100. Null
        /// candidates, null lists and blank entries contribute nothing.
        /// </summary>
        [Theory]
        [InlineData("TRICKSTER", new[] { "BOUNCY", "MAYHEM" }, 0.8f)] // a row counts once
        [InlineData(" trickster ", new[] { "bouncy " }, 0.8f)] // names are normalized
        [InlineData("BOUNCY", new[] { "TRICKSTER" }, 0.8f)] // a partner whose row head is owned
        [InlineData("PRECISION", new[] { "PICKPOCKETS DAGGER" }, 0.6f)] // two rows match
        [InlineData("TREASURE MAP", new[] { "BOUNCY", null, " " }, 0f)] // no partner owned
        [InlineData("SHIELDS UP", new[] { "RADAR SHOT", "TACTICAL RELOAD" }, -100f)] // a clash beats the bonus
        [InlineData("TACTICAL RELOAD", new[] { "shields up" }, -100f)] // clashes both ways
        [InlineData(null, new[] { "BOUNCY" }, 0f)]
        [InlineData("TRICKSTER", null, 0f)]
        public void AdjustmentSumsMatchingRowsUnlessTheCardClashes(string candidate, string[] owned, float expected)
            => Assert.Equal(expected, CardSynergy.Adjustment(candidate, owned), 4);

        [Fact]
        public void IsForbiddenComparesNamesExactly()
        {
            // IsForbidden looks names up exactly as they are stored in the set, with no case
            // folding, unlike Adjustment.
            Assert.True(CardSynergy.IsForbidden("SHIELDS UP", new HashSet<string> { "TACTICAL RELOAD" }));
            Assert.False(CardSynergy.IsForbidden("SHIELDS UP", new HashSet<string> { "tactical reload" }));
        }

        /// <summary>
        /// Categories are trimmed and compared ignoring case, and null entries are skipped. A null
        /// array yields false.
        /// </summary>
        [Theory]
        [InlineData(new[] { "Guns", " notforbots " }, true)]
        [InlineData(new[] { null, "Guns" }, false)]
        [InlineData(null, false)]
        public void NotForBotsIsAnyCategoryNamedSo(string[] categories, bool excluded)
            => Assert.Equal(excluded, CardSynergy.IsNotForBots(categories));
    }
}
