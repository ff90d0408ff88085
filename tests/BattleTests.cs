/*
 * Each test builds a scene with Scene, runs it through HostRun.Run, and checks the bot's log lines
 * and the health that Hp reads from the final show. Maps are rows of text: # is solid, . is open
 * and digits are player spawns, with S and D placing a saw and destructible boxes. Room pads a few
 * rows into a closed 40 by 9 arena with those rows at the bottom. The logged positions put a spawn
 * in column c of a w-wide map at x = c - (w - 1) / 2, so column 31 of a 40-wide map gives 11.5.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace RoundsBots.Tests
{
    /// <summary>
    /// Bots fighting through the host: targeting, aiming, moving, hiding, blocking, obstacles,
    /// hazards and the lines they log. Each scene pits bot 1 against a human 0 that has health to
    /// spare, so the human's lost health tells whether the bot hit it.
    /// </summary>
    public class BattleTests
    {
        private const string Closed = "########################################";
        private const string Open = "#......................................#";

        /// <summary>
        /// The seed is fixed at 1, the human has 100000 health so it outlasts every scene, and a
        /// show at the final second gives Hp a line to read. The setup lines come after the two
        /// players and can change them or add more.
        /// </summary>
        private static string Scene(string[] map, string setup, float seconds) =>
            "seed 1\nmap\n" + string.Join("\n", map) + "\nend\nplayer 0 human hp 100000\nplayer 1 bot\n"
            + setup + $"\nat {seconds} show\nrun {seconds}\n";

        /// <summary>The health the last show gave the player.</summary>
        private static float Hp(string output, int id) => float.Parse(Regex.Matches(output, $@"player {id} team=\S+ \S+ pos=\S+ hp=(\d+)")
            .Last().Groups[1].Value);

        /// <summary>
        /// This returns nine rows: the closed top, 7 - middle.Length open rows, the given rows and
        /// the closed bottom, so the given rows sit just above the floor. More than seven given
        /// rows makes Enumerable.Repeat throw on the negative count.
        /// </summary>
        private static string[] Room(params string[] middle) =>
            new[] { Closed }.Concat(Enumerable.Repeat(Open, 7 - middle.Length)).Concat(middle).Append(Closed).ToArray();

        [Fact]
        public void ShootsAVisibleTargetWithAClearShot()
        {
            string output = HostRun.Run(Scene(Room("#...0..............................1...#"), "", 3));

            Assert.Contains("clearShot=True", output);
            Assert.True(Hp(output, 0) < 100000);
        }

        [Fact]
        public void LobsTheHighArcOverAWallThatBlocksTheLowOne()
        {
            // The sky rows have no side walls. A wall three rows high in column 19 stands between
            // the human in column 11 and the bot in column 27.
            string sky = "........................................";
            string[] map = Enumerable.Repeat(sky, 9)
                .Concat(new[] { "...................#....................", "...................#....................",
                    "...........0.......#.......1............", Closed }).ToArray();

            string output = HostRun.Run(Scene(map, "gun 1 speed 25", 3));

            // The aim must point left toward the human and steeply up, with its y component
            // between 0.80 and 0.99.
            Assert.Matches(@"player 1 .* aim=\(-0\.\d+,0\.[89]\d\)", output);
            Assert.True(Hp(output, 0) < 100000);
        }

        [Fact]
        public void SimulatesDragToHitWithASlowingBullet()
        {
            string output = HostRun.Run(Scene(Room("#....0.......................1.........#"), "gun 1 speed 40 drag 2", 6));

            Assert.True(Hp(output, 0) < 100000);
        }

        [Fact]
        public void SendsAHomingBulletOverAWall()
        {
            string output = HostRun.Run(Scene(Room("#........................#.............#", "#......0.................#.......1.....#"), "gun 1 homing", 2));

            // Both the HOMING line and the bot's homing=True flag are required, since the wall in
            // column 25 stands between the two players.
            Assert.Contains("HOMING pos=(13.5,-3.5)", output);
            Assert.Contains("homing=True", output);
        }

        [Fact]
        public void BanksAShotOffTheCeilingWhenTheGunReflects()
        {
            string output = HostRun.Run(Scene(Room("#........................#.............#", "#........................#.............#",
                "#......0.................#.......1.....#"), "gun 1 reflects 2", 1));

            Assert.Contains("bank=True", output);
        }

        [Fact]
        public void DrillsThroughAThinWall()
        {
            string wall = "#........................#.............#";
            // With seven given rows there is no padding, so the wall in column 25 runs from floor
            // to ceiling. The bot can see and hit the human only through it, with drill 3.
            string output = HostRun.Run(Scene(Room(wall, wall, wall, wall, wall, wall, "#......0.................#.......1.....#"), "gun 1 drill 3", 2));

            Assert.Contains("canSee=True clearShot=True", output);
            Assert.True(Hp(output, 0) < 100000);
        }

        [Fact]
        public void JumpsOntoALedgeAndFallsOffItAgain()
        {
            string wide = "#" + new string('.', 66) + "#";
            // Rows 8 to 10 are solid under the left 34 columns, leaving a three-row pit on the
            // right where the bot spawns. The human stands on row 7 above the solid half, so the
            // bot has to jump out of the pit.
            string[] map =
            {
                new string('#', 68), wide, wide, wide, wide, wide, wide, "#.0" + new string('.', 64) + "#",
                new string('#', 34) + new string('.', 33) + "#", new string('#', 34) + new string('.', 33) + "#",
                new string('#', 34) + new string('.', 30) + "1..#", new string('#', 68),
            };

            string output = HostRun.Run(Scene(map, "", 8));

            Assert.Contains("JUMP ok bot=1 move=Jump dx=-1 dy=3", output);
        }

        [Fact]
        public void ClimbsAWallTooHighToJumpAndFallsDownTheOtherSide()
        {
            string wide = "#" + new string('.', 62) + "#", pillar = "#" + new string('.', 30) + "##" + new string('.', 30) + "#";
            // A two-column pillar in columns 31 and 32 rises seven rows from the floor and splits
            // the bot's side from the human's.
            string[] map = new[] { new string('#', 64), wide, wide, wide }.Concat(Enumerable.Repeat(pillar, 6))
                .Append("#.0" + new string('.', 28) + "##" + new string('.', 26) + "1...#").Append(new string('#', 64)).ToArray();

            string output = HostRun.Run(Scene(map, "", 8));

            Assert.Contains("JUMP ok bot=1 move=Fall dx=-1 dy=-7", output);
            // A negative x shows the bot ended on the human's side of the pillar.
            Assert.Matches(@"player 1 team=1 bot pos=\(-", output);
        }

        [Fact]
        public void TakesCoverWhileReloadingAnEmptyMagazine()
        {
            string output = HostRun.Run(Scene(Room("#.........................##...........#", "#...0.....................##......1....#"), "gun 1 reloading 6", 5));

            // With reloading set, the bot's line must show a reload time and hide=True together
            // with a cover point.
            Assert.Matches(@"Bot 1: .* reload=\d\.\d hide=True cover=\(", output);

            // Cover that navigation will not walk to, beside a saw, leaves the bot retreating off the saw.
            string behind = "#..........................#...........#";
            // The bot spawns in column 34 (x 14.5), just right of the saw in column 33. After one
            // second it must be at 16.0, 1.5 m further from the saw.
            output = HostRun.Run(Scene(Room(behind, behind, behind, "#..........0...............#.....S1....#"), "gun 1 reloading 6", 1));

            Assert.Contains("player 1 team=1 bot pos=(16.0,-3.5)", output);
        }

        [Fact]
        public void BlocksABulletOnCourseForIt()
        {
            // On Hard, with the bot unable to shoot, the human's bullet fired at 1 s along the
            // bot's row must be blocked, and the bot keeps its untouched 100.
            string output = HostRun.Run("config Bots Difficulty Hard\n" + Scene(Room("#...0.............................1....#"),
                "gun 1 reloading 6\nat 1 bullet -10 -3.5 40 0 owner 0", 2));

            Assert.Equal(100, Hp(output, 1));
        }

        [Fact]
        public void TakesTheWayThroughThePitWhenTheBounceOverItWaitsOnTheBlock()
        {
            string pit = "################.......#################";
            // Take(8) drops the closed floor. In its place come three pit rows open in columns 16
            // to 22 and a last row with a single gap in column 16, while the human waits in a
            // closed box in columns 31 to 35.
            string[] map = Room("#..............................#####...#", "#..............................#.0.#...#", "#.......1......................#####...#")
                .Take(8).Concat(new[] { pit, pit, pit, "################." + new string('#', 23) }).ToArray();

            string output = HostRun.Run("config Bots Difficulty Hard\n" + Scene(map, "at 0.3 bullet -16 -1.5 40 0 owner 0", 4));

            // dx=2 dy=-3 is the jump down into the pit, and the pattern after it requires a
            // non-negative x at the end.
            Assert.Contains("JUMP ok bot=1 move=Jump dx=2 dy=-3", output);
            Assert.Matches(@"player 1 team=1 bot pos=\(\d", output);
        }

        [Fact]
        public void BlocksAtTheArenaBoundsInsteadOfDying()
        {
            // The floor is swapped for one with a gap in columns 20 to 26, and at 1 s the bot is
            // moved to (3.5, -18), below the map, while reloading keeps it from shooting. It must
            // log VOID_FALL with a planned Bounce and survive at full health.
            string output = HostRun.Run("config Bots Difficulty Hard\n" + Scene(Room("#...0.......................1..........#")
                .Take(8).Append("####################.......#############").ToArray(), "gun 1 reloading 10\nat 1 move 1 3.5 -18", 2));

            Assert.Contains("VOID_FALL bot=1 blockCD=False planned=Bounce", output);
            Assert.DoesNotContain("RESULT died", output);
            Assert.Equal(100, Hp(output, 1));
        }

        [Fact]
        public void ShootsThroughAWallOfDestructibleBoxes()
        {
            string boxes = "#......................D...............#";
            // The D boxes in column 23 fill all seven rows, so the human can only be reached by
            // shooting through them.
            string output = HostRun.Run(Scene(Room(boxes, boxes, boxes, boxes, boxes, boxes, "#...0..................D..........1....#"), "", 8));

            Assert.True(Hp(output, 0) < 100000);
        }

        [Fact]
        public void StepsAwayFromASaw()
        {
            string output = HostRun.Run(Scene(Room("#...0.........................S1.......#"), "", 1));

            // The whole line is pinned. The bot at column 31 (x 11.5) has the saw in column 30 on
            // its left and the human 27 m away, and move=1 is the step the test expects away from
            // the saw.
            Assert.Contains("Bot 1: pos=(11.5, -3.5) toTarget=(-27.0, 0.0) canSee=True clearShot=True bullet(speed=60, g=30) bank=False homing=False move=1", output);
        }

        [Fact]
        public void TurnsToAnotherEnemyAfterThreeSecondsWithoutARoute()
        {
            string sealedIn = "#" + new string('.', 40) + "#...#" + new string('.', 13) + "#";
            // Human 0 sits in a sealed box in columns 41 to 45 of rows 5 to 7, which the bot in
            // column 52 cannot reach. Human 2, added by the setup line on team 0, stands in the
            // open on the far left.
            string[] map =
            {
                new string('#', 60), "#" + new string('.', 58) + "#", "#" + new string('.', 58) + "#",
                "#" + new string('.', 58) + "#", "#" + new string('.', 58) + "#", "#" + new string('.', 40) + "#####" + new string('.', 13) + "#", sealedIn,
                "#.2" + new string('.', 38) + "#.0.#......1......#", new string('#', 60),
            };

            string output = HostRun.Run(Scene(map, "player 2 human team 0 hp 100000", 8));

            Assert.Contains("STALEMATE bot=1 enter=noPath", output);
            // After the noPath stalemate only human 2 loses health, while human 0 keeps all of it.
            Assert.Equal(100000, Hp(output, 0));
            Assert.True(Hp(output, 2) < 100000);
        }

        [Fact]
        public void ApproachesWhenItSeesTheTargetButHasNoShot()
        {
            string output = HostRun.Run(Scene(Room("#...0..............................1...#"), "gun 1 speed 8", 8));

            // With gun speed 8 the bot sees the target but has no shot, and both entering and
            // leaving the noShot stalemate must be logged.
            Assert.Contains("STALEMATE bot=1 enter=noShot", output);
            Assert.Contains("STALEMATE bot=1 exit=noShot", output);
        }

        [Fact]
        public void LearnsThatABreakDoesNotWorkWhileItCannotShoot()
        {
            string boxes = "#" + new string('.', 28) + "D" + new string('.', 29) + "#";
            // The D boxes in column 29 fill every row, and reloading 30 keeps the bot from
            // shooting for the whole run, so a Break step through them fails and is penalised.
            string[] map = new[] { new string('#', 60) }.Concat(Enumerable.Repeat(boxes, 6))
                .Append("#.0" + new string('.', 26) + "D" + new string('.', 26) + "1..#").Append(new string('#', 60)).ToArray();

            string output = HostRun.Run(Scene(map, "gun 1 reloading 30", 8));

            Assert.Contains("LEARN fail Break (40,16)->(39,16) penalty=", output);
        }

        [Fact]
        public void ReportsARouteLoopAndGettingStuckWhenShutInABox()
        {
            string wide = "#" + new string('.', 58) + "#";
            // The bot is shut in a box at columns 51 to 55 of rows 5 to 7, with no way out to the
            // human on the left.
            string[] map =
            {
                new string('#', 60), wide, wide, wide, wide, "#" + new string('.', 50) + "#####...#",
                "#" + new string('.', 50) + "#...#...#", "#.0" + new string('.', 48) + "#.1.#...#", new string('#', 60),
            };

            string output = HostRun.Run(Scene(map, "", 12));

            Assert.Contains("STUCK bot=1 reason=no-progress-x", output);
            Assert.Contains("ROUTE_LOOP bot=1", output);
        }
    }
}
