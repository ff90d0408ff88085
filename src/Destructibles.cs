/*
 * Sorts 2D colliders for bots into breakable, movable and solid. Breakable means a Damagable not
 * owned by a character. Movable means a free dynamic body. FindAhead casts a ray on the
 * player-visibility mask and reports the kind and point of the nearest non-trigger hit that does
 * not belong to a player.
 */
using UnityEngine;

namespace RoundsBots
{
	internal static class Destructibles
	{
		public static bool IsDestructible(Collider2D collider)
		{
			if (collider == null)
				return false;

			// A Damagable that belongs to a character does not count.
			Damagable damagable = collider.GetComponentInParent<Damagable>();
			// Both the collider's root and the Damagable's parents are checked for a Player.
			return damagable != null
				&& collider.transform.root.GetComponent<Player>() == null
				&& damagable.GetComponentInParent<Player>() == null;
		}

		// A free dynamic body without a joint that is not a character, a spawned attack
		// or a projectile.
		public static bool IsMovable(Collider2D collider)
		{
			Rigidbody2D body = collider != null ? collider.attachedRigidbody : null;
			// Static and kinematic bodies, and bodies held by a joint, count as not movable.
			if (body == null || body.bodyType != RigidbodyType2D.Dynamic || body.GetComponent<Joint2D>() != null)
				return false;

			Transform root = collider.transform.root;
			return root.GetComponent<Player>() == null
				&& root.GetComponent<SpawnedAttack>() == null
				&& root.GetComponent<ProjectileHit>() == null;
		}

		public static bool TryFindAhead(Vector2 from, Vector2 direction, float distance, out Vector2 point)
		{
			// Returns true only when the nearest structure is breakable; point is the hit point in
			// that case.
			return FindAhead(from, direction, distance, out point) == ObstacleKind.Breakable;
		}

		// The nearest structure along the ray.
		public static ObstacleKind FindAhead(Vector2 from, Vector2 direction, float distance, out Vector2 point)
		{
			// When nothing qualifies, point stays zero and the kind stays None.
			point = Vector2.zero;

			LayerMask mask = PlayerManager.instance.canSeePlayerMask;
			RaycastHit2D[] ray = Physics2D.RaycastAll(from, direction.normalized, distance, mask);

			float nearest = float.PositiveInfinity;
			ObstacleKind kind = ObstacleKind.None;

			foreach (RaycastHit2D hit in ray)
			{
				if (hit.collider == null || hit.collider.isTrigger)
					continue;
				if (hit.transform.root.GetComponent<Player>() != null)
					continue;
				// The loop keeps the smallest distance itself, so it does not depend on the order
				// of the hits.
				if (hit.distance >= nearest)
					continue;

				nearest = hit.distance;
				// Breakable is tested first, so a destructible body that could also move is
				// reported as Breakable.
				kind = IsDestructible(hit.collider)
					? ObstacleKind.Breakable
					: (IsMovable(hit.collider) ? ObstacleKind.Movable : ObstacleKind.Solid);
				point = hit.point;
			}

			return kind;
		}
	}
}
