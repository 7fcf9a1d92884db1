/*
 * Timing and search rules for the tower, all measured in world-clock seconds. TowerTimes carries
 * the settings. The static functions decide when the next tower is due, why a standing tower ends
 * and whether to remove it now. SearchOffset turns a unit-square pair into a point on the search
 * ring, and KeyOk checks a required world key. TowerSearchStats tallies rejected zones by reason.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    public sealed class TowerTimes
    {
        public bool Enabled;
        public double IntervalSeconds;
        public double DurationSeconds;
        public double AfterOpenSeconds;
        public double AfterEmptySeconds;
        public double WaitPlayersSeconds;
        public double RetrySeconds;
    }

    /// События башни по часам: следующая — через интервал после старта,
    /// после неудачи — через время повтора.
    public static class TowerSchedule
    {
        /// <summary>
        /// Inner and outer radii of the ring that SearchOffset samples.
        /// </summary>
        public const double SearchMin = 600d;
        public const double SearchMax = 1500d;

        /// следующая не дальше интервала вперёд; иначе (часы мира отмотаны назад)
        /// следующее событие сдвигается, а не ждёт лишние часы мира
        public static double InitialNext(TowerTimes t, double nextAt, double now) =>
            nextAt <= 0d || nextAt > now + t.IntervalSeconds + 60d ? now + t.IntervalSeconds : nextAt;

        /// Старт башни: включено, событий нет, поиск не идёт, ключ есть, игрок на поверхности —
        /// и наступило время.
        public static bool Due(TowerTimes t, double now, double nextAt, bool towerStands, bool searching, bool keyOk, int playersOnSurface) =>
            t.Enabled && !towerStands && !searching && keyOk && playersOnSurface > 0 && now >= nextAt;

        /// <summary>
        /// Counted from the start, so the gap to the next tower includes this tower's own lifetime.
        /// </summary>
        public static double NextAfterStart(TowerTimes t, double startedAt) =>
            startedAt + t.IntervalSeconds;

        /// не встала: следующая попытка через время повтора
        public static double NextAfterFailure(TowerTimes t, double now) =>
            now + t.RetrySeconds;

        public static TowerEnd End(TowerTimes t, TowerEvent e, double now)
        {
            // Emptied is checked first and wins. Opened applies only while the chest has not been
            // emptied.
            if (e.EmptiedAt > 0d && now >= e.EmptiedAt + t.AfterEmptySeconds)
            {
                return TowerEnd.Emptied;
            }
            if (e.ChestOpen && e.OpenedAt > 0d && e.EmptiedAt <= 0d && now >= e.OpenedAt + t.AfterOpenSeconds)
            {
                return TowerEnd.Opened;
            }
            // An opened chest cancels expiry. For example, with a start at 0, a duration of 3600,
            // the chest opened at 3000 and AfterOpen of 900, the result at 3600 is None and at
            // 3900 it is Opened.
            return !e.ChestOpen && now >= e.StartedAt + t.DurationSeconds ? TowerEnd.Expired : TowerEnd.None;
        }

        /// <summary>
        /// Removal is immediate when nobody is near; otherwise it waits WaitPlayersSeconds past the
        /// end.
        /// </summary>
        public static bool RemoveNow(TowerTimes t, double endedAt, double now, int playersNear) =>
            playersNear == 0 || now >= endedAt + t.WaitPlayersSeconds;

        /// пара (u, v) из единичного квадрата — точка, равномерная по кольцу
        /// от SearchMin до SearchMax
        public static void SearchOffset(double u, double v, out double dx, out double dz)
        {
            u = Math.Max(0d, Math.Min(1d, u));
            // Interpolating squared radii spreads points evenly by area: u=0 gives 600, u=1 gives
            // 1500 and u=0.5 gives about 1142. Only u is clamped, not v.
            double radius = Math.Sqrt(SearchMin * SearchMin + u * (SearchMax * SearchMax - SearchMin * SearchMin));
            double angle = v * 2d * Math.PI;
            dx = radius * Math.Sin(angle);
            dz = radius * Math.Cos(angle);
        }

        public static bool KeyOk(string required, IEnumerable<string> worldKeys)
        {
            // A blank requirement always passes. Matching trims both sides and ignores case.
            string need = (required ?? "").Trim();
            if (need == "")
            {
                return true;
            }
            foreach (string key in worldKeys ?? new string[0])
            {
                if (string.Equals((key ?? "").Trim(), need, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

    }
    public sealed class TowerSearchStats
    {
        /// <summary>
        /// Indexed by (int)TowerReject. Index 0 is blank and Describe skips it.
        /// </summary>
        private static readonly string[] Names =
        {
            "", "вода", "биом", "перепад площадки", "кольцо под стеной", "локация", "вещи игроков",
            "испытание", "игрок рядом", "событие рядом", "база игроков рядом",
        };

        private readonly int[] _counts = new int[Names.Length];
        public int Checked { get; private set; }

        public void Add(TowerReject why)
        {
            // Checked grows on every Add, whatever the reason.
            Checked++;
            _counts[(int)why]++;
        }

        public int Count(TowerReject why) => _counts[(int)why];

        public string Describe()
        {
            var parts = new List<string>();
            for (int i = 1; i < Names.Length; i++)
            {
                // Every reason is listed, including those with a count of zero.
                parts.Add(Names[i] + " " + _counts[i]);
            }
            return string.Join(", ", parts);
        }
    }

}
