/*
 * Runs HostRun's example scene and checks three things: the plugin loads and logs its settings, a
 * bot brain attaches and logs a decision, and the bot log and config file are written under the
 * run's root.
 */
using System.IO;
using Xunit;

namespace RoundsBots.Tests
{
    public class LoadTests
    {
        [Fact]
        public void TheExampleSceneLoadsThePluginAndTheBotDecides()
        {
            string output = HostRun.Run(HostRun.Example, out string root);

            Assert.Contains("[Info   :BotsAI] BotsAI 0.5.7 loaded. Difficulty=Normal.", output);
            Assert.Contains("MODS count=1 selfDamage=on: BotsAI 0.5.7", output);
            Assert.Contains("Bot brain attached to player 1 (team 1).", output);
            Assert.Contains("Bot 1: pos=", output);
            Assert.True(File.Exists(Path.Combine(root, "RoundsBotsRecordings", "botlog.txt")));
            Assert.True(File.Exists(Path.Combine(root, "config", "com.torneren.rounds.bots.cfg")));
        }
    }
}
