/*
 * Enumerates zone offsets in square rings around a centre, one offset per call to Next, until the
 * ring passes maxRing. RingsFor turns a radius into a ring count; 2000 / 64 = 31.25 rounds up to
 * 32.
 */
using System;

namespace Renegades.Core
{
    /// Поиск зоны для башни: спираль колец идёт от ближайшей зоны наружу (центр,
    /// затем по 8·r зон на кольце r).
    public sealed class TowerSearch
    {
        private readonly int _maxRing;
        private int _index;

        public TowerSearch(int maxRing)
        {
            _maxRing = Math.Max(0, maxRing);
        }

        public int Ring { get; private set; }
        public int MaxRing => _maxRing;

        public static int RingSize(int ring) => ring == 0 ? 1 : 8 * ring;

        public static int RingsFor(float radius) => (int)Math.Ceiling(radius / TowerPlanner.ZoneSize);

        public bool Next(out int dx, out int dz)
        {
            dx = 0;
            dz = 0;
            // The move to the next ring happens at the start of a call, after the previous ring is
            // used up.
            if (_index >= RingSize(Ring))
            {
                Ring++;
                _index = 0;
            }
            if (Ring > _maxRing)
            {
                return false;
            }
            int r = Ring;
            int j = _index++;
            if (r == 0)
            {
                return true;
            }
            // Ring r is a square with side 2r+1, walked as the bottom row, then the middle rows
            // alternating left and right, then the top row. For r=1 this gives (-1,-1), (0,-1),
            // (1,-1), (-1,0), (1,0), (-1,1), (0,1), (1,1), which is 8 offsets.
            int edge = 2 * r + 1;
            if (j < edge)
            {
                dx = -r + j;
                dz = -r;
            }
            else if (j < edge + 2 * (edge - 2))
            {
                int k = j - edge;
                dx = k % 2 == 0 ? -r : r;
                dz = -r + 1 + k / 2;
            }
            else
            {
                dx = -r + (j - edge - 2 * (edge - 2));
                dz = r;
            }
            return true;
        }
    }
}
