using System;
using System.Collections.Generic;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Scores a card's desirability for a bot, as a function of the card's gameplay numbers. Pure:
    /// no Unity, no BepInEx, no access to the game's live card assets.
    /// </summary>
    public static class CardScoring
    {
        /// <summary>
        /// Weight of the reload, move speed and block cooldown stats, and of how strongly role
        /// balance steers the pick.
        /// </summary>
        private const float BalanceWeight = 1.5f;

        /// <summary>Multipliers at or below this are treated as neutral.</summary>
        private const float MinMultiplier = 0.0001f;

        /// <summary>Scores a card; higher means the bot wants it more.</summary>
        public static float Score(CardFeatures card)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));

            // For example, DamageMultiplier 2 adds ln 2 * 3, about 2.08, and AttackSpeedMultiplier
            // 0.5 adds ln(1 / 0.5) * 2, about 1.39. Each point of rarity adds 0.6.
            return card.Rarity * 0.6f
                   + Log(card.DamageMultiplier) * 3f
                   + Log(Inverse(card.AttackSpeedMultiplier)) * 2f
                   + Log(Inverse(card.ReloadTimeMultiplier)) * BalanceWeight
                   + card.AmmoAdd * 0.1f
                   + card.ProjectilesAdd * 0.8f
                   + Log(card.HealthMultiplier) * 2.5f
                   + Log(card.MoveSpeedMultiplier) * BalanceWeight
                   + card.LifeSteal * 2f
                   + card.Regen * 0.05f
                   + card.Respawns * 3f
                   + Log(Inverse(card.BlockCooldownMultiplier)) * BalanceWeight
                   + card.ExtraBlocks * 1.2f
                   + card.Reflects * 0.4f
                   + Log(Inverse(card.PlayerSizeMultiplier)) * 2f
                   + card.ExtraJumps * 0.8f
                   + card.SpecialValue;
        }

        /// <summary>
        /// The stat group a card pushes most; ties go to offense, then defense. A card that pushes
        /// none has no role.
        /// </summary>
        public static CardRole RoleOf(CardFeatures card)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));

            // The three groups reuse Score's weights but leave out Rarity and SpecialValue, so the
            // role comes only from stat effects.
            float offense = Log(card.DamageMultiplier) * 3f
                            + Log(Inverse(card.AttackSpeedMultiplier)) * 2f
                            + card.ProjectilesAdd * 0.8f
                            + card.Reflects * 0.4f;

            float defense = Log(card.HealthMultiplier) * 2.5f
                            + card.LifeSteal * 2f
                            + card.Regen * 0.05f
                            + card.Respawns * 3f
                            + Log(Inverse(card.BlockCooldownMultiplier)) * BalanceWeight
                            + card.ExtraBlocks * 1.2f;

            float utility = Log(Inverse(card.ReloadTimeMultiplier)) * BalanceWeight
                            + card.AmmoAdd * 0.1f
                            + Log(card.MoveSpeedMultiplier) * BalanceWeight
                            + Log(Inverse(card.PlayerSizeMultiplier)) * 2f
                            + card.ExtraJumps * 0.8f;

            float best = Math.Max(offense, Math.Max(defense, utility));
            // A card whose stats are all neutral or harmful has no role.
            if (best <= 0f)
                return CardRole.None;

            // Exact equality holds because best is one of the three values itself, and the order
            // of the checks gives the tie rule.
            return best == offense ? CardRole.Offense : best == defense ? CardRole.Defense : CardRole.Utility;
        }

        /// <summary>
        /// Nudges a role's worth by how lopsided the build already is. Zero when the card or the
        /// owned cards are role-less, so a 3-0-0 offense build stops stacking offense and starts
        /// buying the missing kinds, while an even build is unchanged.
        /// </summary>
        public static float BalanceAdjustment(CardRole role, IReadOnlyCollection<CardRole> owned)
        {
            if (role == CardRole.None || owned == null)
                return 0f;

            int total = 0;
            int sameRole = 0;
            foreach (CardRole r in owned)
            {
                // Role-less owned cards count toward neither the total nor the share.
                if (r == CardRole.None)
                    continue;
                total++;
                if (r == role)
                    sameRole++;
            }

            // Guards the division below. Owning offense, offense and defense gives a utility
            // candidate (1/3 - 0) * 1.5 = 0.5 and an offense candidate (1/3 - 2/3) * 1.5 = -0.5.
            if (total == 0)
                return 0f;

            // +1/3 when this role is entirely absent, 0 at an even share, -2/3 when it is the only one.
            return (1f / RoleCount - (float)sameRole / total) * BalanceWeight;
        }

        private const float RoleCount = 3f;

        /// <summary>
        /// Picks the card the bot pulls, adding per-card noise scaled by randomness. Equal noises
        /// reduce to the plain pick by score, and on an exact tie the first card wins.
        /// </summary>
        public static int ChooseIndex(IReadOnlyList<float> scores, IReadOnlyList<float> noise, float randomness)
        {
            if (scores == null || scores.Count == 0)
                return -1;

            int best = 0;
            // Starting below every finite value means index 0 can still win. If every value is
            // NaN, nothing beats it and 0 is returned.
            float bestValue = float.NegativeInfinity;
            for (int i = 0; i < scores.Count; i++)
            {
                // Missing or short noise counts as no noise for those cards.
                float n = noise != null && i < noise.Count ? noise[i] : 0f;
                float value = scores[i] + n * randomness;
                // The strict comparison keeps the earlier card on a tie.
                if (value > bestValue)
                {
                    bestValue = value;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Zero, negative or tiny multipliers map to the neutral 1, so Log then gives 0 instead of
        /// dividing by zero.
        /// </summary>
        private static float Inverse(float multiplier) => multiplier > MinMultiplier ? 1f / multiplier : 1f;

        /// <summary>
        /// Log scaling for multiplier stats, so stacked copies of a card have diminishing rather
        /// than explosive returns. 0 at the neutral value (ln 1), and 0 for values at or below
        /// MinMultiplier.
        /// </summary>
        private static float Log(float value) => value > MinMultiplier
            ? (float)Math.Log(value)
            : 0f;
    }
}
