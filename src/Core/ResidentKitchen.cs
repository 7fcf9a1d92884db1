/*
 * Plans a Resident's kitchen duties from plain snapshots of cooking stations and fermenters,
 * without game calls. Slots are classified against each station's own conversion links, and that
 * classification drives the counts of done and burnt food, the free slots, whether a station is
 * cooking, and how long until its first raw item is done. The Plan methods keep only stations that
 * are inside a ward and within the bed's work radius. They return either a list of ids or a
 * KitchenTrip of item, amount and stations, reading the bed's stock through a lookup from item
 * name to count. Order and CheckSeconds give the duty order and the pass cadence, and
 * ResidentGuard.MayCall reads that order to decide whether a guard call may interrupt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// A cooking station: one cooking surface in the work radius with its
    /// live conversion table, its cooking state, and its slots (hit order,
    /// empties included).
    /// </summary>
    public sealed class CookStationInfo
    {
        public int Id;
        public float X;
        public float Z;
        public bool InWard;

        /// <summary>Accepts items: cooking.</summary>
        public bool Ready;

        /// <summary>The station is heated.</summary>
        public bool Heat;

        /// <summary>
        /// What the station turns what into, by object name.
        /// </summary>
        public List<CookConversion> Conversions = new List<CookConversion>();
        public string OverCooked = "";

        /// <summary>Slots in hit order (empties included).</summary>
        public List<CookSlot> Slots = new List<CookSlot>();
    }

    /// <summary>One live cook link of a station: raw → cooked after CookTime.</summary>
    public sealed class CookConversion
    {
        public string From = "";
        public string To = "";
        /// <summary>
        /// Seconds a raw item must cook; it is compared with CookSlot.CookedTime.
        /// </summary>
        public float CookTime;
    }

    /// <summary>One slot of a station: its item and its cooked time.</summary>
    public sealed class CookSlot
    {
        public string Item = "";
        /// <summary>
        /// Seconds this slot's item has cooked so far.
        /// </summary>
        public float CookedTime;
    }

    /// <summary>A fermenter: its state, whether it is covered, and what it
    /// accepts.</summary>
    public sealed class FermenterInfo
    {
        public int Id;
        public float X;
        public float Z;
        public bool InWard;
        public FermenterState State;
        public bool Covered;

        /// <summary>Item names that fit it.</summary>
        public List<string> Accepts = new List<string>();
    }

    /// <summary>
    /// A kitchen duty round: the item, how much to take, and the stations in
    /// route order.
    /// </summary>
    public sealed class KitchenTrip
    {
        public string Item = "";
        /// <summary>
        /// Number of items carried on the round, never more than carryMax or the stock.
        /// </summary>
        public int Take;
        /// <summary>
        /// Station or fermenter ids, in the order the round visits them.
        /// </summary>
        public List<int> Stations = new List<int>();
    }

    /// <summary>
    /// The kitchen tasks of Resident House Guard: done and burnt food comes
    /// off the stations, the stations are fed from the bed's stock, ripe
    /// fermenters are tapped and empty covered ones are filled. This is
    /// purely the decision, free of the game so the tests can hold it.
    /// </summary>
    public static class ResidentKitchen
    {
        static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        /// <summary>
        /// A fermenter counts as covered when it is under a roof and its cover
        /// reaches this.
        /// </summary>
        public const float MinCover = 0.7f;

        public static bool Covered(float coverPercentage, bool underRoof)
        {
            // Both conditions are needed: cover of 0.9 without a roof fails, and exactly 0.7 under
            // a roof passes because the bound is inclusive.
            return underRoof && coverPercentage >= MinCover;
        }

        /// <summary>The brew state from the container's own timer: empty,
        /// fermenting, or ready once the duration has passed.</summary>
        public static FermenterState Fermenter(int content, long startTicks, long nowTicks,
                                               double durationSeconds)
        {
            // Content 0 means empty, whatever the timer says.
            if (content == 0) return FermenterState.Empty;
            // A zero start tick means the timer was never set, so any content counts as still
            // fermenting.
            if (startTicks == 0) return FermenterState.Fermenting;
            // A tick is 100 ns, so dividing by TicksPerSecond gives seconds. At exactly the
            // duration the brew is still fermenting. For example, 600.5 s elapsed against 600 s
            // gives Ready.
            if ((nowTicks - startTicks) / (double)TimeSpan.TicksPerSecond <= durationSeconds)
                return FermenterState.Fermenting;
            return FermenterState.Ready;
        }

        /// <summary>
        /// The station's live link for an item, as raw or cooked side, or null.
        /// </summary>
        public static CookConversion Conversion(CookStationInfo s, string item)
        {
            if (s == null || s.Conversions == null || String.IsNullOrEmpty(item)) return null;
            // Takes the first link where either side matches, so the order of Conversions decides
            // when an item is the cooked side of one link and the raw side of another.
            return s.Conversions.FirstOrDefault(c => c != null && (c.From == item || c.To == item));
        }

        /// <summary>A slot's kind on its own station: empty, burnt (the named
        /// over-cooked result), done (the cooked side of a link), raw (the raw
        /// side), or unknown (no link on the station).</summary>
        public static SlotKind Classify(CookStationInfo s, CookSlot slot)
        {
            // A null slot or a null item reads as empty.
            var item = slot == null ? "" : slot.Item ?? "";
            if (item.Length == 0) return SlotKind.Empty;
            // Empty slots are returned before this comparison, so an empty slot is never taken as
            // burnt. Burnt is checked before the links, so an over-cooked name that also appears
            // in a link still counts as burnt.
            if (s != null && item == s.OverCooked) return SlotKind.Burnt;
            var c = Conversion(s, item);
            if (c == null) return SlotKind.Unknown;
            // With a link A→B, a slot holding B is Done and a slot holding A is Raw.
            return item == c.To ? SlotKind.Done : SlotKind.Raw;
        }

        public static int Count(CookStationInfo s, SlotKind kind)
        {
            // Reclassifies every slot on each call. A null station or slot list counts as 0.
            return s == null || s.Slots == null
                ? 0
                : s.Slots.Count(slot => Classify(s, slot) == kind);
        }

        /// <summary>Items to take off the station right now: done plus
        /// burnt.</summary>
        public static int ToTakeOff(CookStationInfo s)
        {
            return Count(s, SlotKind.Done) + Count(s, SlotKind.Burnt);
        }

        public static int Free(CookStationInfo s)
        {
            // Null slots classify as empty, so they count as free too.
            return Count(s, SlotKind.Empty);
        }

        public static bool Cooking(CookStationInfo s)
        {
            // Raw items on an unheated station do not count as cooking.
            return s != null && s.Heat && Count(s, SlotKind.Raw) > 0;
        }

        /// <summary>
        /// Seconds until the first raw item is done, or MaxValue when nothing
        /// is cooking. Each time is found through that item's own cook link.
        /// </summary>
        public static float SecondsToDone(CookStationInfo s)
        {
            // A cooking station has been confirmed non-null with at least one raw slot, so the
            // loop below can read Slots directly.
            if (!Cooking(s)) return float.MaxValue;
            var min = float.MaxValue;
            foreach (var slot in s.Slots)
            {
                if (Classify(s, slot) != SlotKind.Raw) continue;
                var c = Conversion(s, slot.Item); // raw always has its link
                // Time left never goes below 0. For example, CookTime 25 with 20 s cooked leaves
                // 5, and with 30 s cooked leaves 0.
                min = Math.Min(min, Math.Max(0f, c.CookTime - slot.CookedTime));
            }
            return min;
        }

        static bool Usable(float x, float z, bool inWard, float bedX, float bedZ, float workRadius)
        {
            // Both conditions are needed: inside a ward, and within the bed's work circle with the
            // edge inclusive.
            return inWard && Dist2(x, z, bedX, bedZ) <= workRadius * workRadius;
        }

        /// <summary>The stations with something to take off, in route order
        /// from the bed.</summary>
        public static List<int> PlanTakeOff(IEnumerable<CookStationInfo> stations,
                                            float bedX, float bedZ, float workRadius)
        {
            if (stations == null) return new List<int>();
            // Only chooses which stations take part; ResidentFarm.Route returns the visiting
            // order.
            return ResidentFarm.Route(
                stations.Where(s => s != null
                    && Usable(s.X, s.Z, s.InWard, bedX, bedZ, workRadius)
                    && ToTakeOff(s) > 0),
                bedX, bedZ, s => s.X, s => s.Z, s => s.Id);
        }

        /// <summary>
        /// The first accepted item the stock holds, or null.
        /// </summary>
        public static string FirstAccepted(IEnumerable<string> accepts, Func<string, int> stock)
        {
            if (accepts == null || stock == null) return null;
            // The order of accepts decides the pick. Blank names are skipped and only a positive
            // stock counts.
            return accepts.FirstOrDefault(a => !String.IsNullOrEmpty(a) && stock(a) > 0);
        }

        /// <summary>What the station cooks from — the raw sides of its
        /// links.</summary>
        static IEnumerable<string> Sources(CookStationInfo s)
        {
            return s.Conversions == null
                ? Enumerable.Empty<string>()
                : s.Conversions.Where(c => c != null).Select(c => c.From);
        }

        public static bool Accepts(CookStationInfo s, string item)
        {
            // Only raw sides count, so a station does not accept an item it only produces.
            return s != null && !String.IsNullOrEmpty(item) && Sources(s).Contains(item);
        }

        /// <summary>
        /// Whether the station wants fuel: it has something in it, or the bed
        /// holds a raw ingredient it cooks from.
        /// </summary>
        public static bool FuelWanted(CookStationInfo s, Func<string, int> stock)
        {
            if (s == null) return false;
            // Any non-empty slot, whether raw, done, burnt or unknown, already makes the station
            // want fuel.
            if (s.Slots != null && s.Slots.Any(slot => Classify(s, slot) != SlotKind.Empty))
                return true;
            return FirstAccepted(Sources(s), stock) != null;
        }

        /// <summary>
        /// The cook round to start, or null: ready stations with free slots in
        /// the radius, nearest the bed first. The item is the first source of
        /// such a station that the stock holds; the take is capped by the
        /// carry and by the free slots of the stations that accept the item,
        /// which are routed from the bed.
        /// </summary>
        public static KitchenTrip PlanCook(IEnumerable<CookStationInfo> stations,
                                           float bedX, float bedZ, float workRadius,
                                           int carryMax, Func<string, int> stock)
        {
            // Without stations, a stock lookup or room to carry, there is nothing to plan.
            if (stations == null || stock == null || carryMax <= 0) return null;
            // Candidates are ready, usable and have at least one free slot. They are sorted
            // nearest the bed first, then by Id, so equal distances give a fixed order.
            var usable = stations
                .Where(s => s != null && s.Ready
                    && Usable(s.X, s.Z, s.InWard, bedX, bedZ, workRadius)
                    && Free(s) > 0)
                .OrderBy(s => Dist2(s.X, s.Z, bedX, bedZ))
                .ThenBy(s => s.Id).ToList();
            foreach (var pick in usable)
            {
                // A station whose sources are all out of stock is skipped in favour of the next
                // nearest.
                var item = FirstAccepted(Sources(pick), stock);
                if (item == null) continue;
                // The take is the stock capped by the carry limit, with a negative stock read as
                // 0.
                var take = Math.Min(carryMax, Math.Max(0, stock(item)));
                var accept = new List<CookStationInfo>();
                var room = 0;
                // Stations that accept the item are added in distance order until their free slots
                // cover the take, and the station that crosses the line is still included.
                // Example: with take 5 and free slots 2, 2 and 3, all three join with room 7, and
                // the trip carries min(7, 5) = 5.
                foreach (var s in usable)
                {
                    if (room >= take || !Accepts(s, item)) continue;
                    accept.Add(s);
                    room += Free(s);
                }
                var count = Math.Min(room, take);
                // The picked station itself accepts the item and has a free slot, so this is
                // reached only when the take is 0, and planning then ends here.
                if (count <= 0) return null;
                return new KitchenTrip
                {
                    Item = item,
                    Take = count,
                    Stations = ResidentFarm.Route(accept, bedX, bedZ,
                        s => s.X, s => s.Z, s => s.Id)
                };
            }
            return null;
        }

        /// <summary>Ripe fermenters in the radius, in route order from the bed.</summary>
        public static List<int> PlanTap(IEnumerable<FermenterInfo> fermenters,
                                        float bedX, float bedZ, float workRadius)
        {
            if (fermenters == null) return new List<int>();
            return ResidentFarm.Route(
                fermenters.Where(f => f != null && f.State == FermenterState.Ready
                    && Usable(f.X, f.Z, f.InWard, bedX, bedZ, workRadius)),
                bedX, bedZ, f => f.X, f => f.Z, f => f.Id);
        }

        /// <summary>
        /// The brew round, or null: the first empty, covered fermenter in the
        /// radius (nearest the bed, then the lower id) that accepts an item the
        /// stock holds; the round fills every such fermenter accepting that
        /// item, up to the take.
        /// </summary>
        public static KitchenTrip PlanBrew(IEnumerable<FermenterInfo> fermenters,
                                           float bedX, float bedZ, float workRadius,
                                           int carryMax, Func<string, int> stock)
        {
            if (fermenters == null || stock == null || carryMax <= 0) return null;
            // Only fermenters that are empty, covered and usable, nearest the bed first and then
            // by Id.
            var usable = fermenters
                .Where(f => f != null && f.State == FermenterState.Empty && f.Covered
                    && Usable(f.X, f.Z, f.InWard, bedX, bedZ, workRadius))
                .OrderBy(f => Dist2(f.X, f.Z, bedX, bedZ))
                .ThenBy(f => f.Id).ToList();
            foreach (var pick in usable)
            {
                // The nearest fermenter with a stocked accepted item chooses the item for the
                // whole round.
                var item = FirstAccepted(pick.Accepts, stock);
                if (item == null) continue;
                var take = Math.Min(carryMax, Math.Max(0, stock(item)));
                // Each fermenter takes one item, so the take limits the number of fermenters. A
                // take of 3 with five matching fermenters fills the nearest three.
                var accept = usable.Where(f => f.Accepts != null && f.Accepts.Contains(item))
                    .Take(take).ToList();
                // The picked fermenter accepts the item, so the list is empty only when the take
                // is 0.
                if (accept.Count == 0) return null;
                return new KitchenTrip
                {
                    Item = item,
                    Take = accept.Count,
                    Stations = ResidentFarm.Route(accept, bedX, bedZ,
                        f => f.X, f => f.Z, f => f.Id)
                };
            }
            return null;
        }

        /// <summary>
        /// The cooking station to watch, or -1: the one done soonest, then
        /// nearest the bed, then the lowest id.
        /// </summary>
        public static int PlanWatch(IEnumerable<CookStationInfo> stations,
                                    float bedX, float bedZ, float workRadius)
        {
            if (stations == null) return -1;
            // The tie-breaks make the pick independent of input order.
            var best = stations
                .Where(s => s != null && Usable(s.X, s.Z, s.InWard, bedX, bedZ, workRadius)
                    && Cooking(s))
                .OrderBy(SecondsToDone)
                .ThenBy(s => Dist2(s.X, s.Z, bedX, bedZ))
                .ThenBy(s => s.Id)
                .FirstOrDefault();
            return best == null ? -1 : best.Id;
        }

        /// <summary>
        /// The duty order. While cooking: fire, take done food off, guard,
        /// cook, watch. Otherwise: fire, take done food off, guard, harvest,
        /// cook, brew, hives, repair, patrol.
        /// </summary>
        public static List<KitchenStep> Order(bool cooking)
        {
            // While cooking, the order drops harvest, brew, hives, repair and patrol and ends with
            // Watch. Guard is third in both orders.
            if (cooking)
            {
                return new List<KitchenStep>
                {
                    KitchenStep.Fire, KitchenStep.TakeDone, KitchenStep.Guard,
                    KitchenStep.Cook, KitchenStep.Watch
                };
            }
            return new List<KitchenStep>
            {
                KitchenStep.Fire, KitchenStep.TakeDone, KitchenStep.Guard, KitchenStep.Harvest,
                KitchenStep.Cook, KitchenStep.Brew, KitchenStep.Hives,
                KitchenStep.Repair, KitchenStep.Patrol
            };
        }

        /// <summary>
        /// The pass clock: the normal cadence, tightened to the watch while a
        /// station cooks, never below half a second.
        /// </summary>
        public static float CheckSeconds(bool cooking, float workCheck, float cookWatch)
        {
            if (!cooking) return workCheck;
            // Example: workCheck 5 and cookWatch 2 give 2 while cooking, and a cookWatch of 0.2 is
            // raised to 0.5. When not cooking, workCheck is returned unchanged.
            return Math.Max(0.5f, Math.Min(workCheck, cookWatch));
        }
    }
}
