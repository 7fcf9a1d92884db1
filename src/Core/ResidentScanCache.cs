/*
 * Decides whether a resident can reuse an earlier area scan rather than scan again. Radius sets
 * how far a scan reaches, MaxAge sets how long it lives, and Fits combines the two into the reuse
 * test. ResidentPlanStats gathers the timing of each plan and the counts of scans built and
 * reused, over a window of Every plans, so they can be logged and reset.
 */
using System;
using System.Globalization;

namespace Renegades.Core
{
    // Whether a cached scan may be reused instead of scanning again: the scan is young enough
    // and the ward's reach still lies inside its circle.
    public static class ResidentScanCache
    {
        // How long a scan is kept by default and at most, and how far past the work radius
        // a scan reaches.
        public const float DefaultSeconds = 10f;
        public const float MaxSeconds = 60f;
        public const float Slack = 32f;

        // Longer clocks for cooking work and for drops.
        public const float CookingSeconds = 30f;
        public const float DropSeconds = 120f;

        /// <summary>
        /// A negative work radius counts as 0. For example, a radius of 20 scans out to 52.
        /// </summary>
        public static float Radius(float workRadius) => Math.Max(0f, workRadius) + Slack;

        // Cooking work keeps its scan at least CookingSeconds. Zero turns the cache off and
        // scans every time.
        public static float MaxAge(float cacheSeconds, bool cooking) => cacheSeconds <= 0f
            ? 0f
            : (cooking ? Math.Max(cacheSeconds, CookingSeconds) : cacheSeconds);

        // The exact test, as pure numbers so a test holds it to the letter.
        public static bool Fits(float scanRadius, float scanAt, float centerToHome, float workRadius,
            float now, float maxAge)
            => maxAge > 0f && now >= scanAt && now - scanAt < maxAge
                && centerToHome + workRadius <= scanRadius + 0.001f;
    }

    // What planning a resident's next lap costs, over a window of Every plans: totals and a
    // worst case, plus how many scans were built and reused.
    public sealed class ResidentPlanStats
    {
        public const int Every = 60;

        public int Count { get; private set; }
        public double TotalMs { get; private set; }
        public double MaxMs { get; private set; }

        // Condition scans rebuilt and reused, counted on the same clock, so the log says what
        // the cache cost and what it saved.
        public int ScansBuilt { get; set; }
        public int ScansReused { get; set; }

        public double AverageMs => Count == 0 ? 0d : TotalMs / Count;

        public void Add(double ms)
        {
            // NaN and negative timings are counted as 0 ms, so they still raise Count but do not
            // change the total or the maximum.
            if (double.IsNaN(ms) || ms < 0d) ms = 0d;
            Count++;
            TotalMs += ms;
            if (ms > MaxMs) MaxMs = ms;
        }

        public bool Ready => Count >= Every;

        public string Text()
            => "замер плана: " + Count + " планов, среднее " + AverageMs.ToString("0.00", CultureInfo.InvariantCulture)
                + " мс, максимум " + MaxMs.ToString("0.00", CultureInfo.InvariantCulture)
                + " мс; сканов построено " + ScansBuilt + ", взято из кэша " + ScansReused;

        /// <summary>
        /// The scan counters are cleared as well, so each window reports on its own.
        /// </summary>
        public void Reset()
        {
            Count = 0;
            TotalMs = 0d;
            MaxMs = 0d;
            ScansBuilt = 0;
            ScansReused = 0;
        }
    }
}
