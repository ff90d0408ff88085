using UnityEngine;

namespace RoundsBots
{
	// FindObjectsOfType(ProjectileHit) is a full scene scan, so its result is reused briefly.
	internal static class BulletCache
	{
		private const float RefreshInterval = 0.1f;

		private static ProjectileHit[] bullets = new ProjectileHit[0];
		private static float refreshedAt = float.NegativeInfinity;

		public static ProjectileHit[] Get()
		{
			float now = Time.time;
			// Rescans at most every 0.1 s, and also when the clock reads earlier than the last
			// stamp. The first call always scans.
			if (now - refreshedAt >= RefreshInterval || now < refreshedAt)
			{
				bullets = Object.FindObjectsOfType<ProjectileHit>();
				refreshedAt = now;
			}
			return bullets;
		}
	}
}
