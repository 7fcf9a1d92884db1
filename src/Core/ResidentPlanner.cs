/*
 * Decides which claimed beds become accepted homes for residents, one pass at a time, under a cap
 * per player and an optional cap per ward. Accept first counts the beds that are already accepted,
 * then walks the pending beds in list order and accepts each one that both caps still allow. Beds
 * that are refused are recorded with their reason when a refusal map is supplied. Due is checked
 * separately, on accepted beds, to tell when a missing resident may respawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    public static class ResidentPlanner
    {
        /// <summary>
        /// Counts every record of the creator, whether accepted or still pending.
        /// </summary>
        public static int CountFor(IEnumerable<ResidentRecord> beds, long creator)
            => beds.Count(r => r.Creator == creator);

        // `wardsOf` names EVERY ward that holds the bed; a bed may only be taken if none of those
        // wards already has `maxPerWard` residents.
        public static List<ResidentRecord> Accept(IList<ResidentRecord> beds, int maxPerPlayer)
            => Accept(beds, maxPerPlayer, 0, null, null);

        /// <summary>
        /// The short overload passes a ward cap of 0 and no ward lookup, so only the per-player cap
        /// applies. The refusal map is written, never cleared, and is keyed by bed, so it keeps
        /// only the latest reason for each bed.
        /// </summary>
        public static List<ResidentRecord> Accept(IList<ResidentRecord> beds, int maxPerPlayer,
            int maxPerWard, Func<ResidentRecord, IList<string>> wardsOf,
            Dictionary<string, ResidentPlaceCheck> refused)
        {
            // Order is the tie-break: earlier beds are accepted first.
            var accepted = new List<ResidentRecord>();
            // Accepted beds per creator, and below that accepted beds per ward id, both seeded
            // from beds that were already accepted before this call.
            var perCreator = new Dictionary<long, int>();
            var inWard = new Dictionary<string, int>(StringComparer.Ordinal);
            bool byWard = maxPerWard > 0 && wardsOf != null;
            // Each bed's ward list is looked up once and reused in the second pass, so wardsOf
            // runs exactly once per bed.
            var wards = new Dictionary<ResidentRecord, IList<string>>();
            foreach (var r in beds)
            {
                var w = byWard ? wardsOf(r) : null;
                wards[r] = w;
                // Pending beds are not counted here; they only add to the totals when the second
                // pass accepts them.
                if (!r.Accepted) continue;
                perCreator[r.Creator] = (perCreator.TryGetValue(r.Creator, out var n) ? n : 0) + 1;
                if (w != null)
                    foreach (var wid in w.Distinct())
                        inWard[wid] = (inWard.TryGetValue(wid, out var c) ? c : 0) + 1;
            }

            foreach (var r in beds)
            {
                if (r.Accepted) continue;
                // The player cap is checked first, so a bed that breaks both caps reports
                // LimitReached. For example, with a cap of 2, a creator with one accepted bed and
                // two pending beds gets the first pending bed accepted and the second refused.
                if ((perCreator.TryGetValue(r.Creator, out var have) ? have : 0) >= maxPerPlayer)
                {
                    if (refused != null) refused[r.Bed] = ResidentPlaceCheck.LimitReached;
                    continue;
                }
                var w = wards[r];
                // One full ward is enough to refuse the bed, even when its other wards have room.
                if (w != null && w.Any(id => inWard.TryGetValue(id, out var n) && n >= maxPerWard))
                {
                    if (refused != null) refused[r.Bed] = ResidentPlaceCheck.WardTaken;
                    continue;
                }
                r.Accepted = true;
                // TryGetValue leaves `have` at 0 when the creator is absent, so this also stores
                // the first count.
                perCreator[r.Creator] = have + 1;
                if (w != null)
                    foreach (var wid in w.Distinct())
                        inWard[wid] = (inWard.TryGetValue(wid, out var c) ? c : 0) + 1;
                accepted.Add(r);
            }
            return accepted;
        }

        // Owed a resident and nobody there: the bed is accepted, nobody is alive and the wait has run out.
        public static bool Due(ResidentRecord r, bool alive, double now)
            => r.Accepted && !alive && now >= r.RespawnAt;
    }
}
