/*
 * Reports whether self-damage is on by reading a bool from another BepInEx plugin's config,
 * rechecked at most every 5 s. If that plugin or its entry is missing, self-damage counts as
 * enabled.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace RoundsBots
{
	internal static class GameRules
	{
		private const string FriendlyFireModId = "pykess.rounds.plugins.togglefriendlyfire";
		private const string FriendlyFireSection = "ToggleFriendlyFire";
		private const string SelfDamageKey = "DisableSelfDamage";
		private const float CacheSeconds = 5f;

		private static bool selfDamageEnabled = true;
		private static float checkedAt = float.NegativeInfinity;

		public static bool SelfDamageEnabled
		{
			get
			{
				// The first read always refreshes, because checkedAt starts at negative infinity.
				// A clock that has gone backwards also forces a refresh.
				if (UnityEngine.Time.unscaledTime - checkedAt >= CacheSeconds || UnityEngine.Time.unscaledTime < checkedAt)
				{
					checkedAt = UnityEngine.Time.unscaledTime;
					// The entry disables self-damage, so its value is negated here.
					selfDamageEnabled = !ReadFriendlyFireFlag(SelfDamageKey);
				}

				return selfDamageEnabled;
			}
		}

		private static bool ReadFriendlyFireFlag(string key)
		{
			PluginInfo info;
			// A missing plugin, or one with no instance, reads as false, which means self-damage
			// is enabled.
			if (!Chainloader.PluginInfos.TryGetValue(FriendlyFireModId, out info) || info.Instance == null)
				return false;

			ConfigEntry<bool> entry;
			return info.Instance.Config.TryGetEntry(FriendlyFireSection, key, out entry) && entry.Value;
		}
	}
}
