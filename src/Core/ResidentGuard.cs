/*
 * Decides, apart from the game, whether a Resident should fight a hostile in its yard and which
 * one. Reason passes one foe through the area, ward, animal and hit rules, and Pick runs every foe
 * through Reason and keeps the nearest. The distance helpers and both Leash overloads limit how
 * far from the bed a chase may go. GuardChase is held once per Resident and carries the best
 * distance and the time of the last progress between calls, so a stalled chase can be dropped.
 * MayCall reads the duty order so a guard call interrupts only steps ranked after Guard. All
 * distances are in the horizontal X/Z plane, and height is never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// The waking rule of Resident House Guard: when a hostile comes into a
    /// Resident's work yard and assaults something the line protects, the
    /// Resident who lives there fights it off.
    ///
    /// This is purely the decision, free of the game so the tests can hold it.
    /// </summary>
    public static class ResidentGuard
    {
        /// <summary>How often the awake watch surveys the area.</summary>
        public const float CheckSeconds = 1f;

        /// <summary>
        /// A hit counts against a foe when the foe is this close to the spot
        /// being attacked, at the time of the hit.
        /// </summary>
        public const float HitRadius = 6f;

        /// <summary>How long a recorded hit still counts as a motive.</summary>
        public const float HitWindowSeconds = 10f;

        /// <summary>
        /// The leash never falls below this, whatever the guard range: a small
        /// range must not make the wake hair-trigger.
        /// </summary>
        public const float MinLeash = 25f;

        /// <summary>
        /// How long a chase may go without closing the distance before it is
        /// abandoned.
        /// </summary>
        public const float GiveUpSeconds = 20f;

        /// <summary>How much closer a chase must get to count as progress.</summary>
        public const float ProgressMeters = 1f;

        /// <summary>How close counts as still being on the same foe's heels.</summary>
        public const float CloseMeters = 4f;

        /// <summary>How long an unreachable foe is left alone.</summary>
        public const float IgnoreSeconds = 60f;

        /// <summary>What the alert range adds to the work radius.</summary>
        public const float AlertMargin = 5f;

        /// <summary>The default tolerance for foes beyond a ward.</summary>
        public const float DefaultBeyondWard = 10f;

        /// <summary>The largest beyond-a-ward tolerance.</summary>
        public const float MaxBeyondWard = 60f;

        /// <summary>
        /// Squared horizontal distance, which callers compare with a squared radius so no square
        /// root is needed. For example, (0,0) and (3,4) give 25, which is checked against radius 5
        /// as 25 &lt;= 25.
        /// </summary>
        static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        /// <summary>Horizontal distance between two points.</summary>
        public static float Distance(float ax, float az, float bx, float bz)
        {
            return (float)Math.Sqrt(Dist2(ax, az, bx, bz));
        }

        /// <summary>A point inside the work radius of the bed.</summary>
        public static bool InArea(float x, float z, float bedX, float bedZ, float workRadius)
        {
            // The edge is inclusive: a point exactly workRadius from the bed counts as inside.
            return Dist2(x, z, bedX, bedZ) <= workRadius * workRadius;
        }

        /// <summary>
        /// How far from home the guard may pursue without stored wards: the
        /// work radius, at least MinLeash.
        /// </summary>
        public static float Leash(float workRadius)
        {
            // For example, a work radius of 12 gives 25, and a radius of 40 gives 40.
            return Math.Max(MinLeash, workRadius);
        }

        /// <summary>
        /// The leash of a wake over stored wards: the farthest reach of any
        /// ward from the bed plus the beyond-a-ward tolerance, never more than
        /// the work radius. Without wards, the ward-less leash. Always at
        /// least MinLeash.
        /// </summary>
        public static float Leash(IList<PatrolWard> wards, float bedX, float bedZ,
                                  float beyondWard, float workRadius)
        {
            // Starts below any real reach so that a null, empty or all-null list can be told apart
            // from a ward sitting on the bed itself, which has reach 0.
            var reach = -1f;
            if (wards != null)
            {
                foreach (var w in wards)
                {
                    if (w == null) continue;
                    // One ward's reach is the distance from the bed to its centre plus its radius,
                    // with a negative radius counted as 0.
                    reach = Math.Max(reach, Distance(bedX, bedZ, w.X, w.Z) + Math.Max(0f, w.Radius));
                }
            }
            if (reach < 0f) return Leash(workRadius);
            // Example: a ward 20 from the bed with radius 8 reaches 28, and beyondWard 10 makes
            // that 38. This is capped by max(25, workRadius), so a work radius of 30 gives a leash
            // of 30 and a radius of 50 gives 38. A negative beyondWard counts as 0.
            return Math.Max(MinLeash, Math.Min(
                Math.Max(MinLeash, workRadius), reach + Math.Max(0f, beyondWard)));
        }

        /// <summary>
        /// How far a point lies beyond the radius of the nearest ward;
        /// <c>float.MaxValue</c> when there are no wards.
        /// </summary>
        public static float BeyondWards(float x, float z, IList<PatrolWard> wards)
        {
            // Starts at float.MaxValue, so with no usable ward any finite tolerance compares as
            // exceeded.
            var best = float.MaxValue;
            if (wards == null) return best;
            foreach (var w in wards)
            {
                if (w == null) continue;
                // A point inside a ward scores 0, not a negative value. For example, a point 13
                // from a centre with radius 10 is 3 beyond.
                var d = Math.Max(0f, Distance(x, z, w.X, w.Z) - Math.Max(0f, w.Radius));
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// The guard alarm's range: the option, and at least the yard (plus a
        /// little).
        /// </summary>
        public static float AlertRange(float baseRange, float workRadius)
        {
            // For example, base 20 with work radius 30 gives 35, while base 40 with the same
            // radius stays 40.
            return Math.Max(baseRange, workRadius + AlertMargin);
        }

        /// <summary>
        /// Returns the first reason that applies, in priority order. Piece means the foe targets a
        /// ward piece or matches a recent in-ward hit, Friend means it attacks a friend, and Near
        /// means it stands in a ward within guardRange of the Resident. A foe outside the bed's
        /// work circle, farther beyond the wards than beyondWard, or excluded by the animal rule
        /// gets None. The default beyondWard of float.MaxValue turns the ward-distance check off.
        /// </summary>
        public static GuardReason Reason(GuardFoe foe, IEnumerable<GuardHit> hits, float now,
                                         float residentX, float residentZ,
                                         float bedX, float bedZ, float workRadius, float guardRange,
                                         bool guardAnimals = false,
                                         float beyondWard = float.MaxValue)
        {
            if (foe == null || foe.Ignored)
            {
                return GuardReason.None;
            }
            // The area is measured from the bed, not from the Resident, so the yard stays fixed
            // while the Resident moves.
            if (!InArea(foe.X, foe.Z, bedX, bedZ, workRadius) ||
                foe.BeyondWard > beyondWard)
            {
                return GuardReason.None;
            }
            if (!AnimalFoe(foe.Animal, foe.Aggressive, guardAnimals))
            {
                return GuardReason.None;
            }

            if (foe.TargetsWardPiece)
            {
                return GuardReason.Piece;
            }

            if (hits != null)
            {
                foreach (var h in hits)
                {
                    if (h == null) continue;
                    if (!h.InWard) continue;                // only the line's own hits are answered
                    // Hits older than HitWindowSeconds are skipped. With now = 30, a hit at 19 is
                    // 11 s old and no longer counts, while one at 21 still does.
                    if (now - h.Time > HitWindowSeconds) continue;
                    // Hits stamped later than now are skipped, with a 0.01 s margin so a hit
                    // recorded at the same instant still counts.
                    if (now < h.Time - 0.01f) continue;
                    if (!HitBy(foe, h)) continue;
                    return GuardReason.Piece;
                }
            }

            if (foe.AttacksFriend)
            {
                return GuardReason.Friend;
            }

            // Near needs two things: the foe must be inside a ward, and it must be within
            // guardRange of the Resident itself rather than of the bed.
            if (foe.InWard && Dist2(foe.X, foe.Z, residentX, residentZ) <= guardRange * guardRange)
            {
                return GuardReason.Near;
            }

            return GuardReason.None;
        }

        // A hit and a foe made one may fire on: the same attacker when both
        // are known, otherwise the same place.
        static bool HitBy(GuardFoe foe, GuardHit h)
        {
            // When both keys are nonzero, identity decides alone: a foe standing right on the hit
            // spot does not match if its key differs.
            if (h.Attacker != 0 && foe.Key != 0)
            {
                return h.Attacker == foe.Key;
            }
            // Without keys, a foe whose given position is within HitRadius (6) of the hit's
            // position matches. A foe 5 m away matches and one 7 m away does not.
            return Dist2(foe.X, foe.Z, h.X, h.Z) <= HitRadius * HitRadius;
        }

        /// <summary>
        /// A foe's identity from the attacker's user id and id. Never 0 —
        /// 0 is how untracked foes say they have no key.
        /// </summary>
        public static long Key(long userId, uint id)
        {
            var k = userId * 1000003L + id;
            // The one result that would read as "no key" in HitBy is 0, for example userId 0 with
            // id 0, so it is moved to 1.
            return k == 0 ? 1L : k;
        }

        /// <summary>
        /// What a creature is for the protected-animals rule: a tameable one
        /// being tamed or fed is Taming, otherwise Tameable; a non-tameable one
        /// is Peaceful when animals are vegetarian, otherwise No.
        /// </summary>
        public static GuardAnimal Animal(bool animalsVeg, bool hasTameable, bool tamingStarted, bool fed)
        {
            if (hasTameable)
            {
                return tamingStarted || fed ? GuardAnimal.Taming : GuardAnimal.Tameable;
            }
            return animalsVeg ? GuardAnimal.Peaceful : GuardAnimal.No;
        }

        /// <summary>
        /// Whether the option concerns the creature at all: peaceful and
        /// tameable animals only when aggressive or when the option asks; a
        /// creature being tamed never; everything else always.
        /// </summary>
        public static bool AnimalFoe(GuardAnimal kind, bool aggressive, bool guardAnimals)
        {
            if (kind == GuardAnimal.Peaceful || kind == GuardAnimal.Tameable)
            {
                return aggressive || guardAnimals;
            }
            return kind != GuardAnimal.Taming;
        }

        /// <summary>
        /// Which foe to answer: every foe that could be the reason, and the
        /// nearest to the Resident wins. On a true distance tie the lower
        /// <see cref="GuardFoe.Id"/> wins — the pick never depends on enemy
        /// order.
        /// </summary>
        public static GuardPick Pick(IEnumerable<GuardFoe> foes, IEnumerable<GuardHit> hits, float now,
                                     float residentX, float residentZ,
                                     float bedX, float bedZ, float workRadius, float guardRange,
                                     bool guardAnimals = false,
                                     float beyondWard = float.MaxValue)
        {
            // A null foe list yields null, the same result as when no foe qualifies.
            if (foes == null) return null;
            // The hits are materialised once because Reason walks them again for every foe, and a
            // lazy sequence would be re-enumerated each time.
            var hitList = hits == null ? new List<GuardHit>() : hits.ToList();
            GuardPick best = null;
            var bestDist = float.MaxValue;
            var bestId = int.MaxValue;
            foreach (var f in foes)
            {
                var why = Reason(f, hitList, now, residentX, residentZ,
                                 bedX, bedZ, workRadius, guardRange, guardAnimals, beyondWard);
                if (why == GuardReason.None) continue;
                // Distance is measured to the Resident, not to the bed, so the closest threat wins
                // even if another foe is nearer home.
                var d = Dist2(f.X, f.Z, residentX, residentZ);
                // Example: foes with Id 7 and Id 3 are both 10 m away. Whichever is listed first,
                // Id 3 ends up picked, because equal squared distances fall to the lower Id.
                if (d < bestDist || (d == bestDist && f.Id < bestId))
                {
                    bestDist = d;
                    bestId = f.Id;
                    best = new GuardPick { Id = f.Id, Reason = why };
                }
            }
            return best;
        }

        /// <summary>
        /// Whether the guard call may interrupt the current step: always with
        /// no order, never when the order has no Guard step, otherwise when
        /// the current step is not in the order or comes after Guard.
        /// </summary>
        public static bool MayCall(System.Collections.Generic.IList<KitchenStep> order, KitchenStep current)
        {
            if (order == null) return true;
            var call = order.IndexOf(KitchenStep.Guard);
            var at = order.IndexOf(current);
            if (call < 0) return false;
            // Example with the cooking order Fire, TakeDone, Guard, Cook, Watch: Guard sits at
            // index 2. Cook (3) and Watch (4) may be interrupted, Fire and TakeDone may not, and a
            // step absent from the order (-1) may.
            return at < 0 || at > call;
        }
    }

    /// <summary>
    /// The chase debounce of one Resident.
    /// </summary>
    public sealed class GuardChase
    {
        /// <summary>
        /// Smallest distance to the foe seen since the chase began or last made progress.
        /// </summary>
        float _best;
        /// <summary>
        /// Time of the last progress; GiveUp measures the stall from here.
        /// </summary>
        float _since;

        /// <summary>
        /// Call once when a chase begins; GiveUp measures progress against the distance and time
        /// set here.
        /// </summary>
        public void Start(float now, float distance)
        {
            _best = distance;
            _since = now;
        }

        /// <summary>
        /// Returns false and restarts the clock while the Resident is within max(CloseMeters,
        /// reach) of the foe, or has closed more than a meter on its best distance. Otherwise it
        /// returns true once GiveUpSeconds have passed since that clock was last set. Example: a
        /// chase starts at 30 m at t=0. At t=5 and 28.5 m that counts as progress, since 28.5 &lt;
        /// 29. If the distance stays 28.5 until t=25, the chase is given up.
        /// </summary>
        public bool GiveUp(float now, float distance, float reach)
        {
            if (distance <= Math.Max(ResidentGuard.CloseMeters, reach) ||
                distance < _best - ResidentGuard.ProgressMeters)
            {
                // Min keeps the best distance from growing when the reset came from being close
                // rather than from gaining ground.
                _best = Math.Min(_best, distance);
                _since = now;
                return false;
            }
            return now - _since >= ResidentGuard.GiveUpSeconds;
        }
    }
}
