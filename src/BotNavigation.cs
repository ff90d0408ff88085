using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
    /// <summary>
    /// Owns a bot's get-to-target decision: walking, cliff handling, jumping and
    /// stuck recovery.
    ///
    /// Horizontal direction and whether to jump are decided separately, on whichever
    /// path applies.
    /// </summary>
    internal sealed class BotNavigation
    {
        private const float FlatGroundCheck = 3f;
        private const float SafeDropDepth = 45f;
        private const float LookAhead = 1.5f;
        private const float DetourHeight = 3f;
        private const float ClimbHeight = 2.5f;
        private const int EdgeSearchSteps = 30;
        private const float StuckSeconds = 1f;
        private const float StuckSpeed = 0.5f;

        private const float MaxStuckElapsed = 1f;

        private const float AirJumpAfter = 0.35f;
        private const float RouteExtraDistance = 4f;
        private const float MaxCommitSeconds = 1.5f;
        private const float MaxClimbSeconds = 3f;
        private const float MaxBounceSeconds = 4.5f;
        /// <summary>
        /// World y below which a bounce counts as triggered.
        /// </summary>
        private const float BouncedBelowY = -16f;
        private bool bounced;
        private const float RepeatedStuckWindow = 3f;
        private const float ReverseSeconds = 2.5f;
        private const float SameSpotWindow = 10f;
        private const float SameSpotDistance = 1.5f;
        private int sameSpotCount;
        private const float EmergencyFallY = -14f;
        private const float StandingOffset = 0.5f;
        private const float WallProbeDistance = 1.2f;
        private const float HazardEscapeMargin = 1f;
        private const float HazardLookAhead = 2.5f;
        private readonly CharacterData data;

        private float stuckTimer;
        private float lastX;
        private float lastThinkTime;
        private NavStep? plannedStep;
        private float plannedAt;
        private bool airJumpUsed;
        private bool airborneNow;
        private float reverseUntil;
        private int reverseDirection;
        private float lastAirY;
        private const float AttemptTimeout = 2.5f;
        private const float FellBelow = 2.5f;
        private (int fx, int fy, int tx, int ty, NavMove move, float startedAt, float startY, int generation)? attempt;
        private int lastOutput;

        /// <summary>How far below the apex a bounce must fall before we stop steering toward its landing.</summary>
        private const float BounceSpentDrop = 2f;

        private const int VoidSearchRadius = 40;
        private int gapJumpDirection;

        /// <summary>The grid path being followed.</summary>
        private List<NavStep> lastPath;

        private float attemptStartY;
        private float attemptApexY;
        private int bounceColumn = -1;
        private float? climbColumnX;
        private int climbWallDirection;
        private const float BreakGiveUpSeconds = 4f;
        private float breakSince;
        private (int x, int y) breakCell = (-1, -1);

        private const float StraightUpReach = 1.5f;

        /// <summary>Route cost budget when looking for a reachable cell near an unreachable goal.</summary>
        private const float NearestReachableBudget = 200f;

        /// <summary>Each cell's visibility is a raycast, so don't redo it every frame.</summary>
        private const float NearestReachableCacheSeconds = 1f;

        /// <summary>Farthest a cell may be from the goal and still count as seeing it.</summary>
        private const float ApproachSightRange = 30f;

        private (int, int, int, int) nearestKey;
        private (int x, int y) nearestCell;
        private (int x, int y) approachCell = (-1, -1), approachTargetCell = (-1, -1);
        private float nearestAt = float.NegativeInfinity;

        public BotNavigation(CharacterData data)
        {
            // data must be non-null; Reset reads its transform at once.
            this.data = data;
            Reset();
        }

        public void Reset()
        {
            // lastX and lastThinkTime are rebased so a position change since the last use is not
            // read as speed. Reverse window, bounce and air-jump state are left as they are.
            lastX = data.transform.position.x;
            lastThinkTime = Time.time;
            stuckTimer = 0f;
            attempt = null;
            plannedStep = null;
            BreakTarget = null;
            gapJumpDirection = 0;
        }

        public (int horizontal, bool jump) Decide(Vector2 myPosition, Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // A spent bounce is dropped first, so neither DecideRaw nor the void check keeps
            // steering by it.
            ForgetSpentBounce(myPosition);

            (int horizontal, bool jump) = DecideRaw(myPosition, toTarget, canSee, settings);
            // The void escape replaces the raw direction and skips smoothing. Setting lastOutput
            // makes the next smoothed frame treat the escape side as the current direction.
            int voidEscape = VoidEscapeDirection(myPosition);
            if (voidEscape != 0)
            {
                lastOutput = voidEscape;
                TrackVoidFall(myPosition, canSee, toTarget, voidEscape);
                // The emergency jump is only ever added; it never cancels a jump already chosen.
                return (voidEscape, jump || EmergencyJump(myPosition));
            }

            int steered = Smooth(horizontal);
            TrackVoidFall(myPosition, canSee, toTarget, steered);
            return (steered, jump || EmergencyJump(myPosition));
        }

        /// <summary>
        /// Logs once per fall when the bot is descending with no ground below it.
        /// </summary>
        private bool voidFallLogged;

        private float voidSampleY, voidSampleAt;

        private void TrackVoidFall(Vector2 myPosition, bool canSee, Vector2 toTarget, int horizontal)
        {
            float now = Time.time;
            // Sampled on every call, before the early returns, so the speed always spans just the
            // previous call. It is zero when no time has passed, and a positive value means
            // rising, which is never logged.
            float fallSpeed = now > voidSampleAt ? (myPosition.y - voidSampleY) / (now - voidSampleAt) : 0f;
            voidSampleY = myPosition.y;
            voidSampleAt = now;

            if (data.isGrounded || data.isWallGrab)
            {
                voidFallLogged = false;
                return;
            }

            // Logged once per airborne stretch; landing or grabbing a wall re-arms it.
            if (voidFallLogged || fallSpeed > 0f
                || data.ThereIsGroundBelow(myPosition, SafeDropDepth)) return;

            voidFallLogged = true;
            string planned = plannedStep.HasValue ? plannedStep.Value.Move.ToString() : "-";
            bool blockCd = data.block == null || data.block.IsOnCD();
            BotLog.Write(FormattableString.Invariant(
                $"VOID_FALL bot={data.player.playerID} blockCD={blockCd} planned={planned} jumps={data.currentJumps} vy={fallSpeed:F1} move={horizontal} canSee={canSee} dist={toTarget.magnitude:F1} pos=({myPosition.x:F1},{myPosition.y:F1})"));
        }

        /// <summary>
        /// How long the bot holds a direction before agreeing to flip, so one-frame
        /// noise does not turn it around.
        /// </summary>
        private const float FlipHoldSeconds = 0.35f;

        /// <summary>
        /// A flip that comes within FlipHoldSeconds of the last accepted flip returns 0 (stop)
        /// instead of reversing. For example, a flip at 5.0 s is taken, one at 5.2 s gives 0, and
        /// one at 5.4 s is taken. A zero input leaves lastOutput alone, so a pause does not change
        /// which way counts as a flip.
        /// </summary>
        private int Smooth(int horizontal)
        {
            if (horizontal != 0 && lastOutput != 0 && horizontal != lastOutput)
            {
                if (Time.time - lastFlipAt < FlipHoldSeconds)
                    return 0;
                lastFlipAt = Time.time;
            }
            if (horizontal != 0) lastOutput = horizontal;
            return horizontal;
        }

        /// <summary>
        /// Drops a bounce step once the bot has been bounced and has fallen back far
        /// enough from its apex.
        /// </summary>
        private void ForgetSpentBounce(Vector2 myPosition)
        {
            // The apex is tracked only after the bounce has triggered. Any other state resets it,
            // so an old apex cannot mark a new bounce as spent.
            if (!plannedStep.HasValue || plannedStep.Value.Move != NavMove.Bounce || !bounced)
            {
                bounceApexY = float.NegativeInfinity;
                return;
            }

            bounceApexY = Mathf.Max(bounceApexY, myPosition.y);
            if (!BotMath.BounceSpent(bounceApexY, myPosition.y, BouncedBelowY, BounceSpentDrop)) return;

            plannedStep = null;
            bounced = false;
            bounceApexY = float.NegativeInfinity;
        }

        private bool BounceStillSafe
        {
            get
            {
                // A planned bounce counts as safe once triggered, or while data.block exists and
                // IsOnCD() is false.
                if (!plannedStep.HasValue || plannedStep.Value.Move != NavMove.Bounce) return false;
                return bounced || (data.block != null && !data.block.IsOnCD());
            }
        }

        /// <summary>
        /// Returns the side with ground when over open air, 0 when the ground is fine.
        /// Falling off a platform is decided here rather than left to ChooseDirection,
        /// which would happily step forward into the open.
        /// </summary>
        private int VoidEscapeDirection(Vector2 myPosition)
        {
            if (data.isGrounded || data.isWallGrab || data.ThereIsGroundBelow(myPosition, SafeDropDepth) || BounceStillSafe)
                return 0;

            // A bounce that is no longer usable is abandoned, so it cannot hold back the escape
            // below.
            if (plannedStep.HasValue && plannedStep.Value.Move == NavMove.Bounce)
                plannedStep = null;

            bool committedToAir = false;
            if (plannedStep.HasValue && (plannedStep.Value.Move == NavMove.Jump || plannedStep.Value.Move == NavMove.Fall))
            {
                // Air time counts from the later of planning and takeoff, so a step planned well
                // before leaving the ground still gets its full commit window.
                float airTime = Time.time - Mathf.Max(plannedAt, airborneSince);
                int dir = NavMap.ToWorld(plannedStep.Value.X, plannedStep.Value.Y).x > myPosition.x ? 1 : -1;
                bool rising = data.playerVel != null && Velocity(data.playerVel).y > 0f;
                // Committed means inside the commit window and either still rising or with a
                // landing found toward the step's cell.
                committedToAir = airTime < CommitSeconds(plannedStep.Value.Move) && (rising || HasLandingAhead(myPosition, dir));
            }

            bool landingAheadOfGap = gapJumpDirection != 0 && HasLandingAhead(myPosition, gapJumpDirection);
            int? gapEscape = BotMath.GapJumpEscape(committedToAir, gapJumpDirection, Time.time - gapJumpAt, landingAheadOfGap);
            if (gapEscape.HasValue) return gapEscape.Value;

            // Searches outward in 1-unit steps up to 40 units. With ground on both sides at the
            // same distance it keeps the current direction, or goes right when there is none.
            // Returns 0 when nothing is found, leaving steering to the normal path.
            for (int distance = 1; distance <= VoidSearchRadius; distance++)
            {
                bool right = data.ThereIsGroundBelow(myPosition + Vector2.right * distance, SafeDropDepth);
                bool left = data.ThereIsGroundBelow(myPosition + Vector2.left * distance, SafeDropDepth);
                if (right || left)
                {
                    if (right == left) return lastOutput != 0 ? lastOutput : 1;
                    return right ? 1 : -1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Best-effort: if the bot has fallen low with nothing below, jump while a jump
        /// is left.
        /// </summary>
        private bool EmergencyJump(Vector2 myPosition)
        {
            // Only below EmergencyFallY and after AirJumpAfter seconds off the ground. It is
            // suppressed while a bounce is still usable, since the bounce is meant to carry the
            // bot back up.
            return !BounceStillSafe
                && !data.isGrounded
                && myPosition.y < EmergencyFallY
                && data.currentJumps > 0
                && data.sinceGrounded > AirJumpAfter;
        }

        /// <summary>
        /// A wall-jump costs no jump count, so it is always available.
        /// </summary>
        private bool CanJumpInAir => data.isWallGrab || data.currentJumps > 0;

        /// <summary>
        /// True while a planned bounce has not yet been triggered.
        /// </summary>
        private bool FallingToBounce => plannedStep.HasValue && plannedStep.Value.Move == NavMove.Bounce && !bounced;

        private (int horizontal, bool jump) DecideRaw(Vector2 myPosition, Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // Escaping a hazard overrides everything.
            Vector2 escape = HazardCache.EscapeDirection(myPosition, HazardEscapeMargin);
            if (escape != Vector2.zero)
            {
                // Only trust a real sideways pull to pick a side; otherwise turn around.
                int direction = Mathf.Abs(escape.x) > 0.1f ? (escape.x > 0f ? 1 : -1) : -lastHorizontal;
                lastHorizontal = direction;
                // Jumps only when the escape points clearly upward.
                return (direction, escape.y > 0.3f);
            }

            // While a stuck-reversal window is open, its direction beats pathing and the stuck
            // timer does not advance.
            if (Time.time < reverseUntil) return (reverseDirection, false);

            // Pathing is used when the target is unseen or beyond PreferredDistance + 4. For
            // example, with PreferredDistance 10 that means past 14 units; closer and in sight,
            // direct steering takes over.
            if ((!canSee || toTarget.magnitude > settings.PreferredDistance + RouteExtraDistance) &&
                TryFollowPath(myPosition, toTarget, out int pathDirection, out bool pathJump))
            {
                if (pathDirection != 0) lastHorizontal = pathDirection;

                // A target far overhead while holding a wall needs a jump off it.
                if (data.isWallGrab && toTarget.y > ClimbHeight) pathJump = true;
                // Stuck is measured before the bounce return, so the timer keeps running during
                // the descent to a bounce.
                bool pathStuck = UpdateStuck(pathDirection);
                // A descent to the bounce column is not jumped.
                if (FallingToBounce) return (pathDirection, false);
                // A stuck result forces a jump only when not airborne; airborneNow was just
                // refreshed by TryFollowPath.
                return (pathDirection, pathJump || (pathStuck && !airborneNow));
            }

            int horizontal = ChooseDirection(myPosition, toTarget, canSee, settings);
            bool jump = false;

            if (horizontal != 0 && HazardCache.IsDangerous(myPosition + new Vector2(horizontal * HazardLookAhead, 0f), 0f))
            {
                horizontal = 0;
            }
            else if (horizontal != 0 && IsEdgeAhead(myPosition, horizontal) && !HasGroundFarBelow(myPosition, horizontal))
            {
                // An edge with nothing within SafeDropDepth gets a jump only when a safe landing
                // exists ahead. The gap direction and time then feed VoidEscapeDirection, which
                // keeps steering across the gap.
                if (HasLandingAhead(myPosition, horizontal))
                {
                    jump = true;
                    gapJumpDirection = horizontal;
                    gapJumpAt = Time.time;
                }
                else
                {
                    // Stop at the ledge rather than stepping off it.
                    horizontal = 0;
                }
            }

            if (horizontal != 0) lastHorizontal = horizontal;

            // Falling with nothing below: spend an air jump.
            if (!data.isGrounded && !data.isWallGrab && data.sinceGrounded > AirJumpAfter
                && data.currentJumps > 0 && !data.ThereIsGroundBelow(myPosition, SafeDropDepth))
                jump = true;

            bool targetAbove = toTarget.y > ClimbHeight;

            // Stay on a wall and keep climbing while the target is above.
            if (data.isWallGrab)
            {
                // On a wall, the last direction is held even over the ledge and hazard stops
                // above.
                horizontal = lastHorizontal;
                jump = jump || targetAbove;
            }

            bool stuck = UpdateStuck(horizontal);
            // Here a stuck result jumps even in the air.
            if (stuck) jump = true;

            return (horizontal, jump);
        }

        /// <summary>
        /// Moves toward a specific world-space point, for goals that are not the
        /// enemy - retreating to heal, or steering clear of lava. Returns (0, false)
        /// when the point is unreachable, so callers can fall back cleanly.
        /// </summary>
        public (int horizontal, bool jump) MoveTo(Vector2 myPosition, Vector2 toGoal)
        {
            // Returns (0, false) while a hazard escape is due, since only DecideRaw handles
            // escaping.
            if (HazardCache.EscapeDirection(myPosition, HazardEscapeMargin) != Vector2.zero
                || !TryFollowPath(myPosition, toGoal, out int horizontal, out bool jump))
                return (0, false);

            if (horizontal != 0) lastHorizontal = horizontal;
            bool stuck = UpdateStuck(horizontal);
            return (horizontal, jump || (stuck && !airborneNow));
        }

        /// <summary>
        /// Toward the target, or away from it. An unseen target far below looks for a
        /// drop edge first; an unseen target above looks for open sky.
        /// </summary>
        private int ChooseDirection(Vector2 myPosition, Vector2 toTarget, bool canSee, BotSettings settings)
        {
            // The drop-edge search applies only to an unseen target more than 3 below; the
            // open-sky search only to one more than 2.5 above.
            if (!canSee && toTarget.y < -FlatGroundCheck)
            {
                int drop = FindDropEdge(myPosition, toTarget.x);
                if (drop != 0) return drop;
            }

            if (!canSee && toTarget.y > ClimbHeight)
            {
                int opening = FindOpenSky(myPosition, toTarget);
                if (opening != 0) return opening;
            }

            return BotMath.Horizontal(toTarget.x, toTarget.magnitude, settings.PreferredDistance, canSee);
        }

        /// <summary>
        /// Under a ceiling, probes both ways for the nearest place with open sky above,
        /// starting on the target's side.
        /// </summary>
        private int FindOpenSky(Vector2 myPosition, Vector2 toTarget)
        {
            // Probe height is the target's height plus 2, capped at 25. For example, a target 10
            // above probes 12, and one 40 above probes 25. With no ceiling overhead there is
            // nothing to get around, so 0.
            float wanted = Mathf.Min(toTarget.y + 2f, 25f);
            LayerMask mask = PlayerManager.instance.canSeePlayerMask;
            if (!IsCeilingAbove(myPosition, wanted, mask)) return 0;

            // At each distance the target's side is tried first, so equal openings go toward the
            // target.
            int first = toTarget.x >= 0f ? 1 : -1;
            foreach (int dx in Enumerable.Range(1, EdgeSearchSteps))
            foreach (int direction in new[] { first, -first })
            {
                if (!IsCeilingAbove(myPosition + new Vector2(direction * dx, 0f), wanted, mask))
                    return direction;
            }
            return 0;
        }

        private static bool IsCeilingAbove(Vector2 from, float height, LayerMask mask)
        {
            // RaycastAll means a player or attack in the way does not hide a ceiling behind it.
            // Only roots with neither a Player nor a SpawnedAttack count.
            RaycastHit2D[] hits = Physics2D.RaycastAll(from, Vector2.up, height, mask);
            foreach (RaycastHit2D hit in hits)
            {
                Transform root = hit.transform != null ? hit.transform.root : null;
                if (root != null && root.GetComponent<Player>() == null && root.GetComponent<SpawnedAttack>() == null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Prefer an edge on the target's side; take the other only if it is clearly closer.
        /// </summary>
        private int FindDropEdge(Vector2 myPosition, float targetDx)
        {
            int target = targetDx >= 0f ? 1 : -1;
            int best = 0;
            // An edge away from the target costs three extra cells.
            int bestCost = int.MaxValue;
            foreach (int direction in new[] { target, -target })
            {
                // Each side stops at its own nearest edge, and the second side wins only with a
                // strictly lower cost. For example, a target-side edge at 5 costs 5; an opposite
                // edge at 2 also costs 5 and loses, while one at 1 costs 4 and wins.
                for (int s = 1; s <= EdgeSearchSteps; s++)
                {
                    if (!data.ThereIsGroundBelow(myPosition + new Vector2(direction * s, 0f), FlatGroundCheck))
                    {
                        int cost = s + (direction == target ? 0 : EdgeSearchSteps / 10);
                        if (cost >= bestCost) break;
                        bestCost = cost;
                        best = direction;
                        break;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Whether to jump now during a planned climb, given the wall grab, the last
        /// jump and the height still to gain.
        /// </summary>
        public bool ClimbJumpNow(Vector2 myPosition)
        {
            // Outside a planned Climb, or while grounded, this never asks for a jump.
            if (!plannedStep.HasValue || plannedStep.Value.Move != NavMove.Climb || data.isGrounded) return false;
            Vector2 landing = NavMap.ToWorld(plannedStep.Value.X, plannedStep.Value.Y);
            float vy = data.playerVel != null ? Velocity(data.playerVel).y : 0f;
            return BotMath.ClimbJump(data.sinceWallGrab, data.sinceJump, data.currentJumps, vy, myPosition.y, landing.y);
        }

        /// <summary>
        /// One line of path state for tooling.
        /// </summary>
        public string DescribePlan()
        {
            // Shows at most the first five steps.
            string planned = plannedStep.HasValue
                ? $"{plannedStep.Value.Move}->({plannedStep.Value.X},{plannedStep.Value.Y})"
                : "-";
            string path = lastPath == null ? "-"
                : string.Join(" ", lastPath.Take(5).Select(s => $"{s.Move}({s.X},{s.Y})"));
            return $"path={LastPathLength} planned={planned} next=[{path}] grounded={data.isGrounded} wall={data.isWallGrab}";
        }

        public int LastPathLength { get; private set; }

        private bool TryFollowPath(Vector2 myPosition, Vector2 toTarget, out int horizontal, out bool jump)
        {
            horizontal = 0;
            jump = false;

            bool airborne = !data.isGrounded && !data.isWallGrab;
            // The apex is tracked on every call; it is only meaningful relative to the reset in
            // StartAttempt.
            attemptApexY = Mathf.Max(attemptApexY, myPosition.y);
            // Takeoff time is taken on the change from not airborne to airborne; a wall grab
            // counts as not airborne.
            if (airborne && !airborneNow) airborneSince = Time.time;
            airborneNow = airborne;
            // Touching ground or a wall restores the one air jump per airborne stretch.
            if (!airborne) airJumpUsed = false;

            // A committed non-walk step is kept until arrival or until its commit window runs out
            // (1.5 s, Climb 3 s, Bounce 4.5 s). A walk step is never committed and is replanned on
            // every call.
            if (plannedStep.HasValue && plannedStep.Value.Move != NavMove.None
                && Time.time - plannedAt < CommitSeconds(plannedStep.Value.Move))
            {
                NavStep step = plannedStep.Value;
                Vector2 landing = NavMap.ToWorld(step.X, step.Y);

                // Standing at the landing means the step is done: replan from here.
                bool arrived = !airborne
                    && Mathf.Abs(landing.x - myPosition.x) < 0.8f
                    && Mathf.Abs(landing.y - myPosition.y) < 1.5f;

                if (!arrived)
                {
                    ExecuteCommittedStep(step, landing, myPosition, airborne, out horizontal, out jump);
                    // lastAirY holds the previous call's height, which ExecuteCommittedStep
                    // compares against to detect descent.
                    lastAirY = myPosition.y;
                    return true;
                }
                plannedStep = null;
            }
            else plannedStep = null;

            lastAirY = myPosition.y;

            NavGrid grid = NavMap.Get();
            (int cx, int cy) = NavMap.ToCell(myPosition);
            (int gx, int gy) = NavMap.ToCell(myPosition + toTarget);

            // Roofed over at the top of the grid: walk out from under it.
            if (TryLeaveRoof(grid, cx, cy, out horizontal)) return true;

            if (!TryFindStartCell(grid, cx, cy, out int sx, out int sy)
                || !grid.TryFindStandable(gx, gy, out int tx, out int ty))
            {
                // -1 means no start or goal cell, as distinct from 0 for no route.
                LastPathLength = -1;
                return false;
            }

            // The previous step's outcome is judged from the current start cell before a new plan
            // replaces the attempt.
            EvaluateAttempt(sx, sy, myPosition);

            List<NavStep> steps = grid.FindPath(sx, sy, tx, ty, true);

            // No route to the goal: route to the best reachable cell near it instead.
            if (steps.Count == 0 && TryNearestReachable(grid, sx, sy, tx, ty, myPosition + toTarget, out int nx, out int ny))
                steps = grid.FindPath(sx, sy, nx, ny, true);

            LastPathLength = steps.Count;
            lastPath = steps;
            if (steps.Count == 0)
            {
                BreakTarget = null;
                plannedStep = null;
                return false;
            }

            NavStep next = steps[0];
            BreakTarget = null;

            if (next.Move == NavMove.Break)
                return BeginBreak(grid, sx, sy, next, out horizontal, out jump);

            if (next.Move == NavMove.Bounce)
            {
                bounceColumn = grid.FindBounceColumn(sx, sy, next.X, next.Y);
                bounced = false;

                // Without a usable bounce, replan without bounces to the same end cell.
                if (bounceColumn < 0 || data.block == null || data.block.IsOnCD())
                {
                    NavStep end = steps[steps.Count - 1];
                    List<NavStep> withoutBounce = grid.FindPath(sx, sy, end.X, end.Y, false);
                    if (withoutBounce.Count == 0)
                    {
                        plannedStep = null;
                        // No route without bounces either: report success with no input, so the
                        // caller does not fall back to direct steering this frame.
                        return true;
                    }
                    steps = withoutBounce;
                    LastPathLength = steps.Count;
                    lastPath = steps;
                    next = steps[0];
                }
            }

            // Started with the final step, after any bounce-free replan.
            StartAttempt(sx, sy, next);

            int dx = next.X - sx;
            // Direction comes only from the next cell's column; a step in the same column gives 0.
            horizontal = dx > 0 ? 1 : dx < 0 ? -1 : 0;

            // A walk step up into a wall needs a hop.
            if (next.Move == NavMove.None && next.Y > sy && !airborne && horizontal != 0 && IsWallAhead(myPosition, horizontal))
                jump = true;

            if (next.Move != NavMove.None)
            {
                plannedStep = next;
                plannedAt = Time.time;

                // Toward the wall's own surface, not the cell being climbed.
                if (next.Move == NavMove.Climb)
                {
                    climbColumnX = grid.TryGetClimbWall(sx, sy, next.X, out int wallCell, out climbWallDirection)
                        ? NavMap.ToWorld(wallCell, sy).x
                        : null;

                    horizontal = WallSide(myPosition, horizontal);
                    // Jump only from the ground or off a wall grab; a climb never spends an air
                    // jump here.
                    jump = !airborne || data.isWallGrab;
                }
                else if (next.Move == NavMove.Jump)
                {
                    if (!airborne || data.isWallGrab)
                        jump = true;
                    else if (!airJumpUsed && CanJumpInAir)
                    {
                        jump = true;
                        airJumpUsed = true;
                    }
                }
            }

            return true;
        }

        /// <summary>The block to break next, if any.</summary>
        public Vector2? BreakTarget { get; private set; }

        /// <summary>
        /// Gives no movement and no jump; the block to break is published only through BreakTarget.
        /// </summary>
        private bool BeginBreak(NavGrid grid, int sx, int sy, NavStep next, out int horizontal, out bool jump)
        {
            horizontal = 0;
            jump = false;
            plannedStep = null;
            BreakTarget = null;

            bool detailed = grid.TryGetBreakCell(sx, sy, next.X, next.Y, out int breakX, out int breakY);
            (int, int) current = detailed ? (breakX, breakY) : (next.X, next.Y);

            // The give-up timer restarts whenever the cell to break changes.
            if (current != breakCell)
            {
                breakCell = current;
                breakSince = Time.time;
            }
            else if (Time.time - breakSince > BreakGiveUpSeconds)
            {
                // After BreakGiveUpSeconds on the same cell, the link is reported blocked and the
                // timer restarts. That call publishes no BreakTarget.
                NavMap.ReportBlocked(sx, sy, next.X, next.Y, "Break");
                breakSince = Time.time;
                return true;
            }

            // Without a detailed cell only the give-up timer runs, and BreakTarget stays null.
            if (detailed) BreakTarget = NavMap.ToWorld(breakX, breakY);

            // No direction and no jump while breaking.
            return true;
        }

        private bool TryLeaveRoof(NavGrid grid, int cx, int cy, out int horizontal)
        {
            horizontal = 0;
            int top = grid.Height - 1;
            // Applies only on the top row with a solid cell there. x is clamped so a position past
            // the grid's sides still checks the edge column.
            if (cy < top || !grid.IsSolid(Mathf.Clamp(cx, 0, grid.Width - 1), top)) return false;

            for (int distance = 1; distance < grid.Width; distance++)
            {
                bool left = cx - distance >= 0 && !grid.IsSolid(cx - distance, top);
                bool right = cx + distance < grid.Width && !grid.IsSolid(cx + distance, top);
                if (!left && !right) continue;
                // The nearest open top cell wins. With both sides open at the same distance it
                // goes right unless the last direction was left. Returns false when the whole top
                // row is solid.
                horizontal = right && (!left || lastHorizontal >= 0) ? 1 : -1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The reachable standable cell with the best view of the goal, chosen from the
        /// cells within the route budget by route cost, line of sight and distance.
        /// Cached for a second per start and goal.
        /// </summary>
        private bool TryNearestReachable(NavGrid grid, int sx, int sy, int gx, int gy, Vector2 targetWorld, out int nx, out int ny)
        {
            var key = (sx, sy, gx, gy);
            // Recomputed when the start or goal cell changes, or after
            // NearestReachableCacheSeconds.
            if (key != nearestKey || Time.time - nearestAt > NearestReachableCacheSeconds)
            {
                nearestKey = key;
                nearestAt = Time.time;
                // Defaults to the start cell, so the method returns false when nothing better is
                // chosen.
                nearestCell = (sx, sy);

                List<(int x, int y, float cost)> reachable = grid.ReachableWithin(sx, sy, NearestReachableBudget);
                var scored = new List<(float cost, bool sees, float d)>(reachable.Count);
                LayerMask sight = PlayerManager.instance.canSeePlayerMask;
                foreach ((int x, int y, float cost) in reachable)
                {
                    // Sight is tested from half a unit above the cell, and only within
                    // ApproachSightRange.
                    Vector2 from = NavMap.ToWorld(x, y) + Vector2.up * 0.5f;
                    float d = Vector2.Distance(from, targetWorld);
                    bool sees = d <= ApproachSightRange && !Physics2D.Linecast(from, targetWorld, sight);
                    scored.Add((cost, sees, d));
                }

                // Keep the previous choice in the running while the goal cell is unchanged.
                int incumbent = reachable.FindIndex(c => c.x == approachCell.x && c.y == approachCell.y);
                int chosen = BotMath.ChooseApproachCell(scored,
                    approachTargetCell == (gx, gy) ? incumbent : -1);
                if (chosen >= 0)
                {
                    nearestCell = (reachable[chosen].x, reachable[chosen].y);
                    approachCell = nearestCell;
                    approachTargetCell = (gx, gy);
                }
            }

            nx = nearestCell.x;
            ny = nearestCell.y;
            return nearestCell != (sx, sy);
        }

        private void StartAttempt(int sx, int sy, NavStep next)
        {
            // Replanning the same from/to pair keeps the original start time, so the timeout
            // counts from the first time the step was chosen.
            if (attempt.HasValue && attempt.Value.fx == sx && attempt.Value.fy == sy
                && attempt.Value.tx == next.X && attempt.Value.ty == next.Y) return;

            // The failure floor is the lower of the two cells minus FellBelow. For example, cells
            // at world y 4 and 1 give a floor of -1.5.
            float lowestY = Mathf.Min(NavMap.ToWorld(sx, sy).y, NavMap.ToWorld(next.X, next.Y).y) - FellBelow;
            // Start height comes from the physics body when present, otherwise from the start
            // cell. The apex restarts here for the rise shown in the jump log.
            attemptStartY = data.playerVel != null ? data.playerVel.position.y : NavMap.ToWorld(sx, sy).y;
            attemptApexY = attemptStartY;
            attempt = (sx, sy, next.X, next.Y, next.Move, Time.time, lowestY, NavMap.Generation);
        }

        private void LogJump(string result, int fx, int fy, int tx, int ty, NavMove move, float startedAt)
        {
            BotLog.Write(FormattableString.Invariant(
                $"JUMP {result} bot={data.player.playerID} move={move} dx={tx - fx} dy={ty - fy} rise={attemptApexY - attemptStartY:0.0} t={Time.time - startedAt:0.00}"));
        }

        /// <summary>
        /// Reports whether the step under way succeeded or failed, so the map learns
        /// which moves do not work instead of the bot repeating them forever.
        /// </summary>
        private void EvaluateAttempt(int sx, int sy, Vector2 myPosition)
        {
            if (!attempt.HasValue) return;
            (int fx, int fy, int tx, int ty, NavMove move, float startedAt, float startY, int generation) = attempt.Value;

            // A changed map generation or a dead bot makes the outcome meaningless, so the attempt
            // is dropped without a report.
            if (generation != NavMap.Generation || data.dead)
            {
                attempt = null;
                return;
            }
            // Damage taken since the step started discards it without a report, so a hit is not
            // blamed on the move.
            if (data.healthHandler != null && LastDamaged(data.healthHandler) >= startedAt)
            {
                attempt = null;
                return;
            }

            // Reaching the target cell ends the attempt; only Jump and Fall successes are reported
            // to the map.
            if (sx == tx && sy == ty)
            {
                if (move == NavMove.Jump || move == NavMove.Fall)
                {
                    NavMap.ReportSuccess(fx, fy, tx, ty);
                    LogJump("ok", fx, fy, tx, ty, move, startedAt);
                }
                attempt = null;
                return;
            }

            // Bounce is exempt from the fall test because a bounce drops the bot below
            // BouncedBelowY on purpose before carrying it up.
            bool fell = move != NavMove.Bounce && myPosition.y < startY;
            // Time limit per move: 2.5 s for None, Fall and Jump; otherwise the commit window plus
            // 1 s. That gives Climb 4 s, Bounce 5.5 s, and Break 2.5 s through the 1.5 s default.
            bool timedOut = Time.time - startedAt > (move == NavMove.None || move == NavMove.Fall || move == NavMove.Jump
                ? AttemptTimeout
                : CommitSeconds(move) + AttemptTimeout * 0.4f);

            if (fell || timedOut)
            {
                string reason = fell ? "fell" : "timeout";
                if (BotMath.ShouldPenalise(move, fell))
                    NavMap.ReportFailure(fx, fy, tx, ty, $"{move}/{reason}");
                else if (BotMath.ShouldPenaliseTimeout(move, fell))
                    NavMap.ReportTimeout(fx, fy, tx, ty, $"{move}/{reason}");
                if (move == NavMove.Jump || move == NavMove.Fall)
                    LogJump("fail/" + reason, fx, fy, tx, ty, move, startedAt);
                attempt = null;
                return;
            }

            // Clear on real progress too, so the next planning pass starts fresh where
            // the bot actually is.
            if (sx != fx || sy != fy) attempt = null;
        }

        /// <summary>
        /// Candidates in priority order: own cell, the cell below, the sides, then the lower
        /// diagonals. The first standable one wins before the grid's wider search.
        /// </summary>
        private static readonly (int dx, int dy)[] StartCellOffsets = { (0, 0), (0, -1), (-1, 0), (1, 0), (-1, -1), (1, -1) };
        /// <summary>
        /// Both read private game fields by name, so these strings must match those field names
        /// exactly.
        /// </summary>
        private static readonly AccessTools.FieldRef<HealthHandler, float> LastDamaged = AccessTools.FieldRefAccess<HealthHandler, float>("lastDamaged");
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> Velocity = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        private static bool TryFindStartCell(NavGrid grid, int cx, int cy, out int sx, out int sy)
        {
            foreach ((int dx, int dy) in StartCellOffsets)
            {
                if (!grid.IsStandable(cx + dx, cy + dy)) continue;
                sx = cx + dx;
                sy = cy + dy;
                return true;
            }
            return grid.TryFindStandable(cx, cy, out sx, out sy);
        }

        /// <summary>The direction and any jump needed to carry out a started step.</summary>
        private void ExecuteCommittedStep(NavStep step, Vector2 landing, Vector2 myPosition, bool airborne, out int horizontal, out bool jump)
        {
            float dx = landing.x - myPosition.x;
            // Within 0.3 units horizontally, no direction is pressed.
            horizontal = Mathf.Abs(dx) > 0.3f ? (dx > 0f ? 1 : -1) : 0;
            jump = false;

            if (step.Move == NavMove.Bounce)
            {
                ExecuteBounce(landing, myPosition, out horizontal);
                return;
            }

            if (step.Move == NavMove.Climb)
            {
                // Climb input applies only while more than 0.3 below the landing; above that, the
                // bot steers toward the landing's x.
                if (myPosition.y < landing.y - 0.3f)
                {
                    // The wall the climb was planned against, not a guess from the current x.
                    int wall = WallSide(myPosition, horizontal != 0 ? horizontal : climbWallDirection);

                    // No wall found beside the bot: head for the planned wall column.
                    if (!IsWallAhead(myPosition, wall) && !data.isWallGrab && climbColumnX.HasValue)
                    {
                        float side = climbColumnX.Value - myPosition.x;
                        // Within 0.45 of the wall column, it presses toward the planned wall side.
                        wall = Mathf.Abs(side) > 0.45f ? (side > 0f ? 1 : -1) : climbWallDirection;
                    }

                    horizontal = wall;
                    jump = !airborne || data.isWallGrab;
                }
                return;
            }

            if (step.Move != NavMove.Jump) return;

            if (!airborne)
            {
                jump = true;
                return;
            }

            // Rising or still below the landing: don't press into a wall.
            if ((data.playerVel != null && Velocity(data.playerVel).y > 0f) || myPosition.y < landing.y - 1f)
            {
                if (horizontal != 0 && IsWallAhead(myPosition, horizontal))
                    horizontal = 0;
            }

            // A jump higher than the normal reach goes straight up once under the landing.
            if (attempt != null && step.Y - attempt.Value.fy > NavMap.Get().JumpUp
                && horizontal != 0 && myPosition.y < landing.y - 1f && Mathf.Abs(landing.x - myPosition.x) < 1.5f)
            {
                horizontal = 0;
            }

            // Equal height counts as descending.
            bool descending = myPosition.y <= lastAirY;
            // The air jump is kept for the way down: used once, only while descending, below
            // landing + 0.5, and after AirJumpAfter seconds off the ground.
            if (!airJumpUsed && CanJumpInAir && descending && myPosition.y < landing.y + 0.5f
                && data.sinceGrounded > AirJumpAfter)
            {
                jump = true;
                airJumpUsed = true;
            }
        }

        private static float CommitSeconds(NavMove move) => move switch
        {
            NavMove.Bounce => MaxBounceSeconds,
            NavMove.Climb => MaxClimbSeconds,
            _ => MaxCommitSeconds
        };

        /// <summary>
        /// Steers toward the bounce column until the bot has dropped below the bounce
        /// height, then toward the landing once it is back above it.
        /// </summary>
        private void ExecuteBounce(Vector2 landing, Vector2 myPosition, out int horizontal)
        {
            // bounced latches once the bot is below BouncedBelowY. Only ForgetSpentBounce or a new
            // bounce plan clears it.
            if (myPosition.y < BouncedBelowY) bounced = true;

            // Row 0 is used only to get the column's world x.
            float target = bounceColumn >= 0 ? NavMap.ToWorld(bounceColumn, 0).x : landing.x;
            // Once the bounce has triggered and the bot is more than 0.5 above the landing, it
            // steers to the landing.
            if (bounced && myPosition.y > landing.y + 0.5f) target = landing.x;

            float dx = target - myPosition.x;
            horizontal = Mathf.Abs(dx) > 0.3f ? (dx > 0f ? 1 : -1) : 0;

            if (horizontal != 0)
                horizontal = BotMath.BounceFallHorizontal(horizontal, bounced, IsWallAhead(myPosition, horizontal));
        }

        /// <summary>
        /// The side with a wall, preferring the given direction; the fallback when
        /// neither side has one.
        /// </summary>
        private static int WallSide(Vector2 position, int fallback)
        {
            // With no fallback, right is probed first. With no wall on either side, the fallback
            // comes back, possibly 0.
            int first = fallback != 0 ? fallback : 1;
            if (IsWallAhead(position, first)) return first;
            if (IsWallAhead(position, -first)) return -first;
            return fallback;
        }

        /// <summary>
        /// A steep surface close ahead, ignoring players and spawned attacks.
        /// </summary>
        private static bool IsWallAhead(Vector2 from, int horizontal)
        {
            LayerMask mask = PlayerManager.instance.canSeePlayerMask;
            // RaycastAll means a player or attack in front does not hide the wall behind it.
            RaycastHit2D[] hits = Physics2D.RaycastAll(from, new Vector2(horizontal, 0f), WallProbeDistance, mask);

            foreach (RaycastHit2D hit in hits)
            {
                Transform root = hit.transform != null ? hit.transform.root : null;
                if (root == null
                    || root.GetComponent<Player>() != null
                    || root.GetComponent<SpawnedAttack>() != null)
                    continue;

                if (BotMath.IsSteepWall(hit.normal.x, hit.normal.y)) return true;
            }
            return false;
        }

        private bool IsEdgeAhead(Vector2 myPosition, int horizontal)
        {
            Vector2 ahead = myPosition + new Vector2(horizontal * LookAhead, 0f);
            // Ground within 3 units below a point 1.5 ahead means no edge. HasGroundFarBelow
            // repeats the check at 45 units to tell a step down from a drop with nothing under it.
            return !data.ThereIsGroundBelow(ahead, FlatGroundCheck);
        }

        private bool HasGroundFarBelow(Vector2 myPosition, int horizontal)
        {
            Vector2 ahead = myPosition + new Vector2(horizontal * LookAhead, 0f);
            return data.ThereIsGroundBelow(ahead, SafeDropDepth);
        }

        private static readonly float[] GapLandingDistances = { 4f, 7f, 10f, 13f, 16f, 20f };

        /// <summary>Committing to a jump off an edge needs safe ground somewhere across the gap.</summary>
        private bool HasLandingAhead(Vector2 myPosition, int horizontal)
        {
            foreach (float distance in GapLandingDistances)
            {
                // Samples up to 20 units across, each 2 units above the bot, so a landing up to 2
                // units higher is still found.
                Vector2 sample = myPosition + new Vector2(horizontal * distance, 2f);
                if (data.ThereIsGroundBelow(sample, SafeDropDepth) && !HazardCache.IsDangerous(sample, 0f))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the grid has a route from here to a point.
        /// </summary>
        public bool HasRouteTo(Vector2 myPosition, Vector2 goal)
        {
            NavGrid grid = NavMap.Get();
            (int cx, int cy) = NavMap.ToCell(myPosition);
            (int gx, int gy) = NavMap.ToCell(goal);
            // Resolves start and goal the same way as TryFollowPath, but without the
            // nearest-reachable fallback.
            return TryFindStartCell(grid, cx, cy, out int sx, out int sy)
                && grid.TryFindStandable(gx, gy, out int tx, out int ty)
                && grid.FindPath(sx, sy, tx, ty, true).Count > 0;
        }

        public float LastStuckAt => lastStuckAt;

        /// <summary>
        /// Pressing a direction without moving - against a wall or an obstacle that will
        /// not yield - counts as stuck; repeated stucks in the same spot reverse for longer.
        /// </summary>
        private bool UpdateStuck(int horizontal)
        {
            // Measure against real time, not an assumed frame length.
            float now = Time.time;
            // dt is clamped to between 0.0001 and 1 s. A second call in the same frame cannot
            // divide by zero, and a long gap adds at most one stuck second.
            float dt = Mathf.Clamp(now - lastThinkTime, 0.0001f, StuckSeconds);
            lastThinkTime = now;

            float x = data.transform.position.x;
            // Only horizontal speed counts, so climbing or falling in place still reads as stuck.
            float speed = Mathf.Abs(x - lastX) / dt;
            lastX = x;

            // Holding no direction never accumulates. For example, 0.005 units in 0.02 s is 0.25
            // units/s, under 0.5, so 0.02 s is added.
            stuckTimer = horizontal != 0 && speed < StuckSpeed ? stuckTimer + dt : 0f;

            if (stuckTimer < StuckSeconds) return false;
            stuckTimer = 0f;

            Vector2 position = data.transform.position;
            // Same spot means within 10 s and 1.5 units of the previous stuck. The far-off initial
            // position and negative-infinity time make the first stuck never repeated.
            bool repeated = now - lastStuckAt < SameSpotWindow
                && Vector2.Distance(position, lastStuckPosition) < SameSpotDistance;
            sameSpotCount = repeated ? sameSpotCount + 1 : 0;

            // Reversing needs a direction to reverse; its length depends on sameSpotCount.
            if (horizontal != 0
                && BotMath.ShouldReverseWhenStuck(now - lastStuckAt < RepeatedStuckWindow, repeated, data.isGrounded))
            {
                reverseDirection = -horizontal;
                reverseUntil = now + BotMath.StuckReverseSeconds(ReverseSeconds, sameSpotCount);
            }

            lastStuckAt = now;
            lastStuckPosition = position;
            BotLog.Write(FormattableString.Invariant(
                $"STUCK bot={data.player.playerID} reason=no-progress-x move={horizontal} pos=({position.x:F1},{position.y:F1}) grounded={data.isGrounded} wall={data.isWallGrab} reversed={reverseUntil > now}"));
            return true;
        }

        private Vector2 lastStuckPosition = new Vector2(float.MaxValue, float.MaxValue);
        private int lastHorizontal = 1;
        private float lastStuckAt = float.NegativeInfinity;
        private float airborneSince = float.NegativeInfinity;
        private float lastFlipAt = float.NegativeInfinity;
        private float bounceApexY = float.NegativeInfinity;
        private float gapJumpAt = -10f;
    }
}
