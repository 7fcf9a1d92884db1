/*
 * Rules that flag a resident as stranded far below its bed or as spawned in a bad spot, and that
 * count repeated failures against a limit.
 */
namespace Renegades.Core
{
    public static class ResidentHome
    {
        public const int DefaultFails = 3;
        public const int MaxFails = 20;
        public const float CheckSeconds = 15f;
        public const float BelowMargin = 0.5f;
        public const float SpawnDrift = 6f;

        public static bool FarBelow(float feetY, float bedY, float maxDrop)
        {
            // For example, with a maximum drop of 3, a bed more than 3.5 above the feet counts as
            // far below.
            return bedY - feetY > maxDrop + BelowMargin;
        }

        public static bool Count(ref int fails, int limit)
        {
            fails = fails + 1;
            // The counter always goes up. A limit of zero or less never trips.
            return limit > 0 && fails >= limit;
        }

        public static bool BadSpawn(bool insideSolid, bool floorBelow, float toBedXZ,
            float feetY, float bedY, float maxDrop)
        {
            // A spawn is bad if it is inside something solid, has no floor, is more than 6 m from
            // the bed horizontally, or is far below it.
            return insideSolid || !floorBelow || toBedXZ > SpawnDrift || FarBelow(feetY, bedY, maxDrop);
        }
    }
}
