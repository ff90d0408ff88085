// Host side of `mod NAME [OPTION=VALUE]`: the mod stand-in the chainloader loads beside the plug-in.
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

internal static class Mods
{
	public static Type Prepare(string name, string[] options)
	{
		switch (name)
		{
			case "friendlyfire":
				// The mod's own cfg holds the rule before it loads, as a user would have set it.
				Program.SetConfig("pykess.rounds.plugins.togglefriendlyfire", "ToggleFriendlyFire", "DisableSelfDamage",
					options.Contains("selfdamage=off") ? "true" : "false");
				return typeof(FriendlyFire.ToggleFriendlyFire);
			case "hiddencards":
				// With Hidden Cards loaded, each pick sends its RPC; the stand-in has no Harmony, so the host hooks the pick.
				new Harmony("host.hiddencards").Patch(AccessTools.Method(typeof(CardChoice), nameof(CardChoice.Pick)),
					prefix: new HarmonyMethod(AccessTools.Method(typeof(Mods), nameof(SendHideHiddenCards))));
				return typeof(HiddenCards.HC);
			case "infoholic":
				return typeof(Infoholic.InfoholicPlugin);
			default:
				throw new ArgumentException($"unknown mod {name}");
		}
	}

	private static void SendHideHiddenCards(CardChoice __instance, GameObject pickedCard)
	{
		if (pickedCard != null && pickedCard.GetComponent<PhotonView>() is PhotonView view)
			UniqueCardChoicePatch.RPC_HideHiddenCards(view.ViewID, __instance.pickrID);
	}
}
