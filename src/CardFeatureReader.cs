/*
 * Turns a card object into a CardFeatures snapshot by copying raw values from its CardInfo, Gun,
 * CharacterStatModifiers and Block components. A component that is absent leaves its fields as a
 * new CardFeatures has them.
 */
using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
	// Reads only the card's own components, without touching any player.
	internal static class CardFeatureReader
	{
		public static CardFeatures Read(GameObject card)
		{
			CardFeatures f = new CardFeatures();
			// A null card gives an empty snapshot instead of throwing.
			if (card == null)
				return f;

			CardInfo info = card.GetComponent<CardInfo>();
			if (info != null)
				f.Rarity = (int)info.rarity;

			Gun gun = card.GetComponent<Gun>();
			if (gun != null)
			{
				f.DamageMultiplier = gun.damage;
				f.AttackSpeedMultiplier = gun.attackSpeed;
				f.ReloadTimeMultiplier = gun.reloadTime;
				f.AmmoAdd = gun.ammo;
				f.ProjectilesAdd = gun.numberOfProjectiles;
				f.Reflects = gun.reflects;
			}

			CharacterStatModifiers stats = card.GetComponent<CharacterStatModifiers>();
			if (stats != null)
			{
				f.HealthMultiplier = stats.health;
				f.MoveSpeedMultiplier = stats.movementSpeed;
				f.LifeSteal = stats.lifeSteal;
				f.Regen = stats.regen;
				f.Respawns = stats.respawns;
			}

			// Block is searched in child objects too, while the other components are read only
			// from the card's own object.
			Block block = card.GetComponentInChildren<Block>();
			if (block != null)
			{
				f.BlockCooldownMultiplier = block.cdMultiplier;
				f.ExtraBlocks = block.additionalBlocks;
			}

			return f;
		}
	}
}
