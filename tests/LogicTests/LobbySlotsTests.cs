/*
 * Checks how LobbySlots gives a joining player the first vacant slot and the lowest colour nobody
 * uses.
 */
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class LobbySlotsTests
    {
        /// <summary>
        /// The first false entry wins, and a full or empty array yields −1.
        /// </summary>
        [Theory]
        [InlineData(new[] { true, false, false }, 1)]
        [InlineData(new[] { true, true }, -1)]
        [InlineData(new bool[0], -1)]
        public void AJoinerTakesTheFirstVacantSlot(bool[] occupied, int slot)
            => Assert.Equal(slot, LobbySlots.FirstFreeSlot(occupied));

        /// <summary>
        /// The colour is the lowest one from 0 up to colorCount − 1 that is not in the list. When
        /// every colour is used, the joiner shares colour 0.
        /// </summary>
        [Theory]
        [InlineData(new[] { 2, 1, 1, 7 }, 4, 0)] // duplicates and strangers change nothing
        [InlineData(new[] { 1, 0, 2 }, 3, 0)] // all taken: share colour 0
        public void AJoinerTakesTheLowestUnusedColour(int[] used, int colorCount, int color)
            => Assert.Equal(color, LobbySlots.FirstFreeColor(used, colorCount));
    }
}
