/*
 * Lets several residents split work without overlap by publishing timed claims on string keys. A
 * claim is written as "start|until|key;key;…". Each resident reads the others' claims, removes
 * their active keys from its own route with Share, and renews its claim before it lapses. When two
 * active claims share a key, Yields picks which resident backs off. Cell turns a position into an
 * 8 m grid key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    public sealed class ResidentClaim
    {
        public double Start;
        public double Until;
        public List<string> Keys = new List<string>();

        /// <summary>
        /// A claim with no keys is never active, whatever its times.
        /// </summary>
        public bool Active(double now) { return Keys.Count > 0 && now < Until; }
    }

    public static class ResidentQueue
    {
        public const float CellMeters = 8f;
        public const double ClaimSeconds = 60d;
        public const double RenewBelow = 30d;
        public const int MaxKeys = 64;

        static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        public static string Format(ResidentClaim c)
        {
            if (c == null || c.Keys.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(F(c.Start)).Append('|').Append(F(c.Until)).Append('|');
            int n = 0;
            // Keys that are empty or contain a separator are skipped, and at most 64 keys are
            // written. If none survive, the result is empty.
            foreach (string k in c.Keys)
            {
                if (string.IsNullOrEmpty(k) || k.IndexOf(';') >= 0 || k.IndexOf('|') >= 0) continue;
                if (n++ >= MaxKeys) break;
                if (n > 1) sb.Append(';');
                sb.Append(k);
            }
            return n == 0 ? "" : sb.ToString();
        }

        public static ResidentClaim Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] p = text.Split('|');
            // Anything other than exactly three fields, or unreadable times, gives null. So does a
            // claim whose key list is empty.
            if (p.Length != 3
                || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double until))
                return null;
            var c = new ResidentClaim { Start = start, Until = until };
            foreach (string k in p[2].Split(';'))
                if (k.Length > 0) c.Keys.Add(k);
            return c.Keys.Count > 0 ? c : null;
        }

        public static ResidentClaim Make(IEnumerable<string> keys, double now)
        {
            // The claim lasts 60 s. Empty and repeated keys are dropped, and the first order is
            // kept.
            var c = new ResidentClaim { Start = now, Until = now + ClaimSeconds };
            if (keys != null)
                foreach (string k in keys)
                    if (!string.IsNullOrEmpty(k) && !c.Keys.Contains(k)) c.Keys.Add(k);
            return c;
        }

        public static bool NeedsRenew(ResidentClaim c, double now)
        {
            // Renewal is due once less than 30 s remains.
            return c != null && c.Keys.Count > 0 && c.Until - now < RenewBelow;
        }

        public static HashSet<string> Taken(IEnumerable<ResidentClaim> others, double now)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            if (others == null) return set;
            foreach (ResidentClaim c in others)
                if (c != null && c.Active(now)) set.UnionWith(c.Keys);
            return set;
        }

        public static bool Yields(ResidentClaim mine, string myId, ResidentClaim other, string otherId, double now)
        {
            // Yielding applies only when both claims are active and share a key. The earlier start
            // keeps the work; on a tie within 1e-6 s, the ordinally smaller id keeps it. Null ids
            // count as empty strings.
            if (mine == null || other == null || !mine.Active(now) || !other.Active(now)
                || !mine.Keys.Any(other.Keys.Contains)) return false;
            if (Math.Abs(mine.Start - other.Start) > 1e-6) return other.Start < mine.Start;
            return string.CompareOrdinal(otherId ?? "", myId ?? "") < 0;
        }

        public static string Cell(float x, float z)
        {
            // Floor, not truncation, keeps negative positions in their own cell. For example, x =
            // -0.5 gives cell -1, not 0.
            int cx = (int)Math.Floor(x / CellMeters);
            int cz = (int)Math.Floor(z / CellMeters);
            return "cell:" + cx.ToString(CultureInfo.InvariantCulture) + "," + cz.ToString(CultureInfo.InvariantCulture);
        }

        public static int Portion(int count, int workers)
        {
            if (count <= 0) return 0;
            int w = Math.Max(1, workers);
            // This is ceiling division with a floor of 1. For example, 5 items and 2 workers gives
            // 3; zero workers is treated as one.
            return Math.Max(1, (count + w - 1) / w);
        }

        /// <summary>
        /// Keeps route order, drops ids whose key another resident has taken, and returns this
        /// resident's share from the front. Ids with no key are always kept.
        /// </summary>
        public static List<int> Share(IList<int> route, Func<int, string> keyOf, ISet<string> taken, int workers)
        {
            var free = new List<int>();
            if (route == null) return free;
            foreach (int id in route)
            {
                string k = keyOf(id);
                if (taken == null || string.IsNullOrEmpty(k) || !taken.Contains(k)) free.Add(id);
            }
            return free.Take(Portion(free.Count, workers)).ToList();
        }
    }
}
