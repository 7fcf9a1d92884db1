using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    // Настройки погони: расстояния в метрах, время в секундах.
    public sealed class PirateChaseSettings
    {
        public const float ProbeSide = 8f;
        public const float MinGap = 12f;
        public const float Gain = 0.3f;
        public const float StationRadius = 15f;
        public const float MaxLead = 4f;
        public const float MovingSpeed = 0.5f;
        public const float Turn = 15f;

        // корабль пиратов начинает погоню за целью на своём корабле ближе порога. 0 выключает погоню полностью.
        public float Distance = 60f;

        // цель дальше порога — погоня бросается
        public float Lose = 100f;
        public float Speed = 7f;        // полный ход погони
        public float Keep = 18f;        // на каком расстоянии сбоку от цели держится корабль
        public float Seconds = 180f;    // дольше — корабль бросит преследовать
        public float Cooldown = 60f;    // пауза между погонями
        public float Leash = 500f;      // дальше от собственного маршрута — погоня бросается
        public float Depth = 6f;
        // насколько далеко по курсу к цели проверяется вода, м
        public float Probe = 60f;
        public int MinTier = 6;         // тиры ниже не гонятся
    }

    public sealed class PirateChaseTarget
    {
        public long PlayerId;
        public bool OnShip;
        public float ShipX, ShipZ; // корабля, на котором цель (не её тело)
        public float BowX, BowZ;   // направление носа того же корабля
        public float VX, VZ;       // скорость цели
        public string Name = "";
    }

    public static class PirateChase
    {
        // Время в ZDO хранится в миллисекундах.
        public const double Ms = 1000d;

        public static long ToMs(double seconds)
        {
            // Rounds to the nearest millisecond rather than truncating, so 1.25 s gives 1250 ms
            // even with float noise.
            return (long)Math.Round(seconds * Ms);
        }

        public static double FromMs(long ms)
        {
            return ms / Ms;
        }

        // тиры 1—8; ниже MinTier, нулевые Distance или Speed — тир не гонится
        public static bool TierChases(int tier, PirateChaseSettings s)
        {
            // Tiers outside 1–8 never chase, whatever MinTier says.
            return s != null && s.Distance > 0f && s.Speed > 0f && tier >= s.MinTier && tier >= 1 && tier <= 8;
        }

        // null — можно, иначе почему нельзя.
        // route — есть ли вообще маршрут: без него и гнать не за чем, и никуда не вернуться.
        public static string Blocked(int tier, bool open, bool sink, bool stuck, bool route,
                                     double now, double coolUntil, PirateChaseSettings s)
        {
            // Checks run in this order, and the first failing one is the reason reported.
            if (!TierChases(tier, s)) return "тир без погони";
            if (open) return "трюм вскрыт";
            if (sink) return "тонет";
            if (stuck) return "застрял";
            if (!route) return "маршрута нет";
            if (now < coolUntil) return "пауза после погони";
            return null;
        }

        // null, если к цели можно идти по воде; иначе — почему нет.
        public static string Water(PirateChaseTarget t, float px, float pz,
                                   PirateChaseSettings s, Func<float, float, string> sea)
        {
            if (sea == null)
                return "нет генератора мира";

            // цель у берега — до неё не идти
            var where = sea(t.ShipX, t.ShipZ);
            // The target's own spot is tested first, so a target by the shore is refused even if
            // open water lies between.
            if (where != null)
                return "цель у берега (" + where + ")";

            float dx = t.ShipX - px, dz = t.ShipZ - pz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // The pirate ship and the target are at the same point: there is nothing to probe, so
            // the course counts as passable.
            if (len < 0.001f)
                return null;

            // не дальше цели и не дальше Probe
            float reach = Math.Min(len, Math.Max(1f, s.Probe));
            // Probe below 1 m is raised to 1 m. Example: target 200 m away, Probe 60, so only the
            // first 60 m of the course are checked. The sample counter here is local and
            // discarded.
            int i = 0;
            var why = PirateRoute.CheckLeg(px, pz, px + dx / len * reach, pz + dz / len * reach, sea, PirateChaseSettings.ProbeSide, ref i);
            if (why != null)
                return "по курсу " + why;

            return null;
        }

        // Ближайший из подходящих не дальше Distance; никого — -1.
        public static int Pick(IList<PirateChaseTarget> list, float px, float pz,
                               PirateChaseSettings s, Func<float, float, string> sea)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                var t = list[i];
                // Targets not on a ship, or with PlayerId 0, are never picked.
                if (t == null || !t.OnShip || t.PlayerId == 0) continue;
                float d = PirateRoute.Distance(px, pz, t.ShipX, t.ShipZ);
                // Distance is filtered before the water probe, so sea sampling runs only for
                // closer candidates; on an exact tie the earlier entry wins.
                if (d > s.Distance || d >= bestDist) continue;
                if (Water(t, px, pz, s, sea) != null) continue;
                best = i;
                bestDist = d;
            }
            return best;
        }

        // null — продолжать; иначе почему бросить. fromRoute — расстояние до собственного маршрута.
        public static string Continue(PirateChaseTarget target, float px, float pz,
                                      double now, double startedAt, float fromRoute,
                                      PirateChaseSettings s, Func<float, float, string> sea)
        {
            if (target == null) return "цель потеряна";
            if (!target.OnShip) return "цель сошла с корабля";

            if (PirateRoute.Distance(px, pz, target.ShipX, target.ShipZ) > s.Lose)
                return "цель ушла дальше " + s.Lose.ToString("0") + " м";
            // now and startedAt must be in seconds, the same unit as Seconds.
            if (now - startedAt > s.Seconds)
                return "время погони вышло (" + s.Seconds.ToString("0") + " с)";
            if (fromRoute > s.Leash)
                return "поводок: " + fromRoute.ToString("0") + " м от маршрута";
            // Water runs last, after the cheap distance and time checks.
            return Water(target, px, pz, s, sea);
        }

        // С какого борта цели заходить: +1 — с правого, -1 — с левого, по тому, где корабль сейчас.
        public static int Side(float px, float pz, PirateChaseTarget t)
        {
            float fx, fz;
            Bow(t, out fx, out fz);
            float rx = fz, rz = -fx;  // правый борт цели (в горизонтали)
            float dot = (px - t.ShipX) * rx + (pz - t.ShipZ) * rz;
            // Exactly ahead of or astern of the target (dot 0) counts as the right side.
            return dot >= 0 ? +1 : -1;
        }

        // Курс к точке сбоку от цели на расстоянии Keep и скорость до неё: не больше Speed.
        // `side` — с какого борта заехать — определяет вызывающий код (PirateChase.Side).
        public static void Steer(float px, float pz, PirateChaseTarget t, int side, PirateChaseSettings s,
                                 out float headX, out float headZ, out float speed, out bool alongside)
        {
            float bx, bz;
            Bow(t, out bx, out bz);

            float tv = (float)Math.Sqrt(t.VX * t.VX + t.VZ * t.VZ);
            float dist = PirateRoute.Distance(px, pz, t.ShipX, t.ShipZ);

            // упреждение по ходу цели
            float lead = Math.Min(PirateChaseSettings.MaxLead, dist / Math.Max(1f, s.Speed));
            // Lead time is the travel time at full speed, capped at MaxLead. Example: 70 m at
            // Speed 7 gives 10 s, capped to 4, so a target making 5 m/s is aimed at 20 m ahead.
            float aimX = t.ShipX + t.VX * lead, aimZ = t.ShipZ + t.VZ * lead;
            float rx = bz, rz = -bx;    // правый борт цели
            float sign = side >= 0 ? +1 : -1;
            float endX = aimX + rx * sign * s.Keep;
            float endZ = aimZ + rz * sign * s.Keep;

            float ex = endX - px, ez = endZ - pz;
            float elen = (float)Math.Sqrt(ex * ex + ez * ez);

            // Both branches below are overridden within 12 m of the target, where speed becomes
            // zero.
            if (elen > PirateChaseSettings.StationRadius)
            {
                // The heading here is the raw offset, not a unit vector.
                headX = ex; headZ = ez;
                // Speed grows with the gap to the station point. Example: target at 3 m/s and a
                // gap of 40 m gives 3 + 12 = 15, capped at Speed 7.
                speed = Math.Min(s.Speed, tv + PirateChaseSettings.Gain * elen);
                alongside = false;
            }
            else
            {
                float fx = bx, fz = bz;
                // Within StationRadius the ship matches the target's course; below MovingSpeed it
                // follows the bow instead of the velocity.
                if (tv >= PirateChaseSettings.MovingSpeed) { fx = t.VX / tv; fz = t.VZ / tv; }

                headX = fx; headZ = fz;
                float proj = ex * fx + ez * fz;
                // This is the projection of the station offset onto the course. A station ahead
                // speeds the ship up, one behind slows it down, and speed never goes below zero.
                speed = Clamp(tv + PirateChaseSettings.Gain * proj, 0, s.Speed);
                alongside = true;
            }

            // корабль пиратов не толкает цель: вплотную — стоп
            if (dist < PirateChaseSettings.MinGap) speed = 0;
        }

        // Расстояние до собственного маршрута (ближайший отрезок, с замыканием на loopFrom).
        public static float RouteDistance(IList<PiratePoint> route, int loopFrom, float x, float z)
        {
            // Fewer than two points means no segments; 0 is returned, so the leash never triggers.
            if (route == null || route.Count < 2) return 0f;
            loopFrom = PirateRoute.LoopFrom(loopFrom, route.Count);

            float best = float.MaxValue;
            for (int i = 0; i < route.Count; i++)
            {
                var a = route[i];
                // The last point joins back to loopFrom and closes the loop. Points before
                // loopFrom only form the lead-in.
                var b = route[i + 1 < route.Count ? i + 1 : loopFrom];
                float d = Segment(x, z, a.X, a.Z, b.X, b.Z);
                if (d < best) best = d;
            }
            return best;
        }

        // Точка маршрута для возврата: ближайшая из тех, до которых курс проходит проверку воды.
        // -1 — маршрута нет; sea == null (нет генератора мира) — без проверки, ближайшая.
        public static int ReturnLeg(IList<PiratePoint> route, int loopFrom, float x, float z,
                                    Func<float, float, string> sea, ref int samples)
        {
            if (route == null || route.Count < 2) return -1;
            loopFrom = PirateRoute.LoopFrom(loopFrom, route.Count);

            var near = new List<int>();
            // Only loop points are return candidates; lead-in points before loopFrom are skipped.
            for (int p = loopFrom; p < route.Count; p++) near.Add(p);
            near.Sort((a, c) =>
            {
                float da = PirateRoute.Distance(x, z, route[a].X, route[a].Z);
                float dc = PirateRoute.Distance(x, z, route[c].X, route[c].Z);
                // Ties are broken by index, so the order is stable.
                return da == dc ? a.CompareTo(c) : da.CompareTo(dc);
            });

            // samples accumulates across calls through ref.
            if (sea != null)
                foreach (int p in near)
                    if (PirateRoute.CheckLeg(x, z, route[p].X, route[p].Z, sea, PirateChaseSettings.ProbeSide, ref samples) == null)
                        return p;

            // If no point passes the water check, the nearest one is returned anyway.
            return near[0];
        }

        // Направление носа цели; без него — по скорости, без скорости — +Z.
        private static void Bow(PirateChaseTarget t, out float fx, out float fz)
        {
            float len = (float)Math.Sqrt(t.BowX * t.BowX + t.BowZ * t.BowZ);
            if (len < 0.0001f)
            {
                float tv = (float)Math.Sqrt(t.VX * t.VX + t.VZ * t.VZ);
                if (tv >= 0.001f)
                {
                    fx = t.VX / tv;
                    fz = t.VZ / tv;
                    return;
                }
                fx = 0f;
                fz = 1f;
                return;
            }
            fx = t.BowX / len;
            fz = t.BowZ / len;
        }

        // расстояние от точки (x, z) до отрезка a—b (горизонтальная проекция, метры)
        private static float Segment(float x, float z, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            float seg = dx * dx + dz * dz;
            // The projection is clamped to the segment; a zero-length segment is measured to a.
            float t = seg < 0.000001f ? 0f : Clamp(((x - ax) * dx + (z - az) * dz) / seg, 0f, 1f);
            float cx = x - (ax + dx * t), cz = z - (az + dz * t);
            return (float)Math.Sqrt(cx * cx + cz * cz);
        }

        private static float Clamp(float v, float min, float max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
