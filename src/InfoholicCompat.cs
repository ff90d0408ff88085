using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace RoundsBots
{
	// Infoholic's stats follow the local player; with bots on this PC that must be the local human.
	internal static class InfoholicCompat
	{
		public static void Apply(Harmony harmony)
		{
			var status = AccessTools.TypeByName("Infoholic.MonoBehaviours.GameStatusUpdate");
			var getLocalPlayer = status == null ? null : AccessTools.Method(status, "getLocalPlayer");
			if (getLocalPlayer == null)
				return;

			harmony.Patch(getLocalPlayer,
				prefix: new HarmonyMethod(AccessTools.Method(typeof(InfoholicCompat), nameof(LocalHuman))));
			Plugin.Log.LogInfo("Infoholic: stats show the local human (bots ignored).");
		}

		/// <summary>
		/// Runs the original until a PlayerManager exists. After that it returns the local viewer,
		/// which is null when this client controls no player.
		/// </summary>
		private static bool LocalHuman(ref Player __result)
		{
			if (PlayerManager.instance == null)
				return true;

			__result = HiddenCardsCompat.LocalViewer();
			return false;
		}
	}
}
