namespace RoundsBots.Logic
{
    /// <summary>
    /// The gameplay numbers of a card, decoupled from the game's card assets so the scoring math
    /// can be unit tested. Defaults are the "no effect" values: multipliers of 1 and counts of 0.
    /// </summary>
    public sealed class CardFeatures
    {
        /// <summary>Base drop weight from cards.csv; higher is commoner.</summary>
        public int Rarity { get; set; }

        // Offense.
        public float DamageMultiplier { get; set; } = 1f;
        /// <summary>
        /// Scoring inverts this multiplier, like the reload, block cooldown and size ones, so
        /// values below 1 raise the score.
        /// </summary>
        public float AttackSpeedMultiplier { get; set; } = 1f;
        public float ReloadTimeMultiplier { get; set; } = 1f;
        /// <summary>
        /// Counts add linearly to the score, so 0 contributes nothing.
        /// </summary>
        public int AmmoAdd { get; set; }
        public int ProjectilesAdd { get; set; }

        // Defense.
        public float HealthMultiplier { get; set; } = 1f;
        /// <summary>
        /// Taken linearly, not log-scaled like the multipliers.
        /// </summary>
        public float LifeSteal { get; set; }
        public float Regen { get; set; }
        public int Respawns { get; set; }

        // Block.
        public float BlockCooldownMultiplier { get; set; } = 1f;
        public int ExtraBlocks { get; set; }
        public int Reflects { get; set; }

        // Utility.
        public float MoveSpeedMultiplier { get; set; } = 1f;
        public float PlayerSizeMultiplier { get; set; } = 1f;
        public int ExtraJumps { get; set; }

        /// <summary>
        /// The leftover value of the card's other effects, added to the score as it is.
        /// </summary>
        public float SpecialValue { get; set; }
    }
}
