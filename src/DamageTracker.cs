/*
 * A Harmony prefix on HealthHandler.DoDamage records the last hit that counts for each player and
 * the time of the latest damage. Game-mode hooks advance the match counter and switch PointActive
 * on at point start and off at point end, game end and pick start. RegisterHooks must be called
 * for these hooks to update anything.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using RoundsBots.Logic;
using UnboundLib.GameModes;
using UnityEngine;

namespace RoundsBots
{
	// Records how a player was hurt so the post-mortem can name the killer in the log.
	// Observation only - the prefix never changes damage.
	[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.DoDamage))]
	internal static class DamageTracker
	{
		/// <summary>
		/// An immutable record of one hit: its classified cause, the damager id, the weapon name
		/// and the game time.
		/// </summary>
		internal readonly struct Hit
		{
			public Hit(DamageCause cause, int sourceId, string weapon, float time)
			{
				Cause = cause; SourceId = sourceId; Weapon = weapon; Time = time;
			}

			public DamageCause Cause { get; }
			public int SourceId { get; }
			public string Weapon { get; }
			public float Time { get; }
		}

		/// <summary>
		/// Keyed by the target's playerID, each new hit replaces the last. The map is cleared only
		/// when a game starts.
		/// </summary>
		private static readonly Dictionary<int, Hit> LastHit = new Dictionary<int, Hit>();

		public static float LastDamageAt { get; private set; }
		public static bool PointActive { get; private set; }
		/// <summary>
		/// Starts at 0, so the first game logged is index 1.
		/// </summary>
		public static int MatchIndex { get; private set; }

		public static void RegisterHooks()
		{
			GameModeManager.AddHook(GameModeHooks.HookGameStart, OnGameStart);
			GameModeManager.AddHook(GameModeHooks.HookPointStart, OnPointStart);
			GameModeManager.AddHook(GameModeHooks.HookPointEnd, OnBattleStop);
			GameModeManager.AddHook(GameModeHooks.HookGameEnd, OnBattleStop);
			GameModeManager.AddHook(GameModeHooks.HookPickStart, OnBattleStop);
		}

		private static IEnumerator OnGameStart(IGameModeHandler handler)
		{
			MatchIndex++;
			LastHit.Clear();
			BotLog.Write("MATCH start index=" + MatchIndex);
			yield break;
		}

		private static IEnumerator OnPointStart(IGameModeHandler handler)
		{
			// Resetting the clock at point start makes time since damage count from the start of
			// the point.
			LastDamageAt = Time.time;
			PointActive = true;
			yield break;
		}

		private static IEnumerator OnBattleStop(IGameModeHandler handler)
		{
			PointActive = false;
			yield break;
		}

		public static void MarkActivity()
		{
			LastDamageAt = Time.time;
		}

		public static bool TryGetLastHit(int playerId, out Hit hit)
		{
			return LastHit.TryGetValue(playerId, out hit);
		}

		/// <summary>
		/// The prefix returns void, so the original DoDamage always runs.
		/// </summary>
		private static void Prefix(HealthHandler __instance, Vector2 damage, GameObject damagingWeapon, Player damagingPlayer, bool ignoreBlock)
		{
			Player target = __instance != null ? __instance.GetComponent<Player>() : null;
			if (target == null || damage == Vector2.zero)
				return;

			CharacterData data = target.data;
			// Hits on players who are not playing, are dead or are respawning are not recorded.
			if (data == null || !data.isPlaying || data.dead || __instance.isRespawning)
				return;
			// Blocked hits are skipped unless the caller passed ignoreBlock.
			if (data.block != null && data.block.IsBlocking() && !ignoreBlock)
				return;

			Vector2 position = target.transform.position;
			// -1 stands for damage with no damaging player.
			int damagerId = damagingPlayer != null ? damagingPlayer.playerID : -1;
			DamageCause cause = DeathCause.Classify(damagerId, target.playerID, position.x, position.y);
			// Removing "(Clone)" makes spawned instance names match their prefab names. A null
			// weapon is logged as "-".
			string weapon = damagingWeapon != null ? damagingWeapon.name.Replace("(Clone)", string.Empty) : "-";

			LastHit[target.playerID] = new Hit(cause, damagerId, weapon, Time.time);
			// Only hits that pass every filter above move LastDamageAt.
			LastDamageAt = Time.time;
		}
	}
}
