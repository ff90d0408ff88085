// Stand-in for Unity's 2D physics queries: Physics2D over axis-aligned BoxCollider2D, with layer
// masks, hits sorted by distance. Rigidbody2D only carries the body type and velocity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public struct LayerMask
	{
		public int value;

		public static implicit operator int(LayerMask mask) => mask.value;
		public static implicit operator LayerMask(int value) => new LayerMask { value = value };
	}

	public struct Bounds
	{
		public Bounds(Vector3 center, Vector3 size)
		{
			this.center = center;
			this.size = size;
		}

		public Vector3 center { get; }
		public Vector3 size { get; }
		public Vector3 extents => size * 0.5f;
		public Vector3 min => center - extents;
		public Vector3 max => center + extents;
	}

	public enum RigidbodyType2D
	{
		Dynamic,
		Kinematic,
	}

	public class Rigidbody2D : Component
	{
		public RigidbodyType2D bodyType { get; set; }
		public Vector2 velocity { get; set; }
	}

	public class Collider2D : Behaviour
	{
		public bool isTrigger { get; set; }
		public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}

	public class BoxCollider2D : Collider2D
	{
		public Vector2 size { get; set; } = Vector2.one;
		/// <summary>
		/// The bounds here are the size centred on the transform position, with no collider offset
		/// and no transform scale or rotation, all of which Unity's BoxCollider2D bounds include.
		/// </summary>
		public override Bounds bounds => new Bounds(transform.position, size);
	}

	public struct RaycastHit2D
	{
		public Vector2 point { get; internal set; }
		public Vector2 normal { get; internal set; }
		public float distance { get; internal set; }
		public Collider2D collider { get; internal set; }
		public Transform transform => collider != null ? collider.transform : null;

		public static implicit operator bool(RaycastHit2D hit) => hit.collider != null;
	}

	public static class Physics2D
	{
		/// <summary>Every BoxCollider2D added and not destroyed.</summary>
		internal static readonly List<BoxCollider2D> All = new List<BoxCollider2D>();

		/// <summary>
		/// Only the BoxCollider2D objects in All are queried in this stub, while Unity's queries
		/// cover every Collider2D shape.
		/// </summary>
		private static IEnumerable<BoxCollider2D> Colliders(int layerMask) =>
			All.Where(c => c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0);

		/// <summary>All hits of the segment from origin along direction for distance, nearest first.</summary>
		private static RaycastHit2D[] Cast(Vector2 origin, Vector2 direction, float distance, int layerMask)
		{
			direction = direction.normalized;
			var hits = new List<RaycastHit2D>();
			foreach (BoxCollider2D c in Colliders(layerMask))
			{
				Bounds b = c.bounds;
				float enter = 0f, exit = distance;
				Vector2 normal = -direction;
				bool miss = false;
				for (int axis = 0; axis < 2 && !miss; axis++)
				{
					float o = axis == 0 ? origin.x : origin.y, d = axis == 0 ? direction.x : direction.y;
					float lo = axis == 0 ? b.min.x : b.min.y, hi = axis == 0 ? b.max.x : b.max.y;
					if (Math.Abs(d) < 1e-8f)
					{
						miss = o < lo || o > hi;
						continue;
					}
					float t1 = (lo - o) / d, t2 = (hi - o) / d;
					if (t1 > t2) (t1, t2) = (t2, t1);
					if (t1 > enter)
					{
						enter = t1;
						normal = axis == 0 ? new Vector2(-Math.Sign(d), 0f) : new Vector2(0f, -Math.Sign(d));
					}
					exit = Math.Min(exit, t2);
					miss = enter > exit;
				}
				if (miss) continue;
				hits.Add(new RaycastHit2D
				{
					point = origin + direction * enter,
					normal = normal,
					distance = enter,
					collider = c,
				});
			}
			return hits.OrderBy(h => h.distance).ToArray();
		}

		private static int Fill(RaycastHit2D[] hits, RaycastHit2D[] results)
		{
			int count = Math.Min(hits.Length, results.Length);
			Array.Copy(hits, results, count);
			return count;
		}

		public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance, int layerMask) =>
			Cast(origin, direction, distance, layerMask);

		public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance, int layerMask) =>
			Fill(Cast(origin, direction, distance, layerMask), results);

		public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask) =>
			Cast(start, end - start, (end - start).magnitude, layerMask).FirstOrDefault();

		public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask) =>
			Cast(start, end - start, (end - start).magnitude, layerMask);

		public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask) =>
			Fill(Cast(start, end - start, (end - start).magnitude, layerMask), results);

		/// <summary>
		/// This stub ignores the angle, so the query box is always axis-aligned, while Unity
		/// rotates the box by angle.
		/// </summary>
		public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask)
		{
			int count = 0;
			foreach (BoxCollider2D c in Colliders(layerMask))
			{
				Bounds b = c.bounds;
				if (count < results.Length
					&& Math.Abs(point.x - b.center.x) < (size.x + b.size.x) / 2f
					&& Math.Abs(point.y - b.center.y) < (size.y + b.size.y) / 2f)
					results[count++] = c;
			}
			return count;
		}
	}
}
