/*
 * Checks EdgeLearning's memory of route edges, each keyed by a from and a to cell. Failures,
 * timeouts and blocks add capped penalties, a failure or timeout also adding smaller amounts to
 * nearby edges. Success forgets an edge, and Decay halves every penalty. Each record call reports
 * what it changed, which a caller can use to update only those edges.
 */
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests.LogicTests
{
    public class EdgeLearningTests
    {
        [Fact]
        public void AFailureCostsTheEdgeAndLessTheLanesBesideItAlongX()
        {
            var learning = new EdgeLearning();

            // A failure puts 8 on the edge and 4 on the two edges shifted one column left and
            // right, and returns the three changed edges.
            Assert.Equal(new[] { (3, 4, 4, 4), (2, 4, 3, 4), (4, 4, 5, 4) }, learning.RecordFailure(3, 4, 4, 4));
            Assert.Equal(8f, learning.PenaltyOf(3, 4, 4, 4));
            Assert.Equal(4f, learning.PenaltyOf(2, 4, 3, 4));
            Assert.Equal(4f, learning.PenaltyOf(4, 4, 5, 4));
            Assert.Equal(0f, learning.PenaltyOf(4, 4, 3, 4)); // the way back is another edge
            Assert.Equal(3, learning.Count);
        }

        [Fact]
        public void PenaltiesStopAtTheCapAndAFullEdgeIsNotAChange()
        {
            var learning = new EdgeLearning();
            for (int i = 0; i < 3; i++)
                learning.RecordFailure(0, 0, 1, 0);

            // Three failures of 8 reach the cap of 24.
            Assert.Equal(24f, learning.PenaltyOf(0, 0, 1, 0));
            // A fourth failure cannot raise a capped edge, so that edge is left out of the changed
            // list.
            Assert.DoesNotContain((0, 0, 1, 0), learning.RecordFailure(0, 0, 1, 0));
            Assert.Equal(24f, learning.PenaltyOf(0, 0, 1, 0));
            // A block sets the edge to the cap and reports true only when this changes it.
            Assert.False(learning.RecordBlocked(0, 0, 1, 0));
            Assert.True(learning.RecordBlocked(5, 5, 6, 5));
            Assert.Equal(24f, learning.PenaltyOf(5, 5, 6, 5));
        }

        [Fact]
        public void ATimeoutCostsTheDestinationAndLessTwoCellsEitherSide()
        {
            var learning = new EdgeLearning();

            // A timeout changes five edges: 4 on the edge to the destination and 2 on those whose
            // destination is shifted up to two columns either way.
            Assert.Equal(5, learning.RecordTimeout(0, 0, 5, 0).Count);
            Assert.Equal(4f, learning.PenaltyOf(0, 0, 5, 0));
            Assert.Equal(2f, learning.PenaltyOf(0, 0, 3, 0));
            Assert.Equal(2f, learning.PenaltyOf(0, 0, 7, 0));
            Assert.Equal(0f, learning.PenaltyOf(0, 0, 8, 0));
        }

        [Fact]
        public void SuccessForgetsTheEdge()
        {
            var learning = new EdgeLearning();
            learning.RecordBlocked(0, 0, 1, 0);

            // Success removes the edge and reports whether there was one to remove.
            Assert.True(learning.RecordSuccess(0, 0, 1, 0));
            Assert.Equal(0f, learning.PenaltyOf(0, 0, 1, 0));
            Assert.False(learning.RecordSuccess(0, 0, 1, 0));
        }

        [Fact]
        public void DecayHalvesPenaltiesAndForgetsThemBelowAHalf()
        {
            var learning = new EdgeLearning();
            learning.RecordTimeout(0, 0, 1, 0); // 4 on the edge, 2 beside it
            learning.RecordBlocked(9, 9, 9, 8);
            for (int i = 0; i < 3; i++)
                learning.Decay();

            Assert.Equal(0.5f, learning.PenaltyOf(0, 0, 1, 0)); // exactly a half survives
            Assert.Equal(0f, learning.PenaltyOf(0, 0, 2, 0));
            // The blocked 24 halves to 12, 6 and 3, while edges beside the timeout go 2, 1, 0.5,
            // 0.25 and are dropped.
            Assert.Equal(3f, learning.PenaltyOf(9, 9, 9, 8));
            Assert.Equal(2, learning.Count);
            learning.Decay();
            // A fourth halving takes 0.5 down to 0.25, so that edge is dropped and only the
            // blocked edge at 1.5 remains.
            Assert.Equal(1, learning.Count);
        }
    }
}
