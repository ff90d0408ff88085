/*
 * The tests call BankShot.Simulate, TryFind and WithArenaBounds with hand-made SegmentCast
 * delegates in place of real walls. Each delegate takes a segment from (ax, ay) to (bx, by) and,
 * on a hit, gives the hit point and the surface normal. Simulate must hit a target only by a
 * bounce and must bend the path with gravity. TryFind must keep the soonest of the directions it
 * tries, and WithArenaBounds must add inward-facing bounds to another cast and keep the nearer
 * hit.
 */
using System;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class BankShotTests
    {
        // A wall filling x >= wallX, its face looking back along -x.
        private static SegmentCast Wall(float wallX) =>
            (float ax, float ay, float bx, float by, out float hx, out float hy, out float nx, out float ny) =>
            {
                hx = wallX;
                // The hit height comes from interpolating along the segment at wallX: a segment
                // from (0, 0) to (10, 2) hits Wall(5f) at (5, 1).
                hy = ay + (by - ay) * (wallX - ax) / (bx - ax);
                nx = -1f;
                ny = 0f;
                // Only segments crossing from the left of wallX count, so a bounced path heading
                // back along -x never hits the wall again.
                return ax < wallX && bx >= wallX;
            };

        private static readonly SegmentCast Nothing =
            (float ax, float ay, float bx, float by, out float hx, out float hy, out float nx, out float ny) =>
            {
                hx = hy = nx = ny = 0f;
                return false;
            };

        [Theory]
        [InlineData(10f, 0f, 1, true)]
        [InlineData(0f, 10f, 1, true)] // the boost alone launches it
        [InlineData(10f, 0f, 0, false)] // no bounce left: the wall stops it
        public void HitsATargetBehindTheMuzzleOnlyOffTheWall(float speed, float boostX, int bounces, bool hits)
        {
            // The target at (-2, 0) lies behind a shot fired from the origin along +x, so only a
            // bounce off the wall at x = 5 can reach it.
            Assert.Equal(hits, BankShot.Simulate(0f, 0f, 1f, 0f, speed, 0f, boostX, 0f, bounces, -2f, 0f, 0.2f, 3f,
                Wall(5f), out float hitTime));
            if (hits)
                Assert.InRange(hitTime, 1.1f, 1.2f); // 5 m out, 6.8 m back at 10 m/s
        }

        [Fact]
        public void ADirectHitDoesNotCount()
        {
            // The target at (3, 0) stands between the muzzle and the wall, so the shot meets it
            // before any bounce, and Simulate still returns false.
            Assert.False(BankShot.Simulate(0f, 0f, 1f, 0f, 10f, 0f, 0f, 0f, 1, 3f, 0f, 0.2f, 3f, Wall(5f), out _));
        }

        [Fact]
        public void GravityBendsTheFlightDown()
        {
            // Half a second to the wall and half back: 1 s of falling, about 5 m.
            Assert.True(BankShot.Simulate(0f, 0f, 1f, 0f, 10f, 10f, 0f, 0f, 1, 0f, -5f, 0.5f, 3f, Wall(5f), out float t));
            Assert.InRange(t, 0.9f, 1.05f);
            // The same shot with no gravity flies level and passes above the target 5 m below.
            Assert.False(BankShot.Simulate(0f, 0f, 1f, 0f, 10f, 0f, 0f, 0f, 1, 0f, -5f, 0.5f, 3f, Wall(5f), out _));
        }

        [Fact]
        public void TryFindKeepsTheSoonestBankShot()
        {
            // Off the right bound (unfolded 13.5 m, about -48°) beats off the left one (14.9 m, about -138°).
            SegmentCast arena = BankShot.WithArenaBounds(Nothing, 5f, 100f);

            Assert.True(BankShot.TryFind(1f, 0f, 10f, 0f, 0f, 0f, 1, 0f, -10f, 0.3f, 3f, 360, arena, out float x, out float y));
            // With 360 tries the direction is checked to the whole degree.
            Assert.Equal(-48.0, Math.Atan2(y, x) * 180 / Math.PI, 0);
            // Zero tries find nothing.
            Assert.False(BankShot.TryFind(1f, 0f, 10f, 0f, 0f, 0f, 1, 0f, -10f, 0.3f, 3f, 0, arena, out _, out _));
        }

        [Fact]
        public void ArenaBoundsActAsWallsFacingInward()
        {
            // WithArenaBounds(cast, 10, 10) puts walls at x = ±10 and y = ±10, and each face's
            // normal points back inside.
            SegmentCast arena = BankShot.WithArenaBounds(Nothing, 10f, 10f);

            Assert.True(arena(8f, 0f, 12f, 0f, out float hx, out float hy, out float nx, out float ny));
            Assert.Equal((10f, 0f, -1f, 0f), (hx, hy, nx, ny));
            Assert.True(arena(0f, -8f, 0f, -12f, out hx, out hy, out nx, out ny));
            Assert.Equal((0f, -10f, 0f, 1f), (hx, hy, nx, ny));
            Assert.False(arena(12f, 0f, 14f, 0f, out _, out _, out _, out _)); // starts outside
            Assert.False(arena(0f, 0f, 5f, 5f, out _, out _, out _, out _));
        }

        [Fact]
        public void TheNearerOfAWallAndABoundWins()
        {
            // Wall(9f) lies inside the bound and is hit first at 9. Wall(11f) lies beyond it, so
            // the bound at 10 wins.
            Assert.True(BankShot.WithArenaBounds(Wall(9f), 10f, 10f)(8f, 0f, 12f, 0f, out float hx, out _, out _, out _));
            Assert.Equal(9f, hx);
            Assert.True(BankShot.WithArenaBounds(Wall(11f), 10f, 10f)(8f, 0f, 12f, 0f, out hx, out _, out _, out _));
            Assert.Equal(10f, hx);
        }
    }
}
