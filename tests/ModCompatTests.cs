/*
 * Runs scripted host sessions through HostRun.Run and checks the printed log, to confirm the bots
 * behave with other loaded mods.
 */
using Xunit;

namespace RoundsBots.Tests
{
    public class ModCompatTests
    {
        [Fact]
        public void TheFriendlyFireModTurningSelfDamageOffShowsInTheModsLineAndASelfDamagingCardsScore()
        {
            // Each script line is a command: load a mod with options, add a player, schedule an
            // offer or hook at a time, and finally run for a set time.
            string output = HostRun.Run(
                "mod friendlyfire selfdamage=off\n" +
                "player 0 human\n" +
                "at 1 offer 0 Demonic Pact\n" +
                "run 2\n");

            // The mods line reports self-damage off, and the following score is 4.80 higher than
            // with it on, the same as Demonic Pact's self-damage adjustment in CardKnowledge.
            Assert.Contains("MODS count=2 selfDamage=off: BotsAI 0.5.7, Toggle Friendly Fire 1.0.0", output);
            // With self-damage on the same card scores -1.50.
            Assert.Contains("0: Demonic Pact [Common] mod=Vanilla score=3.30", output);
        }

        [Fact]
        public void HiddenCardsHidesAnOtherTeamsBotPickFromTheLocalHumanAndClearsThatTeamsBars()
        {
            // Player 1 is the local human on team 1, bot 0 is on the other team and bot 2 shares
            // the human's team.
            string output = HostRun.Run(
                "mod hiddencards\n" +
                "player 0 bot\n" +
                "player 1 human team 1\n" +
                "player 2 bot team 1\n" +
                "at 0.5 hook GameStart\n" +
                "at 1 offer 0 Big Bullet\n" +
                "at 4 offer 2 Fast Forward\n" +
                "run 7\n");

            // Hiding follows teams: the other team's bot pick is hidden from the viewer, while the
            // teammate's pick is shown.
            Assert.Contains("HIDDENCARDS viewer=1 viewerTeam=1 picker=0 pickerTeam=0 hide=True", output);
            Assert.Contains("[Info   :Hidden Cards] Card Big Bullet hidden.", output);
            Assert.Contains("HIDDENCARDS viewer=1 viewerTeam=1 picker=2 pickerTeam=1 hide=False", output);
            Assert.DoesNotContain("Card Fast Forward hidden.", output);
            // The hidden player's card bar is emptied, while player 2's keeps its card.
            Assert.Contains("CardBar 0: []", output);
            Assert.Contains("CardBar 2: [Fast Forward]", output);
        }

        [Fact]
        public void InfoholicShowsTheStatsOfTheLocalHumanNotOfABot()
        {
            string output = HostRun.Run(
                "mod infoholic\n" +
                "player 0 bot\n" +
                "player 1 human\n" +
                "run 1\n");

            // The trailing space makes the match stop at player 1 rather than a longer number.
            Assert.Contains("overlay: Infoholic: player 1 ", output);
            Assert.DoesNotContain("Infoholic: player 0", output);
        }
    }
}
