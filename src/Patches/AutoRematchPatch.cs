using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoundsBots.Patches
{
    // When only bots play, pick REMATCH at the end of the match so experiments
    // run continuously instead of stopping at every game over. The pop-up is
    // RoundsWithFriends' RWF.UI.PopUpMenu, found by name.
    [HarmonyPatch]
    internal static class AutoRematchPatch
    {
        private const string Rematch = "REMATCH";
        private const float DelaySeconds = 3f;

        private static Type popUpType;

        /// <summary>
        /// Returning false skips the patch when RWF is absent. It also caches the type for
        /// TargetMethod and ChooseLater.
        /// </summary>
        private static bool Prepare()
        {
            popUpType = AccessTools.TypeByName("RWF.UI.PopUpMenu");
            return popUpType != null;
        }

        private static MethodBase TargetMethod() => AccessTools.Method(popUpType, "Open");

        private static void Postfix(MonoBehaviour __instance, List<string> choices)
        {
            if (!Plugin.AutoRematch.Value) return;
            if (choices == null || !choices.Contains(Rematch)) return;

            var players = PlayerManager.instance.players.Where(p => p != null).ToArray();
            // The length check is needed because All on an empty list is true.
            if (players.Length == 0 || !players.All(BotBrain.IsBot)) return;

            // The index comes from the choices list, so REMATCH need not be at a fixed position.
            __instance.StartCoroutine(ChooseLater(__instance, choices.IndexOf(Rematch)));
        }

        // Not WaitForSeconds: the pop-up clock may be frozen by the UI.
        private static IEnumerator ChooseLater(MonoBehaviour menu, int index)
        {
            yield return new WaitForSecondsRealtime(DelaySeconds);
            BotLog.Write("RESULT game-over auto-rematch");
            // Reflection because the type is known only by name. SetChoice must come before
            // Choose.
            AccessTools.Method(popUpType, "SetChoice").Invoke(menu, new object[] { index });
            AccessTools.Method(popUpType, "Choose").Invoke(menu, null);
        }
    }
}
