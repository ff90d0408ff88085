using System;
using System.Collections.Generic;
using HarmonyLib;
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
    /// <summary>
    /// Per bot navigation toward the target. The bot searches chains of jumps and wall
    /// climbs through the shared NavMap, walks toward the next step, and times the jump
    /// or wall push. Without a route it falls back to the local heuristics below.
    /// </summary>
    internal sealed class BotNavigation
    {
        private const float FlatGroundCheck = 3.0f;  // ground within this depth counts as underfoot
        private const float SafeDropDepth = 45.0f;   // longer drops count as a hole in the world

        private const float LookAhead = 1.5f;
        private const float DetourHeight = 3.0f;
        private const float ClimbHeight = 2.5f;      // target this far above counts as above

        private const int EdgeSearchSteps = 30;      // meters to scan for an edge to drop over

        private const float StuckSeconds = 1.0f;
        private const float StuckSpeed = 0.5f;
        private const float MaxStuckElapsed = 1.0f;  // never bank more than this much stall time at once
        private const float AirJumpAfter = 0.35f;
        private const float RouteExtraDistance = 4f;
        private const float MaxCommitSeconds = 1.5f; // a committed step (run-up jump over a lava gap) dies with this
        private const float MaxClimbSeconds = 3f;    // a wall climb must land within this
        // A Bounce is one continuous committed move, capped by time alone.
        private const float MaxBounceSeconds = 4.5f;

        // Below this height the bot counts as bounced.
        private const float BouncedBelowY = -16f;

        // Drop below the apex after a bounce at which the bounce counts as spent.
        private const float BounceSpentDrop = 2f;
        private float bounceApexY = float.NegativeInfinity;

        // Column under which the current Bounce plan launches; picked at plan time.
        private int bounceColumn = -1;
        private bool bounced;

        // Horizontal the bot last travelled.
        private int lastHorizontal = 1;

        // Void fall logging: one entry per fall, from a sampled vertical speed.
        private bool voidFallLogged;
        private float voidSampleY;
        private float voidSampleAt;

        // Recovery after the bot was wedged against something twice in quick succession.
        private const float RepeatedStuckWindow = 3f;
        private const float ReverseSeconds = 2.5f;
        private float lastStuckAt = float.NegativeInfinity;
        private int reverseDirection;
        private float reverseUntil;

        // Direction flips within this time are held back so the bot does not jitter.
        private const float FlipHoldSeconds = 0.35f;
        private float lastFlipAt = float.NegativeInfinity;

        // If the bot ends up this low, jump back out while there is a jump left.
        private const float EmergencyFallY = -14f;

        private const float StandingOffset = 0.5f;   //Player pivot above the ground, player-size independent

        // Wall on the facing side: climb and bounce checks.
        private const float WallProbeDistance = 1.2f;

        // Escape threshold around hazards.
        private const float HazardEscapeMargin = 1f;

        // Ahead probe for hazards before walking on.
        private const float HazardLookAhead = 2.5f;

        // Horizontal distances probed for a landing spot when jumping a gap.
        private static readonly float[] GapLandingDistances = { 4f, 7f, 10f, 13f, 16f, 20f };

        // Cells tried as the route start: own cell first, then below and beside.
        private static readonly (int dx, int dy)[] StartCellOffsets =
            { (0, 0), (0, -1), (-1, 0), (1, 0), (-1, -1), (1, -1) };
        private readonly CharacterData data;
        private float stuckTimer;
        private float lastX;
        private float lastThinkTime;        // roughly when the movement was last recomputed

        // The committed step being executed, its launch moment, and the air jump spent on it.
        private NavStep? plannedStep;
        private float plannedAt;
        private float lastAirY;
        private bool airJumpUsed;
        private bool airborneNow;
        private float airborneSince = float.NegativeInfinity;

        // One attempted step, judged once the bot lands, falls or runs out of time.
        private (int sx, int sy, int ex, int ey, NavMove move, float t0, float floorY, int generation)? attempt;
        private const float AttemptTimeout = 2.5f;
        private const float FellBelow = 2.5f;     //Meters under the launch float the bot may drop before the jump is declared dead

        // Direction given out last think.
        private int lastOutput;
        private float gapJumpAt = -10f;

        // Direction of the last gap jump.
        private int gapJumpDirection;

        // Private game fields read directly.
        private static readonly AccessTools.FieldRef<HealthHandler, float> LastDamaged = AccessTools.FieldRefAccess<HealthHandler, float>("lastDamaged");
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        // Nearest reachable cell when the goal has no route, cached briefly per start and goal.
        private (int sx, int sy, int gx, int gy) nearestKey;
        private (int x, int y) nearestCell;
        private float nearestAt = float.NegativeInfinity;
        private const float NearestReachableBudget = 200f;
        private const float NearestReachableCacheSeconds = 1f;

        // Columns searched on each side for ground to fall toward.
        private const int VoidSearchRadius = 12;

        // Route chosen on the last replan; read only by DescribePlan.
        private List<NavStep> LastPath;
        public int LastPathLength { get; private set; }                 // -1 when no route

        public (int horizontal, bool jump) Decide(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // Runs before VoidEscapeDirection so that a Bounce already spent this frame no longer
            // counts as BounceStillSafe there.
            this.ForgetSpentBounce(myPosition);
            (int horizontal, bool jump) = this.DecideRaw(myPosition, toTarget, canSee, settings);
            int escape = this.VoidEscapeDirection(myPosition);
            if (escape != 0)
            {
                // The escape bypasses Smooth but still sets lastOutput, so the next smoothed
                // direction is compared against the escape direction.
                this.lastOutput = escape;
                this.TrackVoidFall(myPosition, canSee, toTarget, escape);
                return (escape, jump || this.EmergencyJump(myPosition));
            }
            int smoothed = this.Smooth(horizontal);
            this.TrackVoidFall(myPosition, canSee, toTarget, smoothed);
            return (smoothed, jump || this.EmergencyJump(myPosition));
        }

#region Anti-void safety net
        // Logs once per fall when the bot drops with no ground below.
        private void TrackVoidFall(UnityEngine.Vector2 myPosition, bool canSee, UnityEngine.Vector2 toTarget, int horizontal)
        {
            float now = UnityEngine.Time.time;
            // Speed comes from the position change since the previous call. From 3.0 to 2.5 over
            // 0.1 s gives vy = -5. The sample is taken before the early returns, so it always
            // covers the latest interval.
            float vy = now > this.voidSampleAt ? (myPosition.y - this.voidSampleY) / (now - this.voidSampleAt) : 0f;
            this.voidSampleY = myPosition.y;
            this.voidSampleAt = now;

            // Touching ground or a wall rearms the log, so each separate fall is logged once.
            if (this.data.isGrounded || this.data.isWallGrab) { this.voidFallLogged = false; return; }
            if (this.voidFallLogged || vy > 0f || this.data.ThereIsGroundBelow(myPosition, 45f)) { return; }
            this.voidFallLogged = true;
            string planned = this.plannedStep.HasValue ? this.plannedStep.Value.Move.ToString() : "-";
            bool blockCd = this.data.block == null || this.data.block.IsOnCD();
            BotLog.Write(FormattableString.Invariant($"VOID_FALL bot={this.data.player.playerID} blockCD={blockCd} planned={planned} jumps={this.data.currentJumps} vy={vy:F1} move={horizontal} canSee={canSee} dist={toTarget.magnitude:F1} pos=({myPosition.x:F1},{myPosition.y:F1})"));
        }

        // Two opposite directions within FlipHoldSeconds are a wedge bounce, not a decision.
        private int Smooth(int horizontal)
        {
            // A flip within the hold time returns 0 and leaves lastOutput and lastFlipAt
            // unchanged. With lastOutput -1 after a flip at 5.0 s, a 1 at 5.2 s gives 0, and a 1
            // at 5.4 s is let through and starts a new hold.
            if (horizontal != 0 && this.lastOutput != 0 && horizontal != this.lastOutput
                && UnityEngine.Time.time - this.lastFlipAt < FlipHoldSeconds)
            {
                return 0;
            }
            if (horizontal != 0 && this.lastOutput != 0 && horizontal != this.lastOutput)
            {
                this.lastFlipAt = UnityEngine.Time.time;
            }
            // A 0 never overwrites lastOutput, so a pause does not reset the flip comparison.
            if (horizontal != 0) { this.lastOutput = horizontal; }
            return horizontal;
        }

        // Drops a Bounce plan once the bot has bounced and fallen back from its apex.
        private void ForgetSpentBounce(UnityEngine.Vector2 myPosition)
        {
            if (this.plannedStep is not { Move: NavMove.Bounce } || !this.bounced)
            {
                this.bounceApexY = float.NegativeInfinity;
                return;
            }
            this.bounceApexY = Mathf.Max(this.bounceApexY, myPosition.y);
            if (BotMath.BounceSpent(this.bounceApexY, myPosition.y, BouncedBelowY, BounceSpentDrop))
            {
                this.plannedStep = null;
                this.bounced = false;
                this.bounceApexY = float.NegativeInfinity;
            }
        }

        private bool BounceStillSafe
            => this.plannedStep is { Move: NavMove.Bounce } && (this.bounced || (this.data.block != null && !this.data.block.IsOnCD()));

        private int VoidEscapeDirection(UnityEngine.Vector2 myPosition)
        {
            // Only while falling with no ground below and no Bounce that can still carry the bot.
            if (this.data.isGrounded || this.data.isWallGrab || this.data.ThereIsGroundBelow(myPosition, 45f) || this.BounceStillSafe)
            {
                return 0;
            }
            // A Bounce that can no longer launch is dropped.
            if (this.plannedStep is { Move: NavMove.Bounce })
            {
                this.plannedStep = null;
            }
            // A committed jump or fall still on its clock, rising or with a landing ahead, counts as committed.
            bool committed = false;
            if (this.plannedStep is { Move: NavMove.Jump or NavMove.Fall })
            {
                // The commit clock starts at the later of planning and leaving the ground, so a
                // run-up on foot does not eat into air time. Planned at 10.0 s, airborne at 10.6
                // s, now 11.5 s: 0.9 s elapsed, under the 1.5 s jump limit.
                float committedElapsed = UnityEngine.Time.time - UnityEngine.Mathf.Max(this.plannedAt, this.airborneSince);
                int committedDir = NavMap.ToWorld(this.plannedStep.Value.X, this.plannedStep.Value.Y).x > myPosition.x ? 1 : -1;
                bool rising = this.data.playerVel != null && Velocity(this.data.playerVel).y > 0f;
                committed = committedElapsed < CommitSeconds(this.plannedStep.Value.Move) && (rising || this.HasLandingAhead(myPosition, committedDir));
            }
            bool continuingGap = this.gapJumpDirection != 0 && this.HasLandingAhead(myPosition, this.gapJumpDirection);
            int? despatched = BotMath.GapJumpEscape(committed, this.gapJumpDirection,
                UnityEngine.Time.time - this.gapJumpAt, continuingGap);
            if (despatched.HasValue)
            {
                return despatched.Value;
            }
            // Otherwise head for the nearest ground within reach on either side.
            for (int r = 1; r <= VoidSearchRadius; r++)
            {
                bool right = this.data.ThereIsGroundBelow(myPosition + UnityEngine.Vector2.right * r, SafeDropDepth);
                bool left = this.data.ThereIsGroundBelow(myPosition + UnityEngine.Vector2.left * r, SafeDropDepth);
                if (right || left)
                {
                    // Ground on both sides at the same distance keeps the last direction, or goes
                    // right if there is none. r steps one meter at a time, out to 12.
                    return right == left ? (this.lastOutput != 0 ? this.lastOutput : 1) : right ? 1 : -1;
                }
            }
            return 0;
        }

        private bool EmergencyJump(UnityEngine.Vector2 myPosition)
            => !this.BounceStillSafe
               && !this.data.isGrounded && myPosition.y < EmergencyFallY
               && this.data.currentJumps > 0 && this.data.sinceGrounded > AirJumpAfter;
#endregion

        public BotNavigation(CharacterData data)
        {
            this.data = data;
            // Reset reads the transform, so data must be set first.
            this.Reset();
        }


        public void Reset()
        {
            this.lastX = this.data.transform.position.x;
            this.lastThinkTime = UnityEngine.Time.time;
            this.stuckTimer = 0f;
            this.attempt = null;
            this.plannedStep = null;
            this.gapJumpDirection = 0;
        }

        // On a wall or with a jump left.
        private bool CanJumpInAir => this.data.isWallGrab || this.data.currentJumps > 0;

        // A Bounce is planned but the bot has not bounced yet.
        private bool FallingToBounce => this.plannedStep is { Move: NavMove.Bounce } && !this.bounced;

        // Returns the horizontal direction (-1/0/1) and whether the bot should consider jumping.
        private (int horizontal, bool jump) DecideRaw(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // In or next to a hazard: move away from it, jumping when the escape points upward.
            UnityEngine.Vector2 escape = HazardCache.EscapeDirection(myPosition, HazardEscapeMargin);
            if (escape != UnityEngine.Vector2.zero)
            {
                // When the escape is nearly vertical it gives no side, so the bot turns away from
                // where it was heading. The bot jumps only when the escape points clearly upward.
                int horizontal = UnityEngine.Mathf.Abs(escape.x) > 0.1f ? (escape.x > 0f ? 1 : -1) : -this.lastHorizontal;
                this.lastHorizontal = horizontal;
                return (horizontal, escape.y > 0.3f);
            }

            // Recovering from a repeated wedge: keep the reversed direction until it runs out.
            if (UnityEngine.Time.time < this.reverseUntil)
            {
                return (this.reverseDirection, false);
            }

            // When the target is hidden or beyond the preferred distance, follow the route toward it.
            if ((!canSee || toTarget.magnitude > settings.PreferredDistance + 4f)
                && this.TryFollowPath(myPosition, toTarget, out int pathDir, out bool pathJump))
            {
                if (pathDir != 0) { this.lastHorizontal = pathDir; }
                if (this.data.isWallGrab && toTarget.y > ClimbHeight) { pathJump = true; }
                // Stall time is updated before the Bounce check, so it is tracked even while
                // falling toward a bounce.
                bool pathStuck = this.UpdateStuck(pathDir);
                if (this.FallingToBounce)
                {
                    // No jump while falling toward the bounce, so a jump does not interrupt the
                    // drop under the column.
                    return (pathDir, false);
                }
                // A stall only turns into a jump when not already airborne.
                return (pathDir, pathJump || (pathStuck && !this.airborneNow));
            }

            int horizontal2 = this.ChooseDirection(myPosition, toTarget, canSee, settings);
            bool jump = false;
            // Hazards 2.5 m ahead stop the bot before any edge or jump logic sees the direction.
            if (horizontal2 != 0 && HazardCache.IsDangerous(myPosition + new Vector2(horizontal2 * HazardLookAhead, 0f), 0f))
            {
                horizontal2 = 0;
            }

            // About to walk off a ledge?
            if (horizontal2 != 0 && this.IsEdgeAhead(myPosition, horizontal2) && !this.HasGroundFarBelow(myPosition, horizontal2))
            {
                // Jump the gap when there is safe ground to land on.
                if (this.HasLandingAhead(myPosition, horizontal2))
                {
                    jump = true;
                    // Recorded so the void escape can keep steering the same way while a landing
                    // is still ahead.
                    this.gapJumpDirection = horizontal2;
                    this.gapJumpAt = UnityEngine.Time.time;
                }
                else
                {
                    // Nothing to land on: stop rather than walk off into lava.
                    horizontal2 = 0;
                }
            }
            if (horizontal2 != 0) { this.lastHorizontal = horizontal2; }

            // Spend the spare jump once airborne over a hole, rather than landing with it unused.
            if (!this.data.isGrounded && !this.data.isWallGrab && this.data.sinceGrounded > AirJumpAfter
                && this.data.currentJumps > 0 && !this.data.ThereIsGroundBelow(myPosition, SafeDropDepth))
            {
                jump = true;
            }

            bool climbing = toTarget.y > ClimbHeight;
            if (this.data.isWallGrab)
            {
                // On a wall: keep pressing the last direction and climb when the target is above.
                horizontal2 = this.lastHorizontal;
                // On a wall, the pressed direction is the last travelled one, whatever was chosen
                // above.
                jump |= climbing;
            }

            bool stuck = this.UpdateStuck(horizontal2);
            if (stuck) { jump = true; }

            return (horizontal2, jump);
        }

        public (int horizontal, bool jump) MoveTo(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toGoal)
        {
            // No move while a hazard needs escaping or when there is no route.
            if (HazardCache.EscapeDirection(myPosition, HazardEscapeMargin) != UnityEngine.Vector2.zero
                || !this.TryFollowPath(myPosition, toGoal, out int horizontal, out bool jump))
            {
                // Unlike Decide, this path has no void escape, no smoothing and no reverse
                // handling.
                return (0, false);
            }
            if (horizontal != 0) { this.lastHorizontal = horizontal; }
            bool stuck = this.UpdateStuck(horizontal);
            return (horizontal, jump || (stuck && !this.airborneNow));
        }

        // Direction without a route: an edge to drop over or open sky when the target is hidden, else straight at it.
        private int ChooseDirection(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // Target hidden below: head for the nearest edge to drop over.
            if (!canSee && toTarget.y < -FlatGroundCheck)
            {
                int dropDirection = this.FindDropEdge(myPosition, toTarget.x);
                if (dropDirection != 0) { return dropDirection; }
            }
            // Target hidden above: head for open sky.
            if (!canSee && toTarget.y > ClimbHeight)
            {
                int skyDirection = this.FindOpenSky(myPosition, toTarget);
                if (skyDirection != 0) { return skyDirection; }
            }
            // Otherwise close in or hold off at the preferred distance.
            return BotMath.Horizontal(toTarget.x, toTarget.magnitude, settings.PreferredDistance, canSee);
        }

        private int FindOpenSky(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toTarget)
        {
            // The ray reaches 2 m past the target's height but never more than 25 m. A target 8
            // above gives 10 m; one 40 above gives 25 m.
            float clearance = UnityEngine.Mathf.Min(toTarget.y + 2f, 25f);
            LayerMask mask = PlayerManager.instance.canSeePlayerMask;
            // With no ceiling overhead this returns 0, and ChooseDirection falls through to
            // approaching the target directly.
            if (!IsCeilingAbove(myPosition, clearance, mask)) { return 0; }

            int targetDirection = toTarget.x >= 0f ? 1 : -1;
            foreach (int distance in System.Linq.Enumerable.Range(1, EdgeSearchSteps))
            {
                // Both sides are tried at each distance, so the nearer opening wins and a tie goes
                // to the target's side.
                foreach (int direction in new[] { targetDirection, -targetDirection })
                {
                    if (!IsCeilingAbove(myPosition + new UnityEngine.Vector2(direction * distance, 0f), clearance, mask)) { return direction; }
                }
            }
            return 0;
        }

        private static bool IsCeilingAbove(UnityEngine.Vector2 from, float height, LayerMask mask)
        {
            // Hits on players and spawned attacks are ignored, so another player overhead does not
            // count as a ceiling.
            foreach (UnityEngine.RaycastHit2D hit in UnityEngine.Physics2D.RaycastAll(from, UnityEngine.Vector2.up, height, mask))
            {
                UnityEngine.Transform root = hit.transform != null ? hit.transform.root : null;
                if (root != null && root.GetComponent<Player>() == null && root.GetComponent<SpawnedAttack>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        private int FindDropEdge(UnityEngine.Vector2 myPosition, float targetDx)
        {
            int preferred = targetDx >= 0f ? 1 : -1;
            int bestDirection = 0;
            int bestScore = int.MaxValue;
            foreach (int direction in new[] { preferred, -preferred })
            {
                for (int step = 1; step <= EdgeSearchSteps; step++)
                {
                    UnityEngine.Vector2 probe = myPosition + new UnityEngine.Vector2(direction * step, 0f);
                    if (!this.data.ThereIsGroundBelow(probe, FlatGroundCheck))
                    {
                        // The side away from the target carries a 3 m penalty. An edge 5 m toward
                        // the target (score 5) beats one 3 m away (score 6). An edge 1 m away
                        // (score 4) beats one 5 m toward it. Strict comparison keeps the target
                        // side on a tie.
                        int score = step + (direction == preferred ? 0 : 3);
                        if (score < bestScore)
                        {
                            bestScore = score;
                            bestDirection = direction;
                        }
                        // Only the first edge on each side is scored.
                        break;
                    }
                }
            }
            return bestDirection;
        }

        /// <summary>
        /// One-line summary of the current route and plan for logging.
        /// </summary>
        public string DescribePlan()
        {
            string planned = this.plannedStep.HasValue ? $"{this.plannedStep.Value.Move}->({this.plannedStep.Value.X},{this.plannedStep.Value.Y})" : "-";
            string next = this.LastPath == null ? "-" : string.Join(" ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(this.LastPath, 5), s => $"{s.Move}({s.X},{s.Y})"));
            return $"path={this.LastPathLength} planned={planned} next=[{next}] grounded={this.data.isGrounded} wall={this.data.isWallGrab}";
        }

        private bool TryFollowPath(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 toTarget, out int horizontal, out bool jump)
        {
            horizontal = 0;
            jump = false;

            // Track when the bot left the ground; the air jump is rearmed on landing.
            bool airborne = !this.data.isGrounded && !this.data.isWallGrab;
            if (airborne && !this.airborneNow) { this.airborneSince = UnityEngine.Time.time; }
            this.airborneNow = airborne;
            if (!airborne) { this.airJumpUsed = false; }

            // Mid execution of a chosen step, which runs on a commit clock rather than the nav map.
            if (this.plannedStep is { Move: not NavMove.Walk } step
                && UnityEngine.Time.time - this.plannedAt < CommitSeconds(step.Move))
            {
                // Standing at the step's landing ends it, so the route is planned afresh.
                UnityEngine.Vector2 stepLanding = NavMap.ToWorld(step.X, step.Y);
                // Landing within 0.8 horizontally and 1.5 vertically while not airborne ends the
                // step early, so the route is replanned from the new cell.
                bool onTheFloor = !airborne
                    && UnityEngine.Mathf.Abs(stepLanding.x - myPosition.x) < 0.8f
                    && UnityEngine.Mathf.Abs(stepLanding.y - myPosition.y) < 1.5f;
                if (!onTheFloor)
                {
                    this.ExecuteCommittedStep(step, stepLanding, myPosition, airborne, out horizontal, out jump);
                    // lastAirY holds the previous frame's height. ExecuteCommittedStep compares
                    // against it to tell rising from falling.
                    this.lastAirY = myPosition.y;
                    return true;
                }
            }
            // Cleared before replanning, so a step that timed out or landed is never carried into
            // the new route.
            this.plannedStep = null;
            this.lastAirY = myPosition.y;

            NavGrid grid = NavMap.Get();
            (int startX, int startY) = NavMap.ToCell(myPosition);
            (int goalX, int goalY) = NavMap.ToCell(myPosition + toTarget);

            if (!TryFindStartCell(grid, startX, startY, out int sx, out int sy)
                || !grid.TryFindStandable(goalX, goalY, out int destX, out int destY))
            {
                this.LastPathLength = -1;
                return false;
            }

            // The previous attempt is judged against the current start cell before a new one is
            // started for the next step.
            this.EvaluateAttempt(sx, sy, myPosition);

            List<NavStep> path = grid.FindPath(sx, sy, destX, destY);
            // With no route to the goal, the bot heads for the reachable cell closest to it
            // instead.
            if (path.Count == 0 && this.TryNearestReachable(grid, sx, sy, destX, destY, out int nx, out int ny))
            {
                path = grid.FindPath(sx, sy, nx, ny);
            }

            this.LastPathLength = path.Count;
            this.LastPath = path;
            if (path.Count == 0)
            {
                this.plannedStep = null;
                return false;
            }

            NavStep next = path[0];
            if (next.Move == NavMove.Bounce)
            {
                this.bounceColumn = grid.FindBounceColumn(sx, sy, next.X, next.Y);
                // Every new Bounce plan starts unbounced; the flag is set again only once the bot
                // drops below BouncedBelowY.
                this.bounced = false;
                // No column to bounce in or no block ready: wait.
                if (this.bounceColumn < 0 || this.data.block == null || this.data.block.IsOnCD())
                {
                    this.plannedStep = null;
                    // Returns true with direction 0 and no jump, so the bot holds still and waits
                    // for the block. DecideRaw therefore does not fall back to the heuristics.
                    return true;
                }
            }
            this.StartAttempt(sx, sy, next);
            // Direction comes from the cell difference, so a step in the same column gives 0.
            int direction = next.X - sx;
            horizontal = direction > 0 ? 1 : direction < 0 ? -1 : 0;

            if (next.Move != NavMove.Walk)
            {
                this.plannedStep = next;
                this.plannedAt = UnityEngine.Time.time;

                if (next.Move == NavMove.Climb)
                {
                    // Press toward the wall and jump from the ground or from the wall.
                    horizontal = WallSide(myPosition, horizontal);
                    // Jumps from the ground or from a wall grab only. A plain fall gets no jump,
                    // so no air jump is spent on a climb.
                    jump = !airborne || this.data.isWallGrab;
                }
                else if (next.Move == NavMove.Jump)
                {
                    // Grounded or on a wall: jump now; in the air: spend the air jump once.
                    if (!airborne || this.data.isWallGrab)
                    {
                        jump = true;
                    }
                    else if (!this.airJumpUsed && this.CanJumpInAir)
                    {
                        jump = true;
                        this.airJumpUsed = true;
                    }
                }
            }
            return true;
        }

        // Nearest cell reachable from the start when the goal itself has no route; cached briefly per start and goal.
        private bool TryNearestReachable(NavGrid grid, int sx, int sy, int gx, int gy, out int nx, out int ny)
        {
            (int sx, int sy, int gx, int gy) key = (sx, sy, gx, gy);
            // Recomputed when the start or goal cell changes or the cached result is older than
            // one second.
            if (key != this.nearestKey || UnityEngine.Time.time - this.nearestAt > NearestReachableCacheSeconds)
            {
                this.nearestKey = key;
                this.nearestAt = UnityEngine.Time.time;
                this.nearestCell = (sx, sy);
                float best = float.PositiveInfinity;
                foreach ((int x, int y, float cost) in grid.ReachableWithin(sx, sy, NearestReachableBudget))
                {
                    // Squared cell distance; only the ordering matters. The start cell is the
                    // initial best, so if nothing reachable lies closer to the goal, the result
                    // equals the start and counts as not found.
                    float d = (x - gx) * (x - gx) + (y - gy) * (y - gy);
                    if (d < best)
                    {
                        best = d;
                        this.nearestCell = (x, y);
                    }
                }
            }
            (nx, ny) = this.nearestCell;
            // A 'nearest' that is the bot's own column is not a move either, so it counts as nothing found.
            return (nx, ny) != (sx, sy);
        }

        private void StartAttempt(int sx, int sy, NavStep next)
        {
            // The same step keeps its running attempt.
            if (this.attempt.HasValue
                && this.attempt.Value.sx == sx && this.attempt.Value.sy == sy
                && this.attempt.Value.ex == next.X && this.attempt.Value.ey == next.Y)
            {
                return;
            }
            // The floor sits 2.5 below the lower of the two cells. Start at y 10 and landing at y
            // 6 give a floor of 3.5.
            float floorY = UnityEngine.Mathf.Min(NavMap.ToWorld(sx, sy).y, NavMap.ToWorld(next.X, next.Y).y) - FellBelow;
            // The map generation is stored so that a rebuilt map discards the attempt instead of
            // judging it against different cells.
            this.attempt = (sx, sy, next.X, next.Y, next.Move, UnityEngine.Time.time, floorY, NavMap.Generation);
        }

        private void LogJump(string result, int fx, int fy, int tx, int ty, NavMove move, float startedAt)
        {
            BotLog.Write(FormattableString.Invariant($"JUMP {result} bot={this.data.player.playerID} move={move} dx={tx - fx} dy={ty - fy} t={UnityEngine.Time.time - startedAt:0.00}"));
        }

        // Done when the bot reaches the target cell; given up when it fell below the attempt's floor,
        // ran out of time or left the start cell. Jump and fall moves are logged as outcomes.
        private void EvaluateAttempt(int sx, int sy, UnityEngine.Vector2 myPosition)
        {
            if (!this.attempt.HasValue)
            {
                return;
            }
            (int ax, int ay, int ex, int ey, NavMove move, float t0, float floorY, int generation) = this.attempt.Value;
            // A map change or death voids the attempt without a report.
            if (generation != NavMap.Generation || this.data.dead)
            {
                this.attempt = null;
                return;
            }
            // A hit landed since launch clears the attempt unjudged: the damage throws the body off the line whatever
            // the jump was worth.
            if (this.data.healthHandler != null && LastDamaged(this.data.healthHandler) >= t0)
            {
                this.attempt = null;
                return;
            }
            // Only Jump and Fall successes reach the map and the log; other moves are just
            // cleared.
            if (sx == ex && sy == ey)
            {
                if (move is NavMove.Jump or NavMove.Fall)
                {
                    NavMap.ReportSuccess(ax, ay, ex, ey);
                    this.LogJump("ok", ax, ay, ex, ey, move, t0);
                }
                this.attempt = null;
                return;
            }

            // A Bounce is never judged as fallen, only by time.
            bool fell = move != NavMove.Bounce && myPosition.y < floorY;   // a Bounce legitimately passes under its column
            // Walk, Jump and Fall get 2.5 s. Climb gets 3 + 1 = 4 s and Bounce gets 4.5 + 1 = 5.5
            // s.
            float limit = move is NavMove.Walk or NavMove.Jump or NavMove.Fall ? AttemptTimeout : CommitSeconds(move) + 1f;
            bool timedOut = UnityEngine.Time.time - t0 > limit;
            if (fell || timedOut)
            {
                string reason = fell ? "fell" : "timeout";
                if (BotMath.ShouldPenalise(move, fell))
                {
                    NavMap.ReportFailure(ax, ay, ex, ey, $"{move}/{reason}");
                }
                if (move is NavMove.Jump or NavMove.Fall) { this.LogJump($"fail/{reason}", ax, ay, ex, ey, move, t0); }
                this.attempt = null;
                return;
            }
            // Still underway: once the bot has left the start cell the attempt is dropped.
            if (sx != ax || sy != ay) { this.attempt = null; }
        }

        /// <summary>
        /// Start cell: the bot's own cell or a neighbour, else the nearest standable cell.
        /// </summary>
        private static bool TryFindStartCell(NavGrid grid, int cx, int cy, out int sx, out int sy)
        {
            // The first standable cell in offset order wins. Cells below come before cells beside,
            // because the pivot sits above the ground and its own cell may be open air.
            foreach ((int dx, int dy) in StartCellOffsets)
            {
                if (grid.IsStandable(cx + dx, cy + dy))
                {
                    sx = cx + dx;
                    sy = cy + dy;
                    return true;
                }
            }
            return grid.TryFindStandable(cx, cy, out sx, out sy);
        }

        /// <summary>
        /// Carries out the committed step; a jump spends its air jump only once the rise has stalled.
        /// </summary>
        private void ExecuteCommittedStep(NavStep step, UnityEngine.Vector2 landing, UnityEngine.Vector2 myPosition, bool airborne, out int horizontal, out bool jump)
        {
            float dx = landing.x - myPosition.x;
            // Within 0.3 of the landing's x the bot stops pushing, so it does not oscillate around
            // the target.
            horizontal = UnityEngine.Mathf.Abs(dx) > 0.3f ? (dx > 0f ? 1 : -1) : 0;
            jump = false;

            if (step.Move == NavMove.Bounce)
            {
                this.ExecuteBounce(landing, myPosition, out horizontal);
            }
            else if (step.Move == NavMove.Climb)
            {
                // Below the landing: press toward the wall and jump from the ground or from the wall.
                if (myPosition.y < landing.y - 0.3f)
                {
                    horizontal = WallSide(myPosition, horizontal);
                    jump = !airborne || this.data.isWallGrab;
                }
            }
            else if (step.Move == NavMove.Jump)
            {
                if (!airborne)
                {
                    // Still on the ground: jump and keep the horizontal toward the landing.
                    jump = true;
                    return;
                }
                if (myPosition.y < landing.y - 1f && horizontal != 0 && IsWallAhead(myPosition, horizontal))
                {
                    // Below the landing with a wall ahead: stop pushing into it.
                    horizontal = 0;
                }
                // Spend the air jump only once rising has stalled short of the cell.
                bool falling = myPosition.y <= this.lastAirY;
                if (!this.airJumpUsed && this.CanJumpInAir
                    && falling
                    && myPosition.y < landing.y + 0.5f && this.data.sinceGrounded > AirJumpAfter)
                {
                    jump = true;
                    this.airJumpUsed = true;
                }
            }
        }

        /// <summary>
        /// Walk, Jump and Fall share the 1.5 s commit limit.
        /// </summary>
        private static float CommitSeconds(NavMove move) => move == NavMove.Bounce ? MaxBounceSeconds : move == NavMove.Climb ? MaxClimbSeconds : MaxCommitSeconds;

        private void ExecuteBounce(UnityEngine.Vector2 landing, UnityEngine.Vector2 myPosition, out int horizontal)
        {
            if (myPosition.y < BouncedBelowY)
            {
                this.bounced = true;
            }

            // Steer under the bounce column until bounced, then toward the landing once back above it.
            float targetX = this.bounceColumn >= 0 ? NavMap.ToWorld(this.bounceColumn, 0).x : landing.x;
            // Until bounced, and while still below the landing afterwards, the bot keeps steering
            // under the column.
            float dx = (this.bounced && myPosition.y > landing.y + 0.5f ? landing.x : targetX) - myPosition.x;
            horizontal = UnityEngine.Mathf.Abs(dx) > 0.3f ? (dx > 0f ? 1 : -1) : 0;

            if (horizontal != 0)
            {
                horizontal = BotMath.BounceFallHorizontal(horizontal, this.bounced, IsWallAhead(myPosition, horizontal));
            }
        }

        /// <summary>
        /// Side with a wall to climb: the given direction first, then the other, else the fallback.
        /// </summary>
        private static int WallSide(UnityEngine.Vector2 position, int fallback)
        {
            // With no direction given, right is probed first. If neither side has a wall, the
            // fallback is returned unchanged, which may be 0.
            int direction = fallback != 0 ? fallback : 1;
            if (IsWallAhead(position, direction))
            {
                return direction;
            }
            return IsWallAhead(position, -direction) ? -direction : fallback;
        }

        private static bool IsWallAhead(UnityEngine.Vector2 from, int horizontal)
        {
            LayerMask halfwayMask = PlayerManager.instance.canSeePlayerMask;
            // RaycastAll is used because the first hit may be a player or an attack. Those are
            // skipped, and only other geometry counts as a wall.
            foreach (UnityEngine.RaycastHit2D hit in UnityEngine.Physics2D.RaycastAll(from, new UnityEngine.Vector2(horizontal, 0f), WallProbeDistance, halfwayMask))
            {
                UnityEngine.Transform root = hit.transform != null ? hit.transform.root : null;
                if (root != null && root.GetComponent<Player>() == null && root.GetComponent<SpawnedAttack>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsEdgeAhead(UnityEngine.Vector2 myPosition, int horizontal)
        {
            UnityEngine.Vector2 probeAhead = myPosition + new UnityEngine.Vector2(horizontal * LookAhead, 0f);
            return !this.data.ThereIsGroundBelow(probeAhead, FlatGroundCheck);
        }

        // Ground somewhere below the next step, close enough to drop onto.
        private bool HasGroundFarBelow(UnityEngine.Vector2 myPosition, int horizontal)
        {
            UnityEngine.Vector2 probeAhead = myPosition + new UnityEngine.Vector2(horizontal * LookAhead, 0f);
            return this.data.ThereIsGroundBelow(probeAhead, SafeDropDepth);
        }

        // Safe ground to land on within gap-jump range ahead.
        private bool HasLandingAhead(UnityEngine.Vector2 myPosition, int horizontal)
        {
            foreach (float dist in GapLandingDistances)
            {
                // The probe starts 2 m up, so a landing slightly higher than the bot still lies
                // below the ray start. Any one of the distances from 4 to 20 m is enough.
                UnityEngine.Vector2 landing = myPosition + new UnityEngine.Vector2(horizontal * dist, 2f);
                if (this.data.ThereIsGroundBelow(landing, SafeDropDepth) && !HazardCache.IsDangerous(landing, 0f))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the nav map has a route from here to the goal.
        /// </summary>
        public bool HasRouteTo(UnityEngine.Vector2 myPosition, UnityEngine.Vector2 goal)
        {
            NavGrid grid = NavMap.Get();
            (int cx, int cy) = NavMap.ToCell(myPosition);
            (int gx, int gy) = NavMap.ToCell(goal);
            // Uses the same start-cell choice as route following, so the answer matches what
            // TryFollowPath would find.
            return TryFindStartCell(grid, cx, cy, out int sx, out int sy)
                && grid.TryFindStandable(gx, gy, out int tx, out int ty)
                && grid.FindPath(sx, sy, tx, ty).Count > 0;
        }

        public float LastStuckAt => this.lastStuckAt;

        private bool UpdateStuck(int horizontal)
        {
            float now = UnityEngine.Time.time;
            // The clamp keeps the division finite and stops one long gap from adding more than a
            // second of stall time.
            float elapsed = UnityEngine.Mathf.Clamp(now - this.lastThinkTime, 0.0001f, 1f);
            this.lastThinkTime = now;
            float x = this.data.transform.position.x;
            // This is speed in m/s. Moving 0.02 m in 0.05 s gives 0.4, which is under StuckSpeed
            // and counts toward stuck.
            float travelled = UnityEngine.Mathf.Abs(x - this.lastX) / elapsed;
            this.lastX = x;

            // Only treat it as stuck while actually trying to move horizontally.
            this.stuckTimer = horizontal != 0 && travelled < StuckSpeed ? this.stuckTimer + elapsed : 0f;
            if (this.stuckTimer < StuckSeconds) { return false; }

            // Resets after each report, so a continuous wedge reports at most once per second of
            // stall time.
            this.stuckTimer = 0f;
            // Wedged twice in quick succession means bouncing off the same spot: reverse briefly.
            if (now - this.lastStuckAt < RepeatedStuckWindow && horizontal != 0)
            {
                this.reverseDirection = -horizontal;
                this.reverseUntil = now + ReverseSeconds;
            }
            this.lastStuckAt = now;
            UnityEngine.Vector2 position = this.data.transform.position;
            BotLog.Write(FormattableString.Invariant($"STUCK bot={this.data.player.playerID} reason=no-progress-x move={horizontal} pos=({position.x:F1},{position.y:F1}) grounded={this.data.isGrounded} wall={this.data.isWallGrab} reversed={this.reverseUntil > now}"));
            return true;   // try jumping / flip free
        }
    }
}
