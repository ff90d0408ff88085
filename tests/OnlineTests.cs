/*
 * Drives scripted runs through HostRun.Run and checks the text they print for the online bot
 * features: slot limits per PC, colours and teams, lobby display, spawning at start, and the
 * rematch pop-up. Each test builds a script from the shared Room prefix plus timed steps ending in
 * a run command. It then asserts on substrings of the whole output, so the order of the asserted
 * lines is never checked.
 */
using Xunit;

namespace RoundsBots.Tests
{
    /// <summary>
    /// The online jobs through the host: this client alone in an RWF private room (`online`),
    /// adding bots with the room's keys and starting the match.
    /// </summary>
    public class OnlineTests
    {
        /// <summary>
        /// A one-row map with five spawn marks, 0 to 4, entering the lobby at 1 s; tests that
        /// change MaxCharactersPerClient put their config line before it.
        /// </summary>
        private const string Room = "online\nmap\n####################\n#0...1...2...3...4.#\n####################\nend\nat 1 lobby\n";

        [Fact]
        public void BotsJoinTheRoomChangeColourStayReadyAndGetBrainsAtStart()
        {
            // With no config line the limit is 2 characters per PC, so the B at 2 fills slot 1 and
            // the B at 2.5 finds no free slot. N at 3 removes that bot, and the B at 4 adds it
            // again before the colour keys and the start at 8.
            string output = HostRun.Run(Room + "at 2 key B\nat 2.5 key B\nat 3 key N\nat 4 key B\n"
                + "at 6 key Shift+Alpha1\nat 6.5 key Alpha1\nat 7.5 show\nat 8 start\nrun 9");

            Assert.Contains("ONLINE bot added slot=1 color=1", output);
            Assert.Contains("ONLINE no free slot: 2 characters per PC", output);
            Assert.Contains("ONLINE bot removed slot=1", output);
            Assert.Contains("ONLINE repaired lobby card slot=1", output);
            Assert.Contains("ONLINE need at least 2 colors, otherwise the game won't start", output);
            Assert.Contains("ONLINE bot #1: color 3", output);
            // The room reports one bot under a limit of 2, so the start counts the client plus its
            // bot as 2 characters.
            Assert.Contains("room: client Player rbMaxChars=2 rbBots=1", output);
            Assert.Contains("room: slot 1 of Player name=Bot 1 color=2 ready=True", output);
            Assert.Contains("room: starting with 2 characters", output);
            Assert.Contains("ONLINE bot spawned player=1 team=2", output);
        }

        [Fact]
        public void AMatchWithAFriendInTheRoomSpawnsTheBotsWithTheirBrains()
        {
            // With a limit of 3 and the peer reporting the same limit, the start counts 3
            // characters and the second bot spawns as player 2 on team 2 with a brain.
            string output = HostRun.Run("config Online MaxCharactersPerClient 3\n" + Room
                + "peer Mia limit 3\nat 2 key B\nat 2.5 key B\nat 8 start\nrun 8.5");

            Assert.Contains("room: starting with 3 characters", output);
            Assert.Contains("ONLINE bot spawned player=2 team=2", output);
            Assert.Contains("Bot brain attached to player 2 (team 2).", output);
            Assert.Contains("match: player 2 name=Bot 2", output);
        }

        [Fact]
        public void AFifthBotAndColoursWithoutTeamsAreRefused()
        {
            // Five B presses against a limit of 5: the fourth lands in slot 4 and the fifth hits
            // the four-bot cap, while Alpha2 in free-for-all gets the team message.
            string output = HostRun.Run("config Online MaxCharactersPerClient 5\ngamemode ffa\n" + Room
                + "at 2 key B\nat 2.2 key B\nat 2.4 key B\nat 2.6 key B\nat 2.8 key B\nat 3 key Alpha2\nrun 3.5");

            Assert.Contains("ONLINE bot added slot=4 color=4", output);
            Assert.Contains("ONLINE max 4 bots", output);
            Assert.Contains("ONLINE teams work only in Team Deathmatch", output);
        }

        [Fact]
        public void AClientAloneWithBotsStartsWithItsOwnLimit()
        {
            // The three humans take slots 0 to 2, so the first B fills slot 3 and the second finds
            // no free slot under the limit of 4.
            string output = HostRun.Run("config Online MaxCharactersPerClient 4\nplayer 0 human\nplayer 1 human\nplayer 2 human\n" + Room
                + "at 2 key B\nat 2.5 key B\nat 3 start\nrun 4");

            Assert.Contains("Online solo: PlayerCount checks replaced=2, SetCharacter array size patched=1, MaxCharactersPerClient=4", output);
            Assert.Contains("ONLINE bot added slot=3 color=3", output);
            Assert.Contains("ONLINE no free slot: 4 characters per PC", output);
            Assert.Contains("room: starting with 4 characters", output);
            Assert.Contains("ONLINE bot spawned player=3 team=3", output);
        }

        [Fact]
        public void APeerWithoutTheSameLimitIsReportedAndNoBotIsAdded()
        {
            // Ann reports no limit, so the B at 2 is blocked. The warning appears both in the log
            // and as red chat text, and no bot is added.
            string output = HostRun.Run("config Online MaxCharactersPerClient 3\n" + Room + "peer Ann\nat 2 key B\nrun 2.5");

            Assert.Contains("ONLINE Ann: no BotsAI or a different limit.", output);
            Assert.Contains("<color=#ff6b6b>Ann: no BotsAI or a different limit.", output);
            Assert.DoesNotContain("ONLINE bot added", output);
        }

        [Fact]
        public void BotsShowTheVanillaFaceAndBotNamesInTheLobbyAndTheMatch()
        {
            string output = HostRun.Run(Room + "at 2 key B\nat 2.5 show\nat 3 start\nrun 4");

            // Faces print as four numbers: the human keeps its own, while the bot must show all
            // zeros in the lobby and, by the regex, in the match.
            Assert.Contains("room: slot 0 of Player name=Player color=0 ready=False face=3/2/0/0", output);
            Assert.Contains("room: slot 1 of Player name=Bot 1 color=1 ready=True face=0/0/0/0", output);
            Assert.Matches("player 1 team=1 bot .* face=0/0/0/0", output);
            Assert.Contains("match: player 0 name=Player", output);
            Assert.Contains("match: player 1 name=Bot 1", output);
        }

        [Fact]
        public void TheRoomTextShowsTheBotCountAndColours()
        {
            string output = HostRun.Run("config Online MaxCharactersPerClient 3\n" + Room + "at 2 key B\nat 2.5 key B\nrun 3");

            // With a limit of 3, the counter reads 2/2 after two bots, and each bot's colour is
            // one above its number.
            Assert.Contains("B - add bot (Bots: 2/2)", output);
            Assert.Contains("<b>Bots:</b> 1: color 2   2: color 3", output);
        }

        [Fact]
        public void APopUpOfferingRematchWhileOnlyBotsPlayIsAnsweredAfterThreeSeconds()
        {
            // A two-bot map with no lobby, where the pop-up opened at 1 s must be answered at 4.0
            // s.
            string output = HostRun.Run("map\n##########\n#0......1#\n##########\nend\nplayer 0 bot\nplayer 1 bot\n"
                + "at 1 popup EXIT | REMATCH\nrun 4.5");

            Assert.Contains("RESULT game-over auto-rematch", output);
            Assert.Contains("popup: REMATCH chosen t=4.0", output);
        }
    }
}
