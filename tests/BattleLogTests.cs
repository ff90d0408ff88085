/*
 * Each test feeds HostRun.Run a scene script and then checks the console output and the files the
 * run leaves under RoundsBotsRecordings in its root folder. The script holds an ASCII map between
 * map and end, player lines, timed at commands and a closing run length. Line picks out one output
 * line so its later fields can be checked on their own, and Recordings builds the folder path that
 * the file checks share.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RoundsBots.Tests
{
    /// <summary>
    /// The battle's log and files: nav grid dumps, death results, the point watchdog, stuck
    /// transitions and input recordings, each through a scene run by the host.
    /// </summary>
    public class BattleLogTests
    {
        /// <summary>
        /// This matches with Contains rather than StartsWith, so the logger tag in front does not
        /// matter. Keys end in a space, as in "RESULT died bot=1 ", so bot=1 never matches bot=12.
        /// When no line matches it gives an empty string, so the Assert that follows fails on
        /// content.
        /// </summary>
        private static string Line(string output, string start) =>
            output.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.Contains(start)) ?? "";

        private static string Recordings(string root) => Path.Combine(root, "RoundsBotsRecordings");

        [Fact]
        public void NavMapDumpsTheGridAsLatestAndUnderTheMapName()
        {
            HostRun.Run(@"
map
##########
#........#
#.1....0.#
##########
end
player 0 human
player 1 bot
run 0.5
", out string root);

            // The dump is written twice, once as navgrid_latest.txt and once under maps, named for
            // the map (SceneMap here), and both must hold the same text.
            string latest = File.ReadAllText(Path.Combine(Recordings(root), "navgrid_latest.txt"));
            Assert.StartsWith("map=SceneMap standable=", latest);
            Assert.Contains("...#_1____H_#...", latest);
            Assert.Equal(latest, File.ReadAllText(Path.Combine(Recordings(root), "maps", "SceneMap.txt")));
        }

        [Fact]
        public void EachBotDeathIsLoggedWithCauseKillerWeaponMatchAndVariant()
        {
            // Bot 1 is shot by the human, bot 2 hurts itself, bot 3 falls below the arena twice
            // (its block saves it the first time) and bot 4 is put into the saw.
            string output = HostRun.Run(@"
config Experiment DisableForOddBots NoHide
map
##############################
#............................#
#............................#
#............................#
#..1.....2.....3.....0.......#
########################S#####
##############################
end
player 0 human team 1
player 1 bot team 1 hp 50
player 2 bot team 1
player 3 bot team 1
player 4 bot team 1
at 0.1 hook GameStart
at 0.2 hook GameStart
at 0.5 bullet -12.5 -1.5 60 0 owner 0
at 0.5 damage 2 500 from 2
at 0.5 move 3 0 -25
at 1 move 3 0 -25
at 0.5 move 4 9.5 -2.5
run 1.5
");

            // The two GameStart hooks open matches 1 and 2, which is why every death line carries
            // match=2.
            Assert.Contains("MATCH start index=1", output);
            Assert.Contains("MATCH start index=2", output);
            string prefix = "experiment=NoHide match=2 map=SceneMap";
            // With DisableForOddBots, the odd bots 1 and 3 are logged as variant B and the even
            // bots 2 and 4 as variant A.
            Assert.Contains($"RESULT died bot=1 variant=B {prefix} ", output);
            // Bounds and hazard deaths carry - for the killer. The saw death still names Saw as
            // its weapon, while the fall below the arena has - for both.
            Assert.Contains("cause=player killer=0 weapon=Gun ", Line(output, "RESULT died bot=1 "));
            Assert.Contains($"RESULT died bot=2 variant=A {prefix} ", output);
            Assert.Contains("cause=self killer=2 weapon=Gun ", Line(output, "RESULT died bot=2 "));
            Assert.Contains($"RESULT died bot=3 variant=B {prefix} ", output);
            Assert.Contains("cause=bounds killer=- weapon=- ", Line(output, "RESULT died bot=3 "));
            Assert.Contains($"RESULT died bot=4 variant=A {prefix} ", output);
            Assert.Contains("cause=hazard killer=- weapon=Saw ", Line(output, "RESULT died bot=4 "));
        }

        [Fact]
        public void WatchdogKillsTheWeakestOwnBotAfterAQuietSpell()
        {
            // A wall keeps the two bots from hurting each other.
            string output = HostRun.Run(@"
config Bots ForceEndPointSeconds 3
map
##############################
#..............#.............#
#..............#.............#
#..............#.............#
#..1...........#.........2...#
##############################
end
player 1 bot team 1
player 2 bot team 2
at 0.1 hook PointStart
at 0.5 damage 2 40 from 1
run 5
");

            string watchdog = Line(output, "WATCHDOG");
            // Bot 2 took 40 damage at 0.5 s, so it has the least health and is the bot the
            // watchdog kills, while bot 1 must come out alive. Both bots are still alive on two
            // teams when it fires.
            Assert.StartsWith("[Info   :BotsAI] WATCHDOG forced-end bot=2 quiet=4 ", watchdog);
            Assert.Contains(" alive=2 teams=2", watchdog);
            Assert.Contains("RESULT died bot=2 ", output);
            Assert.DoesNotContain("RESULT died bot=1 ", output);
        }

        [Fact]
        public void StuckTransitionIsLoggedWhenNoPointStartsWithin15Seconds()
        {
            string output = HostRun.Run(@"
map
##############################
#............................#
#..1.........................#
##############################
end
player 1 bot
at 0.5 hook PointEnd
at 2 hook PointStart
at 16 hook PickEnd
run 31.5
");

            // PointStart at 2 s follows PointEnd at 0.5 s well inside 15 s, so nothing is logged
            // for it. Nothing follows PickEnd at 16 s, so that line is due at 31 s, and run 31.5
            // ends just past it.
            Assert.DoesNotContain("STUCK_TRANSITION after=PointEnd", output);
            Assert.Contains("STUCK_TRANSITION after=PickEnd seconds=15 map=Map level=0 ready=True colliders=64 spawns=1", output);
            // The stuck report goes on to list each player on its own indented line.
            Assert.Contains("  player=1 team=1 mine=True bot=True playing=True dead=False active=True pos=(", output);
        }

        [Fact]
        public void AutoRecordStartsACsvWhenTheBattleBegins()
        {
            string output = HostRun.Run(@"
map
##########
#........#
#......0.#
##########
end
player 0 human
at 0 lobby
at 1 start
run 2
", out string root);

            // Auto recording must begin only after the lobby reports the match start at 1 s. A
            // missing start line gives -1, which fails this check.
            int started = output.IndexOf("Recording started (auto): ", StringComparison.Ordinal);
            Assert.True(started > output.IndexOf("lobby: match started", StringComparison.Ordinal), output);
            string[] rows = File.ReadAllLines(Directory.GetFiles(Recordings(root), "rec_*.csv").Single());
            Assert.StartsWith("time,kind,player,team,x,y,", rows[0]);
            // The range leaves room for timing slack in the rows sampled over the last second of
            // the run, with the header counted.
            Assert.InRange(rows.Length, 25, 35);
            // Skip(1) leaves out the header. Once the time column is cut off, every row must be
            // the human, player 0, on team 0.
            Assert.All(rows.Skip(1), row => Assert.StartsWith("human,0,0,", row.Substring(row.IndexOf(',') + 1)));
        }

        [Fact]
        public void F9StartsAndStopsARecordingByHand()
        {
            string output = HostRun.Run(@"
config Recording AutoRecord false
map
##########
#........#
#......0.#
##########
end
player 0 human
at 0.5 key F9
at 1 key Space
at 1.5 key F9
run 2.5
", out string root);

            // With AutoRecord false, the only recording is the one F9 starts at 0.5 s and stops at
            // 1.5 s.
            Assert.DoesNotContain("(auto)", output);
            Assert.Contains("Recording started (manual): ", output);
            Assert.Contains("Recording stopped.", output);
            string[] rows = File.ReadAllLines(Directory.GetFiles(Recordings(root), "rec_*.csv").Single());
            // The Space pressed between the two F9 presses must appear as a row. The time check
            // below parses with InvariantCulture, so a dot decimal reads the same on any machine,
            // and the time counts from the start of the recording.
            Assert.Contains(rows, row => row.EndsWith(",Space,Space,,"));
            // Stopped a second after it started, though the scene ran on.
            Assert.InRange(float.Parse(rows.Last().Split(',')[0], System.Globalization.CultureInfo.InvariantCulture), 0.9f, 1.01f);
        }
    }
}
