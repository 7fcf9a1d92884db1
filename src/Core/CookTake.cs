/*
 * Decides where cooking ingredients come from. Split walks the needs in ordinal item order, takes
 * from the beds first, then from chests ordered by distance and id, cutting each chest withdrawal
 * to one stack. Affordable sums bed and chest counts for a recipe. BedPart subtracts what was
 * received. ConvertSource picks a single source for one item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // One source for one item.
    public sealed class CookSource
    {
        /// <summary>
        /// False means the amount comes from the beds.
        /// </summary>
        public bool FromChest;
        public int Amount;
    }

    public static class CookTake
    {
        // The round's ingredients, by item, taken from the beds first and then from the
        // chests nearest first, at most one stack per withdrawal; what neither covers is
        // missing.
        public static CookTakeSplit Split(IDictionary<string, int> needs, Func<string, int> inBeds, IEnumerable<CookChest> chests, Func<string, int> stackOf)
        {
            var r = new CookTakeSplit();
            // A null needs map gives an empty split, which counts as Complete.
            if (needs == null) return r;
            // Nearest chest first, ties by id.
            var sorted = (chests ?? Enumerable.Empty<CookChest>())
                .Where(c => c != null && c.Count != null)
                .OrderBy(c => c.Distance).ThenBy(c => c.Id).ToList();
            // Empty names and non-positive amounts are skipped. Ordinal order keeps the withdrawal
            // list in the same order from run to run.
            foreach (var kv in needs.Where(kv => !string.IsNullOrEmpty(kv.Key) && kv.Value > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                int remaining = kv.Value;
                // Beds first.
                int bed = Math.Min(remaining, Math.Max(0, inBeds != null ? inBeds(kv.Key) : 0));
                if (bed > 0) { r.FromBeds[kv.Key] = bed; remaining -= bed; }
                // At least 1, so every loop pass below takes something. Without a stack lookup
                // each withdrawal is a single unit.
                int stack = Math.Max(1, stackOf != null ? stackOf(kv.Key) : 1);
                foreach (var chest in sorted)
                {
                    // Negative counts are treated as empty.
                    int available = Math.Max(0, chest.Count(kv.Key));
                    while (remaining > 0 && available > 0)
                    {
                        // A need of 45 from a chest with 60 and a stack of 20 gives withdrawals of
                        // 20, 20 and 5.
                        int take = Math.Min(Math.Min(remaining, available), stack);
                        r.FromChests.Add(new CookChestTake { Chest = chest.Id, Item = kv.Key, Amount = take });
                        remaining -= take;
                        available -= take;
                    }
                    if (remaining <= 0) break;
                }
                if (remaining > 0) r.Missing[kv.Key] = remaining;
            }
            return r;
        }

        // Units of a cook recipe the packed ingredients cover, over beds and chests together.
        public static int Affordable(CookProducer p, Func<string, int> inBeds, Func<string, int> inChests)
        {
            // Each source is clamped at zero before the two are added, and a null lookup counts as
            // zero.
            return CookOrders.Affordable(p, item => Math.Max(0, inBeds != null ? inBeds(item) : 0) + Math.Max(0, inChests != null ? inChests(item) : 0));
        }

        // What is left of a set of needs once the received amounts are taken off.
        public static Dictionary<string, int> BedPart(IDictionary<string, int> needs, IDictionary<string, int> received)
        {
            var left = new Dictionary<string, int>(StringComparer.Ordinal);
            if (needs == null) return left;
            foreach (var kv in needs)
            {
                // Negative received amounts count as 0. A need of 5 with 7 received drops out of
                // the result.
                int bed = received != null && received.TryGetValue(kv.Key, out int b) ? Math.Max(0, b) : 0;
                int rest = kv.Value - bed;
                if (rest > 0) left[kv.Key] = rest;
            }
            return left;
        }

        // The source for one item: the beds when they cover it all, else one chest withdrawal
        // of up to a stack when that beats what the beds hold, else what the beds hold.
        public static CookSource ConvertSource(int take, int inBeds, int bestChest, int stack)
        {
            inBeds = Math.Max(0, inBeds);
            if (take <= 0) return new CookSource();
            // Beds that cover the whole amount always win.
            if (inBeds >= take) return new CookSource { Amount = take };
            // With take 10, beds 3, best chest 8 and stack 5, pick is 5, which beats 3, so 5 come
            // from the chest. With 6 in the beds, the beds' 6 are used instead.
            int pick = Math.Min(Math.Min(take, Math.Max(0, bestChest)), Math.Max(1, stack));
            return pick > inBeds ? new CookSource { FromChest = true, Amount = pick }
                                : new CookSource { Amount = inBeds };
        }
    }
}
