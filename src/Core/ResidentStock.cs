/*
 * Chooses which beds a resident takes stock from or puts stock into, treating beds in a shared
 * ward as one store. WardsShared tells whether home and bed are in one ward that lets the owner
 * use it. Order ranks beds that are not busy and have an id: the own bed first, then the rest
 * nearest first. TakeOrder and PutOrder differ only in whether a bed must hold stock or have room.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // A ward as the stock rules see it: a circle, and whether it lets the owner use what
    // lies in it.
    public sealed class StockWard
    {
        public float X, Z;
        public float Radius;

        public bool PermitsOwner;
    }

    public sealed class StockBed
    {
        public float X, Z;

        public bool Own;
        public int Have;

        // Room left for more.
        public int Room;

        /// <summary>
        /// A busy bed is left out of both orders.
        /// </summary>
        public bool Busy;

        // The id the bed is addressed by; a bed without one is skipped.
        public string Id = "";
    }

    public static class ResidentStock
    {
        public const bool DefaultShared = true;

        public const float BusySeconds = 20f;

        public const float ClaimGapSeconds = 3f;

        public static bool Inside(StockWard w, float x, float z)
        {
            if (w == null) return false;
            float dx = x - w.X, dz = z - w.Z;
            // The boundary is strict, so a point exactly on the radius is outside, and a null ward
            // holds nothing.
            return Math.Sqrt(dx * dx + dz * dz) < w.Radius;
        }

        // True when one ward that permits the owner holds both the home and the bed.
        public static bool WardsShared(IEnumerable<StockWard>? wards,
            float homeX, float homeZ, float bedX, float bedZ)
        {
            if (wards == null) return false;
            foreach (var w in wards)
                if (w != null && w.PermitsOwner && Inside(w, homeX, homeZ) && Inside(w, bedX, bedZ))
                    return true;
            return false;
        }

        public static int Total(IEnumerable<StockBed>? beds)
            => beds == null ? 0 : beds.Where(b => b != null).Sum(b => Math.Max(0, b.Have));

        // Bed ids in the order to take from or put into: the own bed first, then the others,
        // nearest first. This is only a decision basis; the bed count must be re-checked by
        // the keeper when it is taken.
        public static List<string> TakeOrder(IEnumerable<StockBed>? beds, float x, float z)
            => Order(beds, x, z, b => b.Have > 0);

        public static List<string> PutOrder(IEnumerable<StockBed>? beds, float x, float z)
            => Order(beds, x, z, b => b.Room > 0);

        public static string? NextTake(IEnumerable<StockBed>? beds, float x, float z)
            => TakeOrder(beds, x, z).FirstOrDefault();

        public static string? NextPut(IEnumerable<StockBed>? beds, float x, float z)
            => PutOrder(beds, x, z).FirstOrDefault();

        // True when no bed has room left.
        public static bool AllFull(IEnumerable<StockBed>? beds)
            => beds == null || !beds.Any(b => b != null && b.Room > 0);

        // What is still wanted after what is already carried.
        public static int StillWanted(int want, int carried)
            => Math.Max(0, want - Math.Max(0, carried));

        static List<string> Order(IEnumerable<StockBed>? beds, float x, float z,
            Func<StockBed, bool> fits)
        {
            var r = new List<string>();
            if (beds == null) return r;
            // Null beds, busy beds, beds without an id and beds the filter rejects are dropped
            // before any ordering.
            var all = beds.Where(b => b != null && !b.Busy && !string.IsNullOrEmpty(b.Id)
                && fits(b)).ToList();

            // Only the first bed marked own is put in front; any later own beds are left out of
            // the order.
            var own = all.FirstOrDefault(b => b.Own);
            if (own != null) r.Add(own.Id);

            // Ties in distance are broken by ordinal id, and the Contains check keeps a repeated
            // id from showing up twice.
            foreach (var b in all.Where(b => !b.Own).OrderBy(b => Dist2(b, x, z)).ThenBy(b => b.Id, StringComparer.Ordinal))
                if (!r.Contains(b.Id)) r.Add(b.Id);
            return r;
        }

        static float Dist2(StockBed b, float x, float z)
        {
            float dx = b.X - x, dz = b.Z - z;
            return dx * dx + dz * dz;
        }
    }
}
