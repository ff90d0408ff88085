using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RoundsBots
{
	/// <summary>
	/// Everything is found by reflection, so nothing is patched when Hidden Cards or its choice
	/// patch is missing.
	/// </summary>
	internal static class HiddenCardsCompat
	{
		private static FieldInfo tempEnableField;
		private static FieldInfo instanceField;
		private static FieldInfo gameGoingField;
		private static MethodInfo testCardMethod;
		private static FieldInfo cardBarsInstanceField;
		private static MethodInfo playersCardBarMethod;

		public static void Apply(Harmony harmony)
		{
			var hc = AccessTools.TypeByName("HiddenCards.HC");
			var choicePatch = AccessTools.TypeByName("UniqueCardChoicePatch");
			var cardBarUtils = AccessTools.TypeByName("ModdingUtils.Utils.CardBarUtils");

			Plugin.Log.LogInfo($"Hidden Cards compat: HC={hc != null} choicePatch={choicePatch != null} cardBars={cardBarUtils != null}");
			if (hc == null || choicePatch == null)
				return;

			tempEnableField = AccessTools.Field(hc, "tempEnable");
			instanceField = AccessTools.Field(hc, "instance");
			gameGoingField = AccessTools.Field(hc, "gameGoing");
			testCardMethod = AccessTools.Method(hc, "TestCard");
			// CardBarUtils is optional, and without it ClearEnemyBars does nothing.
			cardBarsInstanceField = cardBarUtils == null ? null : AccessTools.Field(cardBarUtils, "instance");
			// PlayersCardBar(int) looks a card bar up by player id.
			playersCardBarMethod = cardBarUtils == null ? null
				: AccessTools.Method(cardBarUtils, "PlayersCardBar", new[] { typeof(int) });

			harmony.Patch(
				AccessTools.Method(hc, "Update"),
				prefix: new HarmonyMethod(AccessTools.Method(typeof(HiddenCardsCompat), nameof(ClearEnemyBars))));

			// RPC_HideHiddenCards also calls TestCard() on the already-shown card,
			// so our prefix must skip the original.
			harmony.Patch(
				AccessTools.Method(choicePatch, "RPC_HideHiddenCards"),
				prefix: new HarmonyMethod(AccessTools.Method(typeof(HiddenCardsCompat), nameof(HideEnemyChoice))));

			Plugin.Log.LogInfo("Hidden Cards: local human is the viewer (bots ignored).");
		}

		// The first local player that is not a bot, else the first local player.
		// Infoholic's panel uses this too.
		internal static Player LocalViewer()
		{
			var candidates = PlayerManager.instance.players.Where(p =>
				p != null && p.data?.view != null && p.data.view.IsMine).ToList();
			// If every local player is a bot, the first of them is used.
			return candidates.FirstOrDefault(p => !BotLook.IsBot(p)) ?? candidates.FirstOrDefault();
		}

		// Clears the card bar of every player outside the viewer's team while a game is going.
		private static bool ClearEnemyBars()
		{
			object hc = instanceField.GetValue(null);
			bool tempEnable = (bool)tempEnableField.GetValue(null);
			bool gameGoing = hc != null && (bool)gameGoingField.GetValue(hc);

			// There is no viewer unless tempEnable is set and a game is going.
			var viewer = tempEnable && gameGoing ? LocalViewer() : null;
			if (viewer == null)
				return false;

			var cardBarUtils = cardBarsInstanceField?.GetValue(null);
			if (cardBarUtils == null)
				return false;

			// Every player whose team differs from the viewer's, including bots on other teams,
			// has its bar cleared.
			foreach (var player in PlayerManager.instance.players.Where(p => p.teamID != viewer.teamID))
			{
				if (playersCardBarMethod.Invoke(cardBarUtils, new object[] { player.playerID }) is CardBar bar)
					bar.ClearBar();
			}

			// Returning false always skips the original Update, so this prefix replaces it.
			return false;
		}

		/// <summary>
		/// Logs only when the picker changes, not on every pick.
		/// </summary>
		private static int lastLoggedPicker = -1;

		// Hides a pick only from a viewer on another team than the picker.
		private static bool HideEnemyChoice(int targetCardID, int pickID)
		{
			var viewer = LocalViewer();
			var picker = PlayerManager.instance.players.FirstOrDefault(p => p.playerID == pickID);
			var pickedCard = PhotonNetwork.GetPhotonView(targetCardID);

			// The pick is hidden only when viewer, picker and card are all found and the teams
			// differ. Otherwise it stays visible.
			bool hide = viewer != null
				&& picker != null
				&& pickedCard != null
				&& viewer.teamID != picker.teamID;

			if (pickID != lastLoggedPicker)
			{
				lastLoggedPicker = pickID;
				BotLog.Write($"HIDDENCARDS viewer={viewer?.playerID} viewerTeam={viewer?.teamID} picker={pickID} pickerTeam={picker?.teamID} hide={hide}");
			}

			if (!hide)
				return false;

			testCardMethod.Invoke(null, new object[] { pickedCard.gameObject });
			// Returning false skips the original on both paths.
			return false;
		}
	}
}
