/*
 * Holds the pure decision logic for a resident's farming: a crop table built from cultivator
 * pieces, classification of crops in the world, greedy routing, and planning of harvest,
 * replanting and honey trips. Build runs first and turns piece descriptions into a CropTable.
 * PlanHarvest then uses Classify and Replanted against that table to filter CropInfo snapshots,
 * pick one prefab, share its cells among workers through ResidentQueue, and order the chosen crops
 * with Route. Replantable and Take decide how much is carried during a trip, and PlanHives reuses
 * Route for beehives. All input arrives as plain snapshot objects.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Renegades.Core
{
    /// <summary>Объект, который ставит инструмент земледельца: растение или собираемое.</summary>
    public sealed class CultivatorPiece
    {
        public bool IsPickable;          // собираемое — попадает в Placed
        public bool IsPlant;             // растение — из него вырастает Grown
        public bool NeedCultivated;      // растёт только на возделанной земле
        public bool Attached;            // не сажается семенем
        public bool Harvest;             // в таблицу не входит
        public string Name = "";         // имя префаба
        public List<string> Grown = new List<string>(); // что из него вырастает
        public List<FarmCost> Cost = new List<FarmCost>(); // стоимость посадки
    }

    /// <summary>Стоимость посадки: предмет и количество.</summary>
    public sealed class FarmCost
    {
        public string Item = "";
        public int Amount;
    }

    /// <summary>Строка таблицы урожая для выросшего префаба.</summary>
    public sealed class CropEntry
    {
        public bool NeedCultivated;      // растёт только на возделанной земле
        public int SeedAmount;           // семян на один росток
        public string Pickable = "";     // выросший префаб
        public string Sapling = "";      // росток, который сажают заново
        public string SeedItem = "";     // семя для посадки
    }

    /// <summary>Таблица урожая: выросшее (Grown) и поставленное строителем (Placed).</summary>
    public sealed class CropTable
    {
        /// <summary>
        /// Sums both parts, so a prefab that is in both Grown and Placed is counted twice.
        /// </summary>
        public int Count { get { return Grown.Count + Placed.Count; } }
        /// <summary>
        /// Keyed by grown prefab name with ordinal comparison. Each entry records whether that
        /// prefab needs cultivated ground, and the first known sapling and seed that reproduce it.
        /// </summary>
        public Dictionary<string, CropEntry> Grown = new Dictionary<string, CropEntry>(StringComparer.Ordinal);
        public HashSet<string> Placed = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>Снимок растения в мире.</summary>
    public sealed class CropInfo
    {
        public int Id;
        public float X;
        public float Z;
        public bool Ripe;
        public bool InWard;
        public bool Cultivated;
        /// <summary>
        /// Classify treats 0 as "no creator": such a crop never counts as Placed.
        /// </summary>
        public long Creator;
        public string Prefab = "";
    }

    /// <summary>План одного похода за урожаем.</summary>
    public sealed class HarvestTrip
    {
        public int SeedAmount;
        /// <summary>
        /// The total number of seed items to withdraw, equal to the number of crops replantable
        /// from reserve times SeedAmount.
        /// </summary>
        public int SeedTake;
        public bool SeedsRequired;
        public string Prefab = "";
        /// <summary>
        /// Crop ids in visiting order, as produced by Route starting from the bed.
        /// </summary>
        public List<int> Crops = new List<int>();
        public string Sapling = "";
        public string SeedItem = "";
        /// <summary>
        /// The distinct cells this trip works, in the same form as the takenCells that PlanHarvest
        /// skips.
        /// </summary>
        public List<string> Cells = new List<string>();
    }

    /// <summary>Снимок улья в мире.</summary>
    public sealed class HiveInfo
    {
        public int Id;
        public float X;
        public float Z;
        /// <summary>
        /// PlanHives only visits hives whose Level is above zero.
        /// </summary>
        public int Level;
        public bool InWard;
    }

    /// <summary>
    /// Чистая часть урожайного хозяйства жителя: таблица урожая по объектам земледельца
    /// и решения по сбору, пересадке и вывозу мёда.
    /// </summary>
    public static class ResidentFarm
    {
        /// <summary>
        /// Таблица по объектам земледельца: собираемое — в Placed, вырастающее из растений — в Grown;
        /// первое растение с одной позицией стоимости задаёт росток и семя для пересадки.
        /// </summary>
        public static CropTable Build(IEnumerable<CultivatorPiece> pieces)
        {
            var t = new CropTable();
            // Null input gives an empty table instead of null.
            if (pieces == null)
                return t;
            foreach (var piece in pieces)
            {
                // Null, Harvest-flagged or unnamed pieces are skipped entirely, before either
                // Placed or Grown is touched.
                if (piece == null || piece.Harvest || string.IsNullOrEmpty(piece.Name))
                    continue;
                // A piece can be both pickable and a plant, in which case it ends up in Placed and
                // also contributes Grown entries.
                if (piece.IsPickable)
                    t.Placed.Add(piece.Name);
                if (!piece.IsPlant || piece.Grown == null)
                    continue;
                // A piece can act as a seed source only if it is not Attached and costs exactly
                // one named item with a positive amount. A plant with two cost items still adds
                // Grown entries, but gives them no sapling.
                var sown = !piece.Attached && piece.Cost != null && piece.Cost.Count == 1
                           && piece.Cost[0] != null && !string.IsNullOrEmpty(piece.Cost[0].Item) && piece.Cost[0].Amount > 0;
                // Distinct means a plant that lists the same grown prefab twice is processed once.
                foreach (var g in piece.Grown.Where(x => !string.IsNullOrEmpty(x)).Distinct())
                {
                    CropEntry entry;
                    if (!t.Grown.TryGetValue(g, out entry))
                    {
                        entry = new CropEntry { Pickable = g, NeedCultivated = piece.NeedCultivated };
                        t.Grown[g] = entry;
                    }
                    else
                        entry.NeedCultivated = entry.NeedCultivated && piece.NeedCultivated;
                    if (sown && entry.Sapling.Length == 0)    // ключ посадки — первый найденный
                    {
                        entry.Sapling = piece.Name;
                        entry.SeedItem = piece.Cost[0].Item;
                        entry.SeedAmount = piece.Cost[0].Amount;
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Вид урожая: Placed — поставленное игроком (есть создатель); Grown — выросшее
        /// на возделанной земле; иначе None.
        /// </summary>
        public static CropKind Classify(CropTable table, string prefab, bool cultivated, long creator)
        {
            if (table == null || string.IsNullOrEmpty(prefab))
                return CropKind.None;
            // A Placed prefab counts only when it has a creator. One with creator 0 falls through
            // to the Grown check.
            if (table.Placed.Contains(prefab) && creator != 0L)
                return CropKind.Placed;
            CropEntry entry;
            // Grown needs both conditions: the entry must require cultivated ground, and the crop
            // must actually stand on it. The same prefab found off cultivated soil gives None.
            return table.Grown.TryGetValue(prefab, out entry) && entry.NeedCultivated && cultivated
                ? CropKind.Grown
                : CropKind.None;
        }

        /// <summary>
        /// Squared horizontal distance, ignoring height. Callers compare it with squared radii, so
        /// no square root is taken.
        /// </summary>
        private static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        /// <summary>
        /// Жадный маршрут от точки старта: ближайший следующий по горизонтали;
        /// при равном расстоянии — меньший id.
        /// </summary>
        public static List<int> Route<T>(IEnumerable<T> items, float x, float z,
            Func<T, float> getX, Func<T, float> getZ, Func<T, int> getId)
        {
            // Works on a copy, so the caller's collection is not changed. Each step scans every
            // remaining item, so the cost is quadratic in the item count.
            var rest = items.ToList();
            var order = new List<int>();
            float cx = x, cz = z;
            while (rest.Count > 0)
            {
                var best = 0;
                var bd = float.MaxValue;
                for (var i = 0; i < rest.Count; i++)
                {
                    var d = Dist2(getX(rest[i]), getZ(rest[i]), cx, cz);
                    // Equal distances go to the lower id. Starting from (0,0), id 2 at (1,0) and
                    // id 1 at (0,1) are both at distance 1, so id 1 comes first. From (0,1), id 2
                    // is then at squared distance 2.
                    if (d < bd || (d == bd && getId(rest[i]) < getId(rest[best])))
                    {
                        best = i;
                        bd = d;
                    }
                }
                var pick = rest[best];
                rest.RemoveAt(best);
                order.Add(getId(pick));
                // The next search starts from the point just picked, not from the start, so the
                // route chains from each stop to its nearest remaining neighbour.
                cx = getX(pick);
                cz = getZ(pick);
            }
            return order;
        }

        /// <summary>
        /// Сбор урожая одним походом: созревшее в пределах работы, ближайшее первым; один вид за поход,
        /// клетки вида делятся между работниками, занятые клетки пропускаются. При пересадке семена
        /// берутся из запаса; с needSeeds вид без семян пропускается, а первое недостающее семя
        /// возвращается в waitingSeed.
        /// </summary>
        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock)
        {
            // Uses no taken cells and a single worker, and does not require seeds in reserve.
            return PlanHarvest(table, crops, bedX, bedZ, workRadius, perTrip, replant, stock, null, 1);
        }

        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock, ISet<string> takenCells, int workers)
        {
            string waiting;
            // Discards waitingSeed, which is always null when needSeeds is false.
            return PlanHarvest(table, crops, bedX, bedZ, workRadius, perTrip, replant, stock, takenCells, workers, false, out waiting);
        }

        /// <summary>
        /// Пересаживается ли вид: вырастает из ростка (Grown) с известным ростком и семенем.
        /// </summary>
        public static bool Replanted(CropTable table, string prefab, bool replant, out CropEntry entry)
        {
            entry = null;
            // Requires the replant flag, a known sapling with a positive seed amount, and a prefab
            // that classifies as Grown on cultivated ground. Passing creator 0 rules out the
            // Placed branch, so in practice the entry's NeedCultivated decides.
            return replant && table != null && !string.IsNullOrEmpty(prefab)
                   && table.Grown.TryGetValue(prefab, out entry) && entry.Sapling.Length > 0
                   && entry.SeedAmount > 0
                   && Classify(table, prefab, true, 0L) == CropKind.Grown;
        }

        public static HarvestTrip PlanHarvest(CropTable table, IEnumerable<CropInfo> crops,
            float bedX, float bedZ, float workRadius, int perTrip, bool replant,
            Func<string, int> stock, ISet<string> takenCells, int workers, bool needSeeds,
            out string waitingSeed)
        {
            waitingSeed = null;
            // A null table or crop list, or a perTrip of zero or less, returns null, the same
            // result as having nothing to harvest.
            if (table == null || crops == null || perTrip <= 0)
                return null;
            var r2 = workRadius * workRadius;
            // Keeps crops that are ripe, inside a ward, within workRadius of the bed, not in a
            // taken cell, and of a known kind. They are sorted nearest to the bed first, then by
            // id, so the plan is deterministic.
            var ready = crops.Where(c =>
                    c != null && c.Ripe && c.InWard && Dist2(c.X, c.Z, bedX, bedZ) <= r2
                    && (takenCells == null || !takenCells.Contains(ResidentQueue.Cell(c.X, c.Z)))
                    && Classify(table, c.Prefab, c.Cultivated, c.Creator) != CropKind.None)
                .OrderBy(c => Dist2(c.X, c.Z, bedX, bedZ))
                .ThenBy(c => c.Id)
                .ToList();
            if (ready.Count == 0)
                return null;

            // Prefabs are tried in the order of their nearest ready crop. The first prefab that
            // yields a trip is returned, so a trip never mixes prefabs.
            foreach (var prefab in ready.Select(c => c.Prefab).Distinct().ToList())
            {
                var all = ready.Where(c => c.Prefab == prefab).ToList();
                var cells = all.Select(c => ResidentQueue.Cell(c.X, c.Z)).Distinct().ToList();
                // This worker takes the first ResidentQueue.Portion cells of the prefab's distinct
                // cells, in nearest-first order. The remaining cells are left out of this trip.
                var mine = new HashSet<string>(cells.Take(ResidentQueue.Portion(cells.Count, workers)), StringComparer.Ordinal);
                // From those cells, at most perTrip crops are taken, still nearest first.
                var crop = all.Where(c => mine.Contains(ResidentQueue.Cell(c.X, c.Z))).Take(perTrip).ToList();
                CropEntry es;
                var replanted = Replanted(table, prefab, replant, out es);
                var viaReserve = 0;
                if (replanted)
                {
                    // A null stock, or a negative count, is treated as no reserve.
                    var reserve = stock == null ? 0 : Math.Max(0, stock(es.SeedItem));
                    // Integer division gives the number of crops the reserve can replant. With 7
                    // seeds, SeedAmount 2 and 5 crops, min(5, 7/2 = 3) = 3.
                    viaReserve = Math.Min(crop.Count, reserve / es.SeedAmount);
                }
                if (needSeeds && replanted)
                {
                    // With needSeeds, a replanted prefab whose reserve cannot cover even one crop
                    // is skipped. waitingSeed keeps the first such seed item, and the loop moves
                    // on to the next prefab. If no prefab yields a trip, the method returns null
                    // with waitingSeed set.
                    if (viaReserve <= 0) { waitingSeed = waitingSeed ?? es.SeedItem; continue; }
                    // In the earlier example, the trip shrinks from 5 crops to the 3 that can be
                    // replanted.
                    crop = crop.Take(viaReserve).ToList();
                }
                var trip = new HarvestTrip
                {
                    Prefab = prefab,
                    Crops = Route(crop, bedX, bedZ, c => c.X, c => c.Z, c => c.Id),
                    Cells = crop.Select(c => ResidentQueue.Cell(c.X, c.Z)).Distinct().ToList(),
                    SeedsRequired = needSeeds && replanted
                };
                // The sapling fields are filled only when the reserve covers at least one crop.
                // Without needSeeds, a trip can harvest more crops than it replants. With no seeds
                // at all, SeedAmount stays 0, which Replantable turns into 0.
                if (viaReserve > 0)
                {
                    trip.Sapling = es.Sapling;
                    trip.SeedItem = es.SeedItem;
                    trip.SeedAmount = es.SeedAmount;
                    trip.SeedTake = viaReserve * es.SeedAmount;
                }
                return trip;
            }
            return null;
        }

        /// <summary>Сколько ростков высадить из груза семян этого похода.</summary>
        public static int Replantable(HarvestTrip trip, string carryItem, int carry)
        {
            // Counts only the trip's own seed item; any other carried item gives 0. Carrying 5
            // seeds with SeedAmount 2 gives 2 saplings, and the leftover seed is not counted. A
            // negative carry counts as 0.
            return trip == null || trip.SeedAmount <= 0 || carryItem != trip.SeedItem
                ? 0 : Math.Max(0, carry) / trip.SeedAmount;
        }

        /// <summary>Вывоз мёда одним походом: ульи с Level &gt; 0 в пределах работы, жадным маршрутом.</summary>
        public static List<int> PlanHives(IEnumerable<HiveInfo> hives, float bedX, float bedZ, float workRadius)
        {
            if (hives == null)
                return new List<int>();
            var r2 = workRadius * workRadius;
            // Uses the same greedy order from the bed as the harvest routes. Every qualifying hive
            // is listed, with no per-trip cap.
            return Route(
                hives.Where(h => h != null && h.Level > 0 && h.InWard && Dist2(h.X, h.Z, bedX, bedZ) <= r2),
                bedX, bedZ, h => h.X, h => h.Z, h => h.Id);
        }

        /// <summary>Сколько взять: довести до want, занесённое в мешок считается.</summary>
        public static int Take(int want, int carried, int inBed)
        {
            // Tops the amount up to want. For want 10 and carried 4, inBed 20 gives 6, inBed 3
            // gives 3, and carried 12 gives 0. Negative carried or inBed values count as 0.
            return Math.Max(0, Math.Min(want - Math.Max(0, carried), Math.Max(0, inBed)));
        }
    }
}
