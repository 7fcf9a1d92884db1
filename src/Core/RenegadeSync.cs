using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    /// <summary>
    /// Seed resolution and re-dress decisions for synced renegades, kept free of
    /// Unity types so the logic is unit-testable without the game assemblies.
    /// </summary>
    public static class RenegadeSync
    {
        /// <summary>Outfit slot indices.</summary>
        public const int Left = 0, Right = 1, Chest = 2, Legs = 3, Helmet = 4, Shoulder = 5, Utility = 6, Trinket = 7, SlotCount = 8;

        /// <summary>The seed a renegade's gear should be drawn from: the stored seed,
        /// else the humanoid seed, else the uid hash, else 1.</summary>
        public static int ResolveSeed(int stored, int humanoidSeed, int uidHash)
            => stored != 0 ? stored
             : humanoidSeed != 0 ? humanoidSeed
             : uidHash != 0 ? uidHash
             : 1;

        /// <summary>Which gear slots a desired loadout would change, given the current one:
        /// those whose wanted item is set and differs. Writing only these makes a no-op
        /// write announce nothing at all.</summary>
        public static List<int> GearWrites(int[] wanted, int[] current)
        {
            // Throws rather than returning an empty list, so a mismatched pair is never mistaken
            // for "nothing to write". A null argument is handled the same way.
            if (wanted == null || current == null || wanted.Length != current.Length)
                throw new ArgumentException("wanted and current must have the same length");
            var changed = new List<int>();
            // A wanted 0 means "no wish", so it is never written, not even to clear a slot. For
            // example, wanted {0, 5} and current {3, 5} give no writes.
            for (int slot = 0; slot < wanted.Length; slot++)
                if (wanted[slot] != 0 && wanted[slot] != current[slot])
                    changed.Add(slot);
            // Slot indices come out in ascending order.
            return changed;
        }

        /// <summary>Whether the gear to wear is already worn.</summary>
        public static bool GearInZdo(int[] wanted, int[] current) => GearWrites(wanted, current).Count == 0;

        /// <summary>Whether two colours are the same colour, allowing for rounding.</summary>
        public static bool SameColour(float r1, float g1, float b1, float r2, float g2, float b2)
            => Math.Abs(r1 - r2) < 0.0001f && Math.Abs(g1 - g2) < 0.0001f
            && Math.Abs(b1 - b2) < 0.0001f;
    }
}
