/*
 * Checks NavGrid path finding on small ASCII maps. It covers walking, stepping up, jumping within
 * the bot's jump count, falling, climbing, bouncing off the arena bottom, breaking boxes, and edge
 * penalties that reroute until cleared. The helpers build the grid from rows with y counted from
 * the bottom, find the s and t marks, and print each step as its move and target cell, so one
 * expected string array describes a whole route.
 */
using System.Collections.Generic;
using System.Linq;
using RoundsBots.Logic;
using Xunit;

namespace RoundsBots.Tests
{
    public class NavGridTests
    {
        [Fact]
        public void WalksAlongTheFloorAndStepsUp()
        {
            // The start cell is not part of the route, and stepping onto the one-cell rise at x =
            // 4 is an ordinary move.
            string[] rows =
            {
                ".....t",
                "s...##",
                "######",
            };

            Assert.Equal(new[] { "None(1,1)", "None(2,1)", "None(3,1)", "None(4,2)", "None(5,2)" },
                Route(rows, bounce: true));
        }

        [Fact]
        public void JumpsOntoALedgeOnlyWithinTheBotsJumps()
        {
            string[] rows =
            {
                "......",
                "...t..",
                "...###",
                "......",
                "......",
                "s.....",
                "######",
            };

            // The ledge is four cells above the floor: one jump cannot reach it, while two can.
            Assert.Empty(Route(rows, bounce: true, jumps: 1));
            Assert.Equal("Jump(3,5)", Route(rows, bounce: true, jumps: 2).Last());
        }

        [Fact]
        public void FallsOffAnEdgeToTheFloorBelow()
        {
            string[] rows =
            {
                "s.....",
                "##....",
                "......",
                "......",
                "....t.",
                "######",
            };

            // After one walk step the bot falls straight from the ledge to the floor row and walks
            // on.
            Assert.Equal(new[] { "None(1,5)", "Fall(2,1)", "None(3,1)", "None(4,1)" }, Route(rows, bounce: true));
        }

        [Fact]
        public void ClimbsAWallTooHighToJump()
        {
            string[] rows =
            {
                ".....",
                "..t..",
                "..#..",
                "..#..",
                "..#..",
                "s.#..",
                "#####",
            };
            NavGrid grid = Grid(rows, 1);

            // Four cells of wall are too tall to jump with one jump, so the route climbs. From (1,
            // 1) toward x = 2 the wall is column 2, facing direction 1.
            Assert.Equal(new[] { "None(1,1)", "Climb(2,5)" }, Route(rows, bounce: true));
            Assert.True(grid.TryGetClimbWall(1, 1, 2, out int wallCell, out int wallDirection));
            Assert.Equal((2, 1), (wallCell, wallDirection));
        }

        [Fact]
        public void BouncesOffTheArenaBottomOnlyWhenAllowed()
        {
            string[] rows =
            {
                "..........",
                ".......t..",
                ".......##.",
                "s.........",
                "##........",
                "##........",
            };

            // Column 2 is the first column past the starting ledge with nothing beneath it down to
            // the bottom row. When bounces are not allowed no route exists.
            Assert.Equal(new[] { "None(1,2)", "Bounce(7,4)" }, Route(rows, bounce: true));
            Assert.Equal(2, Grid(rows, 1).FindBounceColumn(1, 2, 7, 4));
            Assert.Empty(Route(rows, bounce: false));
        }

        [Fact]
        public void BreaksThroughABoxBlockingATunnel()
        {
            string[] rows =
            {
                "#######",
                "s..B..t",
                "#######",
            };

            // The third step moves into the box cell itself as a Break.
            Assert.Equal("Break(3,1)", Route(rows, bounce: true)[2]);
            Assert.True(Grid(rows, 1).TryGetBreakCell(2, 1, 3, 1, out int bx, out int by));
            Assert.Equal((3, 1), (bx, by));
        }

        [Fact]
        public void BreaksABoxRememberedFromAnEarlierBuild()
        {
            string[] rows =
            {
                "#######",
                "s..R..t",
                "#######",
            };

            // R is solid and remembered but not marked as a box, and it is still broken through.
            Assert.Equal("Break(3,1)", Route(rows, bounce: true)[2]);
        }

        [Fact]
        public void FindsNoRouteThroughAWall()
        {
            string[] rows =
            {
                "#######",
                "s..#..t",
                "#######",
            };

            Assert.Empty(Route(rows, bounce: true));
        }

        [Fact]
        public void PenaltySteersTheRouteToADetourUntilCleared()
        {
            string[] rows =
            {
                "########",
                "#......#",
                "#.####.#",
                "#s....t#",
                "########",
            };
            NavGrid grid = Grid(rows, 1);
            string[] walk = { "None(2,1)", "None(3,1)", "None(4,1)", "None(5,1)", "None(6,1)" };

            // A capped penalty on one floor edge makes the route skip the floor walk for a single
            // jump. Setting the penalty back to 0 restores the walk.
            grid.SetPenalty(3, 1, 4, 1, EdgeLearning.MaxPenalty);
            Assert.Equal(new[] { "Jump(6,1)" }, Describe(grid.FindPath(1, 1, 6, 1, true)));

            grid.SetPenalty(3, 1, 4, 1, 0f);
            Assert.Equal(walk, Describe(grid.FindPath(1, 1, 6, 1, true)));
        }

        [Fact]
        public void ReachableWithinListsCellsCheapestFirstInsideTheBudget()
        {
            NavGrid grid = Grid(new[] { ".......", "#######" }, 1);

            // Moving one cell costs 1 on this flat floor, so a budget of 2 reaches x = 1 to 5. The
            // list is sorted by cost, with the start at 0 first.
            List<(int x, int y, float cost)> reachable = grid.ReachableWithin(3, 1, 2f);

            Assert.Equal((3, 1, 0f), reachable[0]);
            Assert.Equal(new[] { 0f, 1f, 1f, 2f, 2f }, reachable.Select(c => c.cost));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, reachable.Select(c => c.x).OrderBy(x => x));
        }

        /// <summary>
        /// Rows top to bottom: # solid, B a box, R a box only remembered from an earlier build
        /// (read as plain wall now), s start, t target; any other character is air.
        /// </summary>
        private static NavGrid Grid(string[] rows, int jumps)
        {
            // Rows are indexed as [x, y] with y = 0 at the bottom, so the last string is the
            // lowest row.
            int width = rows[0].Length, height = rows.Length;
            var solid = new bool[width, height];
            var boxes = new bool[width, height];
            var remembered = new bool[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                {
                    // Rows are written top-down, so row height − 1 − y holds grid row y.
                    char c = rows[height - 1 - y][x];
                    solid[x, y] = c == '#' || c == 'B' || c == 'R';
                    boxes[x, y] = c == 'B';
                    remembered[x, y] = c == 'B' || c == 'R';
                }
            return new NavGrid(solid, 1, jumps, boxes, remembered);
        }

        private static (int x, int y) Cell(string[] rows, char mark)
        {
            // The first row containing the mark is used, and its index is flipped to a bottom-up
            // y.
            int row = rows.ToList().FindIndex(r => r.Contains(mark));
            return (rows[row].IndexOf(mark), rows.Length - 1 - row);
        }

        /// <summary>The route from s to t as Move(x,y) strings.</summary>
        private static List<string> Route(string[] rows, bool bounce, int jumps = 1)
        {
            (int sx, int sy) = Cell(rows, 's');
            (int tx, int ty) = Cell(rows, 't');
            // jumps defaults to 1, matching the grids built directly in the other tests.
            return Describe(Grid(rows, jumps).FindPath(sx, sy, tx, ty, bounce));
        }

        private static List<string> Describe(List<NavStep> steps)
            => steps.Select(s => $"{s.Move}({s.X},{s.Y})").ToList();
    }
}
