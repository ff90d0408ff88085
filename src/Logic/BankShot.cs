using System;

namespace RoundsBots.Logic
{
	/// <summary>Step-wise flight of a bullet: gravity, reflection off walls along their normals, and an
	/// extra velocity boost added to the launch.</summary>
	public static class BankShot
	{
		public const float StepSeconds = 0.03f;
		private const float SurfaceOffset = 0.05f;

		/// <summary>Flies from (sx,sy) along (dirX,dirY) at [speed] plus the boost, with [gravity], reflecting
		/// off walls up to [bounces] times; true once within [radius] of the target, but only after at least
		/// one bounce.</summary>
		public static bool Simulate(float sx, float sy, float dirX, float dirY, float speed, float gravity,
			float boostX, float boostY, int bounces, float tx, float ty, float radius, float maxTime,
			SegmentCast cast, out float hitTime)
		{
			hitTime = 0f;
			// The boost is added once at launch. Gravity alone changes velocity afterwards.
			float x = sx, y = sy, vx = dirX * speed + boostX, vy = dirY * speed + boostY;
			bool bounced = false;
			for (float t = 0f; t < maxTime; t += StepSeconds)
			{
				vy -= gravity * StepSeconds;
				float nx = x + vx * StepSeconds, ny = y + vy * StepSeconds;
				// The target is tested against the whole step segment before walls, so a fast
				// bullet cannot step past it. A hit with no bounce yet returns false, which rules
				// out direct shots.
				if (DistanceToSegment(tx, ty, x, y, nx, ny) <= radius)
				{
					// hitTime is the start of the step that reaches the target.
					hitTime = t;
					return bounced;
				}
				if (cast(x, y, nx, ny, out float hx, out float hy, out float wnx, out float wny))
				{
					if (bounces <= 0)
						return false;
					bounces--;
					bounced = true;
					// Reflect off the wall, then continue from just off its surface.
					float along = vx * wnx + vy * wny;
					vx -= 2f * along * wnx;
					vy -= 2f * along * wny;
					// The rest of the step is dropped. Resuming just off the surface keeps the
					// next cast from re-hitting the same wall at its start.
					nx = hx + wnx * SurfaceOffset;
					ny = hy + wny * SurfaceOffset;
				}
				x = nx;
				y = ny;
			}
			return false;
		}

		/// <summary>Samples directions evenly around the full circle and keeps the one whose flight hits the
		/// target soonest; false when none does.</summary>
		public static bool TryFind(float sx, float sy, float speed, float gravity, float boostX, float boostY,
			int bounces, float tx, float ty, float radius, float maxTime, int samples, SegmentCast cast,
			out float dirX, out float dirY)
		{
			dirX = dirY = 0f;
			var bestTime = float.PositiveInfinity;
			for (int i = 0; i < samples; i++)
			{
				// Samples are spaced 360/samples degrees apart, starting along +x. For 8 samples
				// that is 45 degrees. With samples <= 0 nothing is tried and the result is false.
				double angle = 2 * Math.PI * i / samples;
				float dx = (float)Math.Cos(angle), dy = (float)Math.Sin(angle);
				if (Simulate(sx, sy, dx, dy, speed, gravity, boostX, boostY, bounces, tx, ty, radius, maxTime, cast, out float t)
				    && t < bestTime)
				{
					bestTime = t;
					dirX = dx;
					dirY = dy;
				}
			}
			return bestTime < float.PositiveInfinity;
		}

		/// <summary>Treats the arena's bounds — x/y = ±halfWidth/±halfHeight — as walls too; the nearer of
		/// the inner cast's hit and the bound crossing wins.</summary>
		public static SegmentCast WithArenaBounds(SegmentCast inner, float halfWidth, float halfHeight) => (
			float ax, float ay, float bx, float by,
			out float hx, out float hy, out float nx, out float ny) =>
		{
			bool innerHit = inner(ax, ay, bx, by, out hx, out hy, out nx, out ny);
			float innerDistance = innerHit
				? (hx - ax) * (hx - ax) + (hy - ay) * (hy - ay)
				: float.PositiveInfinity;
			if (TryCrossBound(ax, ay, bx, by, halfWidth, halfHeight, out float cx, out float cy, out float cnx, out float cny)
			    && (cx - ax) * (cx - ax) + (cy - ay) * (cy - ay) < innerDistance)
			{
				hx = cx;
				hy = cy;
				nx = cnx;
				ny = cny;
				return true;
			}
			return innerHit;
		};

		/// <summary>The first bound the segment crosses going outward; the crossing's normal points back
		/// into the arena.</summary>
		private static bool TryCrossBound(float ax, float ay, float bx, float by, float hw, float hh,
			out float hx, out float hy, out float nx, out float ny)
		{
			hx = hy = nx = ny = 0f;
			float best = float.PositiveInfinity, bestNx = 0f, bestNy = 0f;
			// Only crossings from inside to outside count. A segment that starts outside a bound
			// reports nothing for it. A parameter for an uncrossed bound may be infinite or NaN,
			// but its flag is false.
			var bounds = new[] // (crosses outward, parameter, normal x, normal y) per bound
			{
				(bx > hw && ax <= hw, (hw - ax) / (bx - ax), -1f, 0f),
				(bx < -hw && ax >= -hw, (-hw - ax) / (bx - ax), 1f, 0f),
				(by > hh && ay <= hh, (hh - ay) / (by - ay), 0f, -1f),
				(by < -hh && ay >= -hh, (-hh - ay) / (by - ay), 0f, 1f)
			};
			foreach (var (outside, t, bnx, bny) in bounds)
				if (outside && t >= 0f && t <= 1f && t < best)
				{
					best = t;
					bestNx = bnx;
					bestNy = bny;
				}
			if (best == float.PositiveInfinity)
				return false;
			nx = bestNx;
			ny = bestNy;
			// Example: hw=10, a=(8,0), b=(12,0) gives t=0.5, a hit at (10,0), and normal (-1,0).
			hx = ax + best * (bx - ax);
			hy = ay + best * (by - ay);
			return true;
		}

		private static float DistanceToSegment(float px, float py, float ax, float ay, float bx, float by)
		{
			float dx = bx - ax, dy = by - ay;
			float lengthSquared = dx * dx + dy * dy;
			// A zero-length segment measures the distance to its start point.
			float t = lengthSquared > 0f
				? Math.Max(0f, Math.Min(1f, ((px - ax) * dx + (py - ay) * dy) / lengthSquared))
				: 0f;
			float cx = ax + t * dx, cy = ay + t * dy;
			return (float)Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
		}
	}
}
