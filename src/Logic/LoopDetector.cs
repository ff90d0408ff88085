using System;
using System.Collections.Generic;
using System.Linq;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Detects a bot wandering in place over a sliding window. Pure: no Unity, no transform
    /// knowledge - the caller feeds it position samples. The reference is the window mean,
    /// staleness is checked on the oldest retained sample, and samples older than the window
    /// are pruned.
    /// </summary>
    public sealed class LoopDetector
    {
        /// <summary>Sliding window length in seconds.</summary>
        public const float WindowSeconds = 10f;

        /// <summary>Maximum distance of any sample from the window centroid.</summary>
        public const float Radius = 4f;

        // Radius squared, so the per-frame predicate needs no square root.
        private const float RadiusSquared = Radius * Radius;

        // The oldest retained sample must be at least this old before a loop verdict.
        private const float Staleness = WindowSeconds - 1f;

        private readonly Queue<(float Time, float X, float Y)> samples = new Queue<(float, float, float)>();

        public void Add(float time, float x, float y)
        {
            samples.Enqueue((time, x, y));
            // Pruning measures against the newest time, so samples must arrive in time order. A
            // sample exactly WindowSeconds old is kept.
            while (samples.Count > 0 && time - samples.Peek().Time > WindowSeconds)
                samples.Dequeue();
        }

        public void Clear() => samples.Clear();

        /// <summary>
        /// True when there are at least three samples, the oldest spans nearly the whole window,
        /// and every sample lies within <see cref="Radius"/> of the window's mean position.
        /// </summary>
        public bool IsLooping(float now)
        {
            // With pruning capping the span at 10 s, a verdict needs the oldest sample 9 to 10 s
            // old and at least three samples.
            if (samples.Count < 3 || now - samples.Peek().Time < Staleness)
                return false;

            // Measuring from the mean rather than the first sample catches back-and-forth
            // movement. Samples alternating between x = 0 and x = 6 average 3, and each lies 3
            // from it, so this counts as looping.
            float cx = samples.Average(s => s.X);
            float cy = samples.Average(s => s.Y);
            return samples.All(s => (s.X - cx) * (s.X - cx) + (s.Y - cy) * (s.Y - cy) <= RadiusSquared);
        }
    }
}
