using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class StalemateTests
    {
        [Theory]
        [InlineData(true, 3f, true)]
        [InlineData(true, 2.9f, false)]
        [InlineData(false, 30f, false)] // an unseen target is not a stalemate
        public void ABotApproachesAfterThreeSecondsWithoutAShotAtASeenTarget(bool canSee, float sinceShot, bool approach)
            => Assert.Equal(approach, Stalemate.ShouldApproach(canSee, sinceShot));

        [Theory]
        [InlineData(15f, 5f, 15f)]
        [InlineData(15f, 8f, 12f)] // one meter per quiet second past 5
        [InlineData(15f, 60f, 2f)] // down to the approach keep distance
        [InlineData(1f, 60f, 1f)] // never grows
        public void PreferredDistanceShrinksWhileNobodyIsHurt(float preferred, float quiet, float expected)
            => Assert.Equal(expected, Stalemate.PreferredDistance(preferred, quiet));

        [Theory]
        [InlineData(0, 2, 2, 60f, 60f, true)]
        [InlineData(0, 2, 2, 59f, 60f, false)] // not quiet long enough
        [InlineData(1, 2, 2, 600f, 60f, false)] // another player is alive
        [InlineData(0, 0, 2, 600f, 60f, false)] // no bot of this client
        [InlineData(0, 2, 1, 600f, 60f, false)] // one team left: the point ends anyway
        [InlineData(0, 2, 2, 600f, 0f, false)] // 0 turns it off
        public void APointIsForcedToEndOnlyWhenOnlyOwnBotsFightInSilence(int others, int ownBots, int teams, float quiet,
            float threshold, bool forceEnd)
            => Assert.Equal(forceEnd, Stalemate.ShouldForceEnd(others, ownBots, teams, quiet, threshold));
    }
}
