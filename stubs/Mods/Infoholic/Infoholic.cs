// Stand-in for the Infoholic mod: a panel with the stats of the player GameStatusUpdate.getLocalPlayer
// returns, drawn each frame.
using System.Linq;
using BepInEx;
using Infoholic.MonoBehaviours;
using UnityEngine;

namespace Infoholic
{
	[BepInPlugin("infoholic", "Infoholic", "1.0.0")]
	public class InfoholicPlugin : BaseUnityPlugin
	{
		private void Awake() => gameObject.AddComponent<GameStatusUpdate>();
	}
}

namespace Infoholic.MonoBehaviours
{
	public class GameStatusUpdate : MonoBehaviour
	{
		/// <summary>The first player this client controls.</summary>
		public Player getLocalPlayer() => PlayerManager.instance.players.FirstOrDefault(p => p.data.view.IsMine);

		private void OnGUI()
		{
			Player player = getLocalPlayer();
			if (player == null) return;
			CharacterData data = player.data;
			GUI.Box(new Rect(0f, 0f, 240f, 60f), $"Infoholic: player {player.playerID} hp={data.health:F0}/{data.maxHealth:F0} cards={data.currentCards.Count}");
		}
	}
}
