/*
 * Harmony patches and helpers that make the bots this mod runs show the vanilla face and a "Bot n"
 * name, both in matches and in a lobby library that is reached only through type names. Apply
 * installs prefixes on both RPCA_SetFace methods that zero the face arguments before the original
 * runs, and a postfix on card-choice display. When the lobby nickname getter resolves, it also
 * adds a postfix there. Whether a player is a bot is decided by matching a local ID against the
 * owner's announced list, which is the local list for the local owner and the "rbBots" player
 * property for remote owners. RefreshLobbyFaces and RefreshNameTags can be called repeatedly,
 * because already-reset equippers are remembered and unchanged text is left alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoundsBots
{
    // Purely cosmetic bot touches.
    internal static class BotLook
    {
        /// <summary>
        /// Remote owners publish the local IDs of their bots as an int[] custom property under this
        /// key, and AnnouncedBots reads it back.
        /// </summary>
        public const string BotsKey = "rbBots";

        /// <summary>
        /// Each read builds a new default PlayerFace, so no equipper receives an instance that
        /// another one already holds.
        /// </summary>
        private static PlayerFace VanillaFace => new PlayerFace();

        public static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Player), "RPCA_SetFace"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BotLook), nameof(VanillaFaceForBots))));
            harmony.Patch(
                AccessTools.Method(typeof(CharacterCreatorItemEquipper), "RPCA_SetFace"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(BotLook), nameof(VanillaPortraitForBots))));
            harmony.Patch(
                AccessTools.Method(typeof(CardChoiceVisuals), nameof(CardChoiceVisuals.Show)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(BotLook), nameof(VanillaFaceWhenBotPicks))));
            // When the lobby type or its NickName getter can't be resolved, the lookup yields null
            // and the name patch is skipped.
            var lobbyNick = AccessTools.PropertyGetter(
                AccessTools.TypeByName("RWF.LobbyCharacter"), "NickName");
            if (lobbyNick != null)
                harmony.Patch(lobbyNick, postfix: new HarmonyMethod(AccessTools.Method(typeof(BotLook), nameof(BotName))));
        }

        // Announced bots of an owner: the local answer is ours, remote owners
        // publish theirs in their player properties.
        public static int[] AnnouncedBots(Photon.Realtime.Player owner)
        {
            if (owner != null && owner.IsLocal) return OnlineBots.LocalBots;
            // A null owner, a missing property or a value that isn't an int[] all give an empty
            // array, so callers can use Contains and IndexOf without null checks.
            return owner?.CustomProperties[BotsKey] as int[] ?? Array.Empty<int>();
        }

        // Whether a player is one of the bots this mod runs: either it carries
        // a brain here, or its owner announced its local ID.
        private static readonly MethodInfo AdditionalDataMethod = AccessTools.Method(AccessTools.TypeByName("RWF.PlayerExtensions"), "GetAdditionalData");
        private static readonly FieldInfo LocalIdField = AccessTools.Field(AccessTools.TypeByName("RWF.PlayerAdditionalData"), "localID");
        public static bool IsBot(Player player)
        {
            if (player == null) return false;
            if (player.GetComponent<BotBrain>() != null) return true;
            // Offline, or when the reflected members are missing, only a local BotBrain marks a
            // player as a bot.
            if (PhotonNetwork.OfflineMode || AdditionalDataMethod == null || LocalIdField == null || player.data?.view == null) return false;
            var additional = AdditionalDataMethod.Invoke(null, new object[] { player });
            // Example: if the owner announced {0, 2}, a player with localID 2 counts as a bot and
            // one with localID 1 does not.
            return additional != null
                && AnnouncedBots(player.data.view.Owner).Contains((int)LocalIdField.GetValue(additional));
        }

        public static void ApplyVanillaFace(CharacterCreatorItemEquipper equipper)
        {
            if (equipper != null) equipper.EquipFace(VanillaFace);
        }

        // Type names only: the library isn't our dependency and must never
        // load with us.
        private static readonly Type SelectorType = AccessTools.TypeByName("RWF.UI.PrivateRoomCharacterSelectionInstance");
        /// <summary>
        /// A null selector gives null, and IsLobbyBot treats null as not a bot.
        /// </summary>
        private static object LobbyCharacterOf(Component selector) =>
            selector == null
                ? null
                : Traverse.Create(selector).Property("currentPlayer").GetValue();
        private static bool IsLobbyBot(object lobbyCharacter)
        {
            if (lobbyCharacter == null) return false;
            var self = Traverse.Create(lobbyCharacter);
            return AnnouncedBots(self.Field("networkPlayer").GetValue<Photon.Realtime.Player>())
                .Contains(self.Field("localID").GetValue<int>());
        }

        // Lobby portraits of bot slots get the vanilla face. Once per
        // equipper: later equips must be able to change the face.
        private static readonly HashSet<int> VanillaApplied = new HashSet<int>();
        public static void RefreshLobbyFaces()
        {
            if (SelectorType == null) return;
            // FindObjectsOfType returns plain Objects, and OfType keeps only Components so that
            // their children can be searched.
            foreach (var selector in UnityEngine.Object.FindObjectsOfType(SelectorType).OfType<Component>())
            {
                if (!IsLobbyBot(LobbyCharacterOf(selector))) continue;
                foreach (var equipper in selector.GetComponentsInChildren<CharacterCreatorItemEquipper>(true))
                    if (VanillaApplied.Add(equipper.GetInstanceID())) ApplyVanillaFace(equipper);
            }
        }

        private static void MakeVanilla(ref int eyeID, ref Vector2 eyeOffset,
            ref int mouthID, ref Vector2 mouthOffset, ref int detailID, ref Vector2 detailOffset,
            ref int detail2ID, ref Vector2 detail2Offset)
        {
            // Part ID 0 with zero offsets is what this code uses as the vanilla face.
            eyeID = mouthID = detailID = detail2ID = 0;
            eyeOffset = mouthOffset = detailOffset = detail2Offset = Vector2.zero;
        }

        // in-match faces: bots always show the vanilla face
        private static void VanillaFaceForBots(Player __instance,
            ref int eyeID, ref Vector2 eyeOffset, ref int mouthID, ref Vector2 mouthOffset,
            ref int detailID, ref Vector2 detailOffset, ref int detail2ID, ref Vector2 detail2Offset)
        {
            // The prefix returns void, so the original RPC always runs, only with zeroed arguments
            // when the player is a bot.
            if (!IsBot(__instance)) return;
            MakeVanilla(ref eyeID, ref eyeOffset, ref mouthID, ref mouthOffset,
                ref detailID, ref detailOffset, ref detail2ID, ref detail2Offset);
        }

        // remap only equippers under a bot's lobby selector
        private static void VanillaPortraitForBots(CharacterCreatorItemEquipper __instance,
            ref int eyeID, ref Vector2 eyeOffset, ref int mouthID, ref Vector2 mouthOffset,
            ref int detailID, ref Vector2 detailOffset, ref int detail2ID, ref Vector2 detail2Offset)
        {
            // The search walks up the hierarchy, so an equipper that is not under a lobby selector
            // keeps its arguments.
            var selector = SelectorType == null
                ? null
                : __instance.GetComponentInParent(SelectorType);
            if (selector == null || !IsLobbyBot(LobbyCharacterOf(selector))) return;
            MakeVanilla(ref eyeID, ref eyeOffset, ref mouthID, ref mouthOffset,
                ref detailID, ref detailOffset, ref detail2ID, ref detail2Offset);
        }

        // a bot's card pick shows the vanilla face
        private static void VanillaFaceWhenBotPicks(CardChoiceVisuals __instance, int pickerID)
        {
            // When no player's playerID matches pickerID, picker is null and IsBot rejects it.
            var picker = PlayerManager.instance?.players?.FirstOrDefault(p => p != null && p.playerID == pickerID);
            if (!IsBot(picker)) return;
            // As a postfix, this runs after Show, so the vanilla face replaces whatever the
            // picker's equipper held at that point.
            ApplyVanillaFace(__instance.GetComponentInChildren<CharacterCreatorItemEquipper>());
        }

        // announced bots read "Bot {n}", numbered by local ID per owner;
        // remote bots also carry their owner's nickname
        public static string BotNameFor(Player player)
        {
            if (player == null || PhotonNetwork.OfflineMode || AdditionalDataMethod == null || LocalIdField == null || player.data?.view == null) return null;
            var additional = AdditionalDataMethod.Invoke(null, new object[] { player });
            if (additional == null) return null;
            var owner = player.data.view.Owner;
            // Sorting ties the numbering to local ID order rather than announcement order: with
            // announced {3, 1}, localID 1 reads "Bot 1" and localID 3 reads "Bot 2".
            var bots = AnnouncedBots(owner).OrderBy(id => id).ToArray();
            var i = Array.IndexOf(bots, (int)LocalIdField.GetValue(additional));
            return i < 0 ? null
                : owner.IsLocal ? $"Bot {i + 1}"
                : $"Bot {i + 1} ({owner.NickName})";
        }

        // in-match name tags show the bot name
        public static void RefreshNameTags()
        {
            if (PlayerManager.instance == null) return;
            foreach (var player in PlayerManager.instance.players)
            {
                var tag = BotNameFor(player);
                if (tag == null) continue;
                foreach (var label in player.GetComponentsInChildren<PlayerName>(true))
                {
                    var text = label.GetComponentInParent<TMPro.TextMeshProUGUI>();
                    // Comparing first means that repeated refreshes only write text that differs
                    // from the bot name.
                    if (text != null && text.text != tag) text.text = tag;
                }
            }
        }

        /// <summary>
        /// This is a postfix on the lobby NickName getter, and __instance is object because the
        /// lobby type is only known by name.
        /// </summary>
        private static void BotName(object __instance, ref string __result)
        {
            var self = Traverse.Create(__instance);
            var networkPlayer = self.Field("networkPlayer").GetValue<Photon.Realtime.Player>();
            var localID = self.Field("localID").GetValue<int>();
            var bots = AnnouncedBots(networkPlayer).OrderBy(id => id).ToArray();
            var index = Array.IndexOf(bots, localID);
            if (index < 0)
            {
                // slots beyond the announced set drop the numbered suffix
                // once the owner runs bots
                var plain = $"{networkPlayer.NickName} {localID + 1}";
                // Example: owner "Ann" announced {0}, so slot localID 1 has the default "Ann 2",
                // which becomes "Ann". With nothing announced, the name stays "Ann 2".
                if (bots.Length > 0 && __result == plain) __result = networkPlayer.NickName;
                return;
            }
            // This numbering matches BotNameFor, so a bot carries the same name in the lobby and
            // in the match.
            __result = networkPlayer.IsLocal
                ? $"Bot {index + 1}"
                : $"Bot {index + 1} ({networkPlayer.NickName})";
        }
    }
}
