namespace RoundsBots.Logic
{
    /// <summary>
    /// Scoring traits computed once for a card.
    /// </summary>
    public readonly struct CardTraits
    {
        /// <summary>
        /// The constructor stores risk without clamping it to 0..4. A null features value means the
        /// traits are not known.
        /// </summary>
        public CardTraits(int risk, bool closeRange, CardFeatures features = null, bool selfDamage = false)
        {
            Risk = risk;
            CloseRange = closeRange;
            Features = features;
            SelfDamage = selfDamage;
        }

        /// <summary>Whether the card hurts its own holder.</summary>
        public bool SelfDamage { get; }

        /// <summary>
        /// The card's score-relevant traits, learned from the effects it applies. Null when not
        /// known.
        /// </summary>
        public CardFeatures Features { get; }

        /// <summary>How harmful the card's drawback is, 0 (none) .. 4 (many serious drawbacks).</summary>
        public int Risk { get; }

        /// <summary>Whether the card is only useful at close range.</summary>
        public bool CloseRange { get; }
    }
}
