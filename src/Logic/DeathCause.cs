using System;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Classifies what caused a player's damage from its source and the victim's position.
    /// Pure: no Unity, no BepInEx.
    /// </summary>
    public static class DeathCause
    {
        /// <summary>
        /// Margin on the arena's box (x in -31.56..31.56, y in -16..16): past it the victim
        /// fell out of bounds.
        /// </summary>
        public const float BoundsMargin = 2f;

        // The arena box's half extents with BoundsMargin added.
        private const float OuterHalfWidth = 33.56f;
        /// <summary>
        /// Both values are the box half extents plus BoundsMargin (31.56 + 2 and 16 + 2), so
        /// changing the margin means changing both.
        /// </summary>
        private const float OuterHalfHeight = 18f;

        /// <summary>
        /// A player source is the victim itself or another player; without one, a victim outside
        /// the box counts as out of bounds and any other as a hazard.
        /// </summary>
        public static DamageCause Classify(int sourcePlayerId, int victimPlayerId, float victimX, float victimY)
        {
            // Any non-negative id is a player source, and a negative id means none.
            if (sourcePlayerId >= 0)
                return sourcePlayerId == victimPlayerId ? DamageCause.Self : DamageCause.Player;
            // The >= makes a victim exactly on the outer edge, such as x = 33.56, count as out of
            // bounds.
            return Math.Abs(victimX) >= OuterHalfWidth
                   || Math.Abs(victimY) >= OuterHalfHeight
                ? DamageCause.Bounds
                : DamageCause.Hazard;
        }

        /// <summary>
        /// Whether a player uses the second variant in a match; it alternates by player and by match.
        /// </summary>
        public static bool IsVariantB(int playerId, int matchIndex)
            => (playerId + matchIndex) % 2 == 1;
    }
}
