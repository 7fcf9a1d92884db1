/*
 * Chooses which damaged building pieces a resident repairs on one trip, and judges when a piece is
 * in reach, visible and being approached. Plan filters the pieces, orders them through
 * ResidentFarm.Route from the resident's position, and keeps the first perTrip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    public sealed class RepairInfo
    {
        public int Id;
        public float X;
        public float Z;
        public float Health;
        public bool InWard;
        public bool EnemyNear;
        public bool Skip;
        public bool Attacked;
    }

    public static class ResidentRepair
    {
        public const float EnemyRange = 10f;
        public const float SwingSeconds = 1f;
        public const float PieceSeconds = 20f;
        public const float SkipSeconds = 600f;
        public const float StuckSeconds = 4f;
        public const float StuckProgress = 0.30f;

        public const float DefaultBelowWet = 0.6f;

        public const float MinBelow = 0.1f;

        public const float MaxBelow = 1f;
        public static float Below(bool wet, float below, float belowWet)
        {
            // When wet, the lower of the two thresholds applies. For example, 0.8 with a wet value
            // of 0.6 gives 0.6.
            return wet ? Math.Min(below, belowWet) : below;
        }

        public const float SightFree = 4f;

        public const float SightSlack = 0.15f;

        public static bool NeedsSight(float distance) { return distance > SightFree; }

        public static bool Blocks(float hitDistance, float lineLength, bool ownCollider)
        {
            // A hit counts as blocking only when it lands more than 0.15 short of the target and
            // is not the target's own collider.
            return !ownCollider && hitDistance < lineLength - SightSlack;
        }
        public static bool Needs(float health, float below)
        {
            // Health is a fraction. Full health, or anything at or above 0.9999, never needs
            // repair, and neither does health of zero or less. For example, 0.5 with a threshold
            // of 0.6 needs repair.
            return health > 0f && health < 0.9999f && health < below;
        }

        static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        public static List<int> Plan(IEnumerable<RepairInfo> pieces, float fromX, float fromZ,
            float bedX, float bedZ, float workRadius, float below, int perTrip)
        {
            return Plan(pieces, fromX, fromZ, bedX, bedZ, workRadius, below, perTrip, false);
        }

        /// <summary>With attackedFirst, pieces hit lately come first, each group routed on its own.</summary>
        public static List<int> Plan(IEnumerable<RepairInfo> pieces, float fromX, float fromZ,
            float bedX, float bedZ, float workRadius, float below, int perTrip, bool attackedFirst)
        {
            if (pieces == null || perTrip <= 0) return new List<int>();
            float r2 = workRadius * workRadius;
            // A piece must be inside a ward, have no enemy near, not be skipped, need repair, and
            // lie within the work radius of the bed. The radius is compared squared, to avoid a
            // square root.
            var need = pieces.Where(p => p != null && p.InWard && !p.EnemyNear && !p.Skip
                && Needs(p.Health, below) && Dist2(p.X, p.Z, bedX, bedZ) <= r2).ToList();
            if (!attackedFirst) return ResidentFarm.Route(need, fromX, fromZ, p => p.X, p => p.Z, p => p.Id).Take(perTrip).ToList();
            var first = ResidentFarm.Route(need.Where(p => p.Attacked).ToList(), fromX, fromZ, p => p.X, p => p.Z, p => p.Id);
            return first.Concat(ResidentFarm.Route(need.Where(p => !p.Attacked).ToList(), fromX, fromZ, p => p.X, p => p.Z, p => p.Id))
                .Take(perTrip).ToList();
        }

        public static bool Reached(float distance, float reach) { return distance <= Math.Max(0.5f, reach); }

        public static bool Reached(float distance, float reach, Func<bool> sees)
        {
            // Reach is never below 0.5 m. Sight is checked only beyond 4 m, and a null check
            // counts as seen.
            return Reached(distance, reach) && (!NeedsSight(distance) || sees == null || sees());
        }

        /// <summary>
        /// Only a gain of at least 0.3 m over the best distance so far counts as getting closer.
        /// </summary>
        public static bool Closer(float best, float now) { return now <= best - StuckProgress; }
    }
}
