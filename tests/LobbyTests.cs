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
            string early = output.Substring(output.IndexOf("show t=5.90"));
            Assert.StartsWith("lobby: player 1 bot ready=False", early.Substring(early.IndexOf("lobby: player 1")));
            string late = output.Substring(output.IndexOf("show t=6.20"));
            Assert.StartsWith("lobby: player 1 bot ready=True", late.Substring(late.IndexOf("lobby: player 1")));
            Assert.Contains("lobby: match started with 2 players", output);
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

            Assert.Contains("overlay: <b>BotsAI</b> | B - add bot (Bots: 0/2)   N - remove bot", output);
            Assert.Contains("Characters per PC: 3", output);
            Assert.Contains("<color=#ffd27f>Friend: no BotsAI or a different limit.", output);
        }
    }
}
