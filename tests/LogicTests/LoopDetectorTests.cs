using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class LoopDetectorTests
    {
        private static LoopDetector Fed(params (float t, float x)[] samples)
        {
            var detector = new LoopDetector();
            foreach (var (t, x) in samples)
                detector.Add(t, x, 0f);
            return detector;
        }

        [Fact]
        public void GoingBackAndForthAroundTheMeanIsALoop()
        {
            // 0 and 6 average 3: every sample is 3 from it.
            Assert.True(Fed((0f, 0f), (3f, 6f), (6f, 0f), (9f, 6f)).IsLooping(9f));
            // 0, 0, 0, 12 average 3: the last is 9 from it.
            Assert.False(Fed((0f, 0f), (3f, 0f), (6f, 0f), (9f, 12f)).IsLooping(9f));
        }

        [Fact]
        public void AVerdictNeedsThreeSamplesSpanningNineSeconds()
        {
            Assert.False(Fed((0f, 0f), (9f, 0f)).IsLooping(9f));
            Assert.False(Fed((0f, 0f), (4f, 0f), (8.9f, 0f)).IsLooping(8.9f));

            var detector = Fed((0f, 0f), (4f, 0f), (9f, 0f));
            detector.Clear();
            Assert.False(detector.IsLooping(9f));
        }

        [Fact]
        public void SamplesOlderThanTheWindowAreDropped()
        {
            // The far sample at 0 s is exactly 10 s old at 10 s and still counts; at 11 s it is gone.
            Assert.False(Fed((0f, 50f), (1f, 0f), (5f, 0f), (10f, 0f)).IsLooping(10f));
            Assert.True(Fed((0f, 50f), (2f, 0f), (6f, 0f), (11f, 0f)).IsLooping(11f));
        }
    }
}
