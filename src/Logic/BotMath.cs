using System;
using System.Collections.Generic;

namespace RoundsBots.Logic
{
    /// <summary>Pure math the bots rely on, kept separate from Unity so it is testable.</summary>
    public static class BotMath
    {
        /// <summary>
        /// Cap on the upward aim offset. Lift is distance squared times 0.02, so it reaches this
        /// cap at about 17.3 m.
        /// </summary>
        private const float MaxAimLift = 6f;
        private const float AimLiftPerDistanceSquared = 0.02f;
        private const float DistanceTolerance = 5f;

        // Estimates of the play field, jump and drill reach, used to decide when upward
        // movement would be wasted.
        public const float ArenaHalfWidth = 35.56f;
        /// <summary>
        /// The ceiling checks treat 20 − CeilingMargin = 18.5 as the effective top.
        /// </summary>
        public const float ArenaHalfHeight = 20f;
        /// <summary>
        /// Also caps the remaining rise that ShouldReleaseJump computes from vertical speed.
        /// </summary>
        public const float JumpApexEstimate = 6f;
        public const float ShortJumpApexEstimate = 3f;
        public const float CeilingMargin = 1.5f;
        /// <summary>
        /// Share of drill reach trusted to get through a wall: 2 m of drill pierces walls up to 1.6
        /// m thick.
        /// </summary>
        public const float DrillSafety = 0.8f;
        // Widths of gaps the bot can jump through on its own.
        public const float MinPassageGap = 1.2f;
        public const float MaxPassageGap = 2.6f;
        public const float CloseRangeDistance = 5f;
        /// <summary>
        /// Floor for PreferredDistance, applied after both the close-range and range limits.
        /// </summary>
        private const float MinPreferredDistance = 4f;
        // Fraction of a projectile's flight range the bot keeps between itself and a target.
        private const float RangeUsage = 0.7f;
        public const float ApproachKeepDistance = 2f;
        // How soon after touching a wall a jump still counts as a wall climb.
        public const float WallJumpWindow = 0.08f;
        /// <summary>
        /// How long a gap jump's direction overrides horizontal input while a landing lies ahead. A
        /// committed route jump returns 0, which holds still, not null, which leaves input alone.
        /// </summary>
        public const float GapJumpTrustSeconds = 1.5f;
        // Where the bullet will actually be pointed to hit a target: the aim is lifted slightly
        // with target distance to offset the bullet's drop.
        public static (float x, float y) Aim(float dx, float dy, float errorDegrees)
        {
            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            // Example: a target 10 m away gives 100 × 0.02 = 2 m of lift; at 20 m the 6 m cap
            // applies.
            float lift = Math.Min(MaxAimLift, distance * distance * AimLiftPerDistanceSquared);

            float targetX = dx;
            float targetY = dy + lift;

            // Rotate the aim around the (lifted) target by the error angle.
            double radians = errorDegrees * Math.PI / 180.0;
            // Positive error turns the aim counterclockwise.
            float cos = (float)Math.Cos(radians);
            float sin = (float)Math.Sin(radians);
            float rx = targetX * cos - targetY * sin;
            float ry = targetX * sin + targetY * cos;

            float length = (float)Math.Sqrt(rx * rx + ry * ry);
            // A zero-length aim happens only when the target is at the muzzle, so it falls back to
            // facing +x.
            return length < 0.0001f ? (1f, 0f) : (rx / length, ry / length);
        }

        /// <summary>
        /// Direction to fire a projectile affected by gravity so it reaches the target. dx is
        /// horizontal distance to the target, dy is target height minus the muzzle's height.
        /// Returns false when the target is out of the projectile's reach at that speed (use the
        /// non-ballistic Aim instead).
        /// </summary>
        public static bool TryBallisticAim(float dx, float dy, float speed, float gravity, bool highArc,
            out float dirX, out float dirY)
        {
            dirX = 0f;
            dirY = 0f;
            // Too slow to reach anything; the caller must use another aim.
            if (speed <= 0.01f) return false;

            // No gravity (or a near-vertical shot) falls back to a straight line at the target.
            if (gravity <= 0.0001f || Math.Abs(dx) < 0.001f)
            {
                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                // Target at the muzzle has no direction.
                if (length < 0.0001f) return false;
                dirX = dx / length;
                dirY = dy / length;
                return true;
            }

            double speed2 = (double)speed * speed;
            double horizontal = Math.Abs(dx);
            // Discriminant of the fixed-speed launch angle formula. Negative means no angle
            // reaches the target. Example: speed 10, gravity 10, dx 5, dy 0 gives 10000 − 2500 =
            // 7500.
            double disc = speed2 * speed2
                - gravity * (gravity * horizontal * horizontal + 2.0 * dy * speed2);
            if (disc < 0.0) return false;

            double root = Math.Sqrt(disc);
            // Continuing the example: the low arc is atan(13.4 / 50) ≈ 15°, the high arc
            // atan(186.6 / 50) ≈ 75°.
            double ballisticAngle = Math.Atan((speed2 + (highArc ? root : -root)) / (gravity * horizontal));
            // The angle is solved on |dx|, so the sign of dx restores left or right. Positive dirY
            // is up.
            dirX = (float)(Math.Cos(ballisticAngle) * Math.Sign(dx));
            dirY = (float)Math.Sin(ballisticAngle);
            return true;
        }

        /// <summary>
        /// True when a jump launched now would peak near enough to the arena ceiling that jumping
        /// only runs into the border.
        /// </summary>
        public static bool JumpWouldHitCeiling(float y, float apex = JumpApexEstimate,
            float margin = CeilingMargin) => y + apex >= ArenaHalfHeight - margin;

        /// <summary>
        /// True when the remaining rise of an airborne jump would carry the bot to within
        /// <paramref name="margin"/> of the arena ceiling.
        /// </summary>
        public static bool ShouldReleaseJump(float y, float vy, float gravity,
            float margin = CeilingMargin)
        {
            // Already falling, or no gravity: the jump gains no more height.
            if (vy <= 0f || gravity <= 0f) return false;
            // v² / 2g is the rise left under constant gravity. Example: vy 10, g 20 gives 2.5 m,
            // so from y 16 it reaches 18.5 and the jump is released.
            float remainingApex = Math.Min(vy * vy / (2f * gravity), JumpApexEstimate);
            return y + remainingApex >= ArenaHalfHeight - margin;
        }

        /// <summary>
        /// True once a bounce bullet's arc has peaked above <paramref name="bouncedBelowY"/> and
        /// dropped <paramref name="drop"/> below that peak.
        /// </summary>
        public static bool BounceSpent(float apexY, float y, float bouncedBelowY, float drop)
            => apexY > bouncedBelowY + drop && y < apexY - drop;

        /// <summary>
        /// True when a wall of <paramref name="wallThickness"/> is thin enough for a shot with
        /// that much drill to pass straight through it.
        /// </summary>
        public static bool DrillPierces(float wallThickness, float drillMeters)
            => wallThickness <= 0f || (drillMeters > 0f && wallThickness <= drillMeters * DrillSafety);

        /// <summary>Horizontal input to hold: none while a wall is ahead before the first bounce, otherwise the desired one.</summary>
        public static int BounceFallHorizontal(int desired, bool bounced, bool wallAhead)
            => bounced || !wallAhead ? desired : 0;

        /// <summary>
        /// True when a wall gap of <paramref name="forward" /> + <paramref name="backward" />
        /// meters (walking distances to the wall's two ends) is one worth jumping through.
        /// </summary>
        public static bool IsPassageGap(float forward, float backward)
        {
            float width = forward + backward;
            // Example: 1.0 + 0.5 = 1.5 counts as a gap; 0.4 + 0.5 = 0.9 is too narrow.
            return forward < MaxPassageGap && backward < MaxPassageGap
                && width >= MinPassageGap && width <= MaxPassageGap;
        }
        /// <summary>
        /// True when a projectile starting at (x, y) with velocity (vx, vy) would be at or past one
        /// of the play field's outer edges after <paramref name="lookAhead"/> seconds.
        /// </summary>
        public static bool WillHitArenaBounds(float x, float y, float vx, float vy, float lookAhead)
        {
            // Straight-line extrapolation with no gravity; touching an edge counts as hitting it.
            float endX = x + vx * lookAhead;
            float endY = y + vy * lookAhead;
            return endX <= -ArenaHalfWidth || endX >= ArenaHalfWidth
                || endY <= -ArenaHalfHeight || endY >= ArenaHalfHeight;
        }
        /// <summary>Seconds a gravity-affected shot needs to cover <paramref name="dx"/> horizontally.</summary>
        public static float FlightTime(float dx, float dirX, float speed)
        {
            float horizontalSpeed = Math.Abs(dirX * speed);
            // Near-zero horizontal speed returns 0 s rather than dividing by zero.
            return horizontalSpeed < 0.01f ? 0f : Math.Abs(dx) / horizontalSpeed;
        }

        /// <summary>Position of a gravity-affected shot <paramref name="t"/> seconds after firing.</summary>
        public static (float x, float y) BulletPosition(float dirX, float dirY, float speed, float gravity, float t)
            => (dirX * speed * t, dirY * speed * t - 0.5f * gravity * t * t);

        /// <summary>
        /// Horizontal direction to hold: <paramref name="dx"/> is the horizontal distance to the
        /// enemy (positive = to its right). With the target in sight, the bot keeps its distance
        /// within the tolerance band around <paramref name="preferredDistance"/>.
        /// </summary>
        public static int Horizontal(float dx, float distance, float preferredDistance, bool canSeeTarget)
        {
            int toward = dx > 0f ? 1 : (dx < 0f ? -1 : 0);
            // Without line of sight the bot always closes in.
            if (!canSeeTarget) return toward;

            // Example: preferred 15 approaches beyond 20, retreats inside 10, holds between. dx 0
            // always gives 0.
            if (distance > preferredDistance + DistanceTolerance) return toward;
            if (distance < preferredDistance - DistanceTolerance) return -toward;
            return 0;
        }

        /// <summary>
        /// True when the straight-line path of a hostile projectile (<paramref name="velX" />,
        /// <paramref name="velY" />) passes within <paramref name="hitRadius" /> of the bot, with
        /// <paramref name="relX" /> / <paramref name="relY" /> the bot's position minus the
        /// projectile's, within <paramref name="timeWindow" /> seconds.
        /// </summary>
        public static bool IsIncomingThreat(
            float relX,
            float relY,
            float velX,
            float velY,
            float hitRadius,
            float timeWindow
        )
        {
            float speedSq = velX * velX + velY * velY;
            // A stationary projectile is a threat only if it already overlaps the bot.
            if (speedSq < 0.0001f) return relX * relX + relY * relY <= hitRadius * hitRadius;

            // Time of closest approach to the bot along the projectile's path.
            float timeToClosest = (relX * velX + relY * velY) / speedSq;
            // Negative time means the projectile is moving away, including when it already
            // overlaps the bot.
            if (timeToClosest < 0f || timeToClosest > timeWindow) return false;

            float closestX = relX - velX * timeToClosest;
            float closestY = relY - velY * timeToClosest;
            return closestX * closestX + closestY * closestY <= hitRadius * hitRadius;
        }

        /// <summary>
        /// How close the bot wants to get to its target: at most five meters when it holds
        /// close-range effects, and otherwise kept within most of the projectile's flight range;
        /// never below a small minimum.
        /// </summary>
        public static float PreferredDistance(float baseDistance, float bulletRange, int closeRangeEffects)
        {
            float distance = baseDistance;
            // Example: base 15 with close-range effects gives 5. A bullet range of 10 would allow
            // 7, so 5 stays. A bullet range of zero or less sets no limit.
            if (closeRangeEffects > 0) distance = Math.Min(distance, CloseRangeDistance);
            if (bulletRange > 0f) distance = Math.Min(distance, bulletRange * RangeUsage);
            return Math.Max(MinPreferredDistance, distance);
        }

        /// <summary>
        /// Approach cell pick that sticks with <paramref name="previous" /> when it is as good a
        /// choice as the plain pick: both see the target, or neither does and the previous one is
        /// no more than a couple of threat steps worse.
        /// </summary>
        public static int ChooseApproachCell(
            IReadOnlyList<(float dist, bool canSee, float threatSteps)> cells,
            int previous
        )
        {
            int best = ChooseApproachCell(cells);
            // Out-of-range previous or an empty list falls back to the plain pick.
            if (previous < 0 || previous >= cells.Count || best < 0 || previous == best) return best;

            bool bestSees = cells[best].canSee;
            // When the best cell sees the target, any seeing previous cell is kept, even a farther
            // one. Otherwise example: best at 3 threat steps keeps a blind previous cell at up to
            // 5.
            bool stickyTowardThreat = bestSees
                ? cells[previous].canSee
                : !cells[previous].canSee && cells[previous].threatSteps <= cells[best].threatSteps + ThreatSwitchStepThreshold;
            return stickyTowardThreat ? previous : best;
        }

        /// <summary>How many threat steps worse the previous cell may be and still be kept.</summary>
        private const int ThreatSwitchStepThreshold = 2;

        /// <summary>
        /// Nearest approach cell that can see the target; when none can, the cell with the fewest
        /// threat steps.
        /// </summary>
        public static int ChooseApproachCell(
            IReadOnlyList<(float dist, bool canSee, float threatSteps)> cells
        )
        {
            // Returns −1 for an empty list. Ties keep the lower index in both passes.
            int best = -1;
            for (var i = 0; i < cells.Count; i++)
            {
                if (!cells[i].canSee) continue;
                if (best < 0 || cells[i].dist < cells[best].dist) best = i;
            }
            if (best >= 0) return best;

            for (var i = 0; i < cells.Count; i++)
                if (best < 0 || cells[i].threatSteps < cells[best].threatSteps) best = i;
            return best;
        }

        /// <summary>
        /// True for a surface angled steeply enough to resemble a wall: a normal whose horizontal
        /// component is more than 0.72 of its length.
        /// </summary>
        public static bool IsSteepWall(float normalX, float normalY)
        {
            float length = (float)Math.Sqrt(normalX * normalX + normalY * normalY);
            // The 0.72 ratio means the normal tilts more than about 46° from vertical. A zero
            // normal is never a wall.
            return length > 0f && Math.Abs(normalX) / length > 0.72f;
        }

        /// <summary>
        /// True while a wall jump should be carrying the bot: some time after the jump and still
        /// below the wall's top (height <paramref name="ledgeY"/>), either just after leaving the
        /// wall or airborne with little upward speed left.
        /// </summary>
        public static bool ClimbJump(float sinceWallGrab, float sinceJump, int currentJumps,
            float vy, float y, float ledgeY)
        {
            // Never in the first 0.12 s after a jump, nor within 0.3 of the ledge height.
            if (sinceJump < 0.12f || y >= ledgeY - 0.3f) return false;
            if (sinceWallGrab < WallJumpWindow) return true; // just left the wall.
            // Later carrying needs currentJumps above zero, 0.3 s since the jump, and vertical
            // speed down to 0.5 or less.
            return currentJumps > 0 && vy <= 0.5f && sinceJump > 0.3f;
        }
        /// <summary>
        /// Any one of the three conditions is enough; being airborne alone triggers a reverse.
        /// </summary>
        public static bool ShouldReverseWhenStuck(bool repeatedRecently, bool sameSpot, bool grounded)
            => repeatedRecently || sameSpot || !grounded;

        /// <summary>
        /// Example: base 2 with 3 same-spot hits gives 5 s; 5 hits gives 7, capped at 6. Negative
        /// counts act as 0.
        /// </summary>
        public static float StuckReverseSeconds(float baseSeconds, int sameSpotCount)
            => Math.Min(6f, baseSeconds + Math.Max(0, sameSpotCount));

        /// <summary>
        /// True when the bot fell while a jump or fall nav command was active.
        /// </summary>
        public static bool ShouldPenalise(NavMove move, bool fell) => fell
            && (move == NavMove.Jump || move == NavMove.Fall);
        /// <summary>
        /// The complement of ShouldPenalise for Jump and Fall: penalises those moves when they end
        /// without a fall. Other moves are never penalised.
        /// </summary>
        public static bool ShouldPenaliseTimeout(NavMove move, bool fell) => !fell
            && (move == NavMove.Jump || move == NavMove.Fall);

        /// <summary>
        /// Horizontal override during a gap jump: none for a committed route jump, the jump's
        /// direction while the jump is recent and a landing lies ahead, otherwise no override.
        /// </summary>
        public static int? GapJumpEscape(bool committedRouteJump, int gapJumpDirection,
            float sinceGapJump, bool landingAhead) => committedRouteJump
                ? 0
                : gapJumpDirection != 0 && sinceGapJump >= 0f
                    && sinceGapJump < GapJumpTrustSeconds && landingAhead
                    ? gapJumpDirection
                    : null;
    }
}
