using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades.Core
{
    // Участник охоты с позицией
    public sealed class OutcastDropPlayer
    {
        public long Id;
        public string Name = "";
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Only players with OnSurface set can have the item dropped next to them.
        /// </summary>
        public bool OnSurface = true;
    }

    public sealed class OutcastDropPoint
    {
        public OutcastDropPlace Place;
        public float X, Y, Z;
        public string PlayerName = "";
        // Расстояние от места гибели: до игрока или до берега
        public float Distance;
        /// <summary>
        /// Water depth at the death spot. It stays zero for a drop on land.
        /// </summary>
        public float Depth;
    }

    // Куда положить вещь погибшего изгоя. Чистое: высота суши, воды и позиции игроков приходят значениями.
    // На суше — на месте гибели; под водой — у ближайшего ударившего, стоящего на суше,
    // иначе на ближайшем берегу, иначе на поверхности воды над местом гибели
    public static class OutcastDropPlanner
    {
        // Суша — на полметра выше уреза; берег — с запасом в метр
        public const float DryMargin = 0.5f;
        public const float ShoreMargin = 1f;
        // Игрок дальше PlayerDistance от места гибели не считается поводом класть вещь у него
        public const float PlayerDistance = 100f;
        // Поиск берега: кольца от места гибели до этого радиуса, шагом ShoreStep
        public const float ShoreRadius = 60f;
        public const float ShoreStep = 4f;
        // Вещь кладётся на метр выше найденной высоты
        public const float Lift = 1f;
        // На поверхности воды — на полметра выше
        public const float SurfaceLift = 0.5f;
        public const float NoticeDistance = 300f;

        public static bool IsDry(float ground, float water, float margin)
        {
            return ground >= water + margin;
        }

        /// <summary>
        /// height maps x and z to ground height, and water is the water level. hitters may be null
        /// or contain nulls.
        /// </summary>
        public static OutcastDropPoint Choose(float x, float y, float z, float water,
            Func<float, float, float> height, IEnumerable<OutcastDropPlayer> hitters)
        {
            var gh = height(x, z);
            if (IsDry(gh, water, DryMargin))
            {
                // Не ниже земли под местом гибели
                return new OutcastDropPoint { Place = OutcastDropPlace.Ground, X = x, Y = Math.Max(y, gh) + Lift, Z = z };
            }
            // Example: water at 30 and ground at 24 give a depth of 6.
            var depth = water - gh;
            // Под водой ищем ближайшего ударившего, который сам на суше
            OutcastDropPlayer near = null;
            var best = float.MaxValue;
            foreach (var h in hitters ?? new OutcastDropPlayer[0])
            {
                if (h == null || !h.OnSurface) { continue; }
                var d = DistanceXZ(x, z, h.X, h.Z);
                var hg = height(h.X, h.Z);
                // A hitter counts only within PlayerDistance horizontally, on dry ground and not
                // below the water line.
                if (d > PlayerDistance || !IsDry(hg, water, DryMargin) || h.Y < water) { continue; }
                // Strict less-than keeps the first of equally near hitters.
                if (d < best) { near = h; best = d; }
            }
            if (near != null)
            {
                var ng = height(near.X, near.Z);
                return new OutcastDropPoint
                {
                    Place = OutcastDropPlace.NearPlayer, X = near.X, Y = Math.Max(near.Y, ng) + Lift, Z = near.Z,
                    PlayerName = near.Name ?? "", Distance = best, Depth = depth
                };
            }
            float sx, sz;
            if (FindShore(x, z, water, height, out sx, out sz))
            {
                return new OutcastDropPoint { Place = OutcastDropPlace.Shore, X = sx, Y = height(sx, sz) + Lift,
                    Z = sz, Distance = DistanceXZ(x, z, sx, sz), Depth = depth };
            }
            // This is the last resort: no usable hitter and no shore within ShoreRadius.
            return new OutcastDropPoint { Place = OutcastDropPlace.WaterSurface, X = x, Y = water + SurfaceLift, Z = z, Depth = depth };
        }

        // Ближайшая суша с запасом берега. Кольца растут шагом; на первом кольце, где нашлась
        // суша, берётся самая высокая её точка
        public static bool FindShore(float x, float z, float water,
            Func<float, float, float> height, out float sx, out float sz)
        {
            // The small epsilon lets the ring at exactly ShoreRadius run despite float drift. That
            // gives 15 rings, at 4, 8, up to 60 m.
            for (var r = ShoreStep; r <= ShoreRadius + 0.01f; r += ShoreStep)
            {
                // Samples sit about ShoreStep apart, and there are never fewer than 8. Example: r
                // 4 gives ceil(6.28) = 7, raised to 8; r 60 gives 95.
                var n = Math.Max(8, (int)Math.Ceiling(2 * Math.PI * r / ShoreStep));
                bool found = false; float bh = float.MinValue, bx = 0, bz = 0;
                for (var i = 0; i < n; i++)
                {
                    var a = 2 * Math.PI * i / n;
                    float tx = x + (float)(r * Math.Cos(a)), tz = z + (float)(r * Math.Sin(a));
                    var th = height(tx, tz);
                    // Ties keep the earlier sample. Shore needs a full metre above water, stricter
                    // than DryMargin.
                    if (IsDry(th, water, ShoreMargin) && th > bh) { found = true; bh = th; bx = tx; bz = tz; }
                }
                if (found) { sx = bx; sz = bz; return true; }
            }
            // On failure the outputs fall back to the death spot.
            sx = x;
            sz = z;
            return false;
        }

        public static float DistanceXZ(float ax, float az, float bx, float bz)
        {
            float dx = ax - bx, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // Короткая строка для сообщений: где лежит вещь
        public static string Where(OutcastDropPoint p, bool floats)
        {
            switch (p.Place)
            {
                case OutcastDropPlace.NearPlayer:
                    // Имя может быть пустым
                    return p.PlayerName != "" ? "рядом с " + p.PlayerName : "рядом с одним из победителей";
                case OutcastDropPlace.Shore:
                    // Расстояние — до целого метра
                    return "на берегу, в " + Math.Round(p.Distance).ToString("0", CultureInfo.InvariantCulture) + " м от места гибели";
                case OutcastDropPlace.WaterSurface:
                    // floats only changes the wording, not the position.
                    return floats ? "на воде у места гибели" : "в воде у места гибели (может уйти на дно)";
                default:
                    return "на месте гибели";
            }
        }

        // Расширенная строка для лога и команды: то же, плюс глубина
        public static string Describe(OutcastDropPoint p, bool floats)
        {
            // At most one decimal. Example: 6.0 prints as "6".
            var depth = p.Depth.ToString("0.#", CultureInfo.InvariantCulture);
            switch (p.Place)
            {
                case OutcastDropPlace.NearPlayer:
                    return "место гибели под водой (глубина ~" + depth + " м) — у игрока " + p.PlayerName + " в " + Math.Round(p.Distance) + " м";
                case OutcastDropPlace.Shore:
                    return "место гибели под водой (глубина ~" + depth + " м), ударивших рядом на суше нет — "
                        + "ближайшая суша в " + Math.Round(p.Distance) + " м";
                case OutcastDropPlace.WaterSurface:
                    return "место гибели под водой (глубина ~" + depth + " м), суши в "
                        + ShoreRadius.ToString("0", CultureInfo.InvariantCulture) + " м нет — на поверхности воды"
                        + (floats ? " (вещь плавает)" : " (вещь не плавает — ляжет на дно)");
                default:
                    return "на месте гибели (суша)";
            }
        }
    }
}
