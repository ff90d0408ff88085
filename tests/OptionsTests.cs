/*
 * Checks the bot settings through HostRun runs. The in-game menu changes difficulty and
 * auto-rematch, and the change must show in the next decision line and be saved to the config file
 * under the run root. Config lines read at load have out-of-range values clamped. Both tests share
 * the seeded two-spawn Arena prefix.
 */
using System.IO;
using Xunit;

namespace RoundsBots.Tests
{
    public class OptionsTests
    {
        private const string Arena =
            "seed 1\n" +
            "map\n" +
            "########################################\n" +
            "#......................................#\n" +
            "#..0...............................1...#\n" +
            "########################################\n" +
            "end\n";

        [Fact]
        public void TheMenuSetsTheConfigAndANewDifficultyTakesEffectAtOnce()
        {
            // The menu opens at 1 s, takes Difficulty 2 and Auto off at 2 s, and is shown again at
            // 2.5 s, while player 0's large hp keeps the run going to 4 s.
            string output = HostRun.Run(Arena +
                "player 0 human hp 1000000\n" +
                "player 1 bot\n" +
                "at 1 menu\n" +
                "at 2 menu Difficulty 2\n" +
                "at 2 menu Auto off\n" +
                "at 2.5 menu\n" +
                "run 4\n", out string root);

            Assert.Contains("menu text: Bot difficulty: <b>Normal", output);
            Assert.Contains("menu slider: Difficulty 1", output);
            // The text after the slider change, so the toggle and Hard distance checks match only
            // lines printed after it.
            string after = output.Substring(output.IndexOf("menu slider: Difficulty 2"));
            Assert.Contains("menu text: Bot difficulty: <b>Hard", output);
            Assert.Contains("menu toggle: Auto rematch when only bots play off", after);
            // The decision line before the change has Normal's distance, the next one Hard's.
            Assert.Contains("dist=15 ", output.Substring(0, output.IndexOf("menu text:")));
            Assert.Contains("dist=13 ", after);
            // The menu change must also reach the saved config file under the run's root folder.
            string cfg = File.ReadAllText(Path.Combine(root, "config", "com.torneren.rounds.bots.cfg"));
            Assert.Contains("Difficulty = Hard", cfg);
            Assert.Contains("AutoRematch = False", cfg);
        }

        [Fact]
        public void TheConfigFileIsReadAtLoadAndKeptWithinItsRanges()
        {
            // CardPickDelay 99 lies outside its range. The offer at 1 s gives the bot two cards,
            // and the shows at 5 s and 7.5 s bracket the pick.
            string output = HostRun.Run(Arena +
                "config Bots Difficulty Hard\n" +
                "config Bots CardPickDelay 99\n" +
                "player 0 human\n" +
                "player 1 bot\n" +
                "at 1 offer 1 Alpha damage=2 | Beta health=2\n" +
                "at 5 show\n" +
                "at 7.5 show\n" +
                "run 8\n");

            Assert.Contains("loaded. Difficulty=Hard.", output);
            // Two cards browse for 0.6 s, then the delay clamped to 5 s: the pick lands at 6.6 s.
            int pick = output.IndexOf("PICK picker=1 who=bot card=Alpha");
            Assert.True(pick > output.IndexOf("show t=5.00"));
            Assert.True(pick < output.IndexOf("show t=7.50"));
        }
    }
}
