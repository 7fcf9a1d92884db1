/*
 * Builds a closed loop of points around a circle that passes through the start, one point at a
 * time, within a sample budget per Run call, so Run can be called again until the state leaves
 * Running. NextLoop picks a circle: radii go from largest to smallest, with 12 centres for each
 * radius spread around the preferred yaw. Each new point is placed at the next angle on the circle
 * and accepted only if its leg from the previous point passes check; the last point must also
 * connect back to the start. Refusal reasons are counted, and after 8 refused tries for one point
 * the circle is dropped for the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// Пошаговое построение петли вокруг стартового порта. Проверки берутся из внешнего
    /// источника, поэтому после прерывания можно продолжить с той же точки.
    /// </summary>
    public sealed class PirateRouteBuilder
    {
        public const int CentersPerRadius = 12;
        public const int TriesPerPoint = 8;
        public const int MinPoints = 4;
        public const int MaxPoints = 24;

        public static readonly float[] Radii = { 600f, 450f, 320f, 220f, 150f, 100f };
        /// <summary>
        /// Indexed by try count: tries 0–2 use a random 0.8–1.2 scale, and later tries pull the
        /// point toward the centre.
        /// </summary>
        static readonly float[] Shrink = { 1f, 1f, 1f, 0.75f, 0.6f, 0.45f, 0.35f, 0.25f };

        readonly Random _rng;
        readonly float _sx, _sz;
        readonly int _n;
        readonly float _side;
        readonly double _baseYaw;

        /// <summary>
        /// _center starts at -1 so the first NextLoop lands on centre 0 of radius 0.
        /// </summary>
        int _radius, _center = -1, _point, _try;
        float _cx, _cz, _r;
        double _phi0;
        int _dir;
        int _samples;
        readonly List<PiratePoint> _points = new List<PiratePoint>();
        readonly Dictionary<string, int> _reasons = new Dictionary<string, int>(StringComparer.Ordinal);

        public PirateRouteBuilder(float startX, float startZ, int points, int seed)
            : this(startX, startZ, points, seed, float.NaN, PirateRoute.SideOffset) { }

        /// <param name="preferYaw">Курс маршрута первым кругом; NaN — случайный.</param>
        public PirateRouteBuilder(float startX, float startZ, int points, int seed, float preferYaw, float side)
        {
            _sx = startX;
            _sz = startZ;
            // Point count is clamped to 4–24.
            _n = Math.Max(MinPoints, Math.Min(MaxPoints, points));
            _rng = new Random(seed);
            _side = Math.Max(0f, side);
            // A random yaw comes from the same seeded generator, so equal seeds repeat the search.
            _baseYaw = float.IsNaN(preferYaw) || float.IsInfinity(preferYaw) ? _rng.NextDouble() * 360.0 : preferYaw;
        }

        public PirateBuild State { get; private set; }
        public List<PiratePoint> Route
        {
            get
            {
                // Null until Done; afterwards the live point list, which begins with the start
                // point.
                if (State != PirateBuild.Done) return null;
                return _points;
            }
        }
        public int Samples { get { return _samples; } }
        public float Radius { get { return _r; } }
        public int Loops { get; private set; }
        /// <summary>
        /// Counts sorted most frequent first, joined as "reason count".
        /// </summary>
        public string Reason { get { return string.Join(", ", _reasons.OrderByDescending(r => r.Value).Select(r => r.Key + " " + r.Value)); } }

        /// <param name="check">Проверка точки: причина отказа или null.</param>
        public PirateBuild Run(Func<float, float, string> check, int budget)
        {
            // Budget is counted in samples; a whole leg check always finishes, so one call can go
            // over it.
            int limit = _samples + Math.Max(1, budget);
            while (State == PirateBuild.Running && _samples < limit)
            {
                // _point 0 means a fresh circle is needed; running out of circles fails the build.
                if (_point == 0 && !NextLoop()) { State = PirateBuild.Failed; break; }
                if (_point >= _n) { State = PirateBuild.Done; break; }

                // Evenly spaced angles from the start direction with ±40% jitter: 10 points give a
                // step of 36, so point 3 lands at _phi0 ± 108 ± 14.4.
                double step = 360.0 / _n, phi = _phi0 + _dir * step * _point + (_rng.NextDouble() * 2 - 1) * step * 0.4;
                double scale = _try < 3 ? 0.8 + _rng.NextDouble() * 0.4 : Shrink[Math.Min(_try, Shrink.Length - 1)] * (0.95 + _rng.NextDouble() * 0.1);
                PiratePoint c = PirateRoute.Toward(_cx, _cz, (float)phi, (float)(_r * scale));
                PiratePoint prev = _points[_point - 1];
                string reason = PirateRoute.CheckLeg(prev.X, prev.Z, c.X, c.Z, check, _side, ref _samples);
                // The last point must also reach the start, closing the loop.
                if (reason == null && _point == _n - 1) reason = PirateRoute.CheckLeg(c.X, c.Z, _sx, _sz, check, _side, ref _samples);
                if (reason == null)
                {
                    _points.Add(c);
                    _point++;
                    _try = 0;
                    continue;
                }
                int count;
                _reasons[reason] = _reasons.TryGetValue(reason, out count) ? count + 1 : 1;
                // The circle is dropped; the next pass through the loop calls NextLoop.
                if (++_try >= TriesPerPoint) _point = 0;
            }
            return State;
        }

        bool NextLoop()
        {
            if (++_center >= CentersPerRadius) { _center = 0; _radius++; }
            if (_radius >= Radii.Length) return false;
            Loops++;

            _r = Radii[_radius];
            // Centres 0, 1, 2, 3, … give ranks 0, 1, -1, 2, …, ending at 6, so centres sit at yaw
            // offsets 0, +30, -30, … up to +180.
            int rank = _center % 2 == 1 ? (_center + 1) / 2 : -(_center / 2);
            double a = _baseYaw + rank * 360.0 / CentersPerRadius;
            PiratePoint c = PirateRoute.Toward(_sx, _sz, (float)a, _r);
            _cx = c.X;
            _cz = c.Z;
            // The centre is _r from the start, so the start lies on the circle and angle _phi0
            // points back at it.
            _phi0 = PirateRoute.Yaw(_sx - _cx, _sz - _cz);
            _dir = _rng.NextDouble() < 0.5 ? 1 : -1;
            _points.Clear();
            _points.Add(new PiratePoint(_sx, _sz));
            _point = 1;
            _try = 0;
            return true;
        }
    }
}
