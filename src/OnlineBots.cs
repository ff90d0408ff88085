/*
 * Manages bots that this client adds to an online lobby run by RWF's private room, reaching RWF's
 * types only through reflection. Each Update first hands spawned bot players to the AI. Then,
 * while a room is open and readies are not locked, it merges recent and listed bot slots,
 * announces them as a player property and reads the B, N and digit keys. Every half second it also
 * re-readies bots and repairs their lobby cards. A bot is a lobby character in the local player's
 * "players" Photon property whose slot maps, in the handler's device map, to a device held in
 * BotDevices. That set is how BotSlots, KeepBotsReady and AttachBrains tell bots from real
 * players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using InControl;
using Photon.Pun;
using RoundsBots.Logic;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace RoundsBots
{
    // Lets bots join an online private room until the host presses Start and
    // hands each bot's player to the AI once it exists.
    internal sealed class OnlineBots : MonoBehaviour
    {
        // Slots of bots added within the last few seconds, which the room's
        // properties may not show yet.
        private static IEnumerable<int> RecentlyAdded() =>
            AddedAt.Where(kv => Time.unscaledTime - kv.Value < AddedGraceSeconds)
                .Select(kv => kv.Key).ToArray();

        /// <summary>
        /// Status text from Say, paired with MessageUntil so a reader can drop it once unscaled
        /// time passes that moment.
        /// </summary>
        public static string Message { get; private set; }
        public static float MessageUntil { get; private set; }
        /// <summary>
        /// Refreshed every Update: true only while online with the private room's handler present
        /// and open.
        /// </summary>
        public static bool RoomOpen { get; private set; }

        /// <summary>
        /// Sets the text and its expiry together, MessageSeconds (2) ahead, and copies it to the
        /// bot log.
        /// </summary>
        private static void Say(string text)
        {
            Message = text;
            MessageUntil = Time.unscaledTime + MessageSeconds;
            BotLog.Write("ONLINE " + text);
        }

        // Slots of this client's bots in the room.
        public static int[] LocalBots { get; private set; } = new int[0];

        /// <summary>
        /// Unscaled time each bot slot was added at; RecentlyAdded keeps a slot listed for
        /// AddedGraceSeconds after this, and RemoveBot drops the entry.
        /// </summary>
        static readonly Dictionary<int, float> AddedAt = new Dictionary<int, float>();

        // RWF's lobby display, which holds one selector card per character.
        static readonly Type VersusType = AccessTools.TypeByName("RWF.VersusDisplay");
        static readonly System.Reflection.FieldInfo VersusInstanceField = AccessTools.Field(VersusType, "instance");
        /// <summary>
        /// Looked up by a bot's uniqueID in RecolorBot to find the lobby card that carries the
        /// team-change RPC.
        /// </summary>
        static readonly System.Reflection.MethodInfo SelectorMethod = AccessTools.Method(VersusType, "PlayerSelectorGO");

        // The display's selector cards and the ids they were created for.
        static readonly System.Reflection.FieldInfo SelectorsField = AccessTools.Field(VersusType, "_playerSelectorGOs");
        /// <summary>
        /// The ids RWF treats as already having a card; RepairSelectors removes an id here so the
        /// display builds that card again.
        /// </summary>
        static readonly System.Reflection.FieldInfo SelectorsCreatedField = AccessTools.Field(VersusType, "_playerSelectorGOsCreated");

        // A bot that is in our device-to-character map but whose card is
        // missing since this time. A card that misses one check is normal; one
        // that stays missing is not.
        static readonly Dictionary<int, float> MissingSelectorSince = new Dictionary<int, float>();

        // Bot slots last announced to the room.
        static int[] announcedBots = new int[0];

        // RWF's private room, reached by reflection.
        static readonly Type HandlerType = AccessTools.TypeByName("RWF.PrivateRoomHandler");
        static readonly System.Reflection.FieldInfo InstanceField = AccessTools.Field(HandlerType, "instance");
        static readonly System.Reflection.PropertyInfo IsOpenProperty = AccessTools.Property(HandlerType, "IsOpen");
        static readonly System.Reflection.PropertyInfo CharactersProperty = AccessTools.Property(HandlerType, "PrivateRoomCharacters");
        static readonly System.Reflection.PropertyInfo LockReadiesProperty = AccessTools.Property(HandlerType, "lockReadies");
        static readonly System.Reflection.FieldInfo DevicesField = AccessTools.Field(HandlerType, "devicesToUse");
        /// <summary>
        /// Returns an IEnumerator, so RemoveBot must run it as a coroutine on the handler rather
        /// than just invoke it.
        /// </summary>
        static readonly System.Reflection.MethodInfo RemovePlayerMethod = AccessTools.Method(HandlerType, "RemovePlayer");

        static readonly Type CharacterType = AccessTools.TypeByName("RWF.LobbyCharacter");
        static readonly Type ModType = AccessTools.TypeByName("RWF.RWFMod");
        static readonly System.Reflection.PropertyInfo ColorLimitProperty = AccessTools.Property(ModType, "MaxColorsHardLimit");
        static readonly System.Reflection.FieldInfo ReadyField = AccessTools.Field(CharacterType, "ready");
        static readonly System.Reflection.FieldInfo ColorField = AccessTools.Field(CharacterType, "colorID");
        static readonly System.Reflection.PropertyInfo UniqueIdProperty = AccessTools.Property(CharacterType, "uniqueID");
        static readonly Type PlayerExtensionsType = AccessTools.TypeByName("RWF.PhotonPlayerExtensions");
        static readonly System.Reflection.MethodInfo SetPropertyMethod = AccessTools.Method(PlayerExtensionsType, "SetProperty");

        // The local player's characters live inside a Photon property, read
        // through RWF's generic getter as an array of lobby characters.
        static System.Reflection.MethodInfo MakeGetCharacters()
        {
            var getter = PlayerExtensionsType == null || CharacterType == null ? null :
                AccessTools.Method(PlayerExtensionsType, "GetProperty");
            // Closes GetProperty over LobbyCharacter[], so LocalCharacters gets back a typed
            // array; null when either RWF type or the method is missing.
            return getter != null ? getter.MakeGenericMethod(CharacterType.MakeArrayType()) : null;
        }
        static readonly System.Reflection.MethodInfo GetCharactersMethod = MakeGetCharacters();
        static readonly System.Reflection.MethodInfo AdditionalDataMethod = AccessTools.Method(AccessTools.TypeByName("RWF.PlayerExtensions"), "GetAdditionalData");
        static readonly System.Reflection.FieldInfo AssignedCharacterField = AccessTools.Field(AccessTools.TypeByName("RWF.PlayerAdditionalData"), "character");

        // A spawned player counts as set up once RWF has assigned it a lobby
        // character; without RWF's data types every player counts.
        static bool IsAssigned(Player player)
        {
            // Without these members nothing can be checked, so AttachBrains hands a bot player
            // over as soon as it is found.
            if (AdditionalDataMethod == null || AssignedCharacterField == null) return true;
            var data = AdditionalDataMethod.Invoke(null, new object[] { player });
            // The additional data must exist and carry a non-null character; a player spawned
            // before RWF fills it in is tried again next frame.
            return data != null && AssignedCharacterField.GetValue(data) != null;
        }

        /// <summary>
        /// True only if every reflected member these lobby methods cast or invoke without a null
        /// check was found.
        /// </summary>
        public static bool Available =>
            InstanceField != null && IsOpenProperty != null && CharactersProperty != null &&
            LockReadiesProperty != null && DevicesField != null && RemovePlayerMethod != null &&
            ColorLimitProperty != null && ReadyField != null && ColorField != null &&
            SetPropertyMethod != null && GetCharactersMethod != null;

        /// <summary>
        /// Devices created by AddBot on this client, compared by reference; membership, not the
        /// device name, marks a slot as a bot.
        /// </summary>
        static readonly HashSet<InputDevice> BotDevices = new HashSet<InputDevice>();

        // Per-bot color keys: digits or numpad digits pick the bot, Shift
        // steps the color backwards.
        static readonly KeyCode[] DigitKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4 };
        /// <summary>
        /// Index i of both arrays selects bot i, so key 1 or keypad 1 is the first bot in slot
        /// order.
        /// </summary>
        static readonly KeyCode[] KeypadKeys =
            { KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4 };

        /// <summary>
        /// One-based bot list rebuilt each Update while the room is open, e.g. "1: color 3   2:
        /// color 1".
        /// </summary>
        public static string BotsSummary { get; private set; } = string.Empty;

        /// <summary>
        /// Next unscaled time for the ready, card-repair and face pass, spaced by ReReadySeconds.
        /// </summary>
        float nextReReady;
        float nextNameRefresh;
        const string BotDeviceName = "RoundsBot";
        const string PlayersKey = "players";
        const float ReReadySeconds = 0.5f;
        const float MessageSeconds = 2f;
        const float SelectorRepairSeconds = 1f;
        const float AddedGraceSeconds = 3f;
        /// <summary>
        /// Caps bots per client in AddBot and sets how many digit keys HandleColorKeys scans.
        /// </summary>
        const int MaxBots = 4;

        private void Update()
        {
            // Runs before the open-room check, so bots still get their AI after the host starts
            // and the room handler closes or locks.
            AttachBrains();
            if (Time.unscaledTime >= nextNameRefresh && !PhotonNetwork.OfflineMode && PhotonNetwork.CurrentRoom != null)
            {
                nextNameRefresh = Time.unscaledTime + ReReadySeconds;
                // Name tags refresh every 0.5 s in any online room, open lobby or not.
                BotLook.RefreshNameTags();
            }
            var handler = OpenRoom();
            RoomOpen = handler != null;
            if (handler == null)
            {
                OnlineSolo.OwnBotsInRoom = 0;
                // LocalBots is kept while in a room but outside the lobby, and cleared only after
                // leaving the room.
                if (PhotonNetwork.CurrentRoom == null) LocalBots = new int[0];

                return;
            }
            // After Start the roster is fixed, so no bots are added, removed, recolored or
            // re-readied.
            if (IsLocked(handler)) return;

            try
            {
                OnlineSolo.Announce();
                // Union of slots added under 3 s ago and slots found in the property, e.g. a bot
                // just added at slot 2 stays listed before the property shows it.
                LocalBots = RecentlyAdded().Concat(BotSlots(handler)).Distinct().OrderBy(s => s).ToArray();
                OnlineSolo.OwnBotsInRoom = LocalBots.Length;
                AnnounceBots(handler);
                EnsureFaceSlots();
                BotsSummary = DescribeBots(handler);

                // Keys are ignored while game input is locked or the console has focus, so typing
                // B or N does nothing here.
                if (!GameManager.lockInput && !DevConsole.isTyping)
                {
                    if (Input.GetKeyDown(KeyCode.B))
                    {
                        // Bots are added only when all peers pass the compatibility check;
                        // otherwise the reason is shown.
                        if (OnlineSolo.PeersCompatible(out var incompatible)) AddBot(handler);
                        else Say(incompatible);
                    }
                    else if (Input.GetKeyDown(KeyCode.N)) RemoveBot(handler);
                    else HandleColorKeys(handler);
                }

                // Ready flags, card repair and lobby faces run on a half-second timer rather than
                // every frame.
                if (Time.unscaledTime >= nextReReady)
                {
                    nextReReady = Time.unscaledTime + ReReadySeconds;
                    KeepBotsReady(handler);
                    RepairSelectors(handler);
                    BotLook.RefreshLobbyFaces();
                }
            }
            catch (Exception ex)
            {
                // Any reflection or cast failure is logged and this frame's lobby work ends; the
                // next frame tries again.
                Plugin.Log.LogWarning("Online bots: " + ex);
            }
        }

        // Players are created asynchronously; each locally owned bot player is
        // handed to the AI once its character has been assigned.
        static void AttachBrains()
        {
            // With no bot device on this client there is nothing to hand over.
            if (BotDevices.Count == 0 || PlayerManager.instance == null) return;

            foreach (var player in PlayerManager.instance.players)
            {
                var data = player != null ? player.data : null;
                // Only players whose PhotonView this client owns and that have actions bound can
                // be local bots.
                if (data == null || data.view == null || !data.view.IsMine || data.playerActions == null) continue;
                if (!BotDevices.Contains(data.playerActions.Device)) continue;
                if (player.GetComponent<BotBrain>() != null || !IsAssigned(player)) continue;

                // A player that already has a BotBrain was skipped above, so each bot player is
                // logged once when this runs.
                data.SetAI(null);
                BotLog.Write(string.Format("ONLINE bot spawned player={0} team={1}", player.playerID, player.teamID));
            }
        }

        // The private room handler, if a room is open online.
        static object OpenRoom()
        {
            // The handler is only queried online and inside a room.
            if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null) return null;

            var handler = InstanceField.GetValue(null);

            return handler != null && (bool)IsOpenProperty.GetValue(handler) ? handler : null;
        }

        // Set once the host starts the game.
        static bool IsLocked(object handler) => (bool)LockReadiesProperty.GetValue(handler);

        static Array LocalCharacters()
        {
            // Reads the local player's "players" property as a LobbyCharacter array indexed by
            // slot; empty slots hold null.
            return (Array)GetCharactersMethod.Invoke(null, new object[] { PhotonNetwork.LocalPlayer, PlayersKey });
        }

        static void SaveLocalCharacters(Array characters)
        {
            // Writes the whole array back, so callers pass a changed copy with every slot filled
            // in.
            SetPropertyMethod.Invoke(null, new object[] { PhotonNetwork.LocalPlayer, PlayersKey, characters });
        }

        static IDictionary<int, InputDevice> Devices(object handler)
        {
            // The handler's own map from slot to device; AddBot writes into it directly.
            return (IDictionary<int, InputDevice>)DevicesField.GetValue(handler);
        }

        static void AddBot(object handler)
        {
            var characters = LocalCharacters();
            if (characters == null) return;

            // Counted from the property only, so a bot added under 3 s ago and not yet listed
            // there does not count.
            if (BotSlots(handler).Count() >= MaxBots)
            {
                Say(string.Format("max {0} bots", MaxBots));

                return;
            }

            // LobbySlots picks from a map of which slots already hold a character; a negative
            // result means all are taken.
            var slot = LobbySlots.FirstFreeSlot(characters.Cast<object>().Select(c => c != null).ToArray());
            if (slot < 0)
            {
                Say(string.Format("no free slot: {0} characters per PC (config [Online] MaxCharactersPerClient)", characters.Length));

                return;
            }

            var colors = ((Array)CharactersProperty.GetValue(handler)).Cast<object>().Select(c => (int)ColorField.GetValue(c));
            // Chosen from the colors of every character in the room, bounded by RWF's hard color
            // limit.
            var color = LobbySlots.FirstFreeColor(colors, (int)ColorLimitProperty.GetValue(null));

            var device = new InputDevice(BotDeviceName);
            BotDevices.Add(device);
            // Registered before the character is saved, so BotSlots and KeepBotsReady can find the
            // new slot.
            Devices(handler)[slot] = device;
            LocalBots = LocalBots.Concat(new[] { slot }).Distinct().OrderBy(s => s).ToArray();
            // Starts the grace window that keeps this slot in LocalBots before the property shows
            // it.
            AddedAt[slot] = Time.unscaledTime;
            var character = Activator.CreateInstance(CharacterType, PhotonNetwork.LocalPlayer, color, slot);
            // A bot starts ready, so it never holds up the host's Start.
            ReadyField.SetValue(character, true);
            // The new character goes into a copy of the array, which is then stored whole as the
            // property.
            var withBot = (Array)characters.Clone();
            withBot.SetValue(character, slot);
            SaveLocalCharacters(withBot);
            BotLog.Write(string.Format("ONLINE bot added slot={0} color={1}", slot, color));
        }

        static void RemoveBot(object handler)
        {
            var characters = LocalCharacters();
            var devices = Devices(handler);
            if (characters == null) return;

            // Scans from the highest slot, so each N press removes the newest-slot bot, one per
            // press.
            for (var slot = characters.Length - 1; slot >= 0; slot--)
            {
                var character = characters.GetValue(slot);
                // Slots held by real players or by devices not in BotDevices are skipped.
                if (character == null || !devices.TryGetValue(slot, out var device) || !BotDevices.Contains(device)) continue;

                // RWF's removal runs as a coroutine on the handler, while local tracking below is
                // updated at once.
                var removal = (IEnumerator)RemovePlayerMethod.Invoke(handler, new[] { character });
                ((MonoBehaviour)handler).StartCoroutine(removal);
                BotDevices.Remove(device);
                LocalBots = LocalBots.Where(s => s != slot).ToArray();
                AddedAt.Remove(slot);
                BotLog.Write("ONLINE bot removed slot=" + slot);

                return;
            }
        }

        // Slots of local characters that are driven by a bot device.
        static IEnumerable<int> BotSlots(object handler)
        {
            var characters = LocalCharacters();
            var devices = Devices(handler);
            // Lazy iterator: the property and device map are read when it is first enumerated, so
            // callers that need a fixed list take ToArray.
            if (characters == null) yield break;

            for (var slot = 0; slot < characters.Length; slot++)
            {
                if (characters.GetValue(slot) != null && devices.TryGetValue(slot, out var device) && BotDevices.Contains(device))
                    yield return slot;
            }
        }

        static void HandleColorKeys(object handler)
        {
            var shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            for (var bot = 0; bot < MaxBots; bot++)
            {
                // The break means only the lowest-numbered key pressed this frame is handled.
                if (Input.GetKeyDown(DigitKeys[bot]) || Input.GetKeyDown(KeypadKeys[bot]))
                {
                    // Shift steps the color down by one, otherwise up by one.
                    RecolorBot(handler, bot, shift ? -1 : 1);

                    break;
                }
            }
        }

        static string DescribeBots(object handler)
        {
            var characters = LocalCharacters();
            if (characters == null) return string.Empty;

            // Numbers bots from 1 in slot order and shows colors one-based, matching the digit
            // keys.
            return string.Join("   ", BotSlots(handler)
                .Select((slot, index) => string.Format("{0}: color {1}", index + 1, (int)ColorField.GetValue(characters.GetValue(slot)) + 1)));
        }

        static void RecolorBot(object handler, int botIndex, int step)
        {
            var characters = LocalCharacters();
            // botIndex counts bots in slot order, not raw slot numbers, e.g. bots in slots 1 and 3
            // answer to keys 1 and 2.
            var slots = BotSlots(handler).ToArray();
            if (characters == null || botIndex >= slots.Length)
            {
                Say(string.Format("no bot #{0} - press B to add", botIndex + 1));

                return;
            }

            var character = characters.GetValue(slots[botIndex]);
            var all = (Array)CharactersProperty.GetValue(handler);
            var limit = (int)ColorLimitProperty.GetValue(null);
            // A limit below 1 is raised to 1 so the modulo below cannot divide by zero.
            var range = Math.Max(1, limit);
            // Wraps in both directions: limit 8, color 0, step -1 gives ((-1 % 8) + 8) % 8 = 7.
            var newColor = (((int)ColorField.GetValue(character) + step) % range + range) % range;

            // The room must keep at least two colors after the change.
            var botId = (int)UniqueIdProperty.GetValue(character);
            // Every room character's color with only this bot's, matched by uniqueID, replaced by
            // the new one.
            var after = all.Cast<object>().Select(c => (int)UniqueIdProperty.GetValue(c) == botId ? newColor : (int)ColorField.GetValue(c)).ToArray();
            // Example: host on color 0, bot on color 1 stepping down to 0 leaves one distinct
            // color and is refused.
            if (after.Distinct().Count() < 2)
            {
                Say("need at least 2 colors, otherwise the game won't start");

                return;
            }

            // Colors are teams, so outside a mode that allows teams no change is sent.
            if (GameModeManager.CurrentHandler != null && !GameModeManager.CurrentHandler.AllowTeams)
            {
                Say("teams work only in Team Deathmatch");

                return;
            }

            // The bot's lobby card switches its team on every client.
            var display = VersusInstanceField != null ? VersusInstanceField.GetValue(null) : null;
            var card = display != null ? SelectorMethod?.Invoke(display, new object[] { botId }) as GameObject : null;
            var view = card != null ? card.GetComponent<PhotonView>() : null;
            // The card may not be built yet right after AddBot; nothing is sent until it exists.
            if (view == null)
            {
                Say("bot not found in the lobby yet - try again in a second");

                return;
            }

            // Sent to all clients so every lobby shows the bot's new team.
            view.RPC("RPCA_ChangeTeam", RpcTarget.All, new object[] { newColor });
            Say(string.Format("bot #{0}: color {1}", botIndex + 1, newColor + 1));
        }

        // Own bot slots, announced as a player property whenever they change.
        static void AnnounceBots(object handler)
        {
            var bots = BotSlots(handler).ToArray();
            // Sent only on change, e.g. [0, 2] against an announced [0, 2] sends nothing.
            if (bots.SequenceEqual(announcedBots)) return;

            announcedBots = bots;
            // Published under BotLook's key so other clients can tell which of this player's
            // characters are bots.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { BotLook.BotsKey, bots } });
        }

        // Grows the creator's face array to the configured limit; new entries
        // take a copy of the first face.
        static void EnsureFaceSlots()
        {
            var creator = CharacterCreatorHandler.instance;
            var limit = OnlineSolo.ConfiguredLimit;
            // Nothing to do when the creator or its face array is absent or already at the limit.
            if (creator == null || creator.selectedPlayerFaces == null || creator.selectedPlayerFaces.Length >= limit) return;

            var grown = new PlayerFace[limit];
            for (var i = 0; i < limit; i++)
                grown[i] = i < creator.selectedPlayerFaces.Length ? creator.selectedPlayerFaces[i] : creator.selectedPlayerFaces[0];

            creator.selectedPlayerFaces = grown;
        }

        // A bot's lobby card that is marked as created but stays missing is
        // dropped from the created list, so the display creates it again.
        static void RepairSelectors(object handler)
        {
            var display = VersusInstanceField != null ? VersusInstanceField.GetValue(null) : null;
            // Either RWF field missing, or no display, leaves the repair pass idle.
            var selectors = display == null ? null : SelectorsField?.GetValue(display) as IDictionary<int, GameObject>;
            var created = display == null ? null : SelectorsCreatedField?.GetValue(display) as IList<int>;
            var characters = LocalCharacters();
            if (selectors == null || created == null || characters == null) return;

            // Taken as a snapshot so slots do not change while cards are checked.
            foreach (var slot in BotSlots(handler).ToArray())
            {
                var botId = (int)UniqueIdProperty.GetValue(characters.GetValue(slot));
                // A card counts as stuck only when its id is in the created list but the card is
                // absent or destroyed; otherwise any timer for it is cleared.
                if (!(created.Contains(botId) && (!selectors.TryGetValue(botId, out var card) || card == null)))
                {
                    MissingSelectorSince.Remove(botId);

                    continue;
                }

                // The first miss only stamps the time; with checks every 0.5 s, a card missing at
                // 10.0 s and still at 11.0 s is repaired on that check.
                if (!MissingSelectorSince.TryGetValue(botId, out var since)) MissingSelectorSince[botId] = Time.unscaledTime;
                else if (Time.unscaledTime - since >= SelectorRepairSeconds)
                {
                    // Dropping the id makes RWF treat the card as never created, so it builds a
                    // new one.
                    created.Remove(botId);
                    MissingSelectorSince.Remove(botId);
                    BotLog.Write("ONLINE repaired lobby card slot=" + slot);
                }
            }
        }

        // Marks every bot character ready again if it lost its ready flag.
        static void KeepBotsReady(object handler)
        {
            var characters = LocalCharacters();
            var devices = Devices(handler);
            if (characters == null) return;

            // Stays null unless some bot needs its flag reset, so the property is written only on
            // a change.
            Array local = null;
            for (var slot = 0; slot < characters.Length; slot++)
            {
                var character = characters.GetValue(slot);
                // Only bot-driven slots are forced ready; a real player's ready state is left as
                // it is.
                if (character != null && !(bool)ReadyField.GetValue(character) &&
                    devices.TryGetValue(slot, out var device) && BotDevices.Contains(device))
                {
                    local = local ?? (Array)characters.Clone();
                    ReadyField.SetValue(character, true);
                }
            }

            // One write per pass covers every bot whose flag was reset.
            if (local != null) SaveLocalCharacters(local);
        }
    }
}
