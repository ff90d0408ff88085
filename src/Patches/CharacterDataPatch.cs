using HarmonyLib;
using InControl;
using UnityEngine;

namespace RoundsBots.Patches
{
	/// <summary>Gives bots fully local control: instead of forwarding inputs to a remote AI master,
	/// the character gets an InControl device that BotBrain drives.</summary>
	[HarmonyPatch(typeof(CharacterData), nameof(CharacterData.SetAI))]
	static class CharacterDataSetAiPatch
	{
		private static void Postfix(CharacterData __instance, Player aiMaster)
		{
			// Only a bot without an AI master, owned by this client, is driven locally.
			if (aiMaster != null || __instance.view == null || !__instance.view.IsMine)
				return;

			var playerAPI = __instance.GetComponent<PlayerAPI>();
			if (playerAPI != null)
				playerAPI.enabled = false;

			// An existing actions object is kept, so a repeated SetAI does not swap the device
			// out.
			if (__instance.playerActions == null)
			{
				var actions = PlayerActions.CreateWithControllerBindings();
				actions.Device = new InputDevice("RoundsBot");
				__instance.playerActions = actions;
			}
			// Controller input makes the character read its actions from the device.
			__instance.input.inputType = GeneralInput.InputType.Controller;

			// Guarded so a repeated SetAI never adds a second brain.
			if (__instance.GetComponent<BotBrain>() == null)
				__instance.gameObject.AddComponent<BotBrain>();
		}
	}

	/// <summary>Bots carry unreadied CharacterSelectionInstances; the character screen waits for them,
	/// so they press ready once the round's joining has settled — each new arrival restarts the count.</summary>
	[HarmonyPatch(typeof(CharacterSelectionInstance), "Update")]
	static class CharacterSelectionAutoReadyPatch
	{
		private const float QuietSecondsBeforeReady = 4f;
		/// <summary>
		/// These statics are shared by every selection instance, so all bots wait on the same
		/// timer. The starting value of -1 makes the first call start the count.
		/// </summary>
		private static int lastPlayerCount = -1;
		private static float lastJoinAt;

		private static void Postfix(CharacterSelectionInstance __instance)
		{
			if (__instance.isReady || !BotBrain.IsBot(__instance.currentPlayer) || PlayerManager.instance == null)
				return;

			int count = PlayerManager.instance.players.Count;
			// Any change in player count, a join or a leave, restarts the wait. A join at 10 s
			// readies bots at 14 s if nothing else changes.
			if (count != lastPlayerCount)
			{
				lastPlayerCount = count;
				lastJoinAt = Time.unscaledTime;
			}
			if (Time.unscaledTime - lastJoinAt < QuietSecondsBeforeReady)
				return;

			__instance.ReadyUp();
		}
	}
}
