// Stand-in for ModdingUtils' CardBarUtils: finds a player's card bar among the game's card bars.
namespace ModdingUtils.Utils
{
	public class CardBarUtils
	{
		public static CardBarUtils instance = new CardBarUtils();

		public CardBar PlayersCardBar(int playerID) => CardBarHandler.instance.Bar(playerID);
	}
}
