/*
 * The card pick runs through HostRun.Run: offer lines list cards separated by |, with optional
 * rarity= and category= settings. The show lines and the bot log are then checked for scores,
 * timing and the picks of bots and humans. A leading __Cool__ in a card name is logged as mod Cool
 * with the name Thing.
 */
using System.IO;
using Xunit;

namespace RoundsBots.Tests
{
    public class CardTests
    {
        [Fact]
        public void ABotScoresBrowsesAndPicksAndAHumanOfferAndPickAreLogged()
        {
            string output = HostRun.Run(
                "config Bots CardPickDelay 2\n" +
                "player 0 human\n" +
                "player 1 bot\n" +
                "at 1 offer 1 Big Bullet | Fast Forward | Demonic Pact | __Cool__Thing rarity=rare | Brawler category=NotForBots\n" +
                "at 3.5 show\n" +
                "at 6 offer 0 Big Bullet | Demonic Pact | __Cool__Thing rarity=rare\n" +
                "at 6.5 key D\n" +
                "at 7 key Space\n" +
                "run 7.5\n", out string root);

            // The asterisk marks Fast Forward, which has the highest score at 1.14. Brawler, in
            // category NotForBots, scores far below every other card.
            Assert.Contains("Bot evaluates 5 cards: Big Bullet=0.32, *Fast Forward=1.14, Demonic Pact=-1.50, Thing=0.90, Brawler=-98.90", output);
            // Five cards browsed at 0.3 s each, then the 2 s delay: the pick lands after t=3.5.
            Assert.True(output.IndexOf("show t=3.50") < output.IndexOf("Bot (picker 1) picks card: Fast Forward"));
            Assert.Contains("PICK picker=1 who=bot card=Fast Forward mod=Vanilla known=db role=Utility", output);
            Assert.Contains("cards=[Fast Forward]", output.Substring(output.IndexOf("show t=7.50")));

            // The human's offer is logged once. Key D moves the choice from index 0 to index 1,
            // Demonic Pact, and Space then picks it. human_cards.txt repeats the offer and marks
            // the pick with >>>.
            Assert.Single(output.Split('\n'), line => line.StartsWith("[Info   :BotsAI] Human offered cards:"));
            Assert.Contains("2: Thing [Rare] mod=Cool score=0.90", output);
            Assert.Contains("PICK picker=0 who=human card=Demonic Pact", output);
            string humanCards = File.ReadAllText(Path.Combine(root, "RoundsBotsRecordings", "human_cards.txt"));
            Assert.Contains("1: Demonic Pact [Common] mod=Vanilla score=-1.50", humanCards);
            Assert.Contains(">>> PICK picker=0 who=human card=Demonic Pact", humanCards);
        }

        [Fact]
        public void ATeamOfBotsPicksForEveryMemberWhileATeamWithAHumanWaitsForTheHumansKeys()
        {
            string output = HostRun.Run(
                "player 0 human team 0\nplayer 1 bot team 0\nplayer 2 bot team 1\nplayer 3 bot team 1\n" +
                "at 1 offer team 1 Big Bullet | Fast Forward\n" +
                "at 3 offer team 0 Big Bullet | Fast Forward\n" +
                "at 6 show\n" +
                "at 6.5 key Space\n" +
                "run 7\n");

            // Team 1 is all bots, so both members have the card by t=6. Team 0 has a human, so
            // nobody on it gets a card until the human presses Space at 6.5 s.
            string waiting = output.Substring(output.IndexOf("show t=6.00"));
            Assert.Contains("CardBar 2: [Fast Forward]", waiting);
            Assert.Contains("CardBar 3: [Fast Forward]", waiting);
            Assert.DoesNotContain("CardBar 0", waiting.Substring(0, waiting.IndexOf("PICK picker=0")));
            // A single evaluation line means the offer to team 0, which has a human, is never
            // scored by a bot.
            Assert.Single(output.Split('\n'), line => line.StartsWith("[Info   :BotsAI] Bot evaluates"));
            Assert.Contains("PICK picker=0 who=human card=Big Bullet", output);
            // The human's pick, index 0 Big Bullet after Space alone, also goes to teammate bot 1.
            Assert.Contains("CardBar 1: [Big Bullet]", output.Substring(output.IndexOf("show t=7.00")));
        }
    }
}
