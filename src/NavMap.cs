using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RoundsBots.Logic;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RoundsBots;

/// <summary>
/// 1×1 grid over the scene in world coordinates (y+ up). The grid is rebuilt when the map changes,
/// every 10s on a static map, every 2s when destructible or movable bodies are present and every
/// second when the map has moving parts. Edge penalties learned from failed moves are kept per map
/// and applied to every rebuilt grid.
/// </summary>
internal static class NavMap
{
    public const float CellSize = 1f;
    /// <summary>
    /// Passed to NavGrid.
    /// </summary>
    private const int PlayerClearance = 1;
    private const float RebuildInterval = 10f;
    private const float MovableRebuildInterval = 2f;
    private const float MovingPartsRebuildInterval = 1f;
    private static bool hasMovingParts; // recomputed each Build

    private static Type mapAnimationType;
    private static bool mapAnimationTypeLooked;
    /// <summary>
    /// Invalidate ignores requests arriving sooner than this after a build.
    /// </summary>
    private const float MinRebuildGap = 1f;

    // Horizontal extent is fitted to the loaded map by FitWidthToMap; it always covers at least
    // -MinHalfWidth..MinHalfWidth and never more than -MaxHalfWidth..MaxHalfWidth.
        private const float MinHalfWidth = 40f;
        private const float MaxHalfWidth = 80f;
        private const float BoundsMargin = 3f;
        /// <summary>
        /// The vertical extent is fixed: 40 rows from y = -20 up to y = 20.
        /// </summary>
        private const float OriginY = -20f;
        private const int Height = 40;

    /// <summary>
    /// OriginX and Width are reset by every Build, and ToCell, ToWorld and IsInside use the current
    /// values, so a cell taken before a rebuild may point elsewhere afterwards.
    /// </summary>
    private static float OriginX = -40f;
    private static int Width = 80;

    // Probe slightly inside the cell so standing exactly on a boundary does not overlap neighbours.
    private static readonly Vector2 ProbeSize = new(0.9f, 0.9f);
    /// <summary>
    /// Overlap and raycast queries return at most 16 colliders; any beyond that are not seen.
    /// </summary>
    private static readonly Collider2D[] Buffer = new Collider2D[16];
    private static readonly RaycastHit2D[] RayBuffer = new RaycastHit2D[16];
    /// <summary>
    /// Small box that tests only a cell's centre.
    /// </summary>
    private static readonly Vector2 PointProbe = new(0.15f, 0.15f);

    private static NavGrid grid;
    private static float builtAt = float.NegativeInfinity;
    private static MapWrapper builtFor;
    private static MapWrapper dumpedFor;
    private static bool hasMovables;

    /// <summary>
    /// Kept across rebuilds, one map at a time.
    /// </summary>
    private static bool[,] boxMemory;
    private static MapWrapper boxMemoryFor;

    /// <summary>Counts points started; an attempt from an older point knows its route is stale.</summary>
    public static int Generation { get; private set; }

    public static void ReportFailure(int fromX, int fromY, int toX, int toY, string move)
    {
        var learning = LearningForCurrentMap();
        // One failure can yield several edges. The learning is stored even for edges outside the
        // grid, and the live grid is changed only where both ends are inside.
        foreach (var edge in learning.RecordFailure(fromX, fromY, toX, toY))
            if (IsInside(edge.FX, edge.FY) && IsInside(edge.TX, edge.TY))
                grid?.SetPenalty(edge.FX, edge.FY, edge.TX, edge.TY, learning.PenaltyOf(edge.FX, edge.FY, edge.TX, edge.TY));

        BotLog.Write($"LEARN fail {move} ({fromX},{fromY})->({toX},{toY}) penalty={learning.PenaltyOf(fromX, fromY, toX, toY):0.#} edges={learning.Count}");
    }

    // A blocked move penalises only the edge itself, and only when the learning accepts it.
    public static void ReportBlocked(int fromX, int fromY, int toX, int toY, string move)
    {
        var learning = LearningForCurrentMap();
        if (learning.RecordBlocked(fromX, fromY, toX, toY) && IsInside(fromX, fromY) && IsInside(toX, toY))
        {
            grid?.SetPenalty(fromX, fromY, toX, toY, learning.PenaltyOf(fromX, fromY, toX, toY));
        }
        BotLog.Write($"LEARN fail {move} ({fromX},{fromY})->({toX},{toY}) penalty={learning.PenaltyOf(fromX, fromY, toX, toY):0.#} edges={learning.Count}");
    }

    /// <summary>The move gave up without succeeding on this edge.</summary>
    public static void ReportTimeout(int fromX, int fromY, int toX, int toY, string move)
    {
        var learning = LearningForCurrentMap();
        foreach (var edge in learning.RecordTimeout(fromX, fromY, toX, toY))
            if (IsInside(edge.FX, edge.FY) && IsInside(edge.TX, edge.TY))
                grid?.SetPenalty(edge.FX, edge.FY, edge.TX, edge.TY, learning.PenaltyOf(edge.FX, edge.FY, edge.TX, edge.TY));

        BotLog.Write($"LEARN timeout {move} ({fromX},{fromY})->({toX},{toY}) penalty={learning.PenaltyOf(fromX, fromY, toX, toY):0.#}");
    }

    public static void ReportSuccess(int fromX, int fromY, int toX, int toY)
    {
        // Looks the map up without creating an entry, so a success on a map with no recorded
        // failure does nothing.
        if (Learned.TryGetValue(CurrentMapName() ?? "unknown", out var learning)
            && learning.RecordSuccess(fromX, fromY, toX, toY))
        {
            grid?.SetPenalty(fromX, fromY, toX, toY, 0f);
            BotLog.Write($"LEARN ok ({fromX},{fromY})->({toX},{toY}) penalty cleared");
        }
    }

    /// <summary>Called at the start of each point: advances Generation, decays every learned
    /// penalty and forces a grid rebuild.</summary>
    public static IEnumerator OnPointStart()
    {
        Generation++;
        // Penalties decay for every map seen, not just the current one.
        foreach (var memory in Learned.Values)
            memory.Decay();
        // Clearing the grid rebuilds it on the next Get, whatever the interval.
        grid = null; // force a rebuild on the next request
        yield break;
    }

    private static EdgeLearning LearningForCurrentMap()
    {
        // Every map without a name shares the single "unknown" entry.
        string map = CurrentMapName() ?? "unknown";
        if (!Learned.TryGetValue(map, out var memory))
        {
            memory = new EdgeLearning();
            Learned[map] = memory;
        }
        return memory;
    }

    private static readonly Dictionary<string, EdgeLearning> Learned = new();

    private static bool IsInside(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    private static void ApplyLearned(NavGrid built)
    {
        if (!Learned.TryGetValue(CurrentMapName() ?? "unknown", out var memory))
            return;
        foreach (var edge in memory.All)
        {
            var (fx, fy, tx, ty) = edge.Key;
            if (IsInside(fx, fy) && IsInside(tx, ty))
                built.SetPenalty(fx, fy, tx, ty, edge.Value);
        }
    }

    // Remembers every cell that held a destructible body on the current map, so it is still
    // known after the body is gone.
    private static bool[,] RememberBoxes(bool[,] breakables)
    {
        var current = MapManager.instance != null ? MapManager.instance.currentMap : null;
        // A new map or a changed grid size drops the memory, because old indices would no longer
        // match cells.
        if (current != boxMemoryFor || boxMemory == null || boxMemory.GetLength(0) != Width || boxMemory.GetLength(1) != Height)
        {
            boxMemoryFor = current;
            boxMemory = null;
        }
        if (breakables != null)
        {
            // Allocated only once a build finds a destructible body; until then this returns null.
            boxMemory ??= new bool[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    boxMemory[x, y] |= breakables[x, y];
        }
        return boxMemory;
    }

    public static NavGrid Get()
    {
        float now = Time.time;
        var current = MapManager.instance != null ? MapManager.instance.currentMap : null;
        // The interval comes from flags set by the previous build.
        float interval = hasMovingParts ? MovingPartsRebuildInterval
            : hasMovables ? MovableRebuildInterval : RebuildInterval;
        if (grid == null || now - builtAt >= interval || now < builtAt || current != builtFor)
        {
            builtFor = current;
            grid = Build();
            builtAt = now;
        }
        return grid;
    }

    // Drops the grid, but never more often than MinRebuildGap after the last build.
    public static void Invalidate()
    {
        // A call inside the gap does nothing; the current grid stays until the next interval.
        if (Time.time - builtAt >= MinRebuildGap)
            grid = null;
    }

    /// <summary>
    /// No bounds check: with OriginX -40, x = 3.7 gives column 43, and points outside the grid give
    /// out-of-range cells.
    /// </summary>
    public static (int x, int y) ToCell(Vector2 world) =>
        (Mathf.FloorToInt((world.x - OriginX) / CellSize), Mathf.FloorToInt((world.y - OriginY) / CellSize));

    /// <summary>
    /// Cell centre: (43, 0) -&gt; (3.5, -19.5) with OriginX -40.
    /// </summary>
    public static Vector2 ToWorld(int x, int y) =>
        new(OriginX + (x + 0.5f) * CellSize, OriginY + (y + 0.5f) * CellSize);

    /// <summary>
    /// Example: colliders from -55 to 30 give left -58 and right 40 (the minimum), so Width is 98.
    /// Neither edge passes ±80, so Width never exceeds 160.
    /// </summary>
    private static void FitWidthToMap()
    {
        float left = -MinHalfWidth;
        float right = MinHalfWidth;

        var map = MapManager.instance != null && MapManager.instance.currentMap != null
            ? MapManager.instance.currentMap.Map
            : null;
        if (map != null)
        {
            foreach (var collider in map.GetComponentsInChildren<Collider2D>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger)
                    continue;
                left = Mathf.Min(left, collider.bounds.min.x - BoundsMargin);
                right = Mathf.Max(right, collider.bounds.max.x + BoundsMargin);
            }
        }

        left = Mathf.Max(-MaxHalfWidth, Mathf.Floor(left));
        right = Mathf.Min(MaxHalfWidth, Mathf.Ceil(right));
        OriginX = left;
        // At least one column, so the grid is never empty.
        Width = Mathf.Max(1, Mathf.RoundToInt((right - left) / CellSize));
    }

    /// <summary>
    /// The smallest jump count among bots, so routes suit every bot. It is 1 when there are no bots
    /// and never below 1.
    /// </summary>
    private static int MinBotJumps()
    {
        int jumps = int.MaxValue;
        foreach (var player in PlayerManager.instance.players)
        {
            if (player == null || player.GetComponent<BotBrain>() == null || player.data == null)
                continue;
            jumps = Mathf.Min(jumps, player.data.jumps);
        }
        return jumps == int.MaxValue ? 1 : Mathf.Max(1, jumps);
    }

    private static NavGrid Build()
    {
        var solidMask = PlayerManager.instance.canSeePlayerMask;
        FitWidthToMap();
        var solid = new bool[Width, Height];

        // Per-cell mark for the debug dump: S hazard, D destructible, M movable.
        var marks = new char[Width, Height];
        bool anyMovables = false;
        int openedGaps = 0;
        // Plain static solid cells: the only ones that may be opened as a narrow gap.
        var squeezable = new bool[Width, Height];

        for (int x = 0; x < Width; x++)
            for (int y = 0; y < Height; y++)
            {
                var world = ToWorld(x, y);
                // Hazards count as solid but never as squeezable, so a gap is never opened through
                // one.
                bool hazard = HazardCache.IsDangerous(world, -1f);
                solid[x, y] = IsSolidAt(world, solidMask, out bool breakable, out bool movable) || hazard;
                squeezable[x, y] = solid[x, y] && !hazard && !breakable && !movable;
                marks[x, y] = hazard ? 'S' : breakable ? 'D' : movable ? 'M' : '\0';

                anyMovables |= movable || breakable;
            }

        // Snapshot the walls before opening player-size squeezes.
        var walls = (bool[,])solid.Clone();

        for (int x = 1; x < Width - 1; x++)
            for (int y = 1; y < Height - 1; y++)
                if (squeezable[x, y])
                {
                    var center = ToWorld(x, y);
                    // A gap needs walls on both sides along one axis, a free centre, and free
                    // distances that pass IsPassageGap.
                    bool squeezeX = walls[x - 1, y] && walls[x + 1, y]
                        && IsNarrowPassage(center, solidMask, Vector2.right);
                    bool squeezeY = walls[x, y - 1] && walls[x, y + 1]
                        && IsNarrowPassage(center, solidMask, Vector2.up);
                    if (squeezeX || squeezeY)
                    {
                        solid[x, y] = false;
                        openedGaps++;
                    }
                }

        hasMovables = anyMovables;
        if (openedGaps > 0)
            Plugin.Log.LogInfo($"Nav grid: opened {openedGaps} narrow gap cells");

        hasMovingParts = HasMovingParts();

        bool[,] breakables = null;
        // Breakables are tracked only when the build found a destructible or movable body;
        // otherwise NavGrid receives null.
        if (anyMovables)
        {
            breakables = new bool[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    breakables[x, y] = solid[x, y] && marks[x, y] == 'D';
        }

        var built = new NavGrid(solid, PlayerClearance, MinBotJumps(), breakables, RememberBoxes(breakables));
        // Learned penalties are applied after construction so they carry over into every rebuilt
        // grid.
        ApplyLearned(built);

        var map = MapManager.instance != null ? MapManager.instance.currentMap : null;
        // The dump runs once per map object, not on every rebuild.
        if (map != dumpedFor)
        {
            dumpedFor = map;
            DumpForDebugging(built, marks);
        }
        return built;
    }

    /// <summary>Name of the loaded map: the level source's file name, else the scene name.</summary>
    public static string CurrentMapName()
    {
        var maps = MapManager.instance;
        if (maps == null || maps.currentMap == null)
            return null;
        var levels = maps.levels;
        int index = maps.currentLevelID;
        // An index outside the level list or an empty source falls back to the scene name.
        string source = levels != null && index >= 0 && index < levels.Length ? levels[index] : null;
        return !string.IsNullOrEmpty(source)
            ? Path.GetFileNameWithoutExtension(source)
            : maps.currentMap.Scene.name;
    }

    /// <summary>
    /// True when the scene holds a kinematic body that is not part of a player, projectile or
    /// spawned attack, or an animated map object.
    /// </summary>
    private static bool HasMovingParts()
    {
        // Scans the whole scene on every Build. Only kinematic bodies count.
        foreach (var body in UnityEngine.Object.FindObjectsOfType<Rigidbody2D>())
        {
            var root = body.transform.root;
            if (body.bodyType != RigidbodyType2D.Kinematic)
                continue;
            if (root.GetComponent<Player>() != null
                || root.GetComponent<ProjectileHit>() != null
                || root.GetComponent<SpawnedAttack>() != null)
                continue;
            return true;
        }

        // Animated map objects are looked up by type name, so maps without that extension cost nothing.
        if (!mapAnimationTypeLooked)
        {
            mapAnimationTypeLooked = true;
            // The lookup runs once per session; a null result is kept and not retried.
            mapAnimationType = HarmonyLib.AccessTools.TypeByName("MapsExt.MapObjectAnimation");
        }
        return mapAnimationType != null
            && UnityEngine.Object.FindObjectOfType(mapAnimationType) != null;
    }

    /// <summary>A solid cell whose centre is free and whose free distances along the axis
    /// form a player-size gap.</summary>
    private static bool IsNarrowPassage(Vector2 center, LayerMask mask, Vector2 axis)
    {
        if (IsSolidAt(center, mask, out _, out _, PointProbe))
            return false; // not a real gap: the centre itself is solid

        float forward = FreeDistance(center, axis, mask);
        float back = FreeDistance(center, -axis, mask);
        return BotMath.IsPassageGap(forward, back);
    }

    /// <summary>Free distance along one direction, capped at 2.6.</summary>
    private static float FreeDistance(Vector2 from, Vector2 direction, LayerMask mask)
    {
        const float end = BotMath.MaxPassageGap;
        float nearest = end;
        // Returns 2.6 when nothing blocking is hit. Triggers and player, projectile and attack
        // colliders do not shorten the distance.
        int count = Physics2D.RaycastNonAlloc(from, direction, RayBuffer, end, mask);
        for (int index = 0; index < count; index++)
        {
            var hit = RayBuffer[index];
            if (IsBlocking(hit.collider) && hit.distance < nearest)
                nearest = hit.distance;
        }
        return nearest;
    }

    private static bool IsBlocking(Collider2D collider)
    {
        if (collider == null || collider.isTrigger)
            return false;
        var root = collider.transform.root;
        return root.GetComponent<Player>() == null
            && root.GetComponent<SpawnedAttack>() == null
            && root.GetComponent<ProjectileHit>() == null;
    }

    private static bool IsSolidAt(Vector2 center, LayerMask mask, out bool breakable, out bool movable)
        => IsSolidAt(center, mask, out breakable, out movable, ProbeSize);

    private static bool IsSolidAt(Vector2 center, LayerMask mask, out bool breakable, out bool movable, Vector2 size)
    {
        breakable = false;
        movable = false;
        int count = Physics2D.OverlapBoxNonAlloc(center, size, 0f, Buffer, mask);
        for (int i = 0; i < count; i++)
        {
            var collider = Buffer[i];
            if (collider == null || collider.isTrigger)
                continue;
            // The first qualifying collider decides. A plain wall listed before a destructible
            // body returns with both flags false.
            if (Destructibles.IsDestructible(collider))
            {
                breakable = true;
                return true;
            }
            if (Destructibles.IsMovable(collider))
            {
                movable = true;
                return true;
            }
            var root = collider.transform.root;
            if (root.GetComponent<Player>() != null
                || root.GetComponent<SpawnedAttack>() != null
                || root.GetComponent<ProjectileHit>() != null)
                continue;
            return true;
        }
        return false;
    }

    private static void DumpForDebugging(NavGrid built, char[,] marks)
    {
        try
        {
            var players = PlayerManager.instance.players;
            string map = CurrentMapName() ?? "unknown";
            var sb = new StringBuilder();
            sb.AppendLine($"map={map} standable={built.StandableCount} time={Time.time:F1} origin=({OriginX},{OriginY}) cell={CellSize}");
            sb.AppendLine("legend: # solid, _ standable, D destructible, M movable box/ball, S saw/hazard, . air, digit bot, H human");
            // Rows are written from the top so the text reads with y+ up.
            for (int y = Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < Width; x++)
                {
                    // A mark overrides the grid state, and a player marker overrides both. A bot
                    // shows the last digit of its playerID.
                    char c = marks[x, y] != '\0' ? marks[x, y] : built.IsSolid(x, y) ? '#' : built.IsStandable(x, y) ? '_' : '.';
                    foreach (var player in players)
                    {
                        if (player == null)
                            continue;
                        var cell = ToCell(player.transform.position);
                        if (cell.x == x && cell.y == y)
                            c = player.GetComponent<BotBrain>() != null ? (char)('0' + player.playerID % 10) : 'H';
                    }
                    sb.Append(c);
                }
                sb.AppendLine();
            }
            var folder = InputRecorder.Folder;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "navgrid_latest.txt"), sb.ToString());

            // One dump per map name, kept across sessions.
            var mapsDir = Path.Combine(folder, "maps");
            Directory.CreateDirectory(mapsDir);
            // Each invalid file-name character becomes '_', so "a:b" is saved as "a_b".
            string mapFile = string.Join("_", map.Split(Path.GetInvalidFileNameChars()));
            File.WriteAllText(Path.Combine(mapsDir, mapFile + ".txt"), sb.ToString());
        }
        catch (Exception e)
        {
            // A failed dump is only logged; the grid is still returned.
            Plugin.Log.LogWarning($"Nav grid dump failed: {e.Message}");
        }
    }
}
