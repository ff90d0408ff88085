using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoundsBots
{
    // Reads the gun the bot is actually carrying rather than its settings.
    internal sealed class BotLoadout
    {
        // Private fields of GunAmmo, resolved once.
        private static readonly FieldInfo CurrentAmmoField = AccessTools.Field(typeof(GunAmmo), "currentAmmo");
        private static readonly FieldInfo ReloadCounterField = AccessTools.Field(typeof(GunAmmo), "reloadCounter");

        private readonly CharacterData data;
        // Base-kit counts, taken at bind: what arrives later is the effect loadout.
        private readonly int baseBlockSpawns;
        private readonly int baseTriggers;

        private GunAmmo ammo;

        public BotLoadout(CharacterData data)
        {
            this.data = data;
            baseBlockSpawns = CountBlockSpawns();
            baseTriggers = CountTriggers();
        }

        private Gun Gun => data.weaponHandler != null ? data.weaponHandler.gun : null;

        /// <summary>
        /// Counts only blocks and triggers added since bind. Each term is clamped at zero so losing
        /// base items never goes negative.
        /// </summary>
        public int CloseRangeEffects =>
            Mathf.Max(0, CountBlockSpawns() - baseBlockSpawns) + Mathf.Max(0, CountTriggers() - baseTriggers);

        // How far a bullet travels before the gun destroys it.
        public float BulletRange(float bulletSpeed)
        {
            Gun gun = Gun;
            // A gun with no bullet lifetime gives range 0.
            if (gun == null || gun.destroyBulletAfter <= 0f)
            {
                return 0f;
            }

            // For example, a 2 s lifetime at speed 50 gives 100 units.
            return gun.destroyBulletAfter * bulletSpeed;
        }

        // Reload time left once the magazine is empty; 1 while reloading when the ammo state cannot be read.
        public float ReloadRemaining()
        {
            Gun gun = Gun;
            if (gun == null || !gun.isReloading)
            {
                return 0f;
            }

            if (ammo == null)
            {
                ammo = gun.GetComponentInChildren<GunAmmo>();
            }

            if (ammo == null || CurrentAmmoField == null || ReloadCounterField == null)
            {
                return 1f;
            }

            // Reload time counts only with an empty magazine. Reloading with ammo left returns 0.
            return (int)CurrentAmmoField.GetValue(ammo) <= 0
                ? Mathf.Max(0f, (float)ReloadCounterField.GetValue(ammo))
                : 0f;
        }

        private int CountBlockSpawns() => data.block != null ? data.block.objectsToSpawn.Count : 0;

        /// <summary>
        /// Includes inactive children.
        /// </summary>
        private int CountTriggers() =>
            data.GetComponentsInChildren<BlockTrigger>(true).Length +
            data.GetComponentsInChildren<PlayerInRangeTrigger>(true).Length;
    }
}
