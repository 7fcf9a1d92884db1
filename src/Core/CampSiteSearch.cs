/*
 * Searches for a camp site around a set of centers in stages, spreading the work over repeated
 * calls to Run with a per-call check budget. The constructor shuffles the centers and builds the
 * stages: an inner ring, an optional wider ring, then rings with looser relief limits. Run takes
 * queued nudge probes first, otherwise draws ring points from the centers in turn, and passes each
 * one to Evaluate. Evaluate uses Check and Ground against the world, counts reject reasons per
 * stage, queues nudges and saves near-miss slopes in _slopes, which RetestSlopes can accept once a
 * later stage allows more relief. Found stores the result and stops the search, and the text
 * members report progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    // Пошаговый поиск места для временного лагеря. Каждый следующий шаг —
    // шире или снисходительнее к перепаду, чем предыдущий; до поздних шагов
    // дело не доходит, если место нашлось раньше. Проверки, не уложившиеся
    // в бюджет, переходят на следующий кадр: состояние сохраняется.
    public sealed class CampSiteSearch
    {
        /// <summary>
        /// Ground returns these three reasons, and only they trigger nudge probes in Evaluate; they
        /// also serve as keys in the per-stage reason counts.
        /// </summary>
        public const string Water = "вода";
        public const string Edge = "край биома";
        public const string Slope = "крутой склон";

        public string Biome { get; private set; } = "";
        /// <summary>
        /// StageIndex stays -1 until a site is found.
        /// </summary>
        public int StageIndex { get; private set; } = -1;

        private readonly CampSiteSettings _s;
        private readonly List<CampSiteCenter> _centers;
        private readonly List<CampSiteStage> _stages = new List<CampSiteStage>();
        /// <summary>
        /// One generator serves the center shuffle, the ring draws and the nudge angles, so the
        /// seed fixes the whole sequence as long as the world gives the same answers.
        /// </summary>
        private readonly Random _rng;
        private readonly float _reliefCap;
        private readonly Queue<CheckTask> _queue = new Queue<CheckTask>();
        private readonly List<SlopePoint> _slopes = new List<SlopePoint>();

        /// <summary>
        /// _stage is the current stage index, _retested tells whether that stage's retest pass has
        /// run, and _next is the draw counter that runs across stages.
        /// </summary>
        private int _stage;
        private bool _retested;
        private int _next;

        public CampSiteSearch(IList<CampSiteCenter> centers, CampSiteSettings settings, int seed)
        {
            // Null settings fall back to defaults; a null center list becomes empty and null
            // centers are dropped, so _centers never holds null.
            _s = settings ?? new CampSiteSettings();
            _rng = new Random(seed);
            // Порядок обхода центров случаен, но одинаков между запусками
            // с одним и тем же зерном — тесты детерминированны.
            _centers = (centers ?? new List<CampSiteCenter>())
                .Where(c => c != null).OrderBy(c => _rng.Next()).ToList();
            // A negative minimum becomes 0 and the ring is at least 50 m wide: MinDistance 100 and
            // MaxDistance 120 give a ring of 100–150.
            double min = Math.Max(0, _s.MinDistance);
            double max = Math.Max(min + 50, _s.MaxDistance);
            // The wide ring ends at max times Widen, with Widen below 1 treated as 1; for example,
            // max 150 and Widen 2 give 300.
            double widest = Math.Max(max, max * Math.Max(1, _s.Widen));
            // With relief checks off, both caps are float.MaxValue, so Ground never rejects for
            // slope and no relaxed stages are added.
            float cap = _s.CheckRelief ? Math.Max(0.1f, _s.MaxRelief) : float.MaxValue;
            float relaxedCap = _s.CheckRelief ? Math.Max(cap, _s.MaxReliefRelaxed) : float.MaxValue;
            // _reliefCap is the highest relief any stage may allow; Ground stops scanning once the
            // spread passes it, and only slopes within it are saved for retest.
            _reliefCap = relaxedCap;
            Add(min, max, cap, _s.RingPoints);
            // The wide stage is added only when it reaches more than 1 m past the inner ring.
            if (widest > max + 1) Add(max, widest, cap, _s.WidePoints);
            float previous = cap;
            foreach (float k in _s.CheckRelief
                ? new[] { RelaxFactor1, RelaxFactor2 } : new float[0])
            {
                // Each relaxed stage scales the base cap, never beyond relaxedCap, and is skipped
                // unless it beats the previous limit by more than 0.01. With cap 2 and relaxedCap
                // 3, factor 1.5 gives 3 and is added; factor 2 gives 3 again and is skipped.
                float relax = Math.Min(cap * k, relaxedCap);
                if (relax <= previous + 0.01f) continue;
                Add(min, widest, relax, _s.RelaxedPoints);
                previous = relax;
            }
            // With no centers there is nothing to draw around, so the search fails at once.
            if (_centers.Count == 0) State = CampSiteState.Failed;
        }

        private void Add(double min, double max, float relief, int points)
        {
            // The name shows the ring and, when relief is checked, the relief limit, for the
            // progress texts. A negative point count becomes 0, so that stage draws nothing.
            _stages.Add(new CampSiteStage
            {
                Name = _s.CheckRelief
                    ? "кольцо " + N(min) + "–" + N(max) + " м, перепад ≤ " + N1(relief) + " м"
                    : "кольцо " + N(min) + "–" + N(max) + " м",
                Min = min, Max = max, Relief = relief,
                Points = Math.Max(0, points),
            });
        }

        public CampSiteState State { get; private set; }
        public IReadOnlyList<CampSiteStage> Stages => _stages;
        public IReadOnlyList<CampSiteCenter> Centers => _centers;
        /// <summary>
        /// This total includes retests and nudge probes.
        /// </summary>
        public int Checks => _stages.Sum(s => s.Checks);

        // Найденная точка и подробности поиска.
        public float X { get; private set; }
        public float Z { get; private set; }
        public float Height { get; private set; }
        public float Relief { get; private set; }
        public int Tier { get; private set; }
        public int CheckInStage { get; private set; }
        public CampSiteCenter Center { get; private set; }
        public double Distance { get; private set; }
        public float Shift { get; private set; }
        public bool Retest { get; private set; }

        // Не больше budget проверок за вызов; возвращает состояние поиска.
        public CampSiteState Run(CampSiteWorld world, int budget)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            // A budget of zero or less still allows one check per call.
            int left = Math.Max(1, budget);
            while (State == CampSiteState.Searching && left > 0)
            {
                // All stages used up without a find ends the search as Failed.
                if (_stage >= _stages.Count)
                {
                    State = CampSiteState.Failed;
                    break;
                }
                CampSiteStage stage = _stages[_stage];
                if (!_retested)
                {
                    _retested = true;
                    // On the first pass through a stage whose relief limit is above the previous
                    // stage's, the saved slopes are retested once; _retested stops this from
                    // repeating when the stage resumes in a later call. The retests run in one go
                    // and their count is subtracted from left, which may fall to zero or below and
                    // end this call.
                    if (_stage > 0 && stage.Relief > _stages[_stage - 1].Relief)
                    {
                        left -= RetestSlopes(world, stage);
                        // A retest may have found a site, which ends the search here.
                        if (State != CampSiteState.Searching) break;
                    }
                }
                CheckTask task;
                // Queued nudge probes come before new draws, so a stage advances only once its
                // queue is empty and all its points are drawn.
                if (_queue.Count > 0)
                {
                    task = _queue.Dequeue();
                }
                else if (stage.Drawn >= stage.Points)
                {
                    _stage++;
                    // Resetting _retested gives the next stage its own retest pass.
                    _retested = false;
                    continue;
                }
                else
                {
                    stage.Drawn++;
                    // Centers are used in turn through the shared _next counter: with 3 centers,
                    // draws go to centers 0, 1, 2, 0, and so on, even across stages.
                    int center = _next++ % _centers.Count;
                    CampSiteCenter c = _centers[center];
                    // The point is drawn for the stage's Min–Max ring around the center with the
                    // shared _rng, so results depend on the seed and on the order of draws.
                    CampPlanner.RingPoint(_rng, c.X, c.Z, stage.Min, stage.Max, out double x, out double z);
                    task = new CheckTask { X = (float)x, Z = (float)z, Center = center };
                }
                left--;
                Evaluate(world, stage, task);
            }
            return State;
        }

        // Склоны, отвергнутые прежним шагом, но укладывающиеся в перепад
        // нового, проверяются заново по сохранённому перепаду, начиная с
        // самых пологих. Пересмотренная точка из списка убирается.
        private int RetestSlopes(CampSiteWorld world, CampSiteStage stage)
        {
            // Only slopes within the new stage's limit are taken, gentlest first; steeper ones
            // stay for a looser stage.
            List<SlopePoint> kept = _slopes.Where(p => p.Relief <= stage.Relief).OrderBy(p => p.Relief).ToList();
            int done = 0;
            foreach (SlopePoint point in kept)
            {
                // Each retested point leaves the list whether it passes or not. Only the hard
                // check runs again; the saved relief is not measured anew.
                _slopes.Remove(point);
                done++;
                stage.Checks++;
                stage.Retests++;
                string why = world.Hard(point.X, point.Z);
                if (why == null)
                {
                    // Height is read again at the point; shift is 0 because the saved point is
                    // used as it is.
                    Found(stage, point.X, point.Z, world.Height(point.X, point.Z),
                        point.Relief, point.Tier, point.Biome, point.Center, 0f, retest: true);
                    return done;
                }
                Count(stage, why);
            }
            return done;
        }

        /// <summary>
        /// Makes one check, then either records the site or counts the reason and may queue nudge
        /// probes around the miss.
        /// </summary>
        private void Evaluate(CampSiteWorld world, CampSiteStage stage, CheckTask t)
        {
            stage.Checks++;
            if (t.Nudge) stage.Nudges++;
            string why = Check(world, stage, t, out float height, out float relief, out int tier, out string biome);
            if (why == null)
            {
                Found(stage, t.X, t.Z, height, relief, tier, biome, t.Center, t.Shift, retest: false);
                return;
            }
            Count(stage, why);
            // Промах по воде, краю биома или склону подтягивает точку:
            // пробы вокруг на ближнем и дальнем расстоянии. Подтянутая
            // точка повторно не подтягивается.
            if (!t.Nudge && (why == Water || why == Edge || why == Slope))
            {
                // At least one direction is used. The start angle is random, so the probes differ
                // from miss to miss.
                int directions = Math.Max(1, _s.NudgeDirections);
                double turn = _rng.NextDouble() * 2 * Math.PI;
                for (int round = 0; round < 2; round++)
                {
                    // Round 0 probes at NudgeNear and round 1 at NudgeFar; a distance of 0 or less
                    // skips that round.
                    float dist = round == 0 ? _s.NudgeNear : _s.NudgeFar;
                    if (dist <= 0) continue;
                    for (int d = 0; d < directions; d++)
                    {
                        // Far probes are turned half a step from the near ones: with 4 directions
                        // and turn 0, near probes sit at 0°, 90°, 180° and 270°, and far probes at
                        // 45°, 135°, 225° and 315°.
                        double a = turn + (d + round * 0.5) * 2 * Math.PI / directions;
                        // A probe keeps the miss's center, so a found probe's distance is measured
                        // to that center; Shift records how far the probe moved.
                        _queue.Enqueue(new CheckTask
                        {
                            X = t.X + (float)(dist * Math.Cos(a)),
                            Z = t.Z + (float)(dist * Math.Sin(a)),
                            Center = t.Center, Nudge = true, Shift = dist,
                        });
                    }
                }
            }
        }

        // Возвращает причину отказа или null, заполняя найденные значения.
        private string Check(CampSiteWorld world, CampSiteStage stage, CheckTask t, out float height, out float relief, out int tier, out string biome)
        {
            height = 0; relief = 0;
            biome = world.Biome(t.X, t.Z);
            // A forced tier skips the biome tier lookup, the MaxBiomeTier and OpenTier limits, and
            // the single-biome rule.
            bool forced = _s.ForcedTier > 0;
            tier = forced ? _s.ForcedTier : CampPlanner.TierOfBiome(biome);
            // Biomes above MaxBiomeTier count as tier 0 and are rejected on the next line.
            if (!forced && tier > _s.MaxBiomeTier) tier = 0;
            if (tier == 0) return "без отступников (" + biome + ")";
            if (!forced && tier > _s.OpenTier) return "не открыт (" + biome + ", тир " + tier.ToString(CultureInfo.InvariantCulture) + ")";
            string why = Ground(world, t.X, t.Z, biome, !forced && _s.OneBiome, stage.Relief, out height, out relief);
            // A slope is saved only if some later stage could pass it: its relief fits _reliefCap,
            // this stage is below that cap, and _slopes has room under KeepSlopes. Slopes that
            // Ground cut off above _reliefCap are never saved.
            if (why == Slope && relief <= _reliefCap && stage.Relief < _reliefCap
                && _slopes.Count < _s.KeepSlopes)
            {
                _slopes.Add(new SlopePoint { X = t.X, Z = t.Z, Relief = relief, Tier = tier, Biome = biome, Center = t.Center });
            }
            // The world's hard check runs only after the ground has passed.
            return why ?? world.Hard(t.X, t.Z);
        }

        // Площадка — круг радиуса Radius, обходимый с шагом Step: вода под
        // любым узлом, чужой биом (когда нужен один) и перепад сверх
        // предела отвергают место.
        private string Ground(CampSiteWorld world, float cx, float cz, string biome, bool sameBiome, float limit, out float height, out float relief)
        {
            // The center is checked for water first, then every grid node inside the circle except
            // the center.
            height = world.Height(cx, cz);
            relief = 0;
            // A node below the water level plus the margin counts as water.
            float water = world.WaterLevel + _s.WaterMargin;
            if (height < water) return Water;
            float low = height, high = height;
            // Radius is at least 1 and step at least 0.5, which keeps the grid finite: radius 3
            // and step 1 scan a 7×7 grid and keep the nodes within 3 of the center.
            float radius = Math.Max(1f, _s.Radius);
            float step = Math.Max(0.5f, _s.Step);
            // The 0.001 slack keeps the far edge despite float rounding as the step adds up.
            for (float dx = -radius; dx <= radius + 0.001f; dx += step)
            {
                for (float dz = -radius; dz <= radius + 0.001f; dz += step)
                {
                    // The 0.01 slack keeps nodes lying on the circle itself.
                    if (dx * dx + dz * dz > radius * radius + 0.01f) continue;
                    if (Math.Abs(dx) < 0.001f && Math.Abs(dz) < 0.001f) continue;
                    float x = cx + dx, z = cz + dz;
                    float h = world.Height(x, z);
                    if (h < water) return Water;
                    if (sameBiome && !string.Equals(world.Biome(x, z), biome, StringComparison.Ordinal))
                        return Edge;
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                    // Once the spread passes the highest cap of all stages, no stage can accept
                    // the site, so the scan stops early and relief holds the partial spread.
                    if (high - low > _reliefCap)
                    {
                        relief = high - low;
                        return Slope;
                    }
                }
            }
            relief = high - low;
            // Relief is the highest minus the lowest height, center included, compared with this
            // stage's limit.
            return relief > limit ? Slope : null;
        }

        private void Found(CampSiteStage stage, float x, float z, float height, float relief, int tier, string biome, int center, float shift, bool retest)
        {
            // CheckInStage takes the stage's check count at this moment, retests and nudges
            // included, so it counts from 1.
            State = CampSiteState.Found;
            X = x; Z = z; Height = height; Relief = relief; Tier = tier;
            Biome = biome ?? ""; StageIndex = _stages.IndexOf(stage);
            CheckInStage = stage.Checks;
            Center = _centers[center];
            double dx = x - Center.X, dz = z - Center.Z;
            // Distance runs from the chosen center to the accepted point, so a nudged point may
            // lie outside the stage ring.
            Distance = Math.Sqrt(dx * dx + dz * dz);
            Shift = shift; Retest = retest;
            // Clearing the queue drops the pending nudges; with State no longer Searching, Run
            // stops.
            _queue.Clear();
        }

        private static void Count(CampSiteStage stage, string why)
        {
            // The reason text is the key, so reasons that embed a biome or tier are counted
            // separately.
            stage.Reasons[why] = stage.Reasons.TryGetValue(why, out int n) ? n + 1 : 1;
        }

        private static string N(double v) { return Math.Round(v).ToString("0", CultureInfo.InvariantCulture); }
        private static string N1(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }

        // Сводка причин отказа в фиксированном порядке: сначала частые.
        public static string Reasons(IDictionary<string, int> reasons)
        {
            // Sorting by count, then by ordinal key, makes the order stable: {a 2, b 5, c 2} gives
            // "b 5, a 2, c 2".
            return string.Join(", ", reasons.OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal)
                .Select(r => string.Format("{0} {1}", r.Key, r.Value)));
        }

        public string CentersText()
        {
            // Each center shows its name and rounded coordinates, plus its biome and tier when a
            // biome is set.
            if (_centers.Count == 0) return "игроков нет";
            return string.Join("; ", _centers.Select(c => c.Name + " (" + N(c.X) + ", " + N(c.Z) +
                (c.Biome != "" ? ", " + c.Biome + TierNote(c.Biome) : "") + ")"));
        }

        private static string TierNote(string biome)
        {
            int tier = CampPlanner.TierOfBiome(biome);
            return tier == 0 ? ", без тира" : ", тир " + tier.ToString(CultureInfo.InvariantCulture);
        }

        public string StagesText()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < _stages.Count; i++)
            {
                CampSiteStage s = _stages[i];
                // A stage after the current one with no checks reads as not reached; the current
                // stage is always listed with its counts.
                if (s.Checks == 0 && i > _stage) { parts.Add(string.Format("шаг {0} «{1}»: не дошёл", i + 1, s.Name)); continue; }
                string extra = (s.Nudges > 0 || s.Retests > 0)
                    ? " (" + string.Join(", ", new[] { s.Nudges > 0 ? string.Format("подтягиваний {0}", s.Nudges) : null, s.Retests > 0 ? string.Format("склонов повторно {0}", s.Retests) : null }.Where(x => x != null)) + ")" : "";
                string reasons = s.Reasons.Count > 0 ? " [" + Reasons(s.Reasons) + "]" : "";
                // Only the stage that produced the site is marked as found.
                string done = State == CampSiteState.Found && StageIndex == i ? " — найдено" : "";
                parts.Add(string.Format("шаг {0} «{1}»: точек {2}/{3}, проверок {4}{5}{6}{7}", i + 1, s.Name, s.Drawn, s.Points, s.Checks, extra, reasons, done));
            }
            return string.Join("; ", parts);
        }

        public string Summary
        {
            get
            {
                switch (State)
                {
                    case CampSiteState.Found:
                        // Retest takes precedence over shift in this note.
                        string how = Retest ? ", склон прежнего шага"
                            : Shift > 0 ? ", подтянута на " + N(Shift) + " м" : "";
                        return "место (" + N(X) + ", " + N(Z) + "), " + Biome + ", тир " +
                            Tier.ToString(CultureInfo.InvariantCulture) + ", перепад " + N1(Relief) + " м, " +
                            string.Format("шаг {0} «{1}», проверка {2} шага{3}; в {4} м от {5}; проверок всего {6}",
                                StageIndex + 1, _stages[StageIndex].Name, CheckInStage, how, N(Distance), Center.Name, Checks);
                    case CampSiteState.Failed:
                        return _centers.Count == 0
                            ? "места нет: нет игроков на поверхности мира"
                            : string.Format("места нет: проверок {0}, ни одна не подошла", Checks);
                    default:
                        // The stage number is clamped to the last stage and shown counting from 1.
                        return string.Format("ищет (шаг {0} из {1}, проверок {2})", Math.Min(_stage, _stages.Count - 1) + 1, _stages.Count, Checks);
                }
            }
        }

        public string Details
        {
            get
            {
                // The radius and relaxed-rule notes appear only when the relief check or the
                // single-biome rule is off.
                return Summary + ". Открытый тир " + _s.OpenTier.ToString(CultureInfo.InvariantCulture) +
                    (_s.ForcedTier > 0 ? ", тир задан " + _s.ForcedTier.ToString(CultureInfo.InvariantCulture) : "") +
                    ((_s.CheckRelief && _s.OneBiome) ? "" :
                        "; круг " + N(_s.Radius) + " м" + (_s.OneBiome ? "" : ", биомы в круге любые") + (_s.CheckRelief ? "" : ", перепад не проверяется")) +
                    "; вокруг: " + CentersText() + "; " + StagesText();
            }
        }

        // Множители перепада для поздних, снисходительных шагов.
        private const float RelaxFactor1 = 1.5f, RelaxFactor2 = 2f;

        /// <summary>
        /// A reference type, so _slopes.Remove removes exactly the instance taken from the list.
        /// </summary>
        private sealed class SlopePoint
        {
            public float X;
            public float Z;
            public float Relief;
            public int Tier;
            public string Biome;
            public int Center;
        }

        /// <summary>
        /// Nudge marks probes that must not spawn more probes; Center is an index into _centers.
        /// </summary>
        private struct CheckTask
        {
            public float X;
            public float Z;
            public int Center;
            public bool Nudge;
            public float Shift;
        }
    }
}
