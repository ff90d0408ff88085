using System;
using System.Collections.Generic;
using System.Linq;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Grid edges that keep failing get a preference penalty added to the path search's cost, so
    /// it picks a detour over the lane that keeps failing. Pure: no Unity, no BepInEx - cells are
    /// whole numbers. In memory only. Penalties are capped and fade on each decay.
    /// </summary>
    public sealed class EdgeLearning
    {
        /// <summary>Cost per failure onto an edge itself.</summary>
        public const float FailPenalty = 8f;

        /// <summary>Lesser per-failure cost on the edge one cell across - a lane next to it is no surer.</summary>
        public const float NeighbourPenalty = 4f;

        /// <summary>Cost per timeout on the edge toward a destination the search gave up on.</summary>
        public const float TimeoutPenalty = 4f;

        /// <summary>Lesser per-timeout cost on edges toward cells beside the timed-out destination.</summary>
        public const float TimeoutNeighbourPenalty = 2f;

        /// <summary>How many cells to each side of a timed-out destination the lesser cost reaches.</summary>
        public const int TimeoutNeighbourReach = 2;

        /// <summary>The most penalty a single edge can carry.</summary>
        public const float MaxPenalty = 24f;

        /// <summary>Factor applied to every penalty on each decay, so stale experience fades out.</summary>
        public const float DecayFactor = 0.5f;

        /// <summary>Below this the penalty has decayed away and the edge is forgotten.</summary>
        public const float ForgetBelow = 0.5f;

        /// <summary>How many edges carry a penalty (test and diagnostics aid).</summary>
        public int Count => penalties.Count;

        /// <summary>The preference penalty of an edge, zero when it carries none.</summary>
        public float PenaltyOf(int fx, int fy, int tx, int ty)
            => penalties.TryGetValue(Edge(fx, fy, tx, ty), out float value) ? value : 0f;

        /// <summary>
        /// Records that an edge - and, lighter, the same step one cell across in both directions -
        /// failed. Returns the edges whose penalty changed.
        /// </summary>
        public IReadOnlyList<(int FX, int FY, int TX, int TY)> RecordFailure(
            int fx, int fy, int tx, int ty)
        {
            var changed = new List<(int, int, int, int)>();
            // The failed edge takes the full per-failure cost before its side lanes.
            Add(Edge(fx, fy, tx, ty), FailPenalty, changed);
            // Neighbours are shifted along x only: failing (3,4)->(4,4) also adds 4 to
            // (2,4)->(3,4) and (4,4)->(5,4). Y-neighbours are untouched.
            Add(Edge(fx - 1, fy, tx - 1, ty), NeighbourPenalty, changed);
            Add(Edge(fx + 1, fy, tx + 1, ty), NeighbourPenalty, changed);
            return changed;
        }

        /// <summary>
        /// Records that the search kept giving up on a destination: the edge itself, and lighter
        /// the edges from the same cell to destinations within TimeoutNeighbourReach along x.
        /// Returns the edges whose penalty changed.
        /// </summary>
        public IReadOnlyList<(int FX, int FY, int TX, int TY)> RecordTimeout(
            int fx, int fy, int tx, int ty)
        {
            var changed = new List<(int, int, int, int)>();
            Add(Edge(fx, fy, tx, ty), TimeoutPenalty, changed);
            // d = 0 is skipped so the destination edge gets only TimeoutPenalty, while tx ± 1 and
            // tx ± 2 each get 2.
            for (int d = -TimeoutNeighbourReach; d <= TimeoutNeighbourReach; d++)
                if (d != 0)
                    Add(Edge(fx, fy, tx + d, ty), TimeoutNeighbourPenalty, changed);
            return changed;
        }

        /// <summary>
        /// Records that an edge blocked the bot: it carries the full penalty. Returns whether the
        /// penalty changed.
        /// </summary>
        public bool RecordBlocked(int fx, int fy, int tx, int ty)
        {
            var changed = new List<(int, int, int, int)>();
            // Adding the cap sets the edge to MaxPenalty from any value. The result is false only
            // when the edge already sits at the cap.
            Add(Edge(fx, fy, tx, ty), MaxPenalty, changed);
            return changed.Count > 0;
        }

        /// <summary>
        /// Records that an edge succeeded, forgetting its penalty. Returns whether anything was
        /// forgotten.
        /// </summary>
        public bool RecordSuccess(int fx, int fy, int tx, int ty)
            => penalties.Remove(Edge(fx, fy, tx, ty));

        /// <summary>Fades all penalties, forgetting the negligible ones.</summary>
        public void Decay()
        {
            // Keys are snapshotted because the loop removes and overwrites entries.
            foreach ((int fx, int fy, int tx, int ty) in penalties.Keys.ToList())
            {
                // A single failure fades 8, 4, 2, 1, 0.5 and is forgotten on the fifth decay. A
                // blocked edge at 24 lasts one decay longer.
                float value = penalties[(fx, fy, tx, ty)] * DecayFactor;
                // Strict less-than, so a penalty of exactly 0.5 survives one more decay.
                if (value < ForgetBelow)
                    penalties.Remove((fx, fy, tx, ty));
                else
                    penalties[(fx, fy, tx, ty)] = value;
            }
        }

        /// <summary>All penalized edges (diagnostics and tests).</summary>
        public IEnumerable<KeyValuePair<(int FX, int FY, int TX, int TY), float>> All => penalties;

        /// <summary>
        /// Keyed by directed edge, so a-&gt;b and b-&gt;a carry separate penalties.
        /// </summary>
        private readonly Dictionary<(int FX, int FY, int TX, int TY), float> penalties
            = new Dictionary<(int FX, int FY, int TX, int TY), float>();

        private static (int FX, int FY, int TX, int TY) Edge(int fx, int fy, int tx, int ty)
            => (fx, fy, tx, ty);

        private void Add(
            (int FX, int FY, int TX, int TY) edge,
            float amount,
            List<(int FX, int FY, int TX, int TY)> changed)
        {
            float old = penalties.TryGetValue(edge, out float value) ? value : 0f;
            // Three failures reach 8 + 8 + 8 = 24. A fourth leaves the value unchanged, so the
            // edge is not reported as changed.
            float updated = Math.Min(MaxPenalty, old + amount);
            if (updated != old)
            {
                penalties[edge] = updated;
                changed.Add(edge);
            }
        }
    }
}
