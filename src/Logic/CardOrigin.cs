using System;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Identity of a card, parsed from its GameObject name alone. A name of the form
    /// __{ModName}__... marks a card another mod added; anything else is the base game.
    /// Pure: no Unity, no BepInEx.
    /// </summary>
    public readonly struct CardOrigin
    {
        public const string VanillaName = "Vanilla";

        private CardOrigin(string mod) => Mod = mod;

        /// <summary>The mod that contributed the card, or <see cref="VanillaName"/>.</summary>
        public string Mod { get; }

        public bool IsModded => Mod != VanillaName;

        /// <summary>Parses a card object's name; a null or empty name is vanilla.</summary>
        public static CardOrigin Parse(string objectName)
        {
            if (string.IsNullOrEmpty(objectName) || !objectName.StartsWith("__", StringComparison.Ordinal))
                return new CardOrigin(VanillaName);

            // Searches for the closing "__" after the opening one, so "__Mod__X" gives end 5 and
            // the mod name "Mod".
            var end = objectName.IndexOf("__", "__".Length, StringComparison.Ordinal);
            // An end of -1 means no closing marker, and an end of 2 means an empty name as in
            // "____X"; both count as vanilla.
            return end <= "__".Length
                ? new CardOrigin(VanillaName)
                : new CardOrigin(objectName.Substring("__".Length, end - "__".Length));
        }

        public override string ToString() => Mod;
    }
}
