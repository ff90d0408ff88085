/*
 * Checks CardKnowledge's lookup of per-card traits and the score adjustments built on them: a
 * charge for unknown modded cards, a per-copy duplicate charge, and charges for risk, self-damage
 * and a lone close-range card. The expected values show the per-unit rates that the scoring uses.
 */
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class CardKnowledgeTests
    {
        [Theory]
        [InlineData("  bouncy ", true)]
        [InlineData("BOUNCY CASTLE", false)]
        [InlineData(" ", false)]
        [InlineData(null, false)]
        public void TryGetFindsTrimmedNamesInAnyCase(string name, bool found)
        {
            // A miss leaves default traits, so Risk is 0, while the entry found here has Risk 1.
            // Matching ignores case and surrounding spaces but needs the whole name, so a longer
            // name misses.
            Assert.Equal(found, CardKnowledge.TryGet(name, out CardTraits traits));
            Assert.Equal(found ? 1 : 0, traits.Risk);
        }

        /// <summary>
        /// Only the pairing of a modded origin with a card name that has no entry costs −0.3.
        /// </summary>
        [Theory]
        [InlineData("__Mod__X", "UNCHARTED", -0.3f)]
        [InlineData("__Mod__X", "BOUNCY", 0f)] // known mechanics are scored elsewhere
        [InlineData("X", "UNCHARTED", 0f)]
        public void OnlyUnknownModdedCardsPayForTheGamble(string objectName, string card, float expected)
            => Assert.Equal(expected, CardKnowledge.OriginAdjustment(CardOrigin.Parse(objectName), card));

        /// <summary>
        /// Each owned copy costs 0.7 (2 copies give −1.4, 3 give −2.1), even for a null name, while
        /// a stackable card costs nothing.
        /// </summary>
        [Theory]
        [InlineData("BOUNCY", 2, -1.4f)]
        [InlineData(null, 3, -2.1f)]
        [InlineData(" poison ", 3, 0f)] // stackable
        public void EachOwnedCopyCostsUnlessStackable(string card, int copies, float expected)
            => Assert.Equal(expected, CardKnowledge.DuplicateAdjustment(card, copies), 4);

        /// <summary>
        /// Risk costs 0.6 per point, and self-damage adds −3.0 to Demonic Pact's −1.8. A lone
        /// close-range card adds −0.8 on top of its risk, and a negative count is treated like 0.
        /// </summary>
        [Theory]
        [InlineData("ALL OR NOTHING", 0, true, -1.2f)] // risk 2
        [InlineData("DEMONIC PACT", 0, true, -4.8f)] // risk 3, self-damage
        [InlineData("DEMONIC PACT", 0, false, 0f)] // self-damage off
        [InlineData("BUCKSHOT", 0, true, -2.0f)] // risk 2, close range
        [InlineData("BUCKSHOT", -1, true, -2.0f)]
        [InlineData("BUCKSHOT", 1, true, -0.6f)] // a close-range card already held
        [InlineData("UNCHARTED", 1, true, 0f)]
        public void AdjustmentChargesRiskSelfDamageAndLoneCloseRange(string card, int closeRange, bool selfDamage, float expected)
            => Assert.Equal(expected, CardKnowledge.Adjustment(card, closeRange, selfDamage), 4);
    }
}
