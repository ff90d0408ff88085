/*
 * Runs on the plugin's GameObject and, at most once per second of unscaled time, checks whether
 * the current point has stalled. It counts the living players, this client's own bots among them,
 * and the distinct teams still alive, and passes these, together with the seconds since
 * DamageTracker's last damage, to Stalemate.ShouldForceEnd. When that returns true, one own bot
 * that passes IsKillable is killed through the RPCA_Die RPC sent to all clients.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using RoundsBots.Logic;

namespace RoundsBots
{
    // When the point stalls and nobody has taken damage for ForceEndPointSeconds,
    // the weakest killable bot of this client dies so the point can end.
    internal sealed class PointWatchdog : MonoBehaviour
    {
        private const float CheckInterval = 1f;
        private float nextCheckAt;

        private void Update()
        {
            if (Time.unscaledTime < nextCheckAt || PlayerManager.instance == null) return;
            // Unscaled time keeps the once-per-second pace even when the time scale is slowed or
            // zero.
            nextCheckAt = Time.unscaledTime + CheckInterval;

            var threshold = Plugin.ForceEndSeconds.Value;
            if (threshold <= 0f || !DamageTracker.PointActive) return;

            var alive = PlayerManager.instance.players.Where(p => p != null && p.data != null && !p.data.dead).ToArray();
            // The ShouldForceEnd call below derives the other living players as alive.Length minus
            // this count.
            var ownBotsAlive = alive.Count(IsOwnBot);
            var teamsAlive = alive.Select(p => p.teamID).Distinct().Count();
            var quiet = Time.time - DamageTracker.LastDamageAt;
            if (!Stalemate.ShouldForceEnd(alive.Length - ownBotsAlive, ownBotsAlive, teamsAlive, quiet, threshold)) return;

            // The lowest health fraction dies first, with ties going to the lower playerID. For
            // example, a bot at 50/200 (0.25) goes before one at 30/100 (0.3). Mathf.Max stops a
            // zero maxHealth from dividing by zero.
            var victim = alive.Where(p => IsOwnBot(p) && IsKillable(p))
                .OrderBy(p => p.data.health / Mathf.Max(1f, p.data.maxHealth))
                .ThenBy(p => p.playerID)
                .FirstOrDefault();
            if (victim == null) return;

            BotLog.Write(FormattableString.Invariant($"WATCHDOG forced-end bot={victim.playerID} quiet={quiet:F0} lastDamageAt={DamageTracker.LastDamageAt:F0} alive={alive.Length} teams={teamsAlive}"));
            DamageTracker.MarkActivity();
            victim.data.view.RPC("RPCA_Die", RpcTarget.All, new Vector2(0f, -1f));
        }

        private static bool IsOwnBot(Player player)
        {
            // IsMine limits this to bots controlled by this client, so each client only kills its
            // own bots.
            return BotBrain.IsBot(player) && player.data.view != null && player.data.view.IsMine;
        }

        // Only a bot inside the map bounds, active and not respawning.
        private static bool IsKillable(Player player)
        {
            var pos = (Vector2)player.transform.position;
            // Bots at or beyond these x and y distances from the origin are treated as outside the
            // map and are never picked.
            if (Mathf.Abs(pos.x) >= 45.56f || Mathf.Abs(pos.y) >= 30f) return false;
            return player.gameObject.activeInHierarchy
                && player.data.healthHandler != null
                && !player.data.healthHandler.isRespawning;
        }
    }
}
