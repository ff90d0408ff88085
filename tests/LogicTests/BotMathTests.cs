/*
 * Checks BotMath's geometry and decision helpers against fixed numbers. It covers aiming with lift
 * and ballistic arcs, jump release under the ceiling, bounce, drill and gap tests, arena bounds,
 * threat prediction, spacing, approach-cell choice, wall climbing, stuck recovery, route penalties
 * and gap-jump escapes. Each theory row is one situation with its expected answer, so moving a
 * threshold inside BotMath breaks only the rows that straddle it.
 */
using System;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class BotMathTests
    {
        [Theory]
        [InlineData(10f, 0f, 0f, 10f, 2f)] // 100 × 0.02 = 2 m of lift
        [InlineData(20f, 0f, 0f, 20f, 6f)] // 8 m of lift capped at 6
        [InlineData(10f, 0f, 90f, -2f, 10f)] // positive error turns counterclockwise
        [InlineData(0f, 0f, 0f, 1f, 0f)] // target at the muzzle faces +x
        public void AimLiftsWithDistanceAndTurnsByTheError(float dx, float dy, float error, float ex, float ey)
        {
            // Aim returns a direction, but the expected (ex, ey) in the rows is unnormalized, so
            // it is scaled to unit length before comparing: for example (10, 2) becomes about
            // (0.981, 0.196).
            var (x, y) = BotMath.Aim(dx, dy, error);
            float length = (float)Math.Sqrt(ex * ex + ey * ey);

            // Three decimal places absorb float rounding in the normalized components.
            Assert.Equal(ex / length, x, 3);
            Assert.Equal(ey / length, y, 3);
        }

        [Fact]
        public void BallisticAimSolvesBothArcsOnEitherSide()
        {
            // With both third and fourth arguments at 10, a 5 m flat shot needs sin 2θ = 5 × 10 /
            // 100 = 0.5, so the low arc is 15° and the high arc 75°.
            Assert.True(BotMath.TryBallisticAim(5f, 0f, 10f, 10f, false, out float x, out float y));
            Assert.Equal(15.0, Math.Atan2(y, x) * 180 / Math.PI, 1);
            // The same shot 5 m to the left with the flag set mirrors the 75° arc across the
            // vertical, which gives 105°.
            Assert.True(BotMath.TryBallisticAim(-5f, 0f, 10f, 10f, true, out x, out y));
            Assert.Equal(180.0 - 75.0, Math.Atan2(y, x) * 180 / Math.PI, 1);
        }

        [Fact]
        public void BallisticAimFallsBackToALineOrGivesUp()
        {
            // With the fourth argument at 0 there is no arc to solve, and the aim is the straight
            // line to the target, so (3, 4) is simply normalized.
            Assert.True(BotMath.TryBallisticAim(3f, 4f, 10f, 0f, false, out float x, out float y));
            Assert.Equal((0.6f, 0.8f), (x, y));
            // A target overhead still gets a vertical aim, even though 10 m is above the 10² / (2
            // × 10) = 5 m peak.
            Assert.True(BotMath.TryBallisticAim(0f, 10f, 10f, 10f, false, out x, out y)); // straight up, out of reach
            Assert.Equal((0f, 1f), (x, y));
            // A target at zero offset has no direction, so the call gives up.
            Assert.False(BotMath.TryBallisticAim(0f, 0f, 10f, 0f, false, out _, out _));
            // A third argument of 0.01 is rejected even though this is the straight-line case.
            Assert.False(BotMath.TryBallisticAim(5f, 0f, 0.01f, 0f, false, out _, out _));
            // With 10 and 10 the farthest flat reach is 10² / 10 = 10 m, so 20 m has no solution.
            Assert.False(BotMath.TryBallisticAim(20f, 0f, 10f, 10f, false, out _, out _)); // beyond reach
        }

        [Fact]
        public void JumpsAreCutShortNearTheCeiling()
        {
            // The ceiling check flips between 12.4 and 12.5, and 12.5 itself counts as a hit.
            Assert.True(BotMath.JumpWouldHitCeiling(12.5f));
            Assert.False(BotMath.JumpWouldHitCeiling(12.4f));

            // The rise left is vy² / (2g), here 100 / 40 = 2.5. The jump is released once height
            // plus that rise reaches 18.5, so 15.9 (which reaches 18.4) keeps holding.
            Assert.True(BotMath.ShouldReleaseJump(16f, 10f, 20f)); // 2.5 m left reaches 18.5
            Assert.False(BotMath.ShouldReleaseJump(15.9f, 10f, 20f));
            // Uncapped, the rise would be 100² / 2 = 5000, but capped at 6 it only brings 12 up to
            // 18, short of 18.5.
            Assert.False(BotMath.ShouldReleaseJump(12f, 100f, 1f)); // the rise left is capped at 6
            Assert.False(BotMath.ShouldReleaseJump(18f, -10f, 20f)); // already falling
            Assert.False(BotMath.ShouldReleaseJump(18f, 10f, 0f)); // no gravity
        }

        /// <summary>
        /// With a drop of 1, a fall from 5 to 3 counts and 5 to 4.5 does not, and an apex of 0.5
        /// over a bounce at 0 is never spent.
        /// </summary>
        [Theory]
        [InlineData(5f, 3f, 0f, 1f, true)]
        [InlineData(5f, 4.5f, 0f, 1f, false)] // not yet dropped below the peak
        [InlineData(0.5f, -3f, 0f, 1f, false)] // the peak never rose above the bounce
        public void BounceIsSpentAfterPeakingAndDropping(float apex, float y, float below, float drop, bool spent)
            => Assert.Equal(spent, BotMath.BounceSpent(apex, y, below, drop));

        /// <summary>
        /// The wall limit is 0.8 × drill reach. With reach 2 that is 1.6, which still pierces,
        /// while 1.7 does not.
        /// </summary>
        [Theory]
        [InlineData(1.6f, 2f, true)]
        [InlineData(1.7f, 2f, false)]
        [InlineData(0f, 0f, true)] // no wall
        public void DrillPiercesWallsUpToEightTenthsOfItsReach(float wall, float drill, bool pierces)
            => Assert.Equal(pierces, BotMath.DrillPierces(wall, drill));

        /// <summary>
        /// The given direction 1 comes back in every case except before the first bounce with a
        /// wall ahead, where 0 holds the bot still.
        /// </summary>
        [Theory]
        [InlineData(false, true, 0)]
        [InlineData(true, true, 1)]
        [InlineData(false, false, 1)]
        public void BounceFallHoldsStillOnlyBeforeTheFirstBounceAtAWall(bool bounced, bool wallAhead, int expected)
            => Assert.Equal(expected, BotMath.BounceFallHorizontal(1, bounced, wallAhead));

        /// <summary>
        /// The width is forward plus backward: totals of 1.5 and 2.6 pass, while 0.9 and 2.7 fail.
        /// A total of exactly 2.6 still fails when it lies all on one side.
        /// </summary>
        [Theory]
        [InlineData(1.0f, 0.5f, true)]
        [InlineData(0.4f, 0.5f, false)] // too narrow
        [InlineData(1.3f, 1.3f, true)] // 2.6 is still a gap
        [InlineData(2f, 0.7f, false)] // too wide
        [InlineData(2.6f, 0f, false)] // one end is at the widest gap
        public void PassageGapsHaveAWidthBand(float forward, float backward, bool gap)
            => Assert.Equal(gap, BotMath.IsPassageGap(forward, backward));

        /// <summary>
        /// With the last argument at 1, each row adds the velocity once: 30 + 5.5 = 35.5 stays
        /// short of 35.56, while −36 and y of ±20 cross an edge.
        /// </summary>
        [Theory]
        [InlineData(35.56f, 0f, 0f, 0f, true)] // touching the right edge counts
        [InlineData(30f, 0f, 5.5f, 0f, false)]
        [InlineData(-30f, 0f, -6f, 0f, true)]
        [InlineData(0f, 15f, 0f, 5f, true)]
        [InlineData(0f, -15f, 0f, -5f, true)]
        public void ArenaBoundsAreEveryEdgeOfTheField(float x, float y, float vx, float vy, bool hits)
            => Assert.Equal(hits, BotMath.WillHitArenaBounds(x, y, vx, vy, 1f));

        [Fact]
        public void FlightTimeAndBulletPositionFollowTheLaunch()
        {
            Assert.Equal(2f, BotMath.FlightTime(-10f, 0.5f, 10f), 4);
            // A target 10 above with a second argument of 0 yields 0 rather than a time.
            Assert.Equal(0f, BotMath.FlightTime(10f, 0f, 10f));
            // x is 0.6 × 10 × 1 = 6, and y is 0.8 × 10 × 1 minus half of 10 × 1².
            var (x, y) = BotMath.BulletPosition(0.6f, 0.8f, 10f, 10f, 1f);
            Assert.Equal(6f, x, 4);
            Assert.Equal(3f, y, 4); // 8 up, 5 dropped
        }

        /// <summary>
        /// A preferred distance of 15 gives a band from 10 to 20, and inside it the answer is 0.
        /// </summary>
        [Theory]
        [InlineData(21f, true, 1)] // beyond 20 approaches
        [InlineData(9f, true, -1)] // inside 10 retreats
        [InlineData(15f, true, 0)]
        [InlineData(9f, false, 1)] // without sight always closes in
        public void HorizontalKeepsTheToleranceBandAroundThePreferredDistance(float distance, bool sees, int expected)
        {
            Assert.Equal(expected, BotMath.Horizontal(distance, distance, 15f, sees));
            // Negating the offset mirrors the answer, so the first argument's sign sets the
            // direction while the second argument is the distance measured against the band.
            Assert.Equal(-expected, BotMath.Horizontal(-distance, distance, 15f, sees));
        }

        /// <summary>
        /// With both last arguments at 1, a lateral offset of 0.5 is close and 2 is wide. Covering
        /// 10 at speed 20 takes 0.5 s and counts, while 30 takes 1.5 s and does not.
        /// </summary>
        [Theory]
        [InlineData(0.5f, 0f, 0f, 0f, true)] // stationary and overlapping
        [InlineData(2f, 0f, 0f, 0f, false)] // stationary, apart
        [InlineData(10f, 0.5f, 20f, 0f, true)] // passes within the radius in time
        [InlineData(10f, 2f, 20f, 0f, false)] // passes wide
        [InlineData(-0.5f, 0f, 20f, 0f, false)] // moving away, even while overlapping
        [InlineData(30f, 0f, 20f, 0f, false)] // arrives after the window
        public void IncomingThreatsPassCloseWithinTheWindow(float relX, float relY, float vx, float vy, bool threat)
            => Assert.Equal(threat, BotMath.IsIncomingThreat(relX, relY, vx, vy, 1f, 1f));

        /// <summary>
        /// A non-zero range limits the distance to 0.7 × range (10 gives 7, 4 gives 2.8), and a
        /// close flag of 1 limits it to 5. The smallest limit wins and is then raised to at least
        /// 4.
        /// </summary>
        [Theory]
        [InlineData(15f, 0f, 1, 5f)]
        [InlineData(15f, 10f, 0, 7f)]
        [InlineData(15f, 10f, 1, 5f)]
        [InlineData(15f, 0f, 0, 15f)] // no range limit
        [InlineData(15f, 4f, 0, 4f)] // 2.8 floored at 4
        public void PreferredDistanceTakesTheTightestLimitAboveAFloor(float baseDistance, float range, int close, float expected)
            => Assert.Equal(expected, BotMath.PreferredDistance(baseDistance, range, close), 4);

        [Fact]
        public void ApproachCellIsTheNearestSeeingOneElseTheLeastThreatened()
        {
            // Among cells that see, the nearest wins whatever its threat. The tie at distance 3
            // keeps index 2, even though index 3 has threat 0.
            Assert.Equal(2, BotMath.ChooseApproachCell(new[] { (1f, false, 0f), (5f, true, 9f), (3f, true, 9f), (3f, true, 0f) }));
            // No cell sees here, so the lowest threat wins. Threat 2 is tied, and the earlier
            // index 1 is kept although it is farther away.
            Assert.Equal(1, BotMath.ChooseApproachCell(new[] { (1f, false, 4f), (9f, false, 2f), (2f, false, 2f) }));
            // An empty list yields −1, meaning no cell.
            Assert.Equal(-1, BotMath.ChooseApproachCell(Array.Empty<(float, bool, float)>()));
        }

        /// <summary>
        /// Index 0 is the fresh best at distance 1 and index 1 the previous pick at distance 4. The
        /// previous pick is kept when it sees whenever the best does and its threat is at most 2
        /// higher.
        /// </summary>
        [Theory]
        [InlineData(true, 0f, true, 0f, 1)] // both see: the farther previous stays
        [InlineData(true, 0f, false, 0f, 0)] // best sees, previous blind
        [InlineData(false, 3f, false, 5f, 1)] // blind, two steps worse stays
        [InlineData(false, 3f, false, 5.5f, 0)]
        public void ApproachCellSticksWithAnAsGoodPrevious(bool bestSees, float bestThreat, bool prevSees, float prevThreat, int expected)
        {
            var cells = new[] { (1f, bestSees, bestThreat), (4f, prevSees, prevThreat) };

            Assert.Equal(expected, BotMath.ChooseApproachCell(cells, 1));
            // Index 2 does not exist in a two-cell array, so the choice starts fresh and returns
            // 0.
            Assert.Equal(0, BotMath.ChooseApproachCell(cells, 2)); // out of range
        }

        /// <summary>
        /// The boundary between wall and slope lies between a horizontal normal component of 0.7
        /// and 0.8.
        /// </summary>
        [Theory]
        [InlineData(1f, 0f, true)]
        [InlineData(-0.8f, 0.6f, true)]
        [InlineData(0.7f, 0.714f, false)]
        public void SteepWallsHaveAMostlyHorizontalNormal(float nx, float ny, bool wall)
            => Assert.Equal(wall, BotMath.IsSteepWall(nx, ny));

        /// <summary>
        /// Once the grab is 0.5 s old, climbing needs more than 0.3 s since the last jump, at least
        /// one jump left and a vertical speed no higher than 0.5. The rows at 0.05 s after the grab
        /// follow their own labels.
        /// </summary>
        [Theory]
        [InlineData(0.05f, 0.11f, 1, 0f, 0f, false)] // too soon after the jump
        [InlineData(0.05f, 0.5f, 1, 0f, 4.8f, false)] // at the ledge
        [InlineData(0.05f, 0.13f, 0, 5f, 0f, true)] // just left the wall
        [InlineData(0.5f, 0.31f, 1, 0.5f, 0f, true)] // carrying on
        [InlineData(0.5f, 0.31f, 0, 0.5f, 0f, false)] // no jumps
        [InlineData(0.5f, 0.31f, 1, 0.6f, 0f, false)] // still rising
        [InlineData(0.5f, 0.3f, 1, 0.5f, 0f, false)] // not 0.3 s since the jump
        public void ClimbJumpCarriesTheBotUpTheWall(float sinceGrab, float sinceJump, int jumps, float vy, float y, bool climb)
            => Assert.Equal(climb, BotMath.ClimbJump(sinceGrab, sinceJump, jumps, vy, y, 5f));

        /// <summary>
        /// Either stuck sign, a repeated move or the same spot, forces a reverse, and so does being
        /// off the ground.
        /// </summary>
        [Theory]
        [InlineData(true, false, true, true)]
        [InlineData(false, true, true, true)]
        [InlineData(false, false, false, true)]
        [InlineData(false, false, true, false)]
        public void StuckBotsReverseOnAnyOfThreeSigns(bool repeated, bool sameSpot, bool grounded, bool reverse)
            => Assert.Equal(reverse, BotMath.ShouldReverseWhenStuck(repeated, sameSpot, grounded));

        /// <summary>
        /// The reverse lasts a base of 2 s plus 1 s per hit: 3 hits give 5, 5 hits would give 7 but
        /// are capped at 6, and a negative count leaves the base.
        /// </summary>
        [Theory]
        [InlineData(3, 5f)]
        [InlineData(5, 6f)]
        [InlineData(-2, 2f)]
        public void StuckReverseGrowsPerSameSpotHitUpToSixSeconds(int count, float expected)
            => Assert.Equal(expected, BotMath.StuckReverseSeconds(2f, count));

        /// <summary>
        /// In these rows only a Jump that fell is penalised. A Fall that did not fall counts as a
        /// timeout, and Climb and None get neither.
        /// </summary>
        [Theory]
        [InlineData(NavMove.Jump, true, true, false)]
        [InlineData(NavMove.Fall, false, false, true)]
        [InlineData(NavMove.Climb, true, false, false)]
        [InlineData(NavMove.None, false, false, false)]
        public void OnlyJumpAndFallArePenalisedByFallOrTimeout(NavMove move, bool fell, bool penalise, bool timeout)
        {
            Assert.Equal(penalise, BotMath.ShouldPenalise(move, fell));
            Assert.Equal(timeout, BotMath.ShouldPenaliseTimeout(move, fell));
        }

        /// <summary>
        /// The result is null when no escape applies and otherwise the direction to hold: 0 for a
        /// committed route jump, or else the jump's own direction. A direction of 0, an age of 1.5
        /// or −0.1, or no landing all give null.
        /// </summary>
        [Theory]
        [InlineData(true, 1, 0.5f, true, 0)] // committed route jump holds still
        [InlineData(false, -1, 0.5f, true, -1)]
        [InlineData(false, 0, 0.5f, true, null)]
        [InlineData(false, 1, 1.5f, true, null)] // too old
        [InlineData(false, 1, -0.1f, true, null)]
        [InlineData(false, 1, 0.5f, false, null)] // no landing ahead
        public void GapJumpEscapeOverridesOnlyARecentJumpWithALanding(bool committed, int direction, float since, bool landing, int? expected)
            => Assert.Equal(expected, BotMath.GapJumpEscape(committed, direction, since, landing));
    }
}
