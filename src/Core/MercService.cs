using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    public static class MercService
    {
        // Выше 500 — воздух
        public const float LevelGap = 500f;
        // Первую минуту после загрузки брошенными ярлыки не считаются
        public const double OrphanGraceSeconds = 60.0;
        // На полметра выше уреза воды — у кромки не встают
        public const float WaterMargin = 0.5f;
        // Над точкой, где встанет член, чтобы телепорт не сажал внутрь земли
        public const float Lift = 0.5f;
        // Дальше столько по высоте от хозяина встать не дадим
        public const float Reach = 4f;
        public const float RingRadius = 3f;
        public const float SpreadRadius = 0.5f;

        /// <summary>
        /// Order matters: a dead squad or an expired contract wins over everything else. Each timer
        /// holds -1 while idle and is reset when the other state applies.
        /// </summary>
        public static MercStep Step(MercSquad s, double now, bool hirerOnline, int alive, float farthest, bool canPlace, SmugglerNumbers n)
        {
            if (alive <= 0) { return MercStep.Dead; }
            if (now >= s.Until) { return MercStep.Expire; }
            if (!hirerOnline)
            {
                s.FarSince = -1;
                if (s.OfflineSince < 0) { s.OfflineSince = now; }
                // Example: with a grace of 120 seconds, a hirer offline since 1000 leads to
                // Dismiss at 1120 or later.
                return now - s.OfflineSince >= n.OfflineGraceSeconds ? MercStep.Dismiss : MercStep.Keep;
            }
            s.OfflineSince = -1;
            if (farthest <= n.CatchUpMeters) { s.FarSince = -1; return MercStep.Keep; }
            if (s.FarSince < 0) { s.FarSince = now; }
            // Without a placeable spot the far timer keeps running, so a later step can catch up
            // as soon as placing becomes possible.
            if (now - s.FarSince >= n.CatchUpSeconds && canPlace) { s.FarSince = -1; return MercStep.CatchUp; }
            return MercStep.Keep;
        }

        // Дистанция по горизонтали до места, или MaxValue, когда место не на том же уровне, что хозяин
        public static float Gap(float distanceXZ, float hirerY, float memberY)
        {
            // Example: a hirer at y 520 and a member at 480 are on different levels, so the gap is
            // MaxValue.
            return Aloft(hirerY) == Aloft(memberY) && Math.Abs(hirerY - memberY) <= LevelGap ? distanceXZ : float.MaxValue;
        }

        public static bool Aloft(float y)
        {
            return y > LevelGap;
        }

        // Встать можно наверху или на суше выше уреза с запасом
        public static bool CanStand(float hirerY, float ground, float water)
        {
            return Aloft(hirerY) || ground > water + WaterMargin;
        }

        // Точка вокруг хозяина: на суше поднимается к рельефу; вода, воздух и перепад больше Reach не годятся
        public static bool RingPoint(float hirerY, float pointGround, float water, out float y)
        {
            y = hirerY + Lift;
            if (Aloft(hirerY) || pointGround <= water + WaterMargin || Math.Abs(pointGround - hirerY) > Reach)
            {
                return false;
            }
            // Example: a hirer at 10 and ground at 12 give y 12.5. Ground below the hirer gives
            // the hirer's height plus Lift.
            y = Math.Max(pointGround, hirerY) + Lift;
            return true;
        }

        public static bool Revivable(float health)
        {
            return health > 0;
        }

        // Ярлыки в мешке, которым не соответствует ни один отряд. Только после грейс-периода
        public static List<string> OrphanLabels(IEnumerable<string> camps, IEnumerable<MercSquad> squads, double sinceLoad)
        {
            var orphans = new List<string>();
            // Null camps also give an empty list; null squads count as no squads.
            if (sinceLoad < OrphanGraceSeconds || camps == null) { return orphans; }
            var alive = new HashSet<string>(StringComparer.Ordinal);
            if (squads != null) { foreach (var s in squads) { alive.Add(s.Label); } }
            foreach (var camp in camps)
            {
                // A label that appears twice in the bag is reported once.
                if (MercRules.IsLabel(camp) && !alive.Contains(camp) && !orphans.Contains(camp)) { orphans.Add(camp); }
            }
            return orphans;
        }

        public static string Remaining(MercSquad s, double now)
        {
            var left = s.Until - now;
            // Example: 150 seconds left gives "осталось 2 мин". Under 60 seconds gives the short
            // form.
            return left >= OrphanGraceSeconds ? "осталось " + (Math.Floor(left / 60) + " мин") : "осталось меньше минуты";
        }
    }
}
