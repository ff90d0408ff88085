using System;
using System.Collections.Generic;

namespace RoundsBots.Logic
{
    /// <summary>
    /// Route grid over 1×1 cells indexed [x, y], y = 0 the bottom row. A bot stands in a free cell
    /// above a solid one; the moves between such cells are worked out once, when the grid is
    /// built, and routes are a Dijkstra over them where each edge costs its move's cost plus its
    /// learned penalty. Pure: no Unity.
    /// </summary>
    public sealed class NavGrid
    {
        /// <summary>Rows one jump rises: the bots' normal reach.</summary>
        private const int RowsPerJump = 3;

        /// <summary>Columns a jump may cross.</summary>
        private const int JumpAcross = 5;

        /// <summary>The highest row, counted from the arena's bottom, that a bounce carries a bot to.</summary>
        private const int BounceRows = 20;

        /// <summary>Columns a bounce may drift from the column it fell down.</summary>
        private const int BounceAcross = 8;

        private readonly bool[,] solid;
        private readonly bool[,] standable;
        private readonly bool[,] breakables;
        private readonly bool[,] rememberedBoxes;
        private readonly int clearance;
        private readonly int jumpRise;

        /// <summary>
        /// The moves out of each cell a bot can stand in (or will, once a box is shot), by cell
        /// index.
        /// </summary>
        private readonly List<(int to, NavMove move, float cost)>[] moves;

        private readonly Dictionary<(int fx, int fy, int tx, int ty), float> penalties
            = new Dictionary<(int fx, int fy, int tx, int ty), float>();

        /// <summary>
        /// <paramref name="clearance"/> is how many free cells the player needs from its feet up;
        /// <paramref name="jumps"/> the bots' jump count; <paramref name="breakables"/> the solid
        /// cells that shooting clears, and <paramref name="rememberedBoxes"/> every cell that held
        /// a box on this map, so a box this build read as plain wall can still be broken. Either
        /// may be null.
        /// </summary>
        public NavGrid(bool[,] solid, int clearance, int jumps, bool[,] breakables, bool[,] rememberedBoxes)
        {
            this.solid = solid;
            this.clearance = clearance;
            this.breakables = breakables;
            this.rememberedBoxes = rememberedBoxes;
            // A route jump takes off and spends at most one air jump (BotNavigation), so more
            // jumps than two add no height.
            jumpRise = JumpUp * Math.Min(jumps, 2);

            standable = new bool[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 1; y < Height; y++)
                    if (solid[x, y - 1] && Clear(x, y))
                    {
                        standable[x, y] = true;
                        StandableCount++;
                    }

            moves = new List<(int, NavMove, float)>[Width * Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    if (standable[x, y] || IsBreakStand(x, y))
                        moves[Index(x, y)] = MovesFrom(x, y);
        }

        public int Width => solid.GetLength(0);

        public int Height => solid.GetLength(1);

        public int StandableCount { get; }

        /// <summary>Rows one jump rises. A route jump may rise this much for each of up to two jumps.</summary>
        public int JumpUp => RowsPerJump;

        /// <summary>Outside the grid is open.</summary>
        public bool IsSolid(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && solid[x, y];

        /// <summary>A cell with a solid one below and room for the player from it up.</summary>
        public bool IsStandable(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && standable[x, y];

        /// <summary>The standable cell nearest to (x, y), the lower one on a tie.</summary>
        public bool TryFindStandable(int x, int y, out int sx, out int sy)
        {
            sx = sy = -1;
            int best = int.MaxValue;
            for (int cy = 0; cy < Height; cy++)
                for (int cx = 0; cx < Width; cx++)
                {
                    int distance = (cx - x) * (cx - x) + (cy - y) * (cy - y);
                    if (distance < best && standable[cx, cy])
                    {
                        best = distance;
                        sx = cx;
                        sy = cy;
                    }
                }
            return best < int.MaxValue;
        }

        /// <summary>The learned penalty of the directed edge; 0 clears it.</summary>
        public void SetPenalty(int fx, int fy, int tx, int ty, float penalty)
        {
            if (penalty == 0f)
                penalties.Remove((fx, fy, tx, ty));
            else
                penalties[(fx, fy, tx, ty)] = penalty;
        }

        /// <summary>
        /// The cheapest route from (sx, sy) to (tx, ty): each step is a cell and the move into it.
        /// Empty when there is none, or when the bot already stands there.
        /// </summary>
        public List<NavStep> FindPath(int sx, int sy, int tx, int ty, bool allowBounce)
        {
            var steps = new List<NavStep>();
            if (!IsStandable(sx, sy) || !IsStandable(tx, ty))
                return steps;

            int start = Index(sx, sy), goal = Index(tx, ty);
            Search(start, goal, allowBounce, float.PositiveInfinity,
                out float[] cost, out int[] from, out NavMove[] into);
            if (float.IsPositiveInfinity(cost[goal]))
                return steps;
            for (int cell = goal; cell != start; cell = from[cell])
                steps.Add(new NavStep(cell % Width, cell / Width, into[cell]));
            steps.Reverse();
            return steps;
        }

        /// <summary>
        /// The standable cells that routes without a bounce reach within the budget, the start
        /// first and cheapest first.
        /// </summary>
        public List<(int x, int y, float cost)> ReachableWithin(int sx, int sy, float budget)
        {
            var reachable = new List<(int x, int y, float cost)>();
            if (!IsStandable(sx, sy))
                return reachable;

            foreach (int cell in Search(Index(sx, sy), -1, false, budget, out float[] cost, out _, out _))
                if (standable[cell % Width, cell / Width])
                    reachable.Add((cell % Width, cell / Width, cost[cell]));
            return reachable;
        }

        /// <summary>
        /// The column beside (sx, sy) whose bounce lands on (tx, ty), the target's side first; -1
        /// when none.
        /// </summary>
        public int FindBounceColumn(int sx, int sy, int tx, int ty)
        {
            int toward = tx < sx ? -1 : 1;
            if (Bounces(sy, sx + toward, tx, ty))
                return sx + toward;
            return Bounces(sy, sx - toward, tx, ty) ? sx - toward : -1;
        }

        /// <summary>
        /// The wall column beside (sx, sy) on the side of the climb's landing column, and that side.
        /// </summary>
        public bool TryGetClimbWall(int sx, int sy, int nextX, out int wallCell, out int wallDirection)
        {
            wallDirection = Math.Sign(nextX - sx);
            wallCell = sx + wallDirection;
            return wallDirection != 0 && IsSolid(wallCell, sy);
        }

        /// <summary>
        /// The lowest box in the player's room at (tx, ty) that the break from (sx, sy) has to shoot.
        /// </summary>
        public bool TryGetBreakCell(int sx, int sy, int tx, int ty, out int bx, out int by)
        {
            bx = tx;
            for (by = ty; by < ty + clearance; by++)
                if (IsBreakable(tx, by))
                    return true;
            bx = by = -1;
            return false;
        }

        /// <summary>What a move costs on top of the cells it covers across and up or down; a jump
        /// pays again for each column past the first, so a short hop and a walk beat a long leap.</summary>
        private static float MoveCost(NavMove move) => move switch
        {
            NavMove.Jump => 2f,
            NavMove.Fall => 1f,
            NavMove.Climb => 3f,
            NavMove.Break => 5f,
            NavMove.Bounce => 10f,
            _ => 0f
        };

        private int Index(int x, int y) => y * Width + x;

        /// <summary>Room for the player standing at row y: the clearance cells from y up are free.</summary>
        private bool Clear(int x, int y)
        {
            for (int row = y; row < y + clearance; row++)
                if (IsSolid(x, row))
                    return false;
            return true;
        }

        private bool ClearColumn(int x, int fromY, int toY)
        {
            for (int y = fromY; y <= toY; y++)
                if (!Clear(x, y))
                    return false;
            return true;
        }

        private bool ClearRow(int fromX, int toX, int y)
        {
            for (int x = Math.Min(fromX, toX); x <= Math.Max(fromX, toX); x++)
                if (!Clear(x, y))
                    return false;
            return true;
        }

        private bool IsBreakable(int x, int y)
            => IsSolid(x, y) && (breakables?[x, y] == true || rememberedBoxes?[x, y] == true);

        /// <summary>A cell above a solid one that is standable once the boxes in its room are shot.</summary>
        private bool IsBreakStand(int x, int y)
        {
            bool box = false;
            for (int row = y; row < y + clearance; row++)
            {
                if (IsBreakable(x, row))
                    box = true;
                else if (IsSolid(x, row))
                    return false;
            }
            return box && IsSolid(x, y - 1);
        }

        /// <summary>
        /// A bounce from row y down the column beside the start: open from the arena's bottom up
        /// to the start and the landing rows, then across the landing row onto a cell within the
        /// bounce's reach.
        /// </summary>
        private bool Bounces(int y, int column, int tx, int ty)
            => column >= 0 && column < Width
                && IsStandable(tx, ty) && ty <= BounceRows && Math.Abs(tx - column) <= BounceAcross
                && ClearColumn(column, 0, Math.Max(y, ty)) && ClearRow(column, tx, ty);

        /// <summary>
        /// A jump's arc: up its own column at least a row and no higher than the jump rises,
        /// across a row and down onto the landing, each cell with room for the player.
        /// </summary>
        private bool HasArc(int x, int y, int tx, int ty)
        {
            for (int top = y; top <= y + jumpRise; top++)
            {
                if (!Clear(x, top))
                    return false;
                if (top > y && top >= ty && ClearRow(x, tx, top) && ClearColumn(tx, ty, top))
                    return true;
            }
            return false;
        }

        private List<(int to, NavMove move, float cost)> MovesFrom(int x, int y)
        {
            var found = new List<(int to, NavMove move, float cost)>();
            void Add(int tx, int ty, NavMove move)
                => found.Add((Index(tx, ty), move, MoveCost(move) + Math.Abs(tx - x) + Math.Abs(ty - y)
                    + (move == NavMove.Jump ? Math.Abs(tx - x) - 1 : 0)));

            for (int side = -1; side <= 1; side += 2)
            {
                int nx = x + side;
                if (IsStandable(nx, y))
                    Add(nx, y, NavMove.None);
                else if (IsStandable(nx, y + 1) && Clear(x, y + 1))
                    Add(nx, y + 1, NavMove.None);
                else if (Clear(nx, y) && !IsSolid(nx, y - 1))
                {
                    // Off the edge: straight down the next column; one row is a step, more a fall,
                    // and a column open to the bottom has no landing.
                    int landing = y - 1;
                    while (landing > 0 && !IsSolid(nx, landing - 1))
                        landing--;
                    if (landing > 0)
                        Add(nx, landing, landing == y - 1 ? NavMove.None : NavMove.Fall);
                }

                if (IsBreakStand(nx, y))
                    Add(nx, y, NavMove.Break);

                // A wall beside, higher than a step, climbed up the own column onto its top.
                if (IsSolid(nx, y))
                {
                    int top = y;
                    while (IsSolid(nx, top))
                        top++;
                    if (top > y + 1 && IsStandable(nx, top) && ClearColumn(x, y, top))
                        Add(nx, top, NavMove.Climb);
                }

                for (int tx = nx - BounceAcross; tx <= nx + BounceAcross; tx++)
                    for (int ty = 1; ty <= BounceRows; ty++)
                        if (Bounces(y, nx, tx, ty))
                            Add(tx, ty, NavMove.Bounce);
            }

            for (int tx = x - JumpAcross; tx <= x + JumpAcross; tx++)
                for (int ty = 1; ty <= Math.Min(Height - 1, y + jumpRise); ty++)
                    if (tx != x && IsStandable(tx, ty) && HasArc(x, y, tx, ty))
                        Add(tx, ty, NavMove.Jump);
            return found;
        }

        /// <summary>
        /// Dijkstra from start until the goal (-1 for none) is settled or nothing within the
        /// budget is left. Returns the cells in the order they were settled, cheapest first.
        /// </summary>
        private List<int> Search(int start, int goal, bool allowBounce, float budget,
            out float[] cost, out int[] from, out NavMove[] into)
        {
            cost = new float[Width * Height];
            Array.Fill(cost, float.PositiveInfinity);
            from = new int[cost.Length];
            into = new NavMove[cost.Length];
            var settled = new List<int>();
            var done = new bool[cost.Length];
            var queue = new PriorityQueue<int, float>();
            cost[start] = 0f;
            queue.Enqueue(start, 0f);
            while (queue.TryDequeue(out int cell, out float reached))
            {
                if (done[cell])
                    continue;
                done[cell] = true;
                settled.Add(cell);
                if (cell == goal)
                    break;
                foreach ((int to, NavMove move, float moveCost) in moves[cell])
                {
                    if (move == NavMove.Bounce && !allowBounce)
                        continue;
                    penalties.TryGetValue((cell % Width, cell / Width, to % Width, to / Width), out float penalty);
                    float next = reached + moveCost + penalty;
                    if (next > budget || next >= cost[to])
                        continue;
                    cost[to] = next;
                    from[to] = cell;
                    into[to] = move;
                    queue.Enqueue(to, next);
                }
            }
            return settled;
        }
    }
}
