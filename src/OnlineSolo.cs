/*
 * Lets one client play an online RoundsWithFriends (RWF) room with only its own bots, and lets
 * each client field more than two characters. Apply runs once at load and patches RWF and
 * MapManager through Harmony. The transpilers run inside those Patch calls and increment the
 * static counters replacements and arraySizeReplacements, which Apply and PatchSetCharacter check
 * right afterwards to set SoloUnavailableReason. At runtime RWF's PlayerCount reads go through
 * EffectivePlayerCount, which depends on OwnBotsInRoom being set from outside this class. Announce
 * and PeersCompatible exchange ConfiguredLimit through a player property so that a mismatched peer
 * can be reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoundsBots
{
    internal static class OnlineSolo
    {
        /// <summary>
        /// Key under which Announce publishes, and PeersCompatible reads, each player's character
        /// limit.
        /// </summary>
        private const string LimitPropertyKey = "rbMaxChars";
        public static int OwnBotsInRoom { get; set; }
        /// <summary>
        /// Stays null unless Apply or PatchSetCharacter finds fewer patch sites than expected; it
        /// then holds a message naming the feature that is unavailable.
        /// </summary>
        public static string SoloUnavailableReason { get; private set; }
        /// <summary>
        /// Number of PlayerCount reads rewritten by CountBotsAsClient across both RWF methods;
        /// Apply expects at least 2.
        /// </summary>
        private static int replacements;
        private static int arraySizeReplacements;
        /// <summary>
        /// Writable reference to MapManager's private otherPlayersMostRecentlyLoadedLevel field,
        /// used by CountOwnMapLoad.
        /// </summary>
        private static readonly AccessTools.FieldRef<MapManager, int> OthersLoadedLevel =
            AccessTools.FieldRefAccess<MapManager, int>("otherPlayersMostRecentlyLoadedLevel");
        /// <summary>
        /// RWF's own per-client cap; at this value PeersCompatible treats every peer as compatible.
        /// </summary>
        private const int RwfDefaultLimit = 2;
        public static int ConfiguredLimit => Plugin.MaxCharactersPerClient.Value;

        public static void Apply(Harmony harmony)
        {
            // Both types are looked up by name, so RWF is not a compile-time reference.
            var rwf = AccessTools.TypeByName("RWF.PrivateRoomHandler");
            var rwfMod = AccessTools.TypeByName("RWF.RWFMod");
            var transpiler = new HarmonyMethod(AccessTools.Method(typeof(OnlineSolo), nameof(CountBotsAsClient)));
            int patched = 0;
            MethodBase[] methods =
            {
                AccessTools.PropertyGetter(rwf, "GameCanStart"),
                AccessTools.Method(rwf, "Update"),
            };
            foreach (var method in methods)
            {
                // A method that is not found is skipped, but it also keeps patched below 2, which
                // triggers the warning.
                if (method == null) continue;
                harmony.Patch(method, transpiler: transpiler);
                patched++;
            }
            // Each of the two methods should contain at least one PlayerCount read, so fewer than
            // 2 patched methods or fewer than 2 replacements marks solo play unavailable.
            if (patched < 2 || replacements < 2)
            {
                SoloUnavailableReason = "solo play unavailable: RWF changed (see LogOutput)";
                Plugin.Log.LogWarning($"Online solo: patched methods={patched}, PlayerCount checks replaced={replacements}");
            }
            var limit = AccessTools.PropertyGetter(rwfMod, "MaxCharactersPerClient");
            if (limit != null)
            {
                // The postfix makes RWF's MaxCharactersPerClient getter report ConfiguredLimit
                // instead of its own value.
                harmony.Patch(limit, postfix: new HarmonyMethod(AccessTools.Method(typeof(OnlineSolo), nameof(OverrideLimit))));
            }
            PatchSetCharacter(harmony);
            harmony.Patch(AccessTools.Method(typeof(MapManager), nameof(MapManager.ReportMapLoaded)),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(OnlineSolo), nameof(CountOwnMapLoad))));
            // A prefix that returns false makes Harmony skip the original, so the Update methods
            // of ArtHandler and GM_ArmsRace do not run while OnlineBots.RoomOpen is true.
            var skipVanilla = new HarmonyMethod(AccessTools.Method(typeof(OnlineSolo), nameof(SkipVanillaKeysInRoom)));
            foreach (var name in new[] { "ArtHandler", "GM_ArmsRace" })
            {
                var updateMethod = AccessTools.Method(AccessTools.TypeByName(name), "Update");
                if (updateMethod != null) harmony.Patch(updateMethod, prefix: skipVanilla);
            }
            Plugin.Log.LogInfo($"Online solo: PlayerCount checks replaced={replacements}, SetCharacter array size patched={arraySizeReplacements}, MaxCharactersPerClient={ConfiguredLimit}");
        }

        private static bool SkipVanillaKeysInRoom() => !OnlineBots.RoomOpen;

        // MapManager waits for the other players to report the loaded level.
        // With no other client in the room nobody reports it, so this client's
        // own load stands in for theirs.
        private static void CountOwnMapLoad(MapManager __instance, int levelID)
        {
            // Only when this client is alone in the room; with two or more players the real
            // reports from the other players are left to arrive.
            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.PlayerCount <= 1)
            {
                OthersLoadedLevel(__instance) = levelID;
            }
        }

        // RWF.PhotonPlayerExtensions.SetCharacter sizes its LobbyCharacter[] with
        // a fixed 2. The cap itself comes from MaxCharactersPerClient (patched in
        // Apply); the array is here.
        private static void PatchSetCharacter(Harmony harmony)
        {
            var extensions = AccessTools.TypeByName("RWF.PhotonPlayerExtensions");
            var method = extensions == null ? null : AccessTools.Method(extensions, "SetCharacter");
            if (method != null)
            {
                harmony.Patch(method, transpiler: new HarmonyMethod(AccessTools.Method(typeof(OnlineSolo), nameof(UseLimitForArray))));
            }
            // Warns only when the limit needs a bigger array; at a limit of 2, RWF's fixed size
            // already matches.
            if (arraySizeReplacements != 1 && ConfiguredLimit > 2)
            {
                SoloUnavailableReason = "limit > 2 unavailable: RWF changed - set MaxCharactersPerClient = 2";
                Plugin.Log.LogWarning($"Online solo: SetCharacter array size replacements={arraySizeReplacements}");
            }
        }

        // Replaces the `ldc.i4.2` that sizes SetCharacter's LobbyCharacter[].
        private static IEnumerable<CodeInstruction> UseLimitForArray(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            // Stops one short of the end because each check looks at the pair i and i+1.
            for (int i = 0; i + 1 < code.Count; i++)
            {
                bool two = code[i].opcode == OpCodes.Ldc_I4_2;
                // Matching the element type by name ties the rewrite to RWF's LobbyCharacter
                // without referencing RWF's assembly.
                bool newArray = code[i + 1].opcode == OpCodes.Newarr && (code[i + 1].operand as Type)?.Name == "LobbyCharacter";
                if (!two || !newArray) continue;
                // The call pushes ConfiguredLimit where the constant 2 was, so a limit of 5 gives
                // the array 5 slots. MoveLabelsFrom keeps any branch that targeted the old
                // instruction pointing at the new one.
                code[i] = new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(OnlineSolo), nameof(ConfiguredLimit))).MoveLabelsFrom(code[i]);
                arraySizeReplacements++;
            }
            return code;
        }

        private static IEnumerable<CodeInstruction> CountBotsAsClient(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                // Matches any PlayerCount getter declared on RoomInfo or on a subclass such as
                // Room.
                if (instruction.operand is MethodInfo method &&
                    method.Name == "get_PlayerCount" &&
                    typeof(RoomInfo).IsAssignableFrom(method.DeclaringType))
                {
                    replacements++;
                    // The replacement must return the same type as the getter it stands in for:
                    // byte getters get EffectivePlayerCount, and all others get the int wrapper.
                    var name = method.ReturnType == typeof(byte) ? nameof(EffectivePlayerCount) : nameof(EffectivePlayerCountInt);
                    // The room instance is already on the stack for the original call and becomes
                    // the static method's room argument, so the stack stays balanced.
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(OnlineSolo), name)).MoveLabelsFrom(instruction);
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        public static int EffectivePlayerCountInt(RoomInfo room) => EffectivePlayerCount(room);

        public static byte EffectivePlayerCount(RoomInfo room)
        {
            // Uses Room's own PlayerCount when the value is a Room, falls back to RoomInfo's, and
            // yields 0 for null.
            var players = (room as Room)?.PlayerCount ?? room?.PlayerCount ?? 0;
            // Adds one only when this client is alone and owns at least one bot. For example, 1
            // player with 3 bots gives 2, 2 players stay 2, and 0 stays 0, so bots never add more
            // than one.
            var effective = players + (OwnBotsInRoom > 0 && players == 1 ? 1 : 0);
            // Clamped to 255 before the byte cast.
            return (byte)Math.Min(byte.MaxValue, effective);
        }

        private static void OverrideLimit(ref int __result) => __result = ConfiguredLimit;

        // Publishes this client's limit in its player properties so peers can
        // detect a mismatch.
        public static void Announce()
        {
            var local = PhotonNetwork.LocalPlayer;
            if (local == null || PhotonNetwork.CurrentRoom == null) return;
            // Skips the network property update when the stored value already equals the limit, so
            // repeated calls send nothing new.
            if (local.CustomProperties[LimitPropertyKey] is int announced && announced == ConfiguredLimit) return;
            local.SetCustomProperties(new Hashtable { [LimitPropertyKey] = ConfiguredLimit });
        }

        // With the default limit every peer is compatible; otherwise each other
        // player must have announced the same limit.
        public static bool PeersCompatible(out string problem)
        {
            problem = null;
            // Without a room there is nothing to compare against.
            if (ConfiguredLimit == RwfDefaultLimit || PhotonNetwork.CurrentRoom == null) return true;
            var mismatched = PhotonNetwork.PlayerListOthers.FirstOrDefault(p =>
                !(p.CustomProperties[LimitPropertyKey] is int limit && limit == ConfiguredLimit));
            if (mismatched == null) return true;
            // Only the first mismatched player is named in the message.
            problem = $"{mismatched.NickName}: no BotsAI or a different limit. Glitches possible - to play with them, leave the room and set [Online] MaxCharactersPerClient = 2";
            return false;
        }
    }
}
