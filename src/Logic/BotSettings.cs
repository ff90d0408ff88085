namespace RoundsBots.Logic
{
    /// <summary>
    /// Immutable; changes go through copies such as WithPreferredDistance.
    /// </summary>
    public sealed class BotSettings
    {
        public BotSettings(
            float thinkInterval,
            float aimErrorDegrees,
            float blockChance,
            float shootChance,
            float preferredDistance,
            float cardRandomness
        )
        {
            ThinkInterval = thinkInterval;
            AimErrorDegrees = aimErrorDegrees;
            BlockChance = blockChance;
            ShootChance = shootChance;
            PreferredDistance = preferredDistance;
            CardRandomness = cardRandomness;
        }

        // Seconds between the bot's decisions.
        public float ThinkInterval { get; }

        // Degrees of spread around the rough aim; 0 is a perfect shot.
        public float AimErrorDegrees { get; }

        // Chance of blocking, 0..1.
        public float BlockChance { get; }

        // Chance of firing on a frame where a shot is otherwise due, 0..1.
        public float ShootChance { get; }

        // How close the bot wants to get to its target before holding its ground.
        public float PreferredDistance { get; }

        // How random the bot's card picks are; higher is more random.
        public float CardRandomness { get; }

        /// <summary>
        /// Returns a new instance; this one is left unchanged.
        /// </summary>
        public BotSettings WithPreferredDistance(float distance) => new BotSettings(ThinkInterval,
            AimErrorDegrees, BlockChance, ShootChance, distance, CardRandomness);

        public static BotSettings For(BotDifficulty difficulty)
        {
            switch (difficulty)
            {
                // Argument order: think interval, aim error, block chance, shoot chance, preferred
                // distance, card randomness.
                case BotDifficulty.Easy: return new BotSettings(0.25f, 12f, 0.25f, 0.6f, 16f, 2f);
                // Hard decides every 0.07 s, aims within 2°, blocks 85% of the time and always
                // fires when due.
                case BotDifficulty.Hard: return new BotSettings(0.07f, 2f, 0.85f, 1f, 13f, 0.3f);
                // Any value other than Easy or Hard gets these middle settings.
                default: return new BotSettings(0.15f, 6f, 0.5f, 0.85f, 15f, 1f);
            }
        }
    }
}
