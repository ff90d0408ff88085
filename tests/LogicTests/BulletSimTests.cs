/*
 * Checks the bullet path model: when simulating is needed, how Path samples a flight step by step,
 * how ClosestApproach picks the nearest sample, and how TryAim searches launch angles around a
 * base angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class BulletSimTests
    {
        [Theory]
        [InlineData(0f, 1f, false)]
        [InlineData(0.1f, 1f, true)]
        [InlineData(0f, 2f, true)]
        public void SimulationIsNeededForDragOrAnotherSpeed(float drag, float simulationSpeed, bool needed)
            => Assert.Equal(needed, BulletSim.Needed(drag, simulationSpeed));

        [Fact]
        public void PathSamplesEveryStepUpToMaxTime()
        {
            // The summed steps land just past 0.4 s; the last sample is still kept.
            var path = BulletSim.Path(1f, 0f, 10f, 0f, 0f, 0f, 1f, 0f, 0f, 0.4f);

            // 0.4 s in 0.02 s steps gives 20 samples; at speed 10 the last x is 10 × 0.4 = 4.
            Assert.Equal(20, path.Count);
            Assert.Equal(4f, path.Last().x, 4);
        }

        [Theory]
        [InlineData(10f, 0f, 0f, 1f, 0f, 0f, 0.2f, 0f)] // plain flight
        [InlineData(0f, 0f, 0f, 1f, 10f, 0f, 0.2f, 0f)] // the boost adds to the launch
        [InlineData(10f, 10f, 0f, 1f, 0f, 0f, 0.2f, -0.004f)] // gravity acts before the move
        [InlineData(10f, 0f, 0f, 2f, 0f, 0f, 0.4f, 0f)] // double simulation speed
        [InlineData(10f, 0f, 5f, 1f, 0f, 0f, 0.18f, 0f)] // drag 5 removes 10%
        [InlineData(10f, 0f, 5f, 1f, 0f, 20f, 0.2f, 0f)] // slower than dragMinSpeed
        [InlineData(1.5f, 0f, 5f, 1f, 0f, 0f, 0.03f, 0f)] // below the speed floor
        public void FirstSampleFollowsTheStepRules(float speed, float gravity, float drag, float simulationSpeed,
            float boostX, float dragMinSpeed, float x, float y)
        {
            // With maxTime at one 0.02 s step, only the first sample is read: speed 10 moves x by
            // 0.2, gravity 10 gives y = -10 × 0.02 × 0.02 = -0.004, and drag 5 × 0.02 removes 10%,
            // leaving 0.18.
            var first = BulletSim.Path(1f, 0f, speed, gravity, drag, dragMinSpeed, simulationSpeed, boostX, 0f, 0.02f)[0];

            Assert.Equal(x, first.x, 4);
            Assert.Equal(y, first.y, 4);
        }

        [Fact]
        public void ClosestApproachPicksTheNearestSample()
        {
            var path = new List<(float t, float x, float y)> { (0.1f, 0f, 0f), (0.2f, 3f, 0f), (0.3f, 6f, 0f) };

            // The sample at x 3 is 1 from (4, 0), so the result is distance 1 at t 0.2; an empty
            // path yields t 0.
            Assert.Equal((1f, 0.2f), BulletSim.ClosestApproach(path, 4f, 0f));
            Assert.Equal(0f, BulletSim.ClosestApproach(new List<(float, float, float)>(), 4f, 0f).t);
        }

        [Theory]
        [InlineData(3f, 0.1f, true, 3f)]
        [InlineData(-3f, 0.1f, true, -3f)] // both sides
        [InlineData(-0.9f, 0.2f, true, 0f)] // the base angle is close enough: stops there
        [InlineData(20f, 0.1f, false, 10f)] // beyond the 10° searched: the closest angle tried
        public void TryAimSearchesOutwardFromTheBaseAngle(float targetDeg, float tolerance, bool found,
            float angleDeg)
        {
            double rad = targetDeg * Math.PI / 180.0;
            // The target is 10 m away at targetDeg, so at speed 10 the hit takes about 1 s.
            bool result = BulletSim.TryAim((float)(10 * Math.Cos(rad)), (float)(10 * Math.Sin(rad)), 10f, 0f, 0f, 0f, 1f,
                0f, 0f, 0f, 10f, 2f, tolerance, out float x, out float y, out float time);

            Assert.Equal(found, result);
            // The chosen direction's angle is read back from its x and y components.
            Assert.Equal(angleDeg, Math.Atan2(y, x) * 180 / Math.PI, 2);
            Assert.Equal(1f, time, 1);
        }
    }
}
