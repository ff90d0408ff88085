// Stand-in for the Hidden Cards mod: while its switch is on and a game is going, the cards of the
// other teams stay hidden from this client's player (their card bars are cleared), and a pick sent
// to UniqueCardChoicePatch.RPC_HideHiddenCards hides the picked card.
using System.Collections;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ModdingUtils.Utils;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace HiddenCards
{
	[BepInPlugin("hiddencards", "Hidden Cards", "1.0.0")]
	public class HC : BaseUnityPlugin
	{
		private static readonly ManualLogSource Log = new ManualLogSource("Hidden Cards");

		public static HC instance;

		/// <summary>The mod's switch, on unless a user turns it off.</summary>
		public static bool tempEnable = true;

		/// <summary>Set by the game mode's GameStart hook, cleared by GameEnd.</summary>
		public bool gameGoing;

		private void Awake()
		{
			instance = this;
			GameModeManager.AddHook(GameModeHooks.HookGameStart, _ => SetGameGoing(true));
			GameModeManager.AddHook(GameModeHooks.HookGameEnd, _ => SetGameGoing(false));
		}

		private IEnumerator SetGameGoing(bool going)
		{
			gameGoing = going;
			yield break;
		}

		/// <summary>Clears the card bars of the players outside the team of this client's first player.</summary>
		private void Update()
		{
			Player local = PlayerManager.instance.players.FirstOrDefault(p => p.data.view.IsMine);
			if (!tempEnable || !gameGoing || local == null) return;
			foreach (Player player in PlayerManager.instance.players.Where(p => p.teamID != local.teamID))
				CardBarUtils.instance.PlayersCardBar(player.playerID)?.ClearBar();
		}

		/// <summary>Hides a card: it is taken out of view.</summary>
		public static void TestCard(GameObject card)
		{
			card.SetActive(false);
			Log.LogInfo($"Card {card.GetComponent<CardInfo>()?.cardName} hidden.");
		}
	}
}

/// <summary>Hidden Cards' part of the card pick: the pick sends the picked card's view and the picker here.</summary>
public static class UniqueCardChoicePatch
{
	public static void RPC_HideHiddenCards(int targetCardID, int pickID)
	{
		PhotonView card = PhotonNetwork.GetPhotonView(targetCardID);
		if (card != null) HiddenCards.HC.TestCard(card.gameObject);
	}
}
