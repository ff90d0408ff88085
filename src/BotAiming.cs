/*
 * Chooses a firing direction for a bot's gun toward a target player. Aim reads the gun's
 * projectile settings, leads the target by a velocity estimated across calls, and tries a low then
 * a high ballistic arc, refined by simulation when drag or a changed simulation speed applies.
 * Each arc is tested against walls with linecasts. If no arc is clear, it tries a homing launch
 * and then a wall-bank shot, and finally jitters the result by the aim error. The tracked target,
 * the throttled bank search and the drill cache persist per instance, so HasClearShot and the
 * Last* properties describe only the most recent Aim call.
 */
using System;
using System.Collections.Generic;
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
    internal sealed class BotAiming
    {
        /// <summary>
        /// Gravity assumed when the first projectile has no MoveTransform to read from.
        /// </summary>
        private const float DefaultBulletGravity = 30f;
        private const float MinBulletSpeed = 5f;
        /// <summary>
        /// Number of segments each path is split into when checking for walls.
        /// </summary>
        private const int TrajectorySamples = 14;
        private const float MaxFlightTime = 3f;
        private const float DragSearchDegrees = 45f;
        private const float DragAimTolerance = 0.5f;
        /// <summary>
        /// Bank searches run at most once per this many seconds; between searches the cached
        /// direction is reused.
        /// </summary>
        private const float BankSearchInterval = 0.25f;
        private const int BankSamples = 36;
        private const float BankMaxTime = 1f;
        private const float BankHitRadius = 0.9f;
        private const float HomingLaunchDistance = 4f;
        private const float HomingMaxAngle = 65f;
        private const float BulletRadius = 0.3f;
        private const float MaxMuzzleOffset = 2f;

        /// <summary>
        /// Shared by every instance as the hit buffer for CastWall, so at most eight hits per cast
        /// are seen.
        /// </summary>
        private static readonly RaycastHit2D[] BankHits = new RaycastHit2D[8];

        /// <summary>
        /// Wall test handed to BankShot, built from CastWall and the arena half extents.
        /// </summary>
        private static readonly SegmentCast WallCast = BankShot.WithArenaBounds(CastWall, BotMath.ArenaHalfWidth, BotMath.ArenaHalfHeight);

        /// <summary>
        /// Tried in order: straight, then 25 and 50 degrees to each side.
        /// </summary>
        private static readonly float[] HomingAngles = { 0f, 25f, -25f, 50f, -50f };

        /// <summary>
        /// Cached bank-search result; null when no bank shot was found or the gun cannot reflect.
        /// </summary>
        private float nextBankSearchAt;
        private Vector2? bankDirection;

        private readonly CharacterData data;

        /// <summary>
        /// Used by UpdateTargetVelocity to tell a repeat look at the same target from a switch.
        /// </summary>
        private Player trackedTarget;
        private Vector2 trackedPosition;
        private float trackedTime;
        private Vector2 targetVelocity;
        /// <summary>
        /// Offset adds bulletBoost * t to the closed-form position, and TrySolve leads the target
        /// by the opposite amount.
        /// </summary>
        private Vector2 bulletBoost;   // extra acceleration on the bullet, gun gravity only
        private float bulletDrag;

        /// <summary>
        /// True when drag or simulation speed makes the closed-form parabola unusable, so paths
        /// come from BulletSim instead.
        /// </summary>
        private bool UsesDragSim
        {
            get { return BulletSim.Needed(bulletDrag, bulletSimulationSpeed); }
        }

        private float bulletDragMinSpeed = 1f;
        private float bulletSimulationSpeed = 1f;

        public BotAiming(CharacterData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Set by Aim; true when the returned direction came from a clear arc, a homing launch or a
        /// bank shot.
        /// </summary>
        public bool HasClearShot { get; private set; }
        public float LastBulletSpeed { get; private set; }
        public float LastBulletGravity { get; private set; }

        /// <summary>
        /// Must be called each time the bot aims, since every call also feeds the target-velocity
        /// estimate and refreshes the bullet physics fields.
        /// </summary>
        public Vector2 Aim(Vector2 from, Player target, float aimErrorDegrees)
        {
            UpdateTargetVelocity(target);
            GetBulletPhysics(out float speed, out float gravity);
            LastBulletSpeed = speed;
            LastBulletGravity = gravity;

            var targetPosition = target.data.playerVel.position;
            var baseDirection = (targetPosition - from).normalized;
            var direction = baseDirection;
            HasClearShot = false;

            // Low arc first. A blocked low-arc solution is kept as the fallback direction, while a
            // blocked high arc never replaces it.
            foreach (var highArc in new[] { false, true })
            {
                if (TrySolve(from, targetPosition, speed, gravity, highArc, out var solved, out var flight))
                {
                    if (IsTrajectoryClear(from, solved, speed, gravity, flight))
                    {
                        direction = solved;
                        HasClearShot = true;
                        break;
                    }
                    if (!highArc) direction = solved;
                }
            }

            LastBankShot = false;
            LastHomingShot = false;

            // Homing is only tried when no direct arc is clear, and bank shots only when homing
            // also fails.
            if (!HasClearShot && HasHoming() && TryHomingShot(from, targetPosition, out var homed))
            {
                direction = homed;
                HasClearShot = true;
                LastHomingShot = true;
                LogHoming(from, targetPosition, homed);
            }

            if (!HasClearShot && TryBankShot(from, targetPosition, speed, gravity, out var banked))
            {
                direction = banked;
                HasClearShot = true;
                LastBankShot = true;
            }

            // Random jitter of up to aimErrorDegrees either way, for example 3 gives a rotation
            // anywhere in [-3, 3].
            var aimed = Rotate(direction, UnityEngine.Random.Range(-aimErrorDegrees, aimErrorDegrees));
            // For a clear direct arc whose jittered version hits a wall, the unjittered solution
            // is returned; homing, bank and blocked shots are always jittered.
            return HasClearShot && !LastBankShot && !LastHomingShot && !IsDirectionClear(from, aimed, targetPosition, speed, gravity) ? direction : aimed;
        }

        // Clear down the centre is not enough: the jittered direction is checked again.
        private bool IsDirectionClear(Vector2 from, Vector2 direction, Vector2 targetPosition, float speed, float gravity)
        {
            // The path is checked up to the time it passes closest to the target, or up to the
            // horizontal flight time capped at MaxFlightTime.
            var closest = UsesDragSim
                ? BulletSim.ClosestApproach(SimPath(direction, speed, gravity), targetPosition.x - from.x, targetPosition.y - from.y).t
                : Mathf.Min(BotMath.FlightTime(targetPosition.x - from.x, direction.x, speed), MaxFlightTime);
            return IsTrajectoryClear(from, direction, speed, gravity, closest);
        }

        public bool LastHomingShot { get; private set; }

        private float nextHomingLogAt;
        private const float HomingLogInterval = 1f;

        private void LogHoming(Vector2 from, Vector2 targetPosition, Vector2 aim)
        {
            // Throttles the log to one line per HomingLogInterval seconds.
            if (Time.time < nextHomingLogAt)
            {
                return;
            }
            nextHomingLogAt = Time.time + HomingLogInterval;

            var toTarget = targetPosition - from;
            var angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
            BotLog.Write(FormattableString.Invariant($"HOMING pos=({from.x:0.0},{from.y:0.0}) toTarget=({toTarget.x:0.0},{toTarget.y:0.0}) aimAngle={angle:0} aim=({aim.x:0.00},{aim.y:0.00})"));
        }

        private bool HasHoming()
        {
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun == null || gun.objectsToSpawn == null)
            {
                return false;
            }

            foreach (var spawn in gun.objectsToSpawn)
            {
                // Inactive children count too, since GetComponentInChildren is called with
                // includeInactive.
                if (spawn != null && spawn.AddToProjectile != null && spawn.AddToProjectile.GetComponentInChildren<Homing>(true) != null)
                {
                    return true;
                }
            }
            return false;
        }

        // Launches a short distance in a tried direction and lets homing turn the bullet onto the target from there.
        private static bool TryHomingShot(Vector2 from, Vector2 target, out Vector2 direction)
        {
            direction = Vector2.zero;
            var mask = PlayerManager.instance.canSeePlayerMask;

            // Straight first, then ever wider angles to either side.
            var toTarget = (target - from).normalized;
            foreach (var angle in HomingAngles)
            {
                var candidate = Rotate(toTarget, angle);
                var end = from + candidate * HomingLaunchDistance;
                // A candidate is accepted only if the 4-unit launch leg and the leg from its end
                // to the target are both unblocked, and the bullet would need to turn at most 65
                // degrees at the end. For a target 10 units straight ahead, the 0-degree candidate
                // needs no turn.
                if (IsBlocked(from, end, mask) || IsBlocked(end, target, mask) || Vector2.Angle(candidate, target - end) > HomingMaxAngle)
                {
                    continue;
                }

                direction = candidate;
                return true;
            }
            return false;
        }

        public bool LastBankShot { get; private set; }

        private bool TryBankShot(Vector2 from, Vector2 target, float speed, float gravity, out Vector2 direction)
        {
            direction = Vector2.zero;
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            // Without reflections no bank shot is possible, and the cached direction is dropped.
            if (gun == null || gun.reflects <= 0)
            {
                bankDirection = null;
                return false;
            }

            // The result is reused until the next search even if shooter or target has moved
            // since.
            if (Time.time >= nextBankSearchAt)
            {
                nextBankSearchAt = Time.time + BankSearchInterval;
                bankDirection = BankShot.TryFind(
                    from.x, from.y, speed, gravity, bulletBoost.x, bulletBoost.y, gun.reflects,
                    target.x, target.y, BankHitRadius,
                    BankMaxTime, BankSamples, WallCast,
                    out var dx, out var dy) ? new Vector2(dx, dy) : null;
            }

            direction = bankDirection ?? Vector2.zero;
            return bankDirection != null;
        }

        // Nearest solid hit on the segment, ignoring triggers, players and spawned attacks.
        private static bool CastWall(float ax, float ay, float bx, float by, out float hitX, out float hitY, out float normalX, out float normalY)
        {
            hitX = hitY = normalX = normalY = 0f;
            // Only the eight-entry shared buffer is filled; the nearest qualifying hit wins
            // regardless of result order.
            var count = Physics2D.LinecastNonAlloc(new Vector2(ax, ay), new Vector2(bx, by), BankHits, PlayerManager.instance.canSeePlayerMask);

            var nearest = float.PositiveInfinity;
            for (var i = 0; i < count; i++)
            {
                var hit = BankHits[i];
                // Hits not nearer than the current best are skipped before the costlier root
                // lookup.
                if (hit.collider == null || hit.collider.isTrigger || hit.distance >= nearest)
                {
                    continue;
                }

                var root = hit.transform.root;
                // Unlike IsSolidHit, destructibles still count as walls here.
                if (root.GetComponent<Player>() != null || root.GetComponent<SpawnedAttack>() != null)
                {
                    continue;
                }

                nearest = hit.distance;
                hitX = hit.point.x;
                hitY = hit.point.y;
                normalX = hit.normal.x;
                normalY = hit.normal.y;
            }
            return nearest < float.PositiveInfinity;
        }

        private bool TrySolve(Vector2 from, Vector2 targetPosition, float speed, float gravity, bool highArc, out Vector2 direction, out float flightTime)
        {
            direction = Vector2.zero;
            flightTime = 0f;

            var leadPosition = targetPosition;
            // Three lead passes: each uses the flight time of the previous aim to move the aim
            // point to where the target will be.
            for (var iteration = 0; iteration < 3; iteration++)
            {
                var offset = leadPosition - from;
                if (!BotMath.TryBallisticAim(offset.x, offset.y, speed, gravity, highArc, out var angleX, out var angleY))
                {
                    return false;
                }

                direction = new Vector2(angleX, angleY);
                flightTime = Mathf.Min(BotMath.FlightTime(offset.x, angleX, speed), MaxFlightTime);

                // Example: target velocity (4,0) and flight time 0.5 s with no boost puts the lead
                // point 2 units ahead of the target.
                leadPosition = targetPosition + (targetVelocity - bulletBoost) * flightTime;
            }

            // Dragged or slowed bullets do not fly the parabola: refine the aim by simulating them.
            if (UsesDragSim)
            {
                // The lead point from the parabola passes is kept; only the direction is searched,
                // within 45 degrees of the ballistic angle.
                var simOffset = leadPosition - from;
                var simAngle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

                if (!BulletSim.TryAim(simOffset.x, simOffset.y, speed, gravity, bulletDrag, bulletDragMinSpeed, bulletSimulationSpeed,
                        bulletBoost.x, bulletBoost.y, simAngle, DragSearchDegrees, MaxFlightTime, DragAimTolerance,
                        out var dragX, out var dragY, out var dragFlightTime))
                {
                    return false;
                }
                direction = new Vector2(dragX, dragY);
                flightTime = dragFlightTime;
            }

            return true;
        }

        // Checked down the centre and along both edges of the bullet, starting at the muzzle.
        private bool IsTrajectoryClear(Vector2 from, Vector2 direction, float speed, float gravity, float flightTime)
        {
            // Paths start at the muzzle rather than the body, so walls between body and muzzle are
            // not tested.
            var center = from + direction.normalized * MuzzleOffset();
            // Perpendicular to the aim, giving two edge paths 0.3 units to either side of the
            // centre.
            var side = new Vector2(-direction.y, direction.x).normalized * BulletRadius;
            return IsSingleTrajectoryClear(center, direction, speed, gravity, flightTime)
                && IsSingleTrajectoryClear(center + side, direction, speed, gravity, flightTime)
                && IsSingleTrajectoryClear(center - side, direction, speed, gravity, flightTime);
        }

        private float MuzzleOffset()
        {
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun == null || gun.shootPosition == null)
            {
                return 0f;
            }
            // Capped at two units so a distant shoot point cannot push the path start far ahead.
            return Mathf.Min(Vector2.Distance(gun.shootPosition.position, data.transform.position), MaxMuzzleOffset);
        }

        private bool IsSingleTrajectoryClear(Vector2 from, Vector2 direction, float speed, float gravity, float flightTime)
        {
            var mask = PlayerManager.instance.canSeePlayerMask;
            var drillMeters = DrillMeters();
            var meters = 0f;

            // Dragged or boosted shots never travelled the parabola: walk the sim's own path instead.
            var path = UsesDragSim ? SimPath(direction, speed, gravity) : null;
            var previous = from;
            for (var sample = 1; sample <= TrajectorySamples; sample++)
            {
                // Evenly spaced times from flightTime/14 up to flightTime; each sample is linecast
                // from the previous one.
                var t = flightTime * sample / TrajectorySamples;
                var point = from + Offset(path, direction, speed, gravity, t);

                if (IsBlocked(previous, point, mask))
                {
                    // Without drill, any wall makes meters infinite. With drill, the thickness of
                    // each blocked segment adds up over the whole path.
                    meters += drillMeters > 0f ? WallThickness(previous, point, mask) : float.PositiveInfinity;

                    if (!BotMath.DrillPierces(meters, drillMeters))
                    {
                        return false;
                    }
                }
                previous = point;
            }
            return true;
        }

        private List<(float time, float x, float y)> SimPath(Vector2 direction, float speed, float gravity)
        {
            return BulletSim.Path(
                direction.x, direction.y, speed, gravity,
                bulletDrag,
                bulletDragMinSpeed,
                bulletSimulationSpeed,
                bulletBoost.x, bulletBoost.y, MaxFlightTime);
        }

        // The simulated path has one point per 0.02s step; without it the closed-form position is used.
        private Vector2 Offset(List<(float time, float x, float y)> path, Vector2 direction, float speed, float gravity, float t)
        {
            if (path != null && path.Count > 0)
            {
                // Example: t = 0.1 s gives round(5) - 1 = 4, the fifth simulated point; times past
                // the end clamp to the last point.
                var index = Mathf.Clamp(Mathf.RoundToInt(t / BulletSim.Step) - 1, 0, path.Count - 1);
                return new Vector2(path[index].x, path[index].y);
            }

            var (x, y) = BotMath.BulletPosition(direction.x, direction.y, speed, gravity, t);
            return new Vector2(x, y) + bulletBoost * t;
        }

        /// <summary>
        /// -1 forces the first DrillMeters call to compute, since no array has that length.
        /// </summary>
        private int drillCacheCount = -1;
        private float drillCacheMeters;

        // Meters of wall a shot can drill through. Cached until the number of spawned objects on the gun changes.
        private float DrillMeters()
        {
            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun == null || gun.objectsToSpawn == null)
            {
                return 0f;
            }
            // The cache is keyed only on the array length, so swapping entries without changing
            // the count keeps the old sum.
            if (gun.objectsToSpawn.Length != drillCacheCount)
            {
                drillCacheCount = gun.objectsToSpawn.Length;
                drillCacheMeters = 0f;
                foreach (var spawn in gun.objectsToSpawn)
                {
                    if (spawn?.AddToProjectile == null)
                    {
                        continue;
                    }

                    foreach (var drill in spawn.AddToProjectile.GetComponentsInChildren<RayHitDrill>(true))
                    {
                        // Drill meters from every RayHitDrill on every spawned object are summed.
                        drillCacheMeters += drill.metersOfDrilling;
                    }
                }
            }

            return drillCacheMeters;
        }

        // Length of the segment minus the open stretch before the first solid hit from each end.
        private static float WallThickness(Vector2 a, Vector2 b, LayerMask mask)
        {
            var lane = Vector2.Distance(a, b);
            var entered = FirstSolidDistance(a, b, mask);
            var exited = FirstSolidDistance(b, a, mask);
            // Example: a 2-unit segment with solid 0.5 in from one end and 0.7 in from the other
            // yields 0.8. An end with no hit subtracts nothing, and the result stays within 0 and
            // the segment length.
            return Mathf.Clamp(lane - (float.IsInfinity(entered) ? 0f : entered) - (float.IsInfinity(exited) ? 0f : exited), 0f, lane);
        }

        private static float FirstSolidDistance(Vector2 a, Vector2 b, LayerMask mask)
        {
            // Infinity means no solid hit, which WallThickness treats as zero open distance.
            var nearest = float.PositiveInfinity;
            foreach (var hit in Physics2D.LinecastAll(a, b, mask))
            {
                if (IsSolidHit(hit) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }

            return nearest;
        }

        // Triggers, players, spawned attacks and destructibles are not walls.
        private static bool IsSolidHit(RaycastHit2D hit)
        {
            if (hit.collider == null || hit.collider.isTrigger)
            {
                return false;
            }

            var root = hit.transform != null ? hit.transform.root : null;
            return root != null
                && root.GetComponent<Player>() == null
                && root.GetComponent<SpawnedAttack>() == null
                && !Destructibles.IsDestructible(hit.collider);
        }

        // A player, a spawned attack or a destructible in the way is not cover, so a shot does not get talked out of firing.
        private static bool IsBlocked(Vector2 a, Vector2 b, LayerMask mask)
        {
            // Any hit not excluded by the trigger, player, spawned-attack and destructible checks
            // blocks the segment at once.
            foreach (var hit in Physics2D.LinecastAll(a, b, mask))
            {
                if (hit.collider != null && hit.collider.isTrigger)
                {
                    continue;
                }

                var root = hit.transform != null ? hit.transform.root : null;
                if (root != null && root.GetComponent<Player>() == null && root.GetComponent<SpawnedAttack>() == null && !Destructibles.IsDestructible(hit.collider))
                {
                    return true;
                }
            }
            return false;
        }

        private void GetBulletPhysics(out float speed, out float gravity)
        {
            speed = 0f;
            gravity = DefaultBulletGravity;
            // Reset on every call so a gun without a MoveTransform never keeps an earlier gun's
            // boost.
            bulletBoost = Vector2.zero;

            var gun = data.weaponHandler != null ? data.weaponHandler.gun : null;

            // Only the first projectile entry is read.
            var moveTransform = gun != null && gun.projectiles != null && gun.projectiles.Length > 0 && gun.projectiles[0].objectToSpawn != null
                ? gun.projectiles[0].objectToSpawn.GetComponent<MoveTransform>()
                : null;

            if (gun != null && moveTransform != null)
            {
                var force = moveTransform.localForce.magnitude;
                // Launch speed is the spawned object's local force magnitude scaled by the gun's
                // projectile speed.
                speed = force * gun.projectileSpeed;
                gravity = moveTransform.gravity * gun.gravity;
                bulletBoost = (Vector2)moveTransform.worldForce * gun.gravity;
                // Negative drag is treated as none.
                bulletDrag = Mathf.Max(gun.drag, 0f);
                bulletDragMinSpeed = gun.dragMinSpeed;
                bulletSimulationSpeed = gun.projectielSimulatonSpeed;
            }
            else
            {
                bulletDrag = 0f;
                bulletDragMinSpeed = 1f;
                bulletSimulationSpeed = 1f;
            }

            // Raised to five when lower, for example when no MoveTransform was found and speed
            // stayed zero.
            if (speed < MinBulletSpeed)
            {
                speed = MinBulletSpeed;
            }
        }

        // Velocity is estimated from successive looks at the same target; a new target starts from rest.
        private void UpdateTargetVelocity(Player target)
        {
            var position = target.data.playerVel.position;
            var time = Time.time;
            if (target != trackedTarget)
            {
                trackedTarget = target;
                targetVelocity = Vector2.zero;
            }
            else
            {
                var elapsed = time - trackedTime;
                // Samples under 0.01 s or of one second or more leave the estimate unchanged,
                // though position and time are still recorded.
                if (elapsed > 0.01f && elapsed < 1f)
                {
                    // Halfway blend of old estimate and new measurement. Example: estimate (0,0)
                    // and a 1-unit move right in 0.1 s gives (10,0) measured and (5,0) stored.
                    targetVelocity = Vector2.Lerp(targetVelocity, (position - trackedPosition) / elapsed, 0.5f);
                }
            }
            trackedPosition = position;
            trackedTime = time;
        }

        /// <summary>
        /// Rotates counter-clockwise for positive degrees and returns a unit vector.
        /// </summary>
        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            var radians = degrees * Mathf.Deg2Rad;
            var cos = Mathf.Cos(radians);
            var sin = Mathf.Sin(radians);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos).normalized;
        }
    }
}
