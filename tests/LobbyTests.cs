/*
 * These scripts open the local lobby with at 1 lobby and add bots with key B. The tests then read
 * the overlay text and the lobby lines that show prints.
 */
using Xunit;

namespace RoundsBots.Tests
{
    public class LobbyTests
    {
        [Fact]
        public void BInTheLocalLobbyAddsABotThatReadiesAfterFourQuietSecondsAndStarts()
        {
            string output = HostRun.Run(
                "player 0 human\n" +
                "at 1 lobby\n" +
                "at 2 key B\n" +
                "at 5.9 show\n" +
                "at 6.2 show\n" +
                "at 9 start\n" +
                "run 10\n");

            Assert.Contains("overlay: BotsAI: B - add bot", output);
            Assert.Contains("Bot brain attached to player 1 (team 1).", output);
            // Added at 2 s, the bot is still not ready at 5.9 s but is ready at 6.2 s, which fits
            // readying after four quiet seconds, at 6.0 s.
            string early = output.Substring(output.IndexOf("show t=5.90"));
            Assert.StartsWith("lobby: player 1 bot ready=False", early.Substring(early.IndexOf("lobby: player 1")));
            string late = output.Substring(output.IndexOf("show t=6.20"));
            Assert.StartsWith("lobby: player 1 bot ready=True", late.Substring(late.IndexOf("lobby: player 1")));
            Assert.Contains("lobby: match started with 2 players", output);
        }

        [Fact]
        public void TheLobbysBotsStartTheMatchOnTheirSpawns()
        {
            string output = HostRun.Run(
                "map\n####################\n#0.....1......2....#\n####################\nend\n" +
                "player 0 human\nat 1 lobby\nat 2 key B\nat 3 key B\nat 9 start\nat 9 show\nrun 9.1\n");

            // Player 1 spawned at column 7 and player 2 at column 14 of the 20-wide map, so x =
            // column - 9.5 gives -2.5 and 4.5.
            string started = output.Substring(output.IndexOf("lobby: match started with 3 players"));
            Assert.Contains("player 1 team=1 bot pos=(-2.5,-0.5)", started);
            Assert.Contains("player 2 team=2 bot pos=(4.5,-0.5)", started);
        }

        [Fact]
        public void TheOverlayShowsTheOnlineRoomTextAndTheLastMessage()
        {
            string output = HostRun.Run(
                "online\n" +
                "peer Friend limit 2\n" +
                "config Online MaxCharactersPerClient 3\n" +
                "at 1 lobby\n" +
                "at 2 key B\n" +
                "at 2.5 show\n" +
                "run 3\n");

            // Online with peer Friend, the overlay shows the bot count out of 2 and the local 3
            // characters per PC. Friend's differing limit earns the coloured notice.
            Assert.Contains("overlay: <b>BotsAI</b> | B - add bot (Bots: 0/2)   N - remove bot", output);
            Assert.Contains("Characters per PC: 3", output);
            Assert.Contains("<color=#ffd27f>Friend: no BotsAI or a different limit.", output);
        }
    }
}
