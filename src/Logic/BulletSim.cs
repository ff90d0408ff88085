using System;
using System.Collections.Generic;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Per-step simulation of a projectile's flight with gravity, drag and simulation speed,
    /// so aiming can track the bullet's curved path.
    /// </summary>
    public static class BulletSim
    {
        /// <summary>
        /// Seconds of real time between recorded path samples.
        /// </summary>
        public const float Step = 0.02f;

        private const float MaxDragStep = 0.02f;

        /// <summary>
        /// Below this speed drag is never applied, whatever dragMinSpeed is.
        /// </summary>
        private const float DragSpeedFloor = 2f;

        /// <summary>True when drag or a non-default simulation speed could bend the trajectory.</summary>
        public static bool Needed(float drag, float simulationSpeed)
            => drag > 0f || Math.Abs(simulationSpeed - 1f) > 0.001f;
        /// <summary>
        /// Positions (time, x, y) along a curved projectile path up to <paramref name="maxTime" />
        /// seconds. Drag only applies while the speed is above both a small floor and
        /// <paramref name="dragMinSpeed" />.
        /// </summary>
        public static List<(float t, float x, float y)> Path(float dirX, float dirY, float speed,
            float gravity, float drag, float dragMinSpeed, float simulationSpeed,
            float boostX, float boostY, float maxTime)
        {
            var path = new List<(float t, float x, float y)>();
            // Positions are relative to the muzzle; the boost adds to the launch velocity.
            float velX = dirX * speed + boostX;
            float velY = dirY * speed + boostY;
            float x = 0f;
            float y = 0f;

            // The small slack keeps a final sample whose accumulated t lands just past maxTime.
            for (float t = Step; t <= maxTime + 0.0001f; t += Step)
            {
                // Simulation speed scales flight time per sample while t still advances by Step.
                // At speed 2 each 0.02 s sample moves the bullet 0.04 s of flight.
                float step = Step * simulationSpeed;
                float stepTime = Math.Min(Step, MaxDragStep) * simulationSpeed;

                // Velocity is updated before position, so each step moves with the new velocity.
                velY -= gravity * step;
                float currentSpeed = (float)Math.Sqrt(velX * velX + velY * velY);
                if (currentSpeed > DragSpeedFloor && currentSpeed > dragMinSpeed)
                {
                    // Share of velocity removed this step, clamped to 0..1. Example: drag 5 × 0.02
                    // removes 10%.
                    float removed = Math.Max(0f, Math.Min(1f, drag * stepTime));
                    velX -= velX * removed;
                    velY -= velY * removed;
                }

                x += velX * step;
                y += velY * step;
                path.Add((t, x, y));
            }
            return path;
        }

        /// <summary>Closest approach any point along a curved path gets to (dx, dy) and when.</summary>
        public static (float distance, float t) ClosestApproach(List<(float t, float x, float y)> path,
            float dx, float dy)
        {
            // Compares squared distances and takes one root at the end. An empty path returns a
            // huge distance at time 0.
            float best = float.MaxValue;
            float bestT = 0f;
            foreach (var point in path)
            {
                float distSq = (point.x - dx) * (point.x - dx) + (point.y - dy) * (point.y - dy);
                if (distSq < best)
                {
                    best = distSq;
                    bestT = point.t;
                }
            }
            return ((float)Math.Sqrt(best), bestT);
        }

        /// <summary>
        /// Finds the angle whose curved path passes nearest the target, searching outward from
        /// <paramref name="baseAngleDeg" /> in one-degree steps, alternating sides, and stopping
        /// at the first angle within <paramref name="tolerance" />. Returns false when no angle
        /// within <paramref name="searchDeg" /> gets within that tolerance.
        /// </summary>
        public static bool TryAim(float dx, float dy, float speed, float gravity, float drag,
            float dragMinSpeed, float simulationSpeed, float boostX, float boostY,
            float baseAngleDeg, float searchDeg, float maxTime, float tolerance,
            out float dirX, out float dirY, out float flightTime)
        {
            dirX = dirY = flightTime = 0f;
            float best = float.MaxValue;

            // Base angle first, then outward each side.
            for (int offset = 0; offset <= searchDeg * 2f; offset++)
            {
                // Offsets map to 0, −1, +1, −2, +2 and so on. A searchDeg of 10 tries 21 angles
                // from −10 to +10.
                float tilt = offset % 2 == 0 ? offset / 2 : -(offset + 1) / 2;
                double rad = (baseAngleDeg + tilt) * Math.PI / 180.0;
                float candidateX = (float)Math.Cos(rad);
                float candidateY = (float)Math.Sin(rad);

                // Each candidate angle simulates a full path, so cost grows with angles × maxTime
                // / Step.
                var path = Path(candidateX, candidateY, speed, gravity, drag, dragMinSpeed,
                    simulationSpeed, boostX, boostY, maxTime);
                var approach = ClosestApproach(path, dx, dy);
                if (approach.distance < best)
                {
                    best = approach.distance;
                    dirX = candidateX;
                    dirY = candidateY;
                    flightTime = approach.t;
                }
                // Stops at the first angle within tolerance, which may not be the closest overall.
                if (best < tolerance) break;
            }
            // On false the outputs still hold the closest angle tried.
            return best < tolerance;
        }
    }
}
