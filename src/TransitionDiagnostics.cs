/*
 * Logs a diagnostic snapshot when the game stalls between the end of a pick or point and the next
 * point start. Each PickEnd or PointEnd hook clears pointStarted, takes a new transition id, and
 * starts a 15-second real-time Check. PointStart sets pointStarted and PickStart bumps the id, and
 * either one makes the pending Check exit without logging. Only a Check whose id is still current,
 * and that saw no point start, writes the map line and one line per player.
 */
using System;
using System.Collections;
using System.Linq;
using UnboundLib.GameModes;
using UnityEngine;

namespace RoundsBots
{
    // Detects a pick/point transition after which no point starts within
    // StuckSeconds and logs the scene (map, players).
    internal static class TransitionDiagnostics
    {
        private const float StuckSeconds = 15f;
        private static int transition;
        private static bool pointStarted;

        public static void RegisterHooks()
        {
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, handler => Watch("PickEnd"));
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, handler => Watch("PointEnd"));
            GameModeManager.AddHook(GameModeHooks.HookPointStart, handler => MarkStarted());
            GameModeManager.AddHook(GameModeHooks.HookPickStart, handler => CancelWatch());
        }

        private static IEnumerator CancelWatch()
        {
            // Invalidates any pending Check because its id no longer matches. unchecked lets the
            // counter wrap instead of throwing, and the equality test still works after wrapping.
            unchecked { transition++; }
            yield break;
        }

        private static IEnumerator MarkStarted()
        {
            pointStarted = true;
            yield break;
        }

        private static IEnumerator Watch(string after)
        {
            pointStarted = false;
            var id = unchecked(transition + 1);
            transition = id;
            // Started on the plugin so the wait runs independently while this hook's own
            // enumerator ends at once.
            Plugin.Instance.StartCoroutine(Check(after, id));
            yield break;
        }

        private static IEnumerator Check(string after, int id)
        {
            // Real-time seconds, so a zero time scale does not stretch the wait.
            yield return new WaitForSecondsRealtime(StuckSeconds);
            // Example: PointEnd sets the id to 4, and a PickStart 3 seconds later makes it 5, so
            // this Check for id 4 stops without logging.
            if (pointStarted || id != transition) yield break;

            BotLog.Write(FormattableString.Invariant($"STUCK_TRANSITION after={after} seconds={StuckSeconds} {DescribeMap()}"));
            foreach (var player in PlayerManager.instance.players)
            {
                BotLog.Write(DescribePlayer(player));
            }
        }

        private static string DescribeMap()
        {
            var map = MapManager.instance?.currentMap?.Map;
            if (map == null) return "map=none";
            // hasCalledReady is private, so it is read through Traverse.
            var ready = HarmonyLib.Traverse.Create(map).Field<bool>("hasCalledReady").Value;
            var colliders = map.GetComponentsInChildren<Collider2D>().Count(c => c.enabled);
            // spawns=-1 marks a null spawn-point array rather than an empty one.
            return FormattableString.Invariant($"map={map.name} level={MapManager.instance.currentLevelID} ready={ready} colliders={colliders} spawns={MapManager.instance.GetSpawnPoints()?.Length ?? -1}");
        }

        private static string DescribePlayer(Player player)
        {
            // Null entries in the player list still get a line, so the count of lines matches the
            // list.
            if (player == null) return "  player=null";
            var data = player.data;
            var pos = player.transform.position;
            // The null-conditional chains log empty values for missing data or view instead of
            // throwing.
            return FormattableString.Invariant($"  player={player.playerID} team={player.teamID} mine={data?.view?.IsMine} bot={BotLook.IsBot(player)} playing={data?.isPlaying} dead={data?.dead} active={player.gameObject.activeInHierarchy} pos=({pos.x:0.0},{pos.y:0.0})");
        }
    }
}
