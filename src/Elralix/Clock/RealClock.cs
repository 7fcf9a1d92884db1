/*
 * The wall clock every saved time uses: Unix seconds in UTC, which carry over a server restart.
 */
using System;

namespace Elralix.Clock
{
    public static class RealClock
    {
        public static double Now => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
}
