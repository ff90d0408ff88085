using System.Collections.Generic;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Placement for new players in the lobby: a joiner fills the first vacant slot and the
    /// lowest color no player uses. Pure: no Unity, no BepInEx.
    /// </summary>
    public static class LobbySlots
    {
        /// <summary>The first vacant slot, or -1 when every slot is taken.</summary>
        public static int FirstFreeSlot(IReadOnlyList<bool> occupied)
        {
            // The slot list must not be null. An empty list gives -1.
            for (int i = 0; i < occupied.Count; i++)
            {
                if (!occupied[i])
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// The lowest color index no player uses; 0 when all <paramref name="colorCount"/>
        /// colors are taken.
        /// </summary>
        public static int FirstFreeColor(IEnumerable<int> usedColors, int colorCount)
        {
            // Duplicate or out-of-range colours in the input have no effect.
            var used = new HashSet<int>(usedColors);
            for (int i = 0; i < colorCount; i++)
            {
                if (!used.Contains(i))
                    return i;
            }

            // When every colour is taken, or colorCount is 0 or less, the joiner shares colour 0.
            return 0;
        }
    }
}
