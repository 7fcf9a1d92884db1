/*
 * Holds the tunable numbers for pirate-ship events and stateless helpers that plan and run one
 * event. PirateNumbers supplies raw values plus floored second-based properties. PiratePlanner
 * builds the crew with the leader on Deck[0] and archers on the next deck points, and may turn
 * some of them into mages. It also checks a spot on water for the hull, splits ore into piles and
 * decides each tick's PirateStep from a PirateEvent's Opened, SinkAt, Warned and ExpiresAt fields.
 * ShouldStart gates a new event, and every time value is in seconds on the caller's clock.
 */
using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    // Все настраиваемые числа пиратского корабля.
    public sealed class PirateNumbers
    {
        /// <summary>
        /// Read by ShouldStart; false stops new ships from starting and sets a reason string.
        /// </summary>
        public bool Enabled = true;

        /// <summary>
        /// Crew clamps this to 0..MaxArchers, which is 7 with the eight deck points, so 10 gives 7
        /// archers and -1 gives none.
        /// </summary>
        public int Archers = 5;
        /// <summary>
        /// Only used when the tier has mages; passed through MagePlanner.Clamp first, then capped
        /// by the number of archers.
        /// </summary>
        public int Mages = 1;                // магов в команде
        public float LeaderMageChance = 0.25f; // шанс, что вождь — маг
        /// <summary>
        /// Level is stars plus one after clamping to 0..MaxStars, so the default 0 gives level 1
        /// archers and LeaderStars 1 gives a level 2 leader.
        /// </summary>
        public int MemberStars;              // звёзды лучников
        public int LeaderStars = 1;          // звёзды вождя

        public int OreMin = 30;
        public int OreMax = 40;
        /// <summary>
        /// Floored at 0.1 minutes, so the shortest retry is 6 s; the default 2 gives 120 s.
        /// </summary>
        public double RouteRetrySeconds => Math.Max(0.1, RouteRetryMinutes) * 60;
        // настройки маршрута; ApproachDepth не глубже MinDepth
        public PirateRouteSettings Route() { return new PirateRouteSettings { Points = RoutePoints, MinDepth = MinDepth, ApproachDepth = Math.Min(ApproachDepth, MinDepth) }; }
        /// <summary>
        /// Also caps ApproachDepth in Route(): the default 3.5 passes unchanged, while an
        /// ApproachDepth of 8 would be cut to 6.
        /// </summary>
        public float MinDepth = 6f;

        // за бортом: дальше / дольше — на дно
        public float OverboardDistance = 15f;
        public float OverboardSeconds = 5f;

        public float IntervalHours = 12f;
        public float FirstDelayMinutes = 30f;

        public float MinDistance = 500f;
        public float MaxDistance = 2000f;
        public float PlayerDistance = 400f;

        public float LifetimeHours = 2f;
        public float ExtendDistance = 100f;
        public float MaxExtendHours = 1f;
        public float SinkMinutes = 10f;

        /// <summary>
        /// Each property floors its input before converting: lifetime at 0.01 h (36 s), interval at
        /// 0.05 h (180 s), extension at 0, sinking at 0.1 min (6 s). The defaults give 7200, 43200,
        /// 3600 and 600 s.
        /// </summary>
        public double LifetimeSeconds => Math.Max(0.01, LifetimeHours) * 3600;
        public double IntervalSeconds => Math.Max(0.05, IntervalHours) * 3600;
        public double MaxExtendSeconds => Math.Max(0, MaxExtendHours) * 3600;
        public double SinkSeconds => Math.Max(0.1, SinkMinutes) * 60;

        public float Speed = 5f;
        public float HoldDistance = 120f;

        public int RoutePoints = 10;
        public float RevealDistance = 300f;
        public float ApproachDepth = 3.5f;
        public float RouteRetryMinutes = 2f; // пауза перед повторным пересчётом курса
    }

    /// <summary>
    /// An offset in the ship's own frame: X runs across the deck and +Z points to the bow, which
    /// ToWorld turns by the ship's yaw.
    /// </summary>
    public sealed class PirateDeckPoint
    {
        public float X; public float Z;
        public PirateDeckPoint(float x, float z) { X = x; Z = z; }
    }

    /// <summary>
    /// One crew place; Level is already stars + 1, and School is set only for mages.
    /// </summary>
    public sealed class PirateCrewSlot
    {
        public bool Leader;
        public RenegadeRole Role;
        public PirateDeckPoint Point;
        public MageSchool School;
        public int Level = 1;
    }

    public static class PiratePlanner
    {
        public const string LabelPrefix = "pirates:";
        public const string ShipPrefab = "VikingShip";
        public const string OreA = "FlametalOreNew";
        public const string OreB = "GoldOre";
        /// <summary>
        /// Star cap, so crew levels fall in 1..3.
        /// </summary>
        public const int MaxStars = 2;
        public const float DeckY = 0.6f;
        public const float DropHeight = 1.5f;
        public const float ShipLift = 0.3f;
        public const float HereDistance = 60f;
        public const float SettleSeconds = 10f;
        public const float HoldRetrySeconds = 3f;
        /// <summary>
        /// Hull half-sizes used both by WaterCheck sampling and, with HullMargin added, by InHull
        /// (4.5 by 12.5 m).
        /// </summary>
        public const float HalfWidth = 3.5f;
        public const float HalfLength = 11.5f;
        public const double EarlyLeakSeconds = 180d;   // первый окрик — за три минуты до потопления
        public const double LastLeakSeconds = 60d;     // последний — за минуту до него
        public const float PutBackSeconds = 2f;        // лезущих внутрь возвращают не сразу: дать выпрыгнуть
        public const float HullMargin = 1f;            // запас к корпусу

        // одна точка палубы — вождю, остальные — лучникам
        public static int MaxArchers { get { return Deck.Length - 1; } }

        /// <summary>
        /// Index 0 is kept for the leader; the order of the rest fixes which points archers fill
        /// first.
        /// </summary>
        public static readonly PirateDeckPoint[] Deck = new[]
        {
            new PirateDeckPoint(  0.0f, -2.2f), // вождь
            new PirateDeckPoint(  1.3f,  6.2f), // нос, правый борт
            new PirateDeckPoint( -1.3f,  6.2f), // нос, левый борт
            new PirateDeckPoint(  1.5f,  1.8f), // миделевой, правый
            new PirateDeckPoint( -1.5f,  1.8f), // миделевой, левый
            new PirateDeckPoint(  1.4f, -4.6f), // кормовой, правый
            new PirateDeckPoint( -1.4f, -4.6f), // кормовой, левый
            new PirateDeckPoint(  0.0f,  8.0f), // у самого штевня
        };

        public static string Label(string id) => LabelPrefix + id;

        /// <summary>
        /// Ordinal prefix test; null is never a pirate label.
        /// </summary>
        public static bool IsLabel(string camp)
        {
            return camp != null && camp.StartsWith(LabelPrefix, StringComparison.Ordinal);
        }

        // Первый слот — вождь, дальше — лучники по точкам палубы.
        public static List<PirateCrewSlot> Crew(PirateNumbers n)
        {
            var crew = new List<PirateCrewSlot>
            {
                new PirateCrewSlot { Leader = true, Role = RenegadeRole.None,
                                     Level = Clamp(n.LeaderStars, 0, MaxStars) + 1, Point = Deck[0] }
            };
            // The clamp keeps Deck[i + 1] inside the array.
            int count = Clamp(n.Archers, 0, MaxArchers);
            for (int i = 0; i < count; i++)
                crew.Add(new PirateCrewSlot { Role = RenegadeRole.Archer,
                                              Level = Clamp(n.MemberStars, 0, MaxStars) + 1, Point = Deck[i + 1] });
            return crew;
        }

        // Команда с магами: часть лучников в случайном порядке становится магами, вождь — маг по шансу.
        // forceMage — всегда минимум один маг и маг-вождь.
        public static List<PirateCrewSlot> Crew(PirateNumbers n, int tier, Random rng, bool forceMage = false)
        {
            var crew = Crew(n);
            // A tier without mages returns the plain crew, so forceMage has no effect there.
            if (!RenegadeStaffs.TierHasMages(tier)) return crew;

            int mages = MagePlanner.Clamp(n.Mages);
            if (forceMage) mages = Math.Max(1, mages);

            var members = new List<PirateCrewSlot>();
            foreach (var slot in crew) if (!slot.Leader && slot.Role == RenegadeRole.Archer) members.Add(slot);
            // Fisher–Yates shuffle, so the archers that become mages are picked at random from
            // rng.
            for (int i = members.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); var t = members[i]; members[i] = members[j]; members[j] = t; }
            // Mage count is limited by the archers present; with no archers only the leader can
            // become a mage.
            var schools = MagePlanner.Schools(Math.Min(mages, members.Count), rng, true);
            for (int i = 0; i < schools.Count; i++) { members[i].Role = RenegadeRole.Mage; members[i].School = schools[i]; }

            var leader = crew[0];
            // With forceMage the roll is skipped by short-circuit, so rng is not advanced by it.
            if (leader.Leader && (forceMage || MagePlanner.Roll(rng, n.LeaderMageChance)))
            {
                leader.Role = RenegadeRole.Mage;
                leader.School = MagePlanner.Attack(rng);
            }
            return crew;
        }

        // Сводка магов команды.
        public static MageRoster Mages(IEnumerable<PirateCrewSlot> crew)
        {
            var roster = new MageRoster();
            // A null crew yields an empty roster.
            foreach (var slot in crew ?? new List<PirateCrewSlot>())
                roster.Add(slot.Leader, slot.Role, slot.School);
            return roster;
        }

        // Имя участника: «вождь-маг (Огонь)» / «лучник» / «маг (Свет)».
        public static string MemberName(bool leader, RenegadeRole role, MageSchool school)
        {
            // A mage with School None is named by the Fire school.
            var mage = role == RenegadeRole.Mage ? ("маг (" + RenegadeStaffs.SchoolName(school == MageSchool.None ? MageSchool.Fire : school) + ")") : "";
            // A non-leader that is neither archer nor mage gets the generic crew-member word.
            return leader ? (mage == "" ? "вождь" : "вождь-" + mage) : (mage != "" ? mage : (role == RenegadeRole.Archer ? "лучник" : "член команды"));
        }

        // корпус по курсу: нос +Z смотрит на yawDegrees
        public static void ToWorld(float cx, float cz, float yawDegrees, float x, float z, out float wx, out float wz)
        {
            // Clockwise yaw: at 90 degrees local (0, 1) lands at (cx + 1, cz) and local (1, 0) at
            // (cx, cz - 1).
            double yaw = yawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(yaw), sin = Math.Sin(yaw);
            wx = (float)(cx + x * cos + z * sin);
            wz = (float)(cz - x * sin + z * cos);
        }

        // Проверка места под корабль: ни одна точка корпуса не на суше, и вода в самой мелкой
        // не мельче minDepth. null — годится.
        public static string WaterCheck(Func<float, float, float> height, float cx, float cz,
            float yawDegrees, float waterLevel, float minDepth)
        {
            float shallowest = float.MinValue;
            // A grid of 3 columns (x = -3.5, 0, 3.5) by 10 rows (z = -11.5 up to 11 in 2.5 steps),
            // 30 samples; the 0.01 slack keeps the far edge despite float steps.
            for (float x = -HalfWidth; x <= HalfWidth + 0.01f; x += HalfWidth)
                for (float z = -HalfLength; z <= HalfLength + 0.01f; z += 2.5f)
                {
                    float wx, wz;
                    ToWorld(cx, cz, yawDegrees, x, z, out wx, out wz);
                    float h = height(wx, wz);
                    // Any sample at or above water level rejects the spot at once.
                    if (h >= waterLevel)
                        return "суша";
                    shallowest = Math.Max(shallowest, h);
                }
            // Depth is taken at the highest seabed sample: water 30 and highest bottom 25 gives 5,
            // which fails the default 6.
            float depth = waterLevel - shallowest;
            return depth < minDepth ? ("мелко (" + depth.ToString("0.#") + " м, нужно " + minDepth.ToString("0.#") + ")") : null;
        }

        // количество руды в вилке min—max включительно
        public static int OreAmount(Random rng, int min, int max)
        {
            // Negatives become 0 and a reversed range is swapped; Next excludes its upper bound,
            // so max + 1 makes 30..40 give one of 11 values.
            min = Math.Max(0, min);
            max = Math.Max(0, max);
            if (max < min) { int t = min; min = max; max = t; }
            return rng.Next(min, max + 1);
        }

        // разбивка количества на стопки не больше stack
        public static List<int> Piles(int amount, int stack)
        {
            var piles = new List<int>();
            // Stack sizes below 1 count as 1; 35 with stack 20 gives [20, 15], and amount 0 or
            // less gives an empty list.
            stack = Math.Max(1, stack);
            for (int left = amount; left > 0; left -= stack)
                piles.Add(Math.Min(left, stack));
            return piles;
        }

        public static PirateStep Step(PirateEvent e, int alive, bool shipAlive)
        {
            // Runs Step at time 0 with no players near, not stuck and no extension.
            return Step(e, 0, alive, shipAlive, false, false, 0);
        }

        public static PirateStep Step(PirateEvent e, double now, int alive, bool shipAlive,
                                      bool playersNear, bool stuck, double maxExtend)
        {
            // корабля не стало
            if (!shipAlive)
                return e.Opened ? PirateStep.ShipGone : PirateStep.Sunk;

            // команды не осталось: перебили — трюм открывается, иначе корабль брошен
            if (!e.Opened && alive == 0 && e.Crew > 0)
                return e.Killed <= 0 ? PirateStep.Abandon : PirateStep.Open;

            if (e.Opened)
            {
                if (e.SinkAt <= 0)     return PirateStep.Keep; // вскрыт, но время потопления ещё не назначено
                if (now >= e.SinkAt)   return PirateStep.Sink;
                return LeakBit(e, now) == 0 ? PirateStep.Keep : PirateStep.Leak;   // окрик, если он ещё не прозвучал
            }

            // застрял, и игроков рядом нет — уходит
            if (stuck && !playersNear)
                return PirateStep.Leave;

            if (e.ExpiresAt <= 0 || now < e.ExpiresAt)
                return PirateStep.Keep;

            // With ExpiresAt 1000 and maxExtend 3600, players nearby at 2000 give Extend, at 4600
            // Leave; no players gives Leave at once.
            return !playersNear || now >= e.ExpiresAt + Math.Max(0, maxExtend) ? PirateStep.Leave : PirateStep.Extend;
        }

        // 2 — последний окрик, 1 — первый, 0 — окрика нет
        public static int LeakBit(PirateEvent e, double now)
        {
            // Warned is a bit set: 1 marks the first warning sent, 2 the last.
            if (!e.Opened || e.SinkAt <= 0 || now >= e.SinkAt)
                return 0;
            double left = e.SinkAt - now;

            // Within the last 60 s the last warning is due even if the first was never sent.
            if (left <= LastLeakSeconds)
                return (e.Warned & 2) != 0 ? 0 : 2;

            // With SinkAt 600 and now 450 (150 s left), this gives 1 only if no warning bit is set
            // yet.
            return left <= EarlyLeakSeconds && (e.Warned & 3) == 0 ? 1 : 0;
        }

        // осталось минут, округлённо вверх; не меньше 1
        public static int MinutesLeft(double seconds)
        {
            // Divides by 60 s per minute; the tiny offset keeps exact multiples from rounding up,
            // so 60 s gives 1, 61 s gives 2 and 0 still gives 1.
            return Math.Max(1, (int)Math.Ceiling(Math.Max(0, seconds) / LastLeakSeconds - 1e-9));
        }

        // нет срока или срок дальше одного интервала — следующий старт сейчас
        public static double InitialNext(double nextAt, double now, PirateNumbers n)
        {
            // With a 43200 s interval and now 1000, any nextAt above 44260 is reset to now, as is
            // 0.
            return nextAt <= 0 || nextAt > now + n.IntervalSeconds + LastLeakSeconds ? now : nextAt;
        }

        public static bool ShouldStart(double now, PirateState state, PirateNumbers n, bool modEnabled,
                                       double serverStartedAt, int playersOnSurface, out string reason)
        {
            // Each refusal sets reason; reason stays null only when true is returned.
            reason = null;
            if (!modEnabled)
            {
                reason = "отступники выключены (General.Enabled = false)";
                return false;
            }
            if (!n.Enabled)
            {
                reason = "расписание выключено (Pirates.Enabled = false)";
                return false;
            }
            if (state.Event != null)
            {
                reason = "корабль уже в море";
                return false;
            }
            // первый старт — не раньше FirstDelayMinutes после запуска сервера
            if (now < Math.Max(state.NextAt, serverStartedAt + Math.Max(0f, n.FirstDelayMinutes) * 60d))
            {
                reason = "следующий через " + CampPlanner.Minutes(Math.Max(state.NextAt, serverStartedAt + Math.Max(0f, n.FirstDelayMinutes) * 60d) - now);
                return false;
            }
            if (playersOnSurface <= 0)
            {
                reason = "ждёт игрока на поверхности мира";
                return false;
            }
            return true;
        }

        // Что делать с участником команды не на палубе: за бортом дольше предела — на дно,
        // залез в корпус — вернуть на место.
        public static PirateDeckAction DeckAction(bool onShip, bool swimming, bool inHull,
                                                  float distanceXZ, float offSeconds,
                                                  float swimSeconds, float maxDistance, float maxSwimSeconds)
        {
            // Checks run in order: on deck, swimming, too far, then inside the hull box.
            if (onShip)
                return PirateDeckAction.None;
            if (swimming)
                return swimSeconds >= maxSwimSeconds ? PirateDeckAction.Overboard : PirateDeckAction.None;
            // A member far off but not swimming is timed by offSeconds against the same swim
            // limit.
            if (distanceXZ > maxDistance)
                return offSeconds >= maxSwimSeconds ? PirateDeckAction.Overboard : PirateDeckAction.None;
            // PutBack needs at least 2 s off deck so a member can jump out first.
            return inHull && offSeconds >= PutBackSeconds ? PirateDeckAction.PutBack : PirateDeckAction.None;
        }

        // Корпус с запасом — только для возврата.
        public static bool InHull(float localX, float localZ)
        {
            return Math.Abs(localX) <= HalfWidth + HullMargin && Math.Abs(localZ) <= HalfLength + HullMargin;
        }

        private static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }
    }
}
