/*
 * Plans farm work for residents around a bed. Build turns cultivator pieces into a CropTable of
 * placed pickables and grown crops, each with an optional replant piece and seed cost. Classify
 * uses that table to decide whether a crop in the world counts. PlanHarvest filters ripe crops,
 * chooses one pickable and this worker's share of its cells through ResidentQueue, trims the batch
 * to the seeds carried and orders it with Route. Route's nearest-neighbour walk also orders hives
 * in PlanHives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // A Cultivator cost line.
    public sealed class FarmCost
    {
        public string Item = "";
        public int Amount;
    }

    // One Cultivator placement.
    public sealed class CultivatorPiece
    {
        public string Name = "";
        public bool IsPickable;
        public bool IsPlant;
        public bool NeedCultivated;
        public bool Attached;
        public bool Harvest;
        /// <summary>
        /// Names of the pickables this plant grows.
        /// </summary>
        public List<string> Grown = new List<string>();
        public List<FarmCost> Cost = new List<FarmCost>();
    }

    // One entry of the grown table: the pickable the residents look for, the piece that
    // plants it back, and what putting the seed down takes.
    // An Attached placement has no Sapling — it cannot be replanted.
    public sealed class CropEntry
    {
        public string Pickable = "";
        public bool NeedCultivated;
        public string Sapling = "";
        public string SeedItem = "";
        public int SeedAmount;
    }

    // What is worth gathering around the bed.
    public sealed class CropTable
    {
        public Dictionary<string, CropEntry> Grown = new Dictionary<string, CropEntry>(StringComparer.Ordinal);
        public HashSet<string> Placed = new HashSet<string>(StringComparer.Ordinal);
        public int Count { get { return Grown.Count + Placed.Count; } }
    }

    // One crop in the world.
    public sealed class CropInfo
    {
        public int Id;
        public string Prefab = "";
        public float X, Z;
        public bool Ripe;
        public bool InWard;
        public bool Cultivated;
        /// <summary>
        /// Classify treats 0 as no creator, so such a crop never counts as Placed.
        /// </summary>
        public long Creator;
    }

    // One residents' trip for one pickable.
    public sealed class HarvestTrip
    {
        public string Prefab = "";
        public List<int> Crops = new List<int>();
        public List<string> Cells = new List<string>();
        // Set only when the trip replants.
        public string Sapling = "";
        public string SeedItem = "";
        public int SeedAmount;
        /// <summary>
        /// Total seed units for the trip: replanted crops times SeedAmount.
        /// </summary>
        public int SeedTake;
        // The trip was planned with seeds required for a replanted crop.
        public bool SeedsRequired;
    }

    // One hive.
    public sealed class HiveInfo
    {
        public int Id;
        /// <summary>
        /// Only hives above 0 are planned.
        /// </summary>
        public int Level;
        public float X, Z;
        public bool InWard;
    }

    // Planning for the residents' farm work: what is worth gathering around the bed, and
    // the order the trips come in.
    public static class ResidentFarm
    {
        // The grown table: pickable pieces are placed crops; plants record what they grow,
        // with the first unattached, single-cost planting as the way to replant it.
        public static CropTable Build(IEnumerable<CultivatorPiece> pieces)
        {
            var t = new CropTable();
            if (pieces == null) return t;
            foreach (var p in pieces)
            {
                // Harvest entries, nulls and unnamed pieces add nothing to the table.
                if (p == null || p.Harvest || string.IsNullOrEmpty(p.Name)) continue;
                if (p.IsPickable) t.Placed.Add(p.Name);
                if (!p.IsPlant || p.Grown == null) continue;
                // Replanting needs a loose placement paid for with exactly one item in a positive
                // amount.
                bool canPlant = !p.Attached && p.Cost != null && p.Cost.Count == 1 &&
                                p.Cost[0] != null && !string.IsNullOrEmpty(p.Cost[0].Item) && p.Cost[0].Amount > 0;
                foreach (var g in p.Grown.Where(x => !string.IsNullOrEmpty(x)).Distinct())
                {
                    CropEntry e;
                    if (!t.Grown.TryGetValue(g, out e))
                    {
                        e = new CropEntry {Pickable = g, NeedCultivated = p.NeedCultivated};
                        t.Grown[g] = e;
                    }
                    else e.NeedCultivated = e.NeedCultivated && p.NeedCultivated;
                    // The first plantable piece seen stays; later ones do not replace it.
                    if (canPlant && e.Sapling.Length == 0)
                    {
                        e.Sapling = p.Name;
                        e.SeedItem = p.Cost[0].Item;
                        e.SeedAmount = p.Cost[0].Amount;
                    }
                }
            }
            return t;
        }

        public static CropKind Classify(CropTable table, string prefab, bool cultivated, long creator)
        {
            if (table == null || string.IsNullOrEmpty(prefab)) return CropKind.None;
            // A player-placed pickable counts whatever the ground is. A grown entry that does not
            // need cultivation counts as None.
            if (table.Placed.Contains(prefab) && creator != 0L) return CropKind.Placed; // a player's planting
            CropEntry e;
            if (table.Grown.TryGetValue(prefab, out e) && e.NeedCultivated && cultivated) return CropKind.Grown;
            return CropKind.None;
        }

        // Squared distance on the ground plane.
        private static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        // Order a set of members into a route, starting at a point: always the nearest one
        // not yet taken, ties by id.
        public static List<int> Route<T>(IEnumerable<T> items, float x, float z,
            Func<T, float> getX, Func<T, float> getZ, Func<T, int> getId)
        {
            // Greedy nearest-neighbour walk with quadratic cost. The input is copied, so the
            // caller's collection is left as it was.
            var left = items.ToList();
            var ordered = new List<int>();
            float cx = x, cz = z;
            while (left.Count > 0)
            {
                int best = 0;
                float bd = float.MaxValue;
                for (int i = 0; i < left.Count; i++)
                {
                    float d = Dist2(getX(left[i]), getZ(left[i]), cx, cz);
                    // On equal distance the lower id wins. From (0,0), id 5 at (1,0) and id 2 at
                    // (0,1) are both 1 away, so id 2 comes first.
                    if (d < bd || (d == bd && getId(left[i]) < getId(left[best]))) { best = i; bd = d; }
                }
                var pick = left[best];
                left.RemoveAt(best);
                ordered.Add(getId(pick));
                // The next search starts from the member just picked.
                cx = getX(pick);
                cz = getZ(pick);
            }
            return ordered;
        }

        // The next trip — one pickable, at most `perTrip` of its members within this worker's
        // share of the cells, and, when replanting, the seeds it takes. The first pickable,
        // by its nearest ripe crop, that has crops in that share takes the trip.
        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock)
        {
            // No cells taken by others, a single worker, and seeds not required.
            return PlanHarvest(table, crops, bedX, bedZ, workRadius, perTrip, replant, stock, null, 1);
        }

        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock, ISet<string> takenCells, int workers)
        {
            string waiting;
            return PlanHarvest(table, crops, bedX, bedZ, workRadius, perTrip, replant, stock, takenCells, workers, false, out waiting);
        }

        // A pickable that is replanted: replanting is on, and its entry has a planting piece
        // and a seed cost and is classified Grown.
        public static bool Replanted(CropTable table, string prefab, bool replant, out CropEntry entry)
        {
            entry = null;
            // Classify with creator 0 never returns Placed, so the call comes back Grown exactly
            // when the entry needs cultivation.
            return replant && table != null && !string.IsNullOrEmpty(prefab) &&
                   table.Grown.TryGetValue(prefab, out entry) && entry.Sapling.Length > 0 &&
                   entry.SeedAmount > 0 && Classify(table, prefab, true, 0L) == CropKind.Grown;
        }

        // With seeds required, a replanted pickable takes only as many crops as the carried
        // seeds cover, and is skipped, naming its seed, when they cover none.
        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock, ISet<string> takenCells, int workers, bool needSeeds,
            out string waitingSeed)
        {
            waitingSeed = null;
            if (table == null || crops == null || perTrip <= 0) return null;
            // Comparing squared distances avoids square roots and keeps the same order.
            float r2 = workRadius * workRadius;
            var ripe = crops.Where(c => c != null && c.Ripe && c.InWard && Dist2(c.X, c.Z, bedX, bedZ) <= r2
                && (takenCells == null || !takenCells.Contains(ResidentQueue.Cell(c.X, c.Z)))
                && Classify(table, c.Prefab, c.Cultivated, c.Creator) != CropKind.None)
                .OrderBy(c => Dist2(c.X, c.Z, bedX, bedZ)).ThenBy(c => c.Id).ToList();
            if (ripe.Count == 0) return null;
            // Distinct keeps first appearance, so the pickable with the nearest ripe crop is tried
            // first.
            foreach (var prefab in ripe.Select(c => c.Prefab).Distinct().ToList())
            {
                var same = ripe.Where(c => c.Prefab == prefab).ToList();
                // The trip works within this worker's portion of the cells, so workers
                // gather side by side rather than on one bush.
                var cells = same.Select(c => ResidentQueue.Cell(c.X, c.Z)).Distinct().ToList();
                var mine = new HashSet<string>(cells.Take(ResidentQueue.Portion(cells.Count, workers)),
                    StringComparer.Ordinal);
                var batch = same.Where(c => mine.Contains(ResidentQueue.Cell(c.X, c.Z))).Take(perTrip).ToList();
                CropEntry entry;
                bool replanted = Replanted(table, prefab, replant, out entry);
                int take = 0;
                if (replanted)
                {
                    // Never replant more than the carried seeds cover.
                    int seeds = stock != null ? Math.Max(0, stock(entry.SeedItem)) : 0;
                    // Integer division: 7 seeds at 2 per planting cover 3 crops.
                    take = Math.Min(batch.Count, seeds / entry.SeedAmount);
                }
                // Without needSeeds the batch keeps every crop, and only take of them carry
                // replant data.
                if (needSeeds && replanted)
                {
                    // Records the first missing seed and tries the next pickable. When all
                    // pickables are skipped this way, the result is null with the seed named.
                    if (take <= 0) { waitingSeed = waitingSeed ?? entry.SeedItem; continue; }
                    batch = batch.Take(take).ToList();
                }
                var trip = new HarvestTrip
                {
                    Prefab = prefab,
                    Crops = Route(batch, bedX, bedZ, c => c.X, c => c.Z, c => c.Id),
                    Cells = batch.Select(c => ResidentQueue.Cell(c.X, c.Z)).Distinct().ToList(),
                    SeedsRequired = needSeeds && replanted,
                };
                // Seed fields stay empty when no replanting is covered. Take 3 at 2 seeds each
                // sets SeedTake to 6.
                if (take > 0)
                {
                    trip.Sapling = entry.Sapling;
                    trip.SeedItem = entry.SeedItem;
                    trip.SeedAmount = entry.SeedAmount;
                    trip.SeedTake = take * entry.SeedAmount;
                }
                return trip;
            }
            return null;
        }

        // How many replantings the carried item covers, when it is the trip's seed.
        public static int Replantable(HarvestTrip trip, string carryItem, int carry)
        {
            // Only the trip's own seed counts. Carrying 7 at 2 per planting covers 3.
            if (trip == null || trip.SeedAmount <= 0 || carryItem != trip.SeedItem) return 0;
            return Math.Max(0, carry) / trip.SeedAmount;
        }

        // The populated hives in the work area, in route order from the bed.
        public static List<int> PlanHives(IEnumerable<HiveInfo> hives, float bedX, float bedZ, float workRadius)
        {
            if (hives == null) return new List<int>();
            float r2 = workRadius * workRadius;
            // Keeps populated hives inside the ward and within the radius, then orders them by the
            // same walk as harvest crops.
            return Route(hives.Where(h => h != null && h.Level > 0 && h.InWard && Dist2(h.X, h.Z, bedX, bedZ) <= r2),
                bedX, bedZ, h => h.X, h => h.Z, h => h.Id);
        }

        // How many to take: the configured amount, less what the holder already carries,
        // capped to what the bed holds — 0 when nothing more is worth taking.
        public static int Take(int want, int carried, int inBed)
        {
            // Want 10, carrying 4, bed holding 3 gives 3. Carrying 12 makes the difference
            // negative, which clamps to 0.
            return Math.Max(0, Math.Min(want - Math.Max(0, carried), Math.Max(0, inBed)));
        }
    }
}
