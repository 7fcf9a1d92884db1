/*
 * Builds a pirate route from a start point over a PirateSea, in steps that Run interleaves under a
 * sample budget so the search can resume across calls. A stage machine first checks depth around
 * the start. It then searches ring by ring for open water that a clear approach leg can reach, and
 * lets a PirateRouteBuilder loop around that open point. When there is no open water or no loop,
 * it tries a straight shuttle line, from the open water when there is one and then from the start.
 * Every stage adds to one shared sample count, and the open, loop and shuttle stages also keep
 * their own budgets. The result lands in Points, Kind and LoopFrom, and the note properties record
 * each stage's numbers and rejection reasons for the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    // works in budgeted steps, so a slow search never stalls the round. the total budget covers the fallback too
    public sealed class PirateRoutePlanner
    {
        /// <summary>
        /// Start goes to Loop when the start itself is open, and to Open otherwise. Open goes to
        /// Loop, or straight to ShuttleStart when no open water turns up. A failed Loop goes to
        /// ShuttleOpen, and a failed ShuttleOpen falls back to ShuttleStart.
        /// </summary>
        private enum Stage { Start, Open, Loop, ShuttleOpen, ShuttleStart }

        private readonly PirateRouteSettings _s;
        private readonly float _sx, _sz;
        private readonly int _seed;
        private Stage _stage;
        private PirateSea _sea;
        /// <summary>
        /// Samples spent by every stage together; Run's limit and the stage budgets are measured
        /// against this count or against differences of it.
        /// </summary>
        private int _samples;
        /// <summary>
        /// Index of the direction being tried on the current ring; after the last direction it
        /// wraps to 0, and the ring either wins or the search moves one ring further out.
        /// </summary>
        private int _dir;
        private readonly Dictionary<string, int> _openReasons = new Dictionary<string, int>(StringComparer.Ordinal);

        // first ring with any good point wins, not the whole area
        private int _ring = 1;
        /// <summary>
        /// Set once any point of the current ring has passed every check; the _ringBest fields then
        /// hold the deepest such point.
        /// </summary>
        private bool _ringHas;
        private PiratePoint _ringBest;
        private float _ringBestDepth;
        private float _ringBestYaw;
        private float _ringBestDistance;

        /// <summary>
        /// Samples spent by the open-water search alone, compared with OpenBudget before each
        /// direction.
        /// </summary>
        private int _openSamples;
        private PirateRouteBuilder _loop;

        /// <summary>
        /// One entry per shuttle direction: the furthest leg end whose turn ring is clear, 0 when
        /// only the centre turn is clear, and -1 when the direction cannot be used.
        /// </summary>
        private float[] _good;
        /// <summary>
        /// Shuttle centre, which is the open-water point for ShuttleOpen or the start for
        /// ShuttleStart; _need and _side are the depth and width its legs are checked with.
        /// </summary>
        private float _px, _pz;
        private float _need, _side;
        private int _shSamples;
        private readonly Dictionary<string, int> _shuttleReasons = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Stays -1 until the centre turn has been checked, then counts through the directions;
        /// reaching _good.Length means every direction has been measured.
        /// </summary>
        private int _shDir = -1;
        private float _shLongest;

        public List<PiratePoint> Points { get; } = new List<PiratePoint>();
        /// <summary>
        /// NaN until the first StepStart; Num prints it as a question mark.
        /// </summary>
        public float StartDepth { get; private set; } = float.NaN;
        // deepest candidate passed over, and where, so the log is not just "30 directions, nothing" when the ring was merely shallow
        public float BestDepth { get; private set; } = float.NegativeInfinity;
        public string OpenNote { get; private set; } = "";
        public string LoopNote { get; private set; } = "не пробовалась";
        public string ShuttleNote { get; private set; } = "не пробовался";

        public PirateRoutePlanner(float startX, float startZ, PirateRouteSettings settings, int seed)
        {
            _sx = startX;
            _sz = startZ;
            _s = settings ?? new PirateRouteSettings();
            _seed = seed;
        }

        public PirateBuild State { get; private set; }
        public int Samples => _samples;
        public PirateRouteKind Kind { get; private set; }
        public int LoopFrom { get; private set; }
        public float StartX => _sx;
        public float StartZ => _sz;
        public bool StartOpen { get; private set; }
        public bool OpenFound { get; private set; }
        public float OpenX { get; private set; }
        public float OpenZ { get; private set; }
        public float OpenDistance { get; private set; }
        public float OpenYaw { get; private set; }
        public float OpenDepth { get; private set; }
        public float BestDistance { get; private set; }
        public float BestYaw { get; private set; }
        public float LoopRadius { get; private set; }
        public float ShuttleYaw { get; private set; }
        public float ShuttleLength { get; private set; }

        /// <summary>
        /// While the build is running only the stage and the sample count are known. Afterwards the
        /// route description gains the shuttle course and, when the route had to leave the start,
        /// where the open water was.
        /// </summary>
        public string Summary
        {
            get
            {
                if (State == PirateBuild.Running) return string.Format(
                    "строится ({0}, проверок {1})", StageName(), _samples);
                var s = PirateRoute.Describe(Points, LoopFrom);
                if (Kind == PirateRouteKind.Shuttle)
                    s += string.Format(", курс {0:0}° ({1})", ShuttleYaw, PirateRoute.Compass(ShuttleYaw));
                if (OpenFound && !StartOpen && Kind != PirateRouteKind.None)
                    s += string.Format(
                        "; открытая вода в {0:0} м курсом {1:0}° ({2})", OpenDistance, OpenYaw, PirateRoute.Compass(OpenYaw));
                return s;
            }
        }

        // whole chain, so a match can be reconstructed from the log alone: every number, where it came from, whether the thresholds were met
        public string Details =>
            string.Format("глубина у старта {0} м; открытая вода (круг {1:0} м глубже {2:0.#} м): {3}; ",
                Num(StartDepth), _s.OpenRadius, _s.MinDepth, OpenText()) +
            string.Format(
                "петля (глубже {0:0.#} м, ±{1:0} м): {2}; челнок: {3}; итог: {4}; проверок {5}",
                _s.MinDepth, _s.LoopSide, LoopNote, ShuttleNote, Summary, _samples);

        // why the starting spot is what it is, one line, for the area log
        public string Diagnosis
        {
            get
            {
                return "глубина у старта " + Num(StartDepth) + " м; открытая вода " +
                    (StartOpen ? "у самого старта"
                    : OpenFound ? string.Format("в {0:0} м курсом {1:0}° ({2})", OpenDistance, OpenYaw, PirateRoute.Compass(OpenYaw))
                    : float.IsNegativeInfinity(BestDepth) || BestDepth <= 0f ? string.Format("не найдена в {0:0} м (вокруг суша)", _s.OpenDistance)
                    : string.Format("не найдена в {0:0} м (глубже всего {1:0.#} м в {2:0} м курсом {3:0}° ({4}))", _s.OpenDistance, BestDepth, BestDistance, BestYaw, PirateRoute.Compass(BestYaw)));
            }
        }

        /// <summary>
        /// Covers the same cases as Diagnosis, adds the approach thresholds and the counted
        /// rejection reasons, and drops the bracket when nothing was rejected.
        /// </summary>
        private string OpenText()
        {
            var s = StartOpen ? "у самого старта"
                : OpenFound ? string.Format(
                    "в {0:0} м курсом {1:0}° ({2}), глубина {3:0.#} м, подход по прямой глубже {4:0.#} м ±{5:0} м",
                    OpenDistance, OpenYaw, PirateRoute.Compass(OpenYaw), OpenDepth, _s.ApproachDepth, _s.ApproachSide)
                : string.Format("не найдена в радиусе {0:0} м{1} — ", _s.OpenDistance, OpenNote) +
                    (float.IsNegativeInfinity(BestDepth) ? "разрешённых точек нет"
                    : BestDepth <= 0f ? "вокруг только суша"
                    : string.Format("наибольшая глубина {0:0.#} м в {1:0} м курсом {2:0}° ({3})", BestDepth, BestDistance, BestYaw, PirateRoute.Compass(BestYaw)));
            var why = Reasons(_openReasons);
            return string.IsNullOrEmpty(why) ? s : s + " [отвергнуто: " + why + "]";
        }

        private string StageName()
        {
            if (_stage == Stage.Start || _stage == Stage.Open) return "поиск открытой воды";
            if (_stage == Stage.Loop) return "петля";
            return "челнок";
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same whatever the machine's locale.
        /// </summary>
        private static string Num(float v) => float.IsNaN(v) ? "?" : v.ToString("0.#", CultureInfo.InvariantCulture);

        // "глубина 68, суша 5"; nothing at all when there were none
        private static string Reasons(Dictionary<string, int> reasons)
        {
            // The most frequent reason comes first; an empty dictionary gives an empty string,
            // which callers test to leave the bracket out.
            return string.Join(", ", reasons.OrderByDescending(r => r.Value).Select(r => r.Key + " " + r.Value));
        }

        private static void Count(Dictionary<string, int> reasons, string why)
        {
            int n;
            reasons[why] = reasons.TryGetValue(why, out n) ? n + 1 : 1;
        }

        /// <summary>
        /// Sea checks return null when a point passes and a reason string otherwise; every check
        /// below relies on that.
        /// </summary>
        private string Deep(float x, float z) => _sea.Check(x, z, _s.MinDepth);

        // a leg needs the deep water at the ends; anything close to the start is walked, so the middle may be shallower
        private string Shallow(float x, float z)
        {
            // Example: with StartSkip 50, a sample 30 from the start only needs StartWater, while
            // one 80 away needs ApproachDepth.
            var need = PirateRoute.Distance(x, z, _sx, _sz) < _s.StartSkip ? _s.StartWater : _s.ApproachDepth;
            return _sea.Check(x, z, need);
        }

        // runs until a route is built or the budget is spent; returns the state when it stopped
        public PirateBuild Run(PirateSea sea, int budget)
        {
            _sea = sea ?? throw new ArgumentNullException(nameof(sea));
            // The limit is only compared between steps, and one step can spend many samples on
            // disk and leg checks, so a call can overshoot its budget. A budget below 1 still
            // allows one step.
            var limit = _samples + Math.Max(1, budget);
            while (State == PirateBuild.Running && _samples < limit)
            {
                switch (_stage)
                {
                    case Stage.Start:
                        StepStart();
                        break;
                    case Stage.Open:
                        StepOpen();
                        break;
                    case Stage.Loop:
                        StepLoop(limit);
                        break;
                    default:
                        StepShuttle();
                        break;
                }
            }
            return State;
        }

        private void StepStart()
        {
            _samples++;
            StartDepth = _sea.Depth(_sx, _sz);

            // The start counts as open water when the whole disk of OpenRadius around it is deep
            // enough, so the route then needs no approach leg.
            string why = PirateRoute.CheckDisk(_sx, _sz, _s.OpenRadius, 8, Deep, ref _samples);
            if (why == null)
            {
                StartOpen = true;
                // Distance and yaw 0 mark the start itself, and SetOpen moves the stage on to
                // Loop.
                SetOpen(_sx, _sz, 0f, 0f, StartDepth);
                return;
            }
            Count(_openReasons, "у старта: " + why);
            _stage = Stage.Open;
        }

        private void SetOpen(float x, float z, float distance, float yaw, float depth)
        {
            OpenFound = true;
            OpenX = x;
            OpenZ = z;
            OpenDistance = distance;
            OpenYaw = yaw;
            OpenDepth = depth;
            _stage = Stage.Loop;
        }

        private void StepOpen()
        {
            // Example: OpenDistance 300 and OpenStep 50 give 6 rings. A step under 1 is treated as
            // 1, and fewer than 4 directions are raised to 4.
            var rings = Math.Max(1, (int)(_s.OpenDistance / Math.Max(1f, _s.OpenStep)));
            var dirs = Math.Max(4, _s.OpenDirections);
            // The search stops once all rings are searched or the open budget is spent; a partly
            // searched ring that already has a passing point still wins.
            if (_ring > rings || _openSamples >= _s.OpenBudget)
            {
                if (_ringHas) { SetOpen(_ringBest.X, _ringBest.Z, _ringBestDistance, _ringBestYaw, _ringBestDepth); return; }
                // The note only says the budget stopped the search when rings were still left.
                if (_ring <= rings) OpenNote = string.Format(
                    " (поиск остановлен на {0:0} м: бюджет {1} проверок)", _ring * _s.OpenStep, _s.OpenBudget);
                // no open water found: begin the shuttle from the start, with its own budget
                LoopNote = "не строилась: нет открытой воды";
                ShuttleNote = "от открытой воды — не строился (её нет)";
                BeginShuttle(Stage.ShuttleStart);
                return;
            }

            var before = _samples;
            // Odd rings are turned by half a direction step so ring points do not line up: with 8
            // directions, ring 1 starts at 22.5° and ring 2 at 0°.
            var direction = (float)((_dir + _ring % 2 * 0.5) * 360.0 / dirs);
            var dist = _ring * _s.OpenStep;
            var p = PirateRoute.Toward(_sx, _sz, direction, dist);
            _samples++;
            var why = _sea.Forbidden(p.X, p.Z);
            var depth = _sea.Depth(p.X, p.Z);
            // Keeps the deepest allowed point, passing or not, for the diagnosis when nothing
            // passes.
            if (why == null && depth > BestDepth) { BestDepth = depth; BestDistance = dist; BestYaw = direction; }
            if (why == null && depth < _s.MinDepth)
                why = depth <= 0f ? "суша" : "мелко";
            // Checks run from cheap to costly and stop at the first failure: a forbidden or
            // shallow point, then the disk around it, then the straight approach from the start.
            // Only the first reason is counted.
            if (why != null) Count(_openReasons, "точка: " + why);
            else if ((why = PirateRoute.CheckDisk(p.X, p.Z, _s.OpenRadius, 8, Deep, ref _samples)) != null)
                Count(_openReasons, string.Format("круг {0:0} м: {1}", _s.OpenRadius, why));
            else if ((why = PirateRoute.CheckLeg(_sx, _sz, p.X, p.Z, Shallow, _s.ApproachSide, ref _samples)) != null)
                Count(_openReasons, "подход: " + why);
            else if (!_ringHas || depth > _ringBestDepth)
            {
                // several ring points can pass; the loop then starts at the deepest one of the ring, not merely the first measured direction
                _ringHas = true;
                _ringBest = p;
                _ringBestDepth = depth;
                _ringBestYaw = direction;
                _ringBestDistance = dist;
            }
            // Includes the samples of the disk and leg checks, so costly directions use up
            // OpenBudget faster.
            _openSamples += _samples - before;
            if (++_dir >= dirs)
            {
                _dir = 0;
                // ring finished; the first ring that had a passing point is it, otherwise look one step further out
                if (_ringHas) SetOpen(_ringBest.X, _ringBest.Z, _ringBestDistance, _ringBestYaw, _ringBestDepth);
                else _ring++;
            }
        }

        private void StepLoop(int limit)
        {
            // Built once and resumed on later calls; it gets NaN instead of an approach yaw when
            // the start itself is open.
            if (_loop == null) _loop = new PirateRouteBuilder(OpenX, OpenZ, _s.Points, _seed,
                StartOpen ? float.NaN : OpenYaw, _s.LoopSide);

            var before = _loop.Samples;
            // Takes the smaller of what this Run call and the loop budget have left, at least 1:
            // with 40 left in the call and 15 left of LoopBudget, the builder gets 15.
            var budget = Math.Max(1, Math.Min(limit - _samples, _s.LoopBudget - _loop.Samples));
            var state = _loop.Run(Deep, budget);
            // The builder counts its own samples, so only the difference is added to the shared
            // count.
            _samples += _loop.Samples - before;
            LoopRadius = _loop.Radius;

            if (state == PirateBuild.Done)
            {
                var loop = _loop.Route;
                // When the start is not open, the route begins with the start point and LoopFrom 1
                // marks where the cycle begins, so the approach leg is not repeated.
                if (!StartOpen) Points.Add(new PiratePoint(_sx, _sz));
                Points.AddRange(loop);
                LoopFrom = StartOpen ? 0 : 1;
                Kind = PirateRouteKind.Loop;
                LoopNote = string.Format("найдена: радиус {0:0} м, {1} точек, {2:0} м (центров {3}, проверок {4})",
                    _loop.Radius, loop.Count, PirateRoute.CycleLength(Points, LoopFrom), _loop.Loops, _loop.Samples);
                ShuttleNote = "не нужен";
                State = PirateBuild.Done;
                return;
            }
            // A failure and an exhausted loop budget both hand over to the shuttle around the
            // open-water point; when the start was open, that point is the start itself.
            if (state == PirateBuild.Failed || _loop.Samples >= _s.LoopBudget)
            {
                LoopNote = (state == PirateBuild.Failed
                    ? string.Format("не нашлась (центров {0}, проверок {1})", _loop.Loops, _loop.Samples)
                    : string.Format("не уложилась в {0} проверок (центров {1})", _s.LoopBudget, _loop.Loops)) + ": " + _loop.Reason;
                BeginShuttle(Stage.ShuttleOpen);
            }
        }

        /// <summary>
        /// Resets all shuttle state, since ShuttleStart can follow ShuttleOpen. Legs from open
        /// water must stay deeper than MinDepth within LoopSide, and legs from the start use the
        /// approach depth and side.
        /// </summary>
        private void BeginShuttle(Stage stage)
        {
            _stage = stage;
            var fromOpen = stage == Stage.ShuttleOpen;
            _px = fromOpen ? OpenX : _sx;
            _pz = fromOpen ? OpenZ : _sz;
            _need = fromOpen ? _s.MinDepth : _s.ApproachDepth;
            _side = fromOpen ? _s.LoopSide : _s.ApproachSide;
            _shSamples = 0;
            _shLongest = 0f;
            _shuttleReasons.Clear();
            // Rounded down to an even count of at least 4 so that directions i and i + half are
            // opposite: 9 becomes 8, and 2 becomes 4.
            var dirs = Math.Max(4, (_s.ShuttleDirections / 2) * 2);
            _good = new float[dirs];
            _shDir = -1;
        }

        /// <summary>
        /// Open-water attempts demand MinDepth along the whole leg, while attempts from the start
        /// let the shallower water near it through via Shallow.
        /// </summary>
        private string LineCheck(float x, float z) => _stage == Stage.ShuttleOpen ? Deep(x, z) : Shallow(x, z);

        private void StepShuttle()
        {
            var dirs = _good.Length;
            if (_shDir < 0)
            {
                // a leg reaches TurnRadius past its far end, so the turn around the centre has to be free before any direction is walked
                var before = _samples;
                var centreOpen = PirateRoute.CheckRing(_px, _pz, _s.TurnRadius, 8, 0, LineCheck, ref _samples) == null;
                _shSamples += _samples - before;
                // A blocked centre turn makes -1 the default, so a direction then only counts once
                // it finds a leg end with a clear turn.
                for (int i = 0; i < dirs; i++) _good[i] = centreOpen ? 0f : -1f;
                _shDir = 0;
                return;
            }
            if (_shDir < dirs)
            {
                var before = _samples;
                var yaw = _shDir * 360f / dirs;
                const float Step = 25f;
                string why = null;
                float longest = 0f;
                if (_shSamples < _s.ShuttleBudget)
                {
                    // The leg grows one 25-unit segment at a time, each checked from the previous
                    // end, up to ShuttleMax with a small margin for float drift. The first failing
                    // segment ends the direction, so the measured length is one unbroken run.
                    for (float len = 0f, far = Step; far <= _s.ShuttleMax + 0.01f; far += Step)
                    {
                        var from = PirateRoute.Toward(_px, _pz, yaw, len);
                        var end = PirateRoute.Toward(_px, _pz, yaw, far);
                        var n = _samples;
                        why = PirateRoute.CheckLeg(from.X, from.Z, end.X, end.Z, LineCheck, _side, ref n);
                        _samples = n;
                        if (why != null) break;
                        longest = far;
                        len = far;
                        // a leg only reaches TurnRadius past its far end, so the turn there has to be open too,
                        // or every end here turns out to be a dead end at the next step
                        if (PirateRoute.CheckRing(end.X, end.Z, _s.TurnRadius, 8, 0, LineCheck, ref _samples) == null)
                            _good[_shDir] = far;
                    }
                }
                else
                {
                    // out of budget: everything unmeasured is unsafe, not open
                    why = "бюджет";
                    _good[_shDir] = -1f;
                }
                // A direction that reached ShuttleMax is counted under its own reason, so the log
                // still accounts for every direction.
                Count(_shuttleReasons, why ?? "до предела");
                _shLongest = Math.Max(_shLongest, longest);
                _shSamples += _samples - before;
                _shDir++;
                return;
            }

            // opposite directions make one line through the centre, so a line gets both of its ends
            var half = dirs / 2;
            var best = -1f;
            var bestDir = -1;
            for (int i = 0; i < half; i++)
            {
                var a = _good[i];
                var b = _good[i + half];
                if (a < 0f || b < 0f) continue;
                // maximizing the sum, not the shortest side: that could trade a long run for a short one
                if (a + b > best) { best = a + b; bestDir = i; }
            }
            PiratePoint from2, to;
            float dir;
            var what = _stage == Stage.ShuttleOpen
                ? string.Format("от открытой воды (глубже {0:0.#} м, ±{1:0} м)", _need, _side)
                : string.Format("от старта (глубже {0:0.#} м, ±{1:0} м)", _need, _side);
            if (bestDir >= 0 && best >= _s.ShuttleMin)
            {
                var near = _good[bestDir];
                var far = _good[bestDir + half];
                // Each side can reach ShuttleMax, so their sum can be twice that. Example with
                // ShuttleMax 200: sides 150 and 150 become 100 and 100, and sides 40 and 200 keep
                // 40 and cut the far side to 160.
                if (near + far > _s.ShuttleMax)
                {
                    var cut = Math.Min(near, Math.Max(_s.ShuttleMax / 2f, _s.ShuttleMax - far));
                    far = Math.Min(far, _s.ShuttleMax - cut);
                    near = cut;
                }
                dir = bestDir * 360f / dirs;
                // the longer side comes first
                if (far > near)
                {
                    var swap = near;
                    near = far;
                    far = swap;
                    dir = (dir + 180f) % 360f;
                }
                from2 = PirateRoute.Toward(_px, _pz, dir, near);
                // A far side under 1 puts the second end exactly on the centre.
                to = far < 1f ? new PiratePoint(_px, _pz) : PirateRoute.Toward(_px, _pz, dir + 180f, far);
                // The route is the start, then the open-water point when the shuttle is centred
                // there away from the start, then the two ends. LoopFrom points at the ends, so
                // the shuttle repeats only between them.
                Points.Add(new PiratePoint(_sx, _sz));
                if (_stage == Stage.ShuttleOpen && !StartOpen) Points.Add(new PiratePoint(_px, _pz));
                Points.Add(from2);
                Points.Add(to);
                LoopFrom = Points.Count - 2;
                Kind = PirateRouteKind.Shuttle;
                ShuttleYaw = dir;
                ShuttleLength = near + far;
                ShuttleNote = string.Format("{0}: {1:0} м, курс {2:0}° ({3}) (проверок {4})",
                    what, near + far, dir, PirateRoute.Compass(dir), _shSamples);
                State = PirateBuild.Done;
                return;
            }

            var why3 = string.Format("{0}: не нашёлся — самая длинная прямая {1:0} м (нужно ≥ {2:0}), ", what, Math.Max(0f, best), _s.ShuttleMin)
                + string.Format("дальше всего по одному курсу {0:0} м; остановки: {1} (проверок {2})", _shLongest, Reasons(_shuttleReasons), _shSamples);
            // A failed attempt from open water keeps its reasons in ShuttleNote and retries from
            // the start.
            if (_stage == Stage.ShuttleOpen) { ShuttleNote = why3; BeginShuttle(Stage.ShuttleStart); return; }
            // the open-water note was set first, so the rejections have to follow it and not replace it
            ShuttleNote = ShuttleNote.StartsWith("от открытой", StringComparison.Ordinal) ? ShuttleNote + "; " + why3 : why3;
            // Reached only after the attempt from the start also fails, so the planner stops with
            // no route.
            Kind = PirateRouteKind.None;
            State = PirateBuild.Failed;
        }
    }
}
