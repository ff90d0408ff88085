using System;

namespace RoundsBots.Logic
{
    /// <summary>
    /// When a bot stops waiting for a shot and closes in, and when a stalled point is ended.
    /// Pure: no Unity.
    /// </summary>
    public static class Stalemate
    {
        /// <summary>
        /// Seconds without a clear shot at a visible target before the bot approaches it.
        /// </summary>
        public const float NoShotSeconds = 3f;
        /// <summary>
        /// Seconds without damage before the preferred distance starts to shrink.
        /// </summary>
        public const float QuietSeconds = 5f;
        /// <summary>
        /// How much the preferred distance shrinks for each quiet second past QuietSeconds.
        /// </summary>
        public const float ShrinkPerSecond = 1f;

        public static bool ShouldApproach(bool canSee, float secondsSinceClearShot)
        {
            return canSee && secondsSinceClearShot >= NoShotSeconds;
        }

        /// <summary>
        /// The preferred distance shrinks towards BotMath.ApproachKeepDistance the longer nobody
        /// is hurt, and never grows.
        /// </summary>
        public static float PreferredDistance(float preferredDistance, float quietSeconds)
        {
            if (quietSeconds <= QuietSeconds)
            {
                return preferredDistance;
            }

            float shrunk = preferredDistance - (quietSeconds - QuietSeconds) * ShrinkPerSecond;
            return Math.Min(preferredDistance, Math.Max(BotMath.ApproachKeepDistance, shrunk));
        }

        /// <summary>
        /// Only this client's bots are alive, on more than one team, and nobody has been hurt
        /// for the threshold; a threshold of 0 turns it off.
        /// </summary>
        public static bool ShouldForceEnd(int othersAlive, int ownBotsAlive, int teamsAlive, float quietSeconds, float thresholdSeconds)
        {
            return thresholdSeconds > 0f
                && othersAlive == 0
                && ownBotsAlive > 0
                && teamsAlive > 1
                && quietSeconds >= thresholdSeconds;
        }
    }
}
