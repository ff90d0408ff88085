using RoundsBots.Logic;
using UnityEngine;

namespace RoundsBots
{
    // A standable point the enemy cannot see, held until `Find` says otherwise.
    internal sealed class BotCover
    {
        /// <summary>
        /// Passed to ReachableWithin as the search limit.
        /// </summary>
        private const float SearchBudget = 18f;
        private const float CacheSeconds = 0.6f;
        /// <summary>
        /// Caps the cost at 40 candidates, with five traces each, or up to 200 linecasts per
        /// search.
        /// </summary>
        private const int MaxCandidates = 40;

        // A few points around the body rather than a bare point; any one in sight voids the cover.
        private static readonly Vector2[] BodyPoints =
        {
            Vector2.zero,
            new Vector2(0f, 0.6f),
            new Vector2(0f, -0.5f),
            new Vector2(-0.5f, 0f),
            new Vector2(0.5f, 0f),
        };

        // Reused buffer so the traces do not allocate.
        private static readonly RaycastHit2D[] Hits = new RaycastHit2D[16];

        private Vector2? cover;
        private float foundAt = float.NegativeInfinity;

        public Vector2? Current => cover;

        public void Clear()
        {
            cover = null;
            foundAt = float.NegativeInfinity;
        }

        // A held point is searched for again only once it comes into sight; without one the
        // search runs at most every `CacheSeconds`.
        public Vector2? Find(Vector2 myPosition, Player enemy)
        {
            // A failed search, where cover is null, is also held for 0.6 s before retrying.
            bool holdsCover = cover is Vector2 point ? !IsBodyVisible(enemy, point) : Time.time - foundAt < CacheSeconds;
            if (holdsCover)
            {
                return cover;
            }

            foundAt = Time.time;
            cover = Search(myPosition, enemy);
            return cover;
        }

        // First reachable point that is not much closer to the enemy, not dangerous and out of its sight.
        private static Vector2? Search(Vector2 myPosition, Player enemy)
        {
            NavGrid grid = NavMap.Get();
            (int originX, int originY) = NavMap.ToCell(myPosition);
            // No standable cell near the bot means no cover.
            if (!grid.TryFindStandable(originX, originY, out int fromX, out int fromY))
            {
                return null;
            }

            Vector2 target = enemy.data.playerVel.position;
            float reference = Vector2.Distance(myPosition, target);

            int tested = 0;
            foreach ((int x, int y, _) in grid.ReachableWithin(fromX, fromY, SearchBudget))
            {
                if (++tested > MaxCandidates)
                {
                    break;
                }

                Vector2 point = NavMap.ToWorld(x, y) + Vector2.up * 0.5f;
                // Rejects points more than 20% closer to the enemy. For example, at 10 units away,
                // points nearer than 8 are skipped.
                if (Vector2.Distance(point, target) < reference * 0.8f
                    || HazardCache.IsDangerous(point, 0f)
                    || IsBodyVisible(enemy, point))
                {
                    continue;
                }

                return point;
            }

            return null;
        }

        private static bool IsBodyVisible(Player enemy, Vector2 center)
        {
            foreach (Vector2 offset in BodyPoints)
            {
                if (IsVisibleFrom(enemy, center + offset))
                {
                    return true;
                }
            }

            return false;
        }

        // Triggers, players, spawned attacks and destructibles do not block the line.
        private static bool IsVisibleFrom(Player enemy, Vector2 point)
        {
            Vector2 from = enemy.data.playerVel.position;
            // At most 16 hits are reported per trace.
            int hits = Physics2D.LinecastNonAlloc(from, point, Hits, PlayerManager.instance.canSeePlayerMask);
            for (int i = 0; i < hits; i++)
            {
                Collider2D collider = Hits[i].collider;
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }

                Transform owner = Hits[i].transform != null ? Hits[i].transform.root : null;
                // The first solid hit owned by anything other than a player, spawned attack or
                // destructible blocks sight.
                if (owner != null
                    && owner.GetComponent<Player>() == null
                    && owner.GetComponent<SpawnedAttack>() == null
                    && !Destructibles.IsDestructible(collider))
                {
                    return false;
                }
            }

            // Nothing blocking was hit, so the point is visible.
            return true;
        }
    }
}
