/*
 * Holds the ward rules as plain numbers: the coverage circle, reading a ward's list of permitted
 * ids, and who a ward lets in. Permitted builds the list that Permits then checks a player
 * against.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    // What a ward covers and permits, apart from the runtime so it can be tested as numbers.
    public static class ResidentWardRules
    {
        public const int MaxPermitted = 1000; // the most permitted ids read from one ward

        public const string NoWardHover = "Нет оберега — житель не придёт / не работает"; // the resident's non-working state

        // Plain distance against the ward's radius; the rule has no engine in it so it is
        // tested as numbers.
        public static bool Inside(float wardX, float wardZ, float radius, float x, float z)
        {
            // A ward with zero or negative radius covers nothing, and the edge itself is outside.
            if (radius <= 0f) return false;
            float dx = x - wardX, dz = z - wardZ;
            return dx * dx + dz * dz < radius * radius;
        }

        // The permitted list of one ward, read through `idAt` (index → creator id) and cut at the settled maximum.
        public static List<long> Permitted(int count, Func<int, long> idAt)
        {
            var r = new List<long>();
            // The count is clamped to between 0 and MaxPermitted, so idAt is never called past
            // that point.
            int n = Math.Min(Math.Max(0, count), MaxPermitted);
            for (int i = 0; i < n; i++)
            {
                long id = idAt(i);
                // An id of 0 is dropped.
                if (id != 0L) r.Add(id);
            }
            return r;
        }

        // A ward permits its own maker and whosoever the maker allowed; nobody else, and nobody from an unknown id.
        public static bool Permits(long wardCreator, IEnumerable<long>? permitted, long player)
        {
            // Player 0 is refused before anything else, even when the ward creator is also 0.
            if (player == 0L) return false;
            if (wardCreator == player) return true;
            if (permitted != null)
                foreach (var p in permitted)
                    if (p == player) return true;
            return false;
        }
    }
}
