/*
 * Keeps a list of hazard transforms and their radii, rebuilt at most every 0.5 s by scanning every
 * MonoBehaviour in the scene. IsDangerous and EscapeDirection both refresh first. Each then tests
 * the point against the radius plus a 1.5 safety margin plus the caller's extra margin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoundsBots
{
	internal static class HazardCache
	{
		private const float RefreshInterval = 0.5f;
		private const float SafetyMargin = 1.5f;

		/// <summary>
		/// Entries can be destroyed between rebuilds, which is why both readers skip null
		/// transforms.
		/// </summary>
		private static readonly List<(Transform transform, float radius)> Hazards = new List<(Transform, float)>();
		private static float refreshedAt = float.NegativeInfinity;

		public static bool IsDangerous(Vector2 point, float extraMargin = 0f)
		{
			Refresh();
			foreach ((Transform transform, float radius) in Hazards)
			{
				if (transform == null)
					continue;

				// With radius 2 and an extra margin of 0.5, the limit is 4, so any point within 4
				// units counts as dangerous.
				float limit = radius + SafetyMargin + extraMargin;
				if (((Vector2)transform.position - point).sqrMagnitude <= limit * limit)
					return true;
			}
			return false;
		}

		public static Vector2 EscapeDirection(Vector2 point, float extraMargin)
		{
			Refresh();
			Vector2 away = Vector2.zero;
			foreach ((Transform transform, float radius) in Hazards)
			{
				if (transform == null)
					continue;

				Vector2 delta = point - (Vector2)transform.position;
				float limit = radius + SafetyMargin + extraMargin;
				if (delta.sqrMagnitude <= limit * limit)
					away += delta.sqrMagnitude > 0.001f ? delta.normalized : Vector2.up;
			}
			return away;
		}

		private static void Refresh()
		{
			float now = Time.time;
			// A time earlier than the last rebuild, such as after a clock reset, also forces a
			// rebuild.
			if (now - refreshedAt < RefreshInterval && now >= refreshedAt)
				return;

			refreshedAt = now;
			Hazards.Clear();

			// The set stops a transform that carries several hazard behaviours from being added
			// twice.
			HashSet<Transform> seen = new HashSet<Transform>();
			foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
			{
				if (behaviour == null || !IsHazardType(behaviour))
					continue;

				Transform transform = behaviour.transform;
				if (!seen.Add(transform))
					continue;
				// Anything under a player or a spawned attack is not treated as a map hazard.
				if (transform.root.GetComponent<Player>() != null)
					continue;
				if (behaviour.GetComponentInParent<SpawnedAttack>() != null)
					continue;

				Hazards.Add((transform, EstimateRadius(behaviour.gameObject)));
			}
		}

		// Rounds damages players with obstacle damage boxes, but behaviours vary by map.
		private static bool IsHazardType(MonoBehaviour behaviour)
		{
			if (behaviour is DamageBox || behaviour is Saw)
				return true;

			string name = behaviour.GetType().Name;
			// Matching on the type name catches map-specific damage types that are not DamageBox
			// or Saw.
			return name.Contains("Saw") || name.Contains("DamageBox") || name.Contains("Hazard");
		}

		private static float EstimateRadius(GameObject gameObject)
		{
			Collider2D collider = gameObject.GetComponentInChildren<Collider2D>();
			// Without a collider, the radius falls back to the 1.5 safety margin.
			if (collider == null)
				return SafetyMargin;

			Vector3 extents = collider.bounds.extents;
			// The larger half-extent is used, so a 4×1 box gets a radius of 2.
			return Mathf.Max(extents.x, extents.y);
		}
	}
}
