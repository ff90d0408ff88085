/*
 * Checks CardScoring's three parts of card choice. Score sums weighted logarithms of stat
 * multipliers. RoleOf sorts a card into offense, defense or utility by which group its stats push
 * most. BalanceAdjustment and ChooseIndex then steer the pick toward missing roles and add scaled
 * noise. Logarithms make a doubling and a halving cancel, which is why time-based multipliers are
 * inverted before scoring.
 */
using System;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class CardScoringTests
    {
        [Fact]
        public void ScoreLogScalesMultipliersAndInvertsTheTimeOnes()
        {
            // ln 2 × 3 + ln(1 / 0.5) × 2 + 0.6 for one point of rarity.
            var card = new CardFeatures { DamageMultiplier = 2f, AttackSpeedMultiplier = 0.5f, Rarity = 1 };

            Assert.Equal(5 * Math.Log(2) + 0.6, CardScoring.Score(card), 4);
            // Player size carries a weight of −2, so doubling it scores ln 2 × −2.
            Assert.Equal(-2 * Math.Log(2), CardScoring.Score(new CardFeatures { PlayerSizeMultiplier = 2f }), 4);
        }

        [Fact]
        public void ZeroOrNegativeMultipliersAreNeutral()
        {
            var card = new CardFeatures
            {
                DamageMultiplier = 0f, AttackSpeedMultiplier = 0f, ReloadTimeMultiplier = -1f, HealthMultiplier = -1f,
                MoveSpeedMultiplier = 0f, BlockCooldownMultiplier = 0f, PlayerSizeMultiplier = 0f,
            };

            // A multiplier of 0 or below has no logarithm and adds nothing, so the total stays 0.
            Assert.Equal(0f, CardScoring.Score(card));
        }

        [Fact]
        public void NoCardIsAnError()
        {
            // Both methods reject null rather than treating it as an empty card.
            Assert.Throws<ArgumentNullException>(() => CardScoring.Score(null));
            Assert.Throws<ArgumentNullException>(() => CardScoring.RoleOf(null));
        }

        /// <summary>
        /// Doubling damage or health pushes its own group. One extra jump is 0.8 utility, one added
        /// projectile 0.8 offense and regen of 16 is 0.8 defense. Ties go to offense, then defense,
        /// then utility.
        /// </summary>
        [Theory]
        [InlineData(2f, 1f, 0, 0, 0f, CardRole.Offense)]
        [InlineData(1f, 2f, 0, 0, 0f, CardRole.Defense)]
        [InlineData(1f, 1f, 1, 0, 0f, CardRole.Utility)]
        [InlineData(1f, 1f, 1, 1, 0f, CardRole.Offense)] // 0.8 each: offense wins the tie
        [InlineData(1f, 1f, 0, 1, 16f, CardRole.Offense)]
        [InlineData(1f, 1f, 1, 0, 16f, CardRole.Defense)] // defense beats utility on a tie
        [InlineData(0.5f, 1f, 0, 0, 0f, CardRole.None)] // only harmful
        public void RoleIsTheGroupPushedMost(float damage, float health, int jumps, int projectiles, float regen, CardRole role)
        {
            var card = new CardFeatures
            {
                DamageMultiplier = damage, HealthMultiplier = health, ExtraJumps = jumps, ProjectilesAdd = projectiles, Regen = regen,
            };

            Assert.Equal(role, CardScoring.RoleOf(card));
        }

        [Fact]
        public void RarityAndSpecialValueGiveNoRole()
        {
            // Rarity feeds Score, yet neither it nor SpecialValue gives the card a role.
            Assert.Equal(CardRole.None, CardScoring.RoleOf(new CardFeatures { Rarity = 5, SpecialValue = 10f }));
        }

        /// <summary>
        /// A role not yet owned earns +0.5. An owned role loses more the more of the list it fills:
        /// −0.5 at two of four entries and −1 when it is all of them. A None candidate, a list of
        /// only None, or null gives 0.
        /// </summary>
        [Theory]
        [InlineData(CardRole.Utility, new[] { CardRole.Offense, CardRole.Offense, CardRole.Defense }, 0.5f)]
        [InlineData(CardRole.Offense, new[] { CardRole.Offense, CardRole.None, CardRole.Offense, CardRole.Defense }, -0.5f)]
        [InlineData(CardRole.Offense, new[] { CardRole.Offense }, -1f)] // the only role owned
        [InlineData(CardRole.Offense, new[] { CardRole.None, CardRole.None }, 0f)]
        [InlineData(CardRole.None, new[] { CardRole.Offense }, 0f)]
        [InlineData(CardRole.Offense, null, 0f)]
        public void BalanceSteersTowardMissingRoles(CardRole role, CardRole[] owned, float expected)
            => Assert.Equal(expected, CardScoring.BalanceAdjustment(role, owned), 4);

        [Fact]
        public void ChooseIndexAddsScaledNoiseAndKeepsTheFirstOnATie()
        {
            // Without noise, the plain maximum wins, and the first of equal scores is kept.
            Assert.Equal(1, CardScoring.ChooseIndex(new[] { 1f, 3f, 2f }, null, 1f));
            Assert.Equal(0, CardScoring.ChooseIndex(new[] { 3f, 3f }, null, 1f));
            // The winner is the highest score plus noise × scale: 1 + 5 × 1 = 6 beats 3, but 1 + 5
            // × 0.1 = 1.5 does not.
            Assert.Equal(0, CardScoring.ChooseIndex(new[] { 1f, 3f }, new[] { 5f, 0f }, 1f));
            Assert.Equal(1, CardScoring.ChooseIndex(new[] { 1f, 3f }, new[] { 5f, 0f }, 0.1f));
            // Noise shorter than the scores adds nothing past its end, so index 1 keeps its 3.
            Assert.Equal(1, CardScoring.ChooseIndex(new[] { 1f, 3f }, new[] { 0f }, 1f)); // short noise
            // An empty or null score list yields −1.
            Assert.Equal(-1, CardScoring.ChooseIndex(new float[0], null, 1f));
            Assert.Equal(-1, CardScoring.ChooseIndex(null, null, 1f));
        }
    }
}
