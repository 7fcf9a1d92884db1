/*
 * Geometry and text format for pirate routes on the XZ plane. A route is a list of points plus
 * loopFrom: after the last point the ship returns to point loopFrom, so earlier points form a
 * one-time approach. Format and Parse store it as "@loopFrom x;z x;z", Advance and the steering
 * helpers move a ship along it, and the Check methods sample points along legs, rings and disks
 * through a callback that returns a refusal reason or null, counting every call in samples.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    public static class PirateRoute
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Eight 45° sectors in clockwise order, starting at yaw 0.
        /// </summary>
        static readonly string[] CompassNames = { "С", "СВ", "В", "ЮВ", "Ю", "ЮЗ", "З", "СЗ" };

        public const float ArriveRadius = 40f;
        public const float SampleStep = 25f;
        public const float SideOffset = 15f;

        public static string Format(IEnumerable<PiratePoint> route)
        {
            return Format(route, 0);
        }

        public static string Format(IEnumerable<PiratePoint> route, int loopFrom)
        {
            var b = new StringBuilder();
            // The '@' prefix is written only for a real loop start; points (10.5, 20) and (0, 5)
            // with loopFrom 1 give "@1 10.5;20 0;5".
            if (loopFrom > 0) b.Append('@').Append(loopFrom.ToString(Inv));
            foreach (var p in route ?? Enumerable.Empty<PiratePoint>())
            {
                if (b.Length > 0) b.Append(' ');
                b.Append(p.X.ToString("0.#", Inv)).Append(';').Append(p.Z.ToString("0.#", Inv));
            }
            return b.ToString();
        }

        public static List<PiratePoint> Parse(string text)
        {
            int loopFrom;
            return Parse(text, out loopFrom);
        }

        public static List<PiratePoint> Parse(string text, out int loopFrom)
        {
            var route = new List<PiratePoint>();
            int raw = 0;
            foreach (string part in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The loop marker counts only before the first point; a failed parse resets raw to
                // 0.
                if (part.Length > 1 && part[0] == '@' && route.Count == 0) { int.TryParse(part.Substring(1), NumberStyles.None, Inv, out raw); continue; }
                string[] n = part.Split(';');
                // Tokens that are not exactly "x;z", or whose numbers are not finite, are dropped
                // silently.
                if (n.Length != 2) continue;
                float x, z;
                if (float.TryParse(n[0], NumberStyles.Float, Inv, out x) && float.TryParse(n[1], NumberStyles.Float, Inv, out z)
                    && !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(z) && !float.IsInfinity(z))
                    route.Add(new PiratePoint(x, z));
            }
            // Checked against the points that actually parsed.
            loopFrom = LoopFrom(raw, route.Count);
            return route;
        }

        public static int LoopFrom(int loopFrom, int count)
        {
            // The cycle must keep at least two points: with 5 points, loopFrom 3 stays, loopFrom 4
            // becomes 0.
            return loopFrom > 0 && loopFrom <= count - 2 ? loopFrom : 0;
        }

        public static int NextLeg(int leg, int count, int loopFrom)
        {
            if (count <= 0) return 0;
            loopFrom = LoopFrom(loopFrom, count);
            leg = Wrap(leg, count);
            // With 5 points and loopFrom 2, leg 4 is followed by leg 2.
            return leg + 1 < count ? leg + 1 : loopFrom;
        }

        public static float Length(IList<PiratePoint> route)
        {
            return CycleLength(route, 0);
        }

        public static float CycleLength(IList<PiratePoint> route, int loopFrom)
        {
            if (route == null || route.Count < 2) return 0f;
            loopFrom = LoopFrom(loopFrom, route.Count);
            double length = 0;
            // Includes the closing segment back to loopFrom, so a two-point shuttle counts A→B→A,
            // twice its span.
            for (int i = loopFrom; i < route.Count; i++)
            {
                PiratePoint a = route[i], b = route[i + 1 < route.Count ? i + 1 : loopFrom];
                length += Distance(a.X, a.Z, b.X, b.Z);
            }
            return (float)length;
        }

        public static float ApproachLength(IList<PiratePoint> route, int loopFrom)
        {
            if (route == null || route.Count < 2) return 0f;
            loopFrom = LoopFrom(loopFrom, route.Count);
            double length = 0;
            // Sums segments 0→1 up to (loopFrom−1)→loopFrom.
            for (int i = 0; i < loopFrom; i++) length += Distance(route[i].X, route[i].Z, route[i + 1].X, route[i + 1].Z);
            return (float)length;
        }

        public static PirateRouteKind KindOf(IList<PiratePoint> route, int loopFrom)
        {
            if (route == null || route.Count < 2) return PirateRouteKind.None;
            int count = route.Count - LoopFrom(loopFrom, route.Count);
            // A cycle of exactly two points runs back and forth; three or more form a loop.
            return count == 2 ? PirateRouteKind.Shuttle : PirateRouteKind.Loop;
        }

        public static string Describe(IList<PiratePoint> route, int loopFrom)
        {
            if (route == null || route.Count < 2) return "маршрута нет";
            loopFrom = LoopFrom(loopFrom, route.Count);
            int count = route.Count - loopFrom;
            // The shuttle length is halved because CycleLength counts both directions.
            string kind = count == 2
                ? string.Format("челнок {0:0} м туда-обратно", CycleLength(route, loopFrom) / 2f)
                : string.Format("петля {0} точек, {1:0} м", count, CycleLength(route, loopFrom));
            // The approach part reports its length and segment count, which equals loopFrom.
            return loopFrom <= 0 ? kind : kind + string.Format("; подход {0:0} м ({1} отр.)", ApproachLength(route, loopFrom), loopFrom);
        }

        public static float Distance(float ax, float az, float bx, float bz)
        {
            double dx = bx - ax, dz = bz - az;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        public static float Yaw(float dx, float dz)
        {
            // Yaw 0 points along +Z and 90 along +X; the result lies in [0, 360).
            double yaw = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            return (float)(yaw < 0 ? yaw + 360.0 : yaw);
        }

        public static string Compass(float yaw)
        {
            double y = ((yaw % 360.0) + 360) % 360;
            // The 22.5 shift centres each sector on its name: yaw 350 gives floor(372.5 / 45) % 8
            // = 0, the first name.
            return CompassNames[(int)Math.Floor((y + 22.5) / 45.0) % 8];
        }

        public static float DeltaAngle(float from, float to)
        {
            double d = (to - from) % 360.0;
            // Shortest signed turn in (-180, 180]: from 350 to 10 gives -340, corrected to 20.
            if (d > 180) d -= 360; else if (d <= -180) d += 360;
            return (float)d;
        }

        public static int Wrap(int index, int count)
        {
            // Works for negatives: index -1 with count 5 gives 4.
            return count <= 0 ? 0 : ((index % count) + count) % count;
        }

        public static void Advance(IList<PiratePoint> route, ref int leg, ref float x, ref float z, float distance, out float yaw)
        {
            Advance(route, 0, ref leg, ref x, ref z, distance, out yaw);
        }

        /// <summary>
        /// leg is the index of the waypoint being approached; the position moves by distance,
        /// passing waypoints and switching legs through NextLeg.
        /// </summary>
        public static void Advance(IList<PiratePoint> route, int loopFrom, ref int leg, ref float x, ref float z, float distance, out float yaw)
        {
            yaw = 0f;
            if (route == null || route.Count < 2) return;
            int count = route.Count;
            leg = Wrap(leg, count);
            bool aimed = false;

            // The step cap ends the loop even if repeated or zero-length legs would not use up the
            // distance.
            for (int step = 0; step < 2 * count + 2 && distance > 0.0001f; step++)
            {
                PiratePoint wp = route[leg];
                float dx = wp.X - x, dz = wp.Z - z;
                float left = (float)Math.Sqrt(dx * dx + dz * dz);
                // Yaw is taken only when the waypoint is not on top of the ship, since a zero
                // vector has no direction.
                if (left > 0.001f) { yaw = Yaw(dx, dz); aimed = true; }
                if (left <= distance)
                {
                    x = wp.X; z = wp.Z;
                    distance -= left;
                    leg = NextLeg(leg, count, loopFrom);
                }
                else
                {
                    x += dx / left * distance; z += dz / left * distance;
                    distance = 0f;
                }
            }
            // When nothing was aimed, for example with zero distance, the ship faces its current
            // target.
            if (!aimed) { PiratePoint wp = route[leg]; yaw = Yaw(wp.X - x, wp.Z - z); }
        }

        public static bool Arrived(float distance, float closest, float arrive = ArriveRadius)
        {
            // Also true when a near pass starts moving away: radius 40, distance 70 and closest 55
            // give 70 > 65.
            return distance <= arrive || (distance <= arrive * 2f && distance > closest + 10f);
        }

        public static float TurnRate(float delta, float maxRate)
        {
            // Proportional turn, 0.6 of the angle error, limited to ±maxRate.
            float rate = delta * 0.6f;
            return rate > maxRate ? maxRate : rate < -maxRate ? -maxRate : rate;
        }

        public static float ForwardFactor(float delta)
        {
            float abs = Math.Abs(delta);
            // Falls linearly, 30° giving 0.75, and stays at 0.4 from 72° on.
            return abs >= 72f ? 0.4f : 1f - abs / 120f;
        }

        /// <summary>Точки линии маршрута с шагом не больше step.</summary>
        public static List<PiratePoint> Along(IList<PiratePoint> route, float step)
        {
            return Along(route, step, 0);
        }

        public static List<PiratePoint> Along(IList<PiratePoint> route, float step, int loopFrom)
        {
            var points = new List<PiratePoint>();
            if (route == null || route.Count == 0) return points;
            loopFrom = LoopFrom(loopFrom, route.Count);
            // A step below 1 is raised to 1, which bounds the number of points.
            step = Math.Max(1f, step);
            // Every segment, including the approach and the closing one back to loopFrom, is split
            // into ceil(length/step) parts; each adds its start point but not its end, which the
            // next segment adds.
            for (int a = 0; a < route.Count; a++)
            {
                PiratePoint p = route[a], n = route[a + 1 < route.Count ? a + 1 : loopFrom];
                int parts = Math.Max(1, (int)Math.Ceiling(Distance(p.X, p.Z, n.X, n.Z) / step));
                for (int i = 0; i < parts; i++)
                {
                    float t = (float)i / parts;
                    points.Add(new PiratePoint(p.X + (n.X - p.X) * t, p.Z + (n.Z - p.Z) * t));
                }
            }
            return points;
        }

        /// <summary>Проверка участка по линии, затем по коридору в обе стороны от линии.</summary>
        public static string CheckLeg(float ax, float az, float bx, float bz, Func<float, float, string> check, ref int samples)
        {
            return CheckLeg(ax, az, bx, bz, check, SideOffset, ref samples);
        }

        public static string CheckLeg(float ax, float az, float bx, float bz, Func<float, float, string> check, float side, ref int samples)
        {
            float dx = bx - ax, dz = bz - az, length = (float)Math.Sqrt(dx * dx + dz * dz);
            // n+1 samples with both ends included: a 60 m leg gives n = 3 and t = 0, 1/3, 2/3, 1.
            int n = Math.Max(1, (int)Math.Ceiling(length / SampleStep));
            float nx = 0f, nz = 0f;
            // A normal of length side; a zero-length leg gets no offset, so its side checks repeat
            // the centre.
            if (length > 0.001f) { nx = -dz / length * side; nz = dx / length * side; }
            for (int i = 0; i <= n; i++)
            {
                float t = (float)i / n;
                float cx = ax + dx * t, cz = az + dz * t;
                samples++;
                string reason = check(cx, cz);
                // Side points are checked only after the centre passes, and the first reason found
                // ends the check.
                if (reason == null && side > 0f)
                {
                    samples++;
                    reason = check(cx + nx, cz + nz);
                    if (reason == null) { samples++; reason = check(cx - nx, cz - nz); }
                }
                if (reason != null) return reason;
            }
            return null;
        }

        public static string CheckRing(float cx, float cz, float radius, int count, double phase, Func<float, float, string> check, ref int samples)
        {
            for (int i = 0; i < count; i++)
            {
                // phase 0.5 places the samples halfway between those of phase 0; sin for X and cos
                // for Z match Yaw.
                double a = (i + phase) * 2.0 * Math.PI / count;
                samples++;
                string reason = check((float)(cx + radius * Math.Sin(a)), (float)(cz + radius * Math.Cos(a)));
                if (reason != null) return reason;
            }
            return null;
        }

        public static string CheckDisk(float cx, float cz, float radius, int count, Func<float, float, string> check, ref int samples)
        {
            samples++;
            // Centre, then the outer ring, then an inner ring at half radius rotated half a step;
            // ?? stops at the first reason.
            return check(cx, cz) ?? CheckRing(cx, cz, radius, count, 0.0, check, ref samples) ?? CheckRing(cx, cz, radius * 0.5f, count, 0.5, check, ref samples);
        }

        public static PiratePoint Toward(float x, float z, float yaw, float distance)
        {
            double a = yaw * Math.PI / 180.0;
            // The inverse of Yaw: yaw 90 moves along +X.
            return new PiratePoint((float)(x + distance * Math.Sin(a)), (float)(z + distance * Math.Cos(a)));
        }
    }
}
