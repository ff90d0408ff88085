/*
 * Checks how DeathCause assigns a death to self, a player, a hazard or the arena bounds, and the
 * parity rule that picks between two variants.
 */
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class DeathCauseTests
    {
        /// <summary>
        /// The source decides first: the same id as the victim means Self, and any id from 0 up
        /// means Player. With −1 the victim's place decides, where |x| of 33.56 or more, or |y| of
        /// 18 or more, is Bounds and anything inside is Hazard.
        /// </summary>
        [Theory]
        [InlineData(2, 2, 50f, 0f, DamageCause.Self)]
        [InlineData(0, 2, 50f, 0f, DamageCause.Player)] // id 0 is a player too
        [InlineData(-1, 2, 0f, 0f, DamageCause.Hazard)]
        [InlineData(-1, 2, 33.5f, 17.9f, DamageCause.Hazard)]
        [InlineData(-1, 2, 33.56f, 0f, DamageCause.Bounds)] // on the outer edge
        [InlineData(-1, 2, -40f, 0f, DamageCause.Bounds)]
        [InlineData(-1, 2, 0f, -18f, DamageCause.Bounds)]
        public void SourceFirstThenTheVictimsPlace(int source, int victim, float x, float y, DamageCause cause)
            => Assert.Equal(cause, DeathCause.Classify(source, victim, x, y));

        /// <summary>
        /// Variant B is chosen when player plus match is odd, so it alternates both per player and
        /// per match.
        /// </summary>
        [Theory]
        [InlineData(0, 0, false)]
        [InlineData(1, 0, true)]
        [InlineData(1, 1, false)]
        [InlineData(2, 1, true)]
        public void VariantAlternatesByPlayerAndByMatch(int player, int match, bool variantB)
            => Assert.Equal(variantB, DeathCause.IsVariantB(player, match));
    }
}
