/*
 * Drives one player by writing its GeneralInput every frame: Update reads the body's velocity,
 * notices deaths and regained control, runs Think on a jittered timer, then ApplyInput writes
 * movement, aim, shooting, jumps and blocks. Think picks a target, aims, adjusts the preferred
 * distance for loadout and stalemates, then hides behind BotCover or lets BotNavigation steer, and
 * may redirect fire at obstacles. Think only sets intent fields such as moveDirection, shooting,
 * pendingJump and pendingBlock. ApplyInput consumes them each frame, and deaths, stalemates and
 * route loops go to BotLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
    /// <summary>
    /// Runs only on the client that owns the player's Photon view; on other clients Update returns
    /// at once.
    /// </summary>
    public sealed class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// Distance within which a bullet's projected path counts as hitting the bot when deciding
        /// to block; homing bullets use 4 units instead.
        /// </summary>
        private const float BulletHitRadius = 2f;
        private const float HomingBulletHitRadius = 4f;
        /// <summary>
        /// Seconds ahead a bullet is projected; UpdateBlock adds one think interval to it because
        /// the next check only comes that much later.
        /// </summary>
        private const float BlockReactionWindow = 0.3f;
        /// <summary>
        /// How long jump stays held after a press, giving a full jump; a press whose full jump
        /// would reach the ceiling is held for zero seconds instead.
        /// </summary>
        private const float JumpHoldSeconds = 0.25f;
        /// <summary>
        /// Gravity assumed when ShouldReleaseJump projects the remaining rise from the current
        /// vertical speed.
        /// </summary>
        private const float CeilingGravityEstimate = 40f;
        /// <summary>
        /// Vertical speed measured in the latest Update, read by ApplyInput for the jump-release
        /// check.
        /// </summary>
        private float lastVerticalSpeed;
        /// <summary>
        /// Seconds of current velocity projected against the arena bounds; a predicted hit requests
        /// a block on that frame.
        /// </summary>
        private const float BoundsBlockLookAhead = 0.08f;
        private const float DebugLogInterval = 3f;
        /// <summary>
        /// CanAct turns false once the bot is this far outside the arena's half extents, for
        /// example beyond x = ArenaHalfWidth + 10.
        /// </summary>
        private const float ArenaMargin = 10f;
        // Reload longer than this -> hide behind cover.
        private const float MinReloadToHide = 0.5f;
        // Only hide while the target is closer than this.
        private const float HideFromDistance = 30f;
        /// <summary>
        /// Preferred distance handed to navigation when hiding finds no usable cover.
        /// </summary>
        private const float RetreatDistance = 30f;

        /// <summary>
        /// Probe length for obstacles in front of the bot in HandleObstacleAhead.
        /// </summary>
        private const float BreakableProbeDistance = 3f;
        /// <summary>
        /// With close-range effects, a seen enemy inside this distance may trigger a block, at most
        /// once per CloseBlockInterval.
        /// </summary>
        private const float CloseBlockDistance = 4f;
        /// <summary>
        /// The close-range effect count is recounted at most once per second, since counting walks
        /// the player's child components.
        /// </summary>
        private const float LoadoutRefreshSeconds = 1f;
        private const float CloseBlockInterval = 2.5f;
        // Stop shooting at one obstacle after this many shots.
        private const int MaxShotsPerObstacle = 6;

        /// <summary>
        /// A movable obstacle nearer than this is jumped while the bot walks at it from the ground
        /// or a wall.
        /// </summary>
        private const float MovableJumpDistance = 1.5f;

        private CharacterData data;
        private BotAiming aiming;
        private BotNavigation navigation;
        private readonly BotCover cover = new BotCover();
        private Vector2 aimDirection = Vector2.right;
        /// <summary>
        /// Collects position samples while the bot has no clear shot at a distant target.
        /// </summary>
        private readonly LoopDetector loopDetector = new LoopDetector();

        private BotLoadout loadout;
        /// <summary>
        /// Cached BotLoadout.CloseRangeEffects, refreshed in AdaptToLoadout.
        /// </summary>
        private int closeRangeEffects;
        private float loadoutRefreshAt;

        /// <summary>
        /// Dead state from the previous check, so a death is logged once, on the change from alive
        /// to dead.
        /// </summary>
        private bool wasDead;

        /// <summary>
        /// Time of the last clear shot; also set on regaining control, so the stalemate clock
        /// starts fresh each life.
        /// </summary>
        private float lastClearShotAt;
        /// <summary>
        /// Start of the current unbroken run of clear shots, null while there is none.
        /// </summary>
        private float? clearShotSince;
        /// <summary>
        /// True while stalemate handling has the bot close in with canSee forced off.
        /// </summary>
        private bool approaching;
        /// <summary>
        /// Last logged stalemate reason, compared with the new one so only changes are logged.
        /// </summary>
        private string stalemateReason;
        private Player routeOverride;           // set when no route leads to the nearest enemy
        /// <summary>
        /// When route checks first found the nearest enemy unreachable; null while a route or clear
        /// shot exists.
        /// </summary>
        private float? noRouteSince;
        private float nextRouteCheckAt;
        private float aliveSince;               // stretch of play logged per "died" line
        private float nextCloseBlockAt;
        /// <summary>
        /// Last obstacle point fired at, and how many thinks in a row it has drawn fire.
        /// </summary>
        private Vector2 obstaclePoint;
        private int obstacleShots;
        // Think rolls on its own timer, not per frame.
        private float thinkTimer;
        private float jumpHoldTimer;
        private Vector2 moveDirection;
        private bool shooting;
        private bool wasShooting;
        /// <summary>
        /// Requests from Think or per-frame checks, consumed by the next ApplyInput.
        /// </summary>
        private bool pendingJump;
        private bool pendingBlock;
        // Fallback velocity by position difference.
        private Vector2 lastFramePosition;
        private float nextDebugLogAt;
        /// <summary>
        /// Detects the frame on which the bot regains control, such as after a respawn.
        /// </summary>
        private bool couldActLastFrame;
        private float nextLoopSampleAt;
        private const float LoopSampleSeconds = 0.5f;
        private const float LoopMinTargetDistance = 10f;
        // Only meaningful for death-log context.
        private const float StuckBeforeDeathSeconds = 2f;

        /// <summary>
        /// Reads PlayerVelocity's private velocity field through Harmony, so the physics velocity
        /// is used rather than a position difference.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> RealVelocity =
            AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");

        private const float RouteCheckInterval = 2f;
        /// <summary>
        /// Components with these type names are switched off in Start so the game's own AI does not
        /// write input alongside this one.
        /// </summary>
        private static readonly string[] VanillaAiTypes =
        {
            "PlayerAI", "PlayerAIPhilip", "PlayerAIDavid", "PlayerAIPetter", "PlayerAIWilhelm", "PlayerAIZorro",
        };

        /// <summary>
        /// A player counts as a bot when it carries this component.
        /// </summary>
        public static bool IsBot(Player player) => player != null && player.GetComponent<BotBrain>() != null;

        /// <summary>
        /// Results of the latest Think, exposed for other code to read.
        /// </summary>
        public bool LastCanSee { get; private set; }

        public bool LastClearShot { get; private set; }

        private void Awake()
        {
            data = GetComponent<CharacterData>();
            aiming = new BotAiming(data);
            navigation = new BotNavigation(data);
        }

        private void Start()
        {
            DisableVanillaAi();
            // Built here so its base block spawns and triggers are counted as they are when Start
            // runs; anything added later counts as close-range effects.
            loadout = new BotLoadout(data);
            // Seeds the fallback velocity so the first frame does not measure from the origin.
            lastFramePosition = transform.position;
            Plugin.Log.LogInfo($"Bot brain attached to player {data.player.playerID} (team {data.player.teamID}).");
        }

        private void Update()
        {
            if (data == null || data.view == null || !data.view.IsMine)
            {
                return;
            }

            GeneralInput input = data.input;
            // Input is cleared every frame, so anything not written below, including everything
            // while the bot cannot act, is released.
            input.ResetInput();

            Vector2 position = transform.position;
            // Without PlayerVelocity, velocity is the frame's position change over its duration: a
            // 0.1 unit move in a 0.02 s frame gives 5 units/s; the 0.0001 floor avoids dividing by
            // a zero delta.
            Vector2 velocity = data.playerVel != null
                ? RealVelocity(data.playerVel)
                : (position - lastFramePosition) / Mathf.Max(Time.deltaTime, 0.0001f);
            lastVerticalSpeed = velocity.y;
            lastFramePosition = position;

            // Runs before the CanAct gate so a death is noticed even on frames where the bot
            // cannot act.
            ReportDeath();

            bool canAct = CanAct();
            // On the first frame of control, stalemate and route state from the previous life is
            // dropped and the cached navigation map is invalidated.
            if (canAct && !couldActLastFrame)
            {
                aliveSince = Time.time;
                lastClearShotAt = Time.time;
                approaching = false;
                routeOverride = null;
                noRouteSince = null;
                NavMap.Invalidate();
            }

            couldActLastFrame = canAct;
            // Without control, navigation and the held shoot and jump state are reset so nothing
            // carries into the next life.
            if (!canAct)
            {
                navigation.Reset();
                shooting = false;
                wasShooting = false;
                jumpHoldTimer = 0f;
                return;
            }

            BotSettings settings = Plugin.Settings;

            thinkTimer -= Time.deltaTime;
            if (thinkTimer <= 0f)
            {
                // The next think comes after 80 to 120 percent of ThinkInterval; with 0.2 s that
                // is 0.16 to 0.24 s, so thinks do not fall on a fixed beat.
                thinkTimer = settings.ThinkInterval * UnityEngine.Random.Range(0.8f, 1.2f);
                Think(settings);
            }

            // Checked every frame rather than per think, since the look-ahead is only 0.08 s.
            if (BotMath.WillHitArenaBounds(position.x, position.y, velocity.x, velocity.y, BoundsBlockLookAhead)
                && data.block != null
                && !data.block.IsOnCD())
            {
                pendingBlock = true;
            }

            ApplyInput(input);
        }

        /// <summary>
        /// If the component is disabled on the frame the player dies, Update never sees the death,
        /// so it is reported here; wasDead keeps it from being logged twice.
        /// </summary>
        private void OnDisable()
        {
            if (data != null && data.dead && !wasDead)
            {
                ReportDeath();
            }
        }

        private void ApplyInput(GeneralInput input)
        {
            input.direction = moveDirection;
            input.aimDirection = aimDirection;
            // Firing is dropped while input is silenced; press and was-pressed are both set on
            // each firing frame, and release is reported on the frame firing stops.
            bool fire = shooting && !input.silencedInput;
            input.shootIsPressed = fire;
            input.shootWasPressed = fire;
            input.shootWasReleased = wasShooting && !fire;
            wasShooting = fire;

            // Navigation can ask for a jump at a climb point independently of Think.
            if (navigation.ClimbJumpNow(transform.position))
            {
                pendingJump = true;
            }

            bool blocked = false;
            // If a full jump would reach the ceiling, the jump is kept only when a short one
            // clears it, and is then a tap with no hold; otherwise it is dropped.
            if (pendingJump
                && BotMath.JumpWouldHitCeiling(transform.position.y, BotMath.JumpApexEstimate, BotMath.CeilingMargin))
            {
                blocked = true;
                pendingJump = !BotMath.JumpWouldHitCeiling(transform.position.y, BotMath.ShortJumpApexEstimate, BotMath.CeilingMargin);
            }

            // A held jump is let go once the projected rise from the current vertical speed would
            // bring the bot within the ceiling margin.
            if (jumpHoldTimer > 0f && BotMath.ShouldReleaseJump(
                transform.position.y, lastVerticalSpeed, CeilingGravityEstimate, BotMath.CeilingMargin))
            {
                jumpHoldTimer = 0f;
            }

            if (pendingJump)
            {
                input.jumpWasPressed = true;
                jumpHoldTimer = blocked ? 0f : JumpHoldSeconds;
                pendingJump = false;
            }

            if (jumpHoldTimer > 0f)
            {
                input.jumpIsPressed = true;
                jumpHoldTimer -= Time.deltaTime;
            }

            // A block request lives for one frame: it is cleared whether or not it was sent, so a
            // silenced frame loses it.
            if (pendingBlock && !input.silencedInput)
            {
                input.shieldWasPressed = true;
            }

            pendingBlock = false;
        }

        /// <summary>
        /// Control needs the bot near the arena, playing, alive, not stunned, and input not locked
        /// by the game.
        /// </summary>
        private bool CanAct()
        {
            Vector2 position = transform.position;
            return Mathf.Abs(position.x) < BotMath.ArenaHalfWidth + ArenaMargin
                && Mathf.Abs(position.y) < BotMath.ArenaHalfHeight + ArenaMargin
                && data.isPlaying
                && !data.dead
                && !data.isStunned
                && !data.input.stunnedInput
                && !GameManager.lockInput;
        }

        /// <summary>
        /// Aiming runs first because the loadout and stalemate steps read its bullet speed and
        /// clear-shot state; obstacle firing comes after movement so it can use the chosen
        /// direction and override the aim.
        /// </summary>
        private void Think(BotSettings settings)
        {
            Vector2 myPosition = transform.position;
            Player target = FindTarget(myPosition);
            if (target == null)
            {
                moveDirection = Vector2.zero;
                shooting = false;
                return;
            }

            Vector2 toTarget = target.data.playerVel.position - myPosition;
            bool canSee = PlayerManager.instance.CanSeePlayer(myPosition, target).canSee;

            aimDirection = aiming.Aim(myPosition, target, settings.AimErrorDegrees);
            // Shooting needs a clear shot and a ShootChance roll each think; a clear shot that is
            // neither banked nor homing also counts as sight of the target.
            shooting = aiming.HasClearShot && UnityEngine.Random.value < settings.ShootChance;
            canSee |= aiming.HasClearShot && !aiming.LastBankShot && !aiming.LastHomingShot;

            // Loadout adjusts the preferred distance first, and the stalemate step then adjusts
            // that result.
            settings = AdaptToLoadout(settings);
            settings = BreakStalemate(settings, ref canSee);

            float reload = loadout.ReloadRemaining();
            // Hiding needs over 0.5 s of reload left, a target within 30 units, and either no
            // sight of it or cover already held, so a bot in cover keeps hiding even once it sees;
            // the NoHide experiment turns it off for variant B bots.
            bool hide = !IsDisabled(BotExperiment.NoHide) && reload > MinReloadToHide && (!canSee || cover.Current != null) && toTarget.magnitude < HideFromDistance;
            (int horizontal, bool jump) = hide
                ? Hide(myPosition, toTarget, target, settings)
                : navigation.Decide(myPosition, toTarget, canSee, settings);
            // Leaving hide mode drops the held cover, so the next hide searches afresh.
            if (!hide)
            {
                cover.Clear();
            }

            moveDirection = new Vector2(horizontal, 0f);
            pendingJump |= jump;

            if (!IsDisabled(BotExperiment.NoBreakObstacles))
            {
                // Obstacles are fired at only when there is no clear shot and the gun is loaded.
                HandleObstacleAhead(myPosition, horizontal, canShoot: !aiming.HasClearShot && reload <= 0f);

                // A navigation break target takes over aim and firing unless a direct clear shot
                // exists, overriding any obstacle aim set just above.
                if (!(aiming.HasClearShot && !aiming.LastBankShot)
                    && navigation.BreakTarget is Vector2 breakTarget
                    && reload <= 0f)
                {
                    aimDirection = (breakTarget - myPosition).normalized;
                    shooting = true;
                }
            }

            UpdateBlock(myPosition, settings);
            // Close-range block needs close-range effects, sight, distance under 4, the 2.5 s
            // interval passed, no block already requested, a BlockChance roll and the block off
            // cooldown.
            if (closeRangeEffects > 0 && !IsDisabled(BotExperiment.NoCloseBlock) && canSee && toTarget.magnitude < CloseBlockDistance
                && Time.time >= nextCloseBlockAt && !pendingBlock
                && UnityEngine.Random.value < settings.BlockChance
                && data.block != null && !data.block.IsOnCD())
            {
                pendingBlock = true;
                nextCloseBlockAt = Time.time + CloseBlockInterval;
            }

            LastCanSee = canSee;
            LastClearShot = aiming.HasClearShot;
            TrackRouteLoop(myPosition, toTarget);

            // One debug line every 3 s of play.
            if (Time.time >= nextDebugLogAt)
            {
                nextDebugLogAt = Time.time + DebugLogInterval;
                string decision =
                    $"Bot {data.player.playerID}: pos={myPosition:F1} toTarget={toTarget:F1} " +
                    $"canSee={canSee} clearShot={aiming.HasClearShot} " +
                    $"bullet(speed={aiming.LastBulletSpeed:F0}, g={aiming.LastBulletGravity:F0}) bank={aiming.LastBankShot} homing={aiming.LastHomingShot} " +
                    $"move={horizontal} path={navigation.LastPathLength} grounded={data.isGrounded} wall={data.isWallGrab} " +
                    $"dist={settings.PreferredDistance:F0} close={closeRangeEffects} reload={reload:F1} hide={hide} cover={cover.Current?.ToString("F1") ?? "-"}";
                BotLog.Write(decision);
            }
        }

        // Logs when the bot keeps circling without a clear shot at a distant target.
        private void TrackRouteLoop(Vector2 myPosition, Vector2 toTarget)
        {
            // Loop tracking applies only while there is no clear shot and the target is at least
            // 10 units away; otherwise the samples are discarded.
            if (aiming.HasClearShot || toTarget.magnitude < LoopMinTargetDistance)
            {
                loopDetector.Clear();
                return;
            }

            if (Time.time < nextLoopSampleAt)
            {
                return;
            }

            // Samples are taken at most every 0.5 s; after a loop is logged the samples are
            // cleared, so it is reported again only once new samples show it.
            nextLoopSampleAt = Time.time + LoopSampleSeconds;
            loopDetector.Add(Time.time, myPosition.x, myPosition.y);
            if (loopDetector.IsLooping(Time.time))
            {
                BotLog.Write($"ROUTE_LOOP bot={data.player.playerID} pos={myPosition:F1} toTarget={toTarget:F1} {navigation.DescribePlan()}");
                loopDetector.Clear();
            }
        }

        /// <summary>
        /// Keeps the clear-shot clocks, switches approach mode, logs changes of stalemate reason,
        /// and returns settings whose preferred distance Stalemate.PreferredDistance derives from
        /// the time since the last damage.
        /// </summary>
        private BotSettings BreakStalemate(BotSettings settings, ref bool canSee)
        {
            float now = Time.time;
            if (aiming.HasClearShot)
            {
                lastClearShotAt = now;
                clearShotSince = clearShotSince ?? now;
            }
            else
            {
                clearShotSince = null;
            }

            // Approach is entered when Stalemate.ShouldApproach says so for the current sight and
            // time since a clear shot, and left only after a clear shot has lasted 0.5 s, so a
            // one-think glimpse does not end it.
            if (Stalemate.ShouldApproach(canSee, now - lastClearShotAt))
            {
                approaching = true;
            }
            else if (approaching && clearShotSince is float since && now - since >= 0.5f)
            {
                approaching = false;
            }

            // Reason is noPath while a route override is set; otherwise, while approaching, quiet
            // if no damage for over 5 s, else noShot; null means no stalemate. Approaching with
            // the last damage 8 s ago gives quiet.
            const float AssistQuiet = 5f;
            float quiet = now - DamageTracker.LastDamageAt;
            string reason = routeOverride != null
                ? "noPath"
                : approaching
                    ? quiet > AssistQuiet ? "quiet" : "noShot"
                    : null;
            if (reason != stalemateReason)
            {
                Vector2 at = transform.position;
                string cause = reason != null ? $"enter={reason}" : $"exit={stalemateReason}";
                BotLog.Write(FormattableString.Invariant(
                    $"STALEMATE bot={data.player.playerID} {cause} quiet={quiet:F0} pos=({at.x:F1},{at.y:F1})"));
                stalemateReason = reason;
            }

            float distance = Stalemate.PreferredDistance(settings.PreferredDistance, quiet);

            if (!approaching)
            {
                return Mathf.Approximately(distance, settings.PreferredDistance)
                    ? settings
                    : settings.WithPreferredDistance(distance);
            }

            // While approaching, canSee is cleared for the rest of Think, which feeds hiding,
            // navigation and the close block.
            canSee = false;
            return Mathf.Approximately(distance, settings.PreferredDistance)
                ? settings
                : settings.WithPreferredDistance(distance);
        }

        /// <summary>
        /// Preferred distance comes from BotMath.PreferredDistance, given the gun's bullet range
        /// and the cached close-range count; the same settings come back when the distance is
        /// unchanged.
        /// </summary>
        private BotSettings AdaptToLoadout(BotSettings settings)
        {
            if (IsDisabled(BotExperiment.NoLoadoutDistance))
            {
                return settings;
            }

            if (Time.time >= loadoutRefreshAt)
            {
                loadoutRefreshAt = Time.time + LoadoutRefreshSeconds;
                closeRangeEffects = loadout.CloseRangeEffects;
            }

            float distance = BotMath.PreferredDistance(
                settings.PreferredDistance,
                loadout.BulletRange(aiming.LastBulletSpeed),
                closeRangeEffects);

            return Mathf.Approximately(distance, settings.PreferredDistance)
                ? settings
                : settings.WithPreferredDistance(distance);
        }

        // Falls back to the ordinary approach at the retreat distance when there is no cover it can reach.
        private (int Horizontal, bool Jump) Hide(
            Vector2 myPosition,
            Vector2 toTarget,
            Player target,
            BotSettings settings)
        {
            if (cover.Find(myPosition, target) is Vector2 point)
            {
                (int horizontal, bool jump) = navigation.MoveTo(myPosition, point - myPosition);
                // A cover path is used if navigation moves or jumps toward it, or the bot is
                // already within 1 unit; otherwise the fallback below applies.
                if (horizontal != 0 || jump || Vector2.Distance(point, myPosition) < 1f)
                {
                    return (horizontal, jump);
                }
            }

            // With no cover, or none that navigation reaches, the bot moves as if the target were
            // seen, at the 30-unit retreat distance.
            return navigation.Decide(myPosition, toTarget, canSee: true, settings.WithPreferredDistance(RetreatDistance));
        }

        private void HandleObstacleAhead(Vector2 myPosition, int horizontal, bool canShoot)
        {
            // The probe looks along the move direction, or along the aim when standing still.
            Vector2 ahead = horizontal != 0 ? new Vector2(horizontal, 0f) : aimDirection;
            ObstacleKind kind = Destructibles.FindAhead(myPosition, ahead, BreakableProbeDistance, out Vector2 hit);
            if (kind == ObstacleKind.None)
            {
                return;
            }

            // A movable box this close is jumped over.
            if (kind == ObstacleKind.Movable && horizontal != 0
                && (hit - myPosition).magnitude < MovableJumpDistance
                && (data.isGrounded || data.isWallGrab))
            {
                pendingJump = true;
            }

            if (!canShoot)
            {
                return;
            }

            // Hits within 1 unit of the last one count as the same obstacle. The same crate hit on
            // seven thinks in a row is fired at on the first six only; a hit elsewhere resets the
            // count to one.
            bool sameTarget = (hit - obstaclePoint).sqrMagnitude < 1f;
            obstacleShots = sameTarget ? obstacleShots + 1 : 1;
            obstaclePoint = hit;

            if (obstacleShots <= MaxShotsPerObstacle)
            {
                aimDirection = (hit - myPosition).normalized;
                shooting = true;
            }
        }

        /// <summary>
        /// IsDisabled turns a feature off only when it is the selected experiment and this player
        /// is in variant B for the current match.
        /// </summary>
        private bool IsVariantB => DeathCause.IsVariantB(data.player.playerID, DamageTracker.MatchIndex);

        private bool IsDisabled(BotExperiment feature) =>
            Plugin.Experiment.Value == feature && IsVariantB;

        private string Variant => Plugin.Experiment.Value == BotExperiment.Off ? "-" : IsVariantB ? "B" : "A";

        /// <summary>
        /// Edge-triggered: logs only on the frame dead turns true.
        /// </summary>
        private void ReportDeath()
        {
            bool dead = data.dead;
            if (dead && !wasDead)
            {
                BotLog.Write(DescribeDeath());
            }

            wasDead = dead;
        }

        private string DescribeDeath()
        {
            int playerId = data.player.playerID;
            string cause = "unknown";
            string killer = "-";
            string weapon = "-";
            if (DamageTracker.TryGetLastHit(playerId, out DamageTracker.Hit hit))
            {
                cause = hit.Cause.ToString().ToLowerInvariant();
                killer = hit.SourceId >= 0 ? hit.SourceId.ToString() : "-";
                weapon = hit.Weapon;
            }

            Vector2 at = transform.position;
            // stuck2s is true if navigation reported being stuck within the 2 s before death.
            bool stuck = Time.time - navigation.LastStuckAt <= StuckBeforeDeathSeconds;

            float aliveSeconds = Time.time - aliveSince;
            // Invariant culture keeps the decimal point fixed in the result line.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"RESULT died bot={playerId} variant={Variant} experiment={Plugin.Experiment.Value} match={DamageTracker.MatchIndex} map={NavMap.CurrentMapName()} " +
                $"t={Time.time:F0} cause={cause} killer={killer} weapon={weapon} life={aliveSeconds:F1} stuck2s={stuck} pos=({at.x:F1},{at.y:F1})");
        }

        private Player FindTarget(Vector2 myPosition)
        {
            Player me = data.player;
            // Alive players on other teams, nearest first by squared distance.
            List<Player> enemies = PlayerManager.instance.players
                .Where(p => p != null && p != me && p.teamID != me.teamID && p.data != null && !p.data.dead)
                .OrderBy(p => ((Vector2)p.transform.position - myPosition).sqrMagnitude)
                .ToList();
            Player nearest = enemies.FirstOrDefault();
            if (nearest == null)
            {
                return null;
            }
            // An override that died or left drops out, falling back to the nearest enemy.
            if (routeOverride != null && !enemies.Contains(routeOverride))
            {
                routeOverride = null;
            }

            // Reachability against the nearest enemy rather than the override itself.
            if (Time.time >= nextRouteCheckAt)
            {
                nextRouteCheckAt = Time.time + RouteCheckInterval;
                UpdateRouteOverride(myPosition, nearest, enemies);
            }

            return routeOverride ?? nearest;
        }

        /// <summary>
        /// After 3 s without a route or clear shot to the nearest enemy, picks the nearest other
        /// enemy with a route, keeping an override that is still reachable. With checks 2 s apart,
        /// the first failing check starts the clock, the next one waits, and the one after may
        /// switch; the pick can be null, which targets the nearest again.
        /// </summary>
        private void UpdateRouteOverride(Vector2 myPosition, Player nearest, List<Player> enemies)
        {
            // A clear shot settles it.
            if (aiming.HasClearShot || navigation.HasRouteTo(myPosition, nearest.transform.position))
            {
                noRouteSince = null;
                routeOverride = null;
                return;
            }

            noRouteSince ??= Time.time;
            if (Time.time - noRouteSince.Value < 3f
                || (routeOverride != null && navigation.HasRouteTo(myPosition, routeOverride.transform.position)))
            {
                return;
            }

            routeOverride = enemies.Skip(1)
                .FirstOrDefault(p => navigation.HasRouteTo(myPosition, p.transform.position));
        }

        // Blocks the first enemy bullet found to be on course for the bot.
        private void UpdateBlock(Vector2 myPosition, BotSettings settings)
        {
            if (data.block == null || data.block.IsOnCD())
            {
                return;
            }

            // The window adds one think interval because the next check comes a think later; with
            // 0.2 s it is 0.5 s.
            float threatWindow = BlockReactionWindow + settings.ThinkInterval;

            foreach (ProjectileHit bullet in BulletCache.Get())
            {
                if (bullet == null || bullet.ownPlayer == null || bullet.ownPlayer.teamID == data.player.teamID)
                {
                    continue;
                }

                MoveTransform move = bullet.GetComponent<MoveTransform>();
                if (move == null)
                {
                    continue;
                }

                Vector2 toMe = myPosition - (Vector2)bullet.transform.position;
                Vector2 velocity = move.velocity;
                float radius = bullet.GetComponentInChildren<Homing>() != null ? HomingBulletHitRadius : BulletHitRadius;

                // The first threatening bullet settles it: one BlockChance roll, and no further
                // bullets are checked either way.
                if (BotMath.IsIncomingThreat(toMe.x, toMe.y, velocity.x, velocity.y, radius, threatWindow))
                {
                    if (UnityEngine.Random.value < settings.BlockChance)
                    {
                        pendingBlock = true;
                    }

                    return;
                }
            }
        }

        private void DisableVanillaAi()
        {
            // Includes inactive children, and matches by type name alone, so these types need not
            // be referenced.
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && VanillaAiTypes.Contains(behaviour.GetType().Name))
                {
                    behaviour.enabled = false;
                }
            }

            PlayerAPI api = GetComponent<PlayerAPI>();
            if (api != null)
            {
                api.enabled = false;
            }
        }
    }
}
