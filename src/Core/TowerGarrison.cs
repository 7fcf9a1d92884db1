/*
 * Plans the tower garrison. Plan takes surface points, makes the highest one the leader, and fills
 * the other points floor by floor up to a per-floor cap. Floor converts a height into a floor
 * index using TowerPlanner.FloorHeight. ChestSpot picks the lowest point on floor 0. Roles builds
 * the role list in groups of Portion through CampPlanner.Garrison: it keeps one leader (mage, or
 * else archer) and turns melee members into archers.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    public sealed class TowerGarrisonPlan
    {
        public TowerPoint Leader;
        public readonly List<TowerPoint> Members = new List<TowerPoint>();
    }

    /// Гарнизон ярусов: расстановка и состав. Вожак стоит на самой высокой точке,
    /// остальные — по этажам снизу вверх, не больше perFloor на ярус.
    public static class TowerGarrison
    {
        public const int Portion = 6;

        /// points — поверхности: вожак — самая высокая, остальные по этажам снизу вверх,
        /// перебор на этаже пропадает.
        public static TowerGarrisonPlan Plan(IList<TowerPoint> points, float baseY, int perFloor)
        {
            var plan = new TowerGarrisonPlan();
            if (points == null || points.Count == 0)
            {
                return plan;
            }

            // Uses a strict comparison, so among equally high points the first one in the list
            // becomes the leader.
            TowerPoint leader = points[0];
            foreach (TowerPoint p in points)
            {
                if (p.Y > leader.Y)
                {
                    leader = p;
                }
            }
            plan.Leader = leader;

            // A zero or negative cap returns a plan with the leader only.
            if (perFloor <= 0)
            {
                return plan;
            }
            var taken = new Dictionary<int, int>();
            // OrderBy is stable, so points on one floor keep their input order. The leader is
            // excluded by reference, and the lowest floors are filled first.
            var order = System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(points, p => p != leader),
                p => Floor(p.Y, baseY));
            foreach (TowerPoint p in order)
            {
                // With FloorHeight 8 and baseY 10: y 17.6 gives (7.6+0.5)/8 ≈ 1.01, which is floor
                // 1, while y 17.4 gives 7.9/8, which is floor 0. A point half a unit below a
                // boundary therefore counts as the higher floor.
                int floor = Floor(p.Y, baseY);
                // An unseen floor leaves n at 0.
                taken.TryGetValue(floor, out int n);
                // Points beyond the cap on a floor are dropped, not moved to another floor.
                if (n >= perFloor)
                {
                    continue;
                }
                taken[floor] = n + 1;
                plan.Members.Add(p);
            }
            return plan;
        }

        /// Этаж точки по высоте над основанием (TowerPlanner.FloorHeight).
        public static int Floor(float y, float baseY) =>
            (int)Math.Floor((y - baseY + 0.5f) / TowerPlanner.FloorHeight);

        /// Сундук первого этажа (индекс 0): самый нижний; нет такого — null.
        public static TowerPoint ChestSpot(IList<TowerPoint> chests, float baseY)
        {
            TowerPoint spot = null;
            foreach (TowerPoint c in chests ?? new List<TowerPoint>())
            {
                if (Floor(c.Y, baseY) == 0 && (spot == null || c.Y < spot.Y))
                {
                    spot = c;
                }
            }
            return spot;
        }

        /// Состав гарнизона шестёрками: вожак — лучник или маг, ближники становятся лучниками.
        public static List<GarrisonSlot> Roles(Random rng, int members, CampNumbers n)
        {
            var slots = new List<GarrisonSlot>();
            // A negative count is treated as zero. The do-while still runs once with a group of at
            // least one, so even zero members can yield a leader slot.
            int rest = Math.Max(0, members);
            do
            {
                // For 14 members the groups are 6, 6 and 2.
                int group = Math.Max(1, Math.Min(rest, Portion));
                var budget = new CampNumbers
                {
                    GarrisonMin = group,
                    GarrisonMax = group,
                    LeaderStars = n.LeaderStars,
                    MemberStars = n.MemberStars,
                    Mages = n.Mages,
                    LeaderMageChance = n.LeaderMageChance,
                };
                foreach (GarrisonSlot s in CampPlanner.Garrison(rng, budget, TowerPlanner.GarrisonTier, false))
                {
                    if (s.Leader)
                    {
                        // A leader slot is kept only while slots is still empty, so the leaders
                        // produced by later groups are discarded.
                        if (slots.Count == 0)
                        {
                            if (s.Role != RenegadeRole.Mage)
                            {
                                s.Role = RenegadeRole.Archer;
                            }
                            slots.Add(s);
                        }
                    }
                    else if (rest > 0)
                    {
                        rest--;
                        if (s.Role == RenegadeRole.Melee)
                        {
                            s.Role = RenegadeRole.Archer;
                        }
                        slots.Add(s);
                    }
                }
            }
            while (rest > 0);
            return slots;
        }

        /// Пост на столбе: вожак, стрелки и маги; ближники — только если так настроено.
        public static bool OnPost(GarrisonSlot slot, bool meleeOnPosts) =>
            slot.Leader || meleeOnPosts || slot.Role == RenegadeRole.Archer || slot.Role == RenegadeRole.Mage;
    }
}
