using System;
using System.Collections.Generic;
using System.Linq;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Synergy between a candidate card and the cards already owned, kept as a hand-curated
    /// table keyed by card name. Pure: no Unity, no game asset.
    /// </summary>
    public static class CardSynergy
    {
        /// <summary>Category name that keeps a card out of the bots' picks.</summary>
        public const string NotForBotsCategory = "NotForBots";

        // Cards that make bullets bounce.
        private static readonly string[] Bounces = { "BOUNCY", "MAYHEM", "RICCOCHET", "REBOUND", "DANCING BULLET", "FAMILIARS FRIEND" };

        /// <summary>Cards whose effect fires when the bot blocks.</summary>
        private static readonly string[] OnBlockEffects =
        {
            "BOMBS AWAY", "SAW", "SILENCE", "SUPERNOVA", "SHOCKWAVE",
            "FROST SLAM", "OVERPOWER", "HARMING FIELD", "EMP", "RADAR SHOT",
            "STATIC FIELD", "HEALING FIELD", "IMPLODE",
        };

        /// <summary>Cards that raise critical hits.</summary>
        private static readonly string[] Crits = { "CLOAK AND DAGGER", "DEFENSIVE DICE", "FEROCITY", "PRECISION", "PICKPOCKETS DAGGER" };

        // Each row: a candidate card, the owned cards it works with, and the bonus it earns.
        private static readonly (string Candidate, string[] Owned, float Value)[] Pairs =
        {
            ("TRICKSTER", Bounces, 0.8f),
            ("REFLECTION ACCELERANT", Bounces, 0.6f),
            ("TARGET BOUNCE", Bounces, 0.5f),
            ("TREASURE MAP", new[] { "COMPASS" }, 1.5f),
            ("ANGELIC", new[] { "GUARDIAN ANGEL" }, 0.8f),
            ("INFERNAL", new[] { "BINDING CHAINS" }, 0.6f),
            ("DRUIDS BLESSING", new[] { "SAW SHOT" }, 0.6f),
            ("MENDING RELOAD", new[] { "SPELLBOUND" }, 0.5f),
            ("SCAREDY CAT", new[] { "FORTRESS" }, 0.5f),
            ("GROVETENDERS SHIELD", new[] { "SLOW START" }, 0.5f),
            ("EMPOWER", OnBlockEffects, 0.6f),
            ("SHIELDS UP", new[] { "RADAR SHOT" }, 0.6f),
            ("PARASITE", new[] { "POISON" }, 0.5f),
            ("LEECH", new[] { "POISON", "PARASITE" }, 0.4f),
            ("PIPSQUEAK", new[] { "RAID BOSS" }, 0.7f),
            ("PRISITNE PERSEVERENCE", new[] { "RAID BOSS", "PIPSQUEAK" }, 0.5f),
            ("PRECISION", Crits, 0.3f),
            ("PICKPOCKETS DAGGER", Crits, 0.3f),
        };

        /// <summary>Card pairs that clash; owning one makes the other a bad pick.</summary>
        private static readonly (string Candidate, string Owned)[] Forbidden =
        {
            ("SHIELDS UP", "TACTICAL RELOAD"),
        };

        /// <summary>The adjustment given to a candidate that clashes with an owned card.</summary>
        public const float ForbiddenPenalty = -100f;

        /// <summary>
        /// Whether a candidate clashes with an owned card, in either direction. Names are compared
        /// exactly, so callers pass them already normalized.
        /// </summary>
        public static bool IsForbidden(string candidate, ISet<string> owned)
            => Forbidden.Any(pair => ((candidate == pair.Candidate && owned.Contains(pair.Owned))
                                      || (candidate == pair.Owned && owned.Contains(pair.Candidate))));

        /// <summary>
        /// Sums every matching row, and each row counts once however many partners are owned.
        /// Owning BOUNCY and MAYHEM gives TRICKSTER 0.8, not 1.6.
        /// </summary>
        public static float Adjustment(string candidate, IEnumerable<string> owned)
        {
            if (string.IsNullOrWhiteSpace(candidate) || owned == null)
                return 0f;

            // Normalized the same way as the owned names, so table names match regardless of case
            // or padding.
            string name = Normalize(candidate);
            // Blank names are dropped before Normalize, which would fail on a null. The set also
            // collapses duplicate owned names.
            var ownedSet = new HashSet<string>(owned.Where(n => !string.IsNullOrWhiteSpace(n)).Select(Normalize));

            // A clash is decisive and overrides any bonus in the same offer.
            if (IsForbidden(name, ownedSet))
                return ForbiddenPenalty;

            // A candidate can match several rows. A PRECISION candidate with PICKPOCKETS DAGGER
            // owned earns 0.3 from its own row and 0.3 from the dagger's row, 0.6 in total.
            float total = 0f;
            foreach ((string Candidate, string[] Owned, float Value) pair in Pairs)
            {
                // The candidate heads the row and a partner is owned, or the candidate is a
                // partner and the row's head is owned.
                if (pair.Candidate == name ? pair.Owned.Any(ownedSet.Contains)
                    : pair.Owned.Contains(name) && ownedSet.Contains(pair.Candidate))
                    total += pair.Value;
            }

            // 0 when no row matches.
            return total;
        }

        /// <summary>Whether any category is the excluded marker: the single source of the rule.</summary>
        public static bool IsNotForBots(IEnumerable<string> categoryNames)
            => categoryNames != null
               && categoryNames.Any(n => string.Equals(n?.Trim(), NotForBotsCategory, StringComparison.OrdinalIgnoreCase));

        /// <summary>Trimmed and upper-cased, so differently cased names match the table.</summary>
        private static string Normalize(string name) => name.Trim().ToUpperInvariant();
    }
}
