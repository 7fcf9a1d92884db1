/*
 * Runs one siege-tower event per world on the server. It loads and saves its state file, picks a
 * site by admin command or by schedule, waits for world zones to generate, then places the tower
 * with an optional wall, archer sentries, a garrison on the tower's spawner points and a locked
 * reward chest. Tick is the per-frame entry point: its first call reads the state file, and later
 * calls advance a pending placement, a time-sliced site search and the once-per-second lifetime,
 * ping, busy-zone and schedule checks. A search hands a found site to Begin, which either places
 * the tower at once through Place and Put or stores a Pending until the zones exist. Deaths
 * reported to OnDestroyed and the periodic WatchLeader unlock the chest, TickLife decides when the
 * tower leaves, and Remove tears it down for both expiry and the stop command. The fields _state,
 * _job and _pending are the shared state: at most one of a search or a pending placement exists,
 * and neither is started while a tower stands.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    // Башня отступников: локация со стеной, часовыми на боевом ходу, гарнизоном и сундуком с наградами.
    // Одна на мир; ставится командой или по расписанию и уходит по правилам срока и сундука.
    internal sealed class TowerHost : ITowerHost
    {
        /// <summary>
        /// Shared instance that holds all runtime state of the tower event for this server.
        /// </summary>
        internal static readonly TowerHost Instance = new TowerHost();
        /// <summary>
        /// Becomes true once the first server Tick has set _state, either from the file or as an
        /// empty fallback after a read error. Status, Start, Check and Stop read _state directly,
        /// so callers should wait for Ready.
        /// </summary>
        internal static bool Ready { get { return Instance._state != null; } }

        // Пределы времени работы, чтобы кадр не подвисал.
        private const double PlaceBudgetSeconds = 2.0;       // предел времени на повторные попытки постановки
        private const float MinAdminDistance = 15f;          // круг зоны башни + запас до администратора
        private const float AheadWall = 64f;                 // шаг между центрами зон
        private const float AheadNoWall = 32f;
        /// <summary>
        /// Step count passed to TowerPlanner.Ahead, together with AheadWall or AheadNoWall, when a
        /// start command gives no coordinates.
        /// </summary>
        private const int AheadSteps = 3;
        private const float WallClear = 3f;                  // место для стены без выравнивания рельефа
        private const double SearchFrameMs = 4.0;            // время поиска за кадр
        private const int RoughPoints = 16;                  // точек на кругу стены в грубом учёте
        private const float GenerateTimeout = 60f;           // ждать генерацию зон
        private const float MaxTerrainShift = 8f;            // на сколько игра позволяет сдвинуть землю

        private const int Tier = 8;                          // тир отступников башни
        /// <summary>
        /// Added to the chosen point's Y in PutChest, so the chest stands 5 cm above that point.
        /// </summary>
        private const float ChestSink = 0.05f;
        private const string ChestPrefab = "piece_chest";
        private const string PingTitle = "Осада башни";
        /// <summary>
        /// ZDO keys this code reads or writes: CampKey holds a creature's camp label, PostKey a
        /// post position, PostLooseKey is set to 1 on garrison posts, LeaderKey is 1 on the leader,
        /// LockedKey is positive on a locked chest, and TowerKey carries the tower id on tagged
        /// objects.
        /// </summary>
        private const string CampKey = "elralix.Renegades.camp";
        private const string PostKey = "elralix.Renegades.post";
        private const string PostLooseKey = "elralix.Renegades.postLoose";
        private const string LeaderKey = "elralix.Renegades.leader";
        private const string LockedKey = "elralix.Renegades.locked";
        private const string TowerKey = "elralix.Renegades.tower";
        /// <summary>
        /// Usage text appended to replies when a command start cannot choose a zone.
        /// </summary>
        private const string Usage = "tower start [nowall] [x z] | tower start find [nowall] [радиус 200–10000] [x z] — x и z: два числа подряд в пределах ±20000 (центр зоны этой точки / середина поиска)";

        /// <summary>
        /// Null until the first Tick and only ever assigned inside Tick, so Ready stays true after
        /// that.
        /// </summary>
        private TowerState _state;
        /// <summary>
        /// The running site search; _pending is a placement that waits for zone generation. Start
        /// and TickSchedule refuse to create either one while the other exists, and Work clears
        /// _job before handing a site to Begin.
        /// </summary>
        private SearchJob _job;
        private Pending _pending;
        /// <summary>
        /// Full path of the state file. It stays null if reading failed before the path was built,
        /// which is why Unread and the load error message have fallbacks.
        /// </summary>
        private string _path;
        /// <summary>
        /// Set when the state file could not be read. From then on Start returns the Unread text
        /// and TickSchedule does nothing, so the empty fallback state is not used to start towers.
        /// </summary>
        private bool _unread;
        /// <summary>
        /// Single random source for seeds, placement variants, loot, garrison roles and schedule
        /// offsets.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        // Часовые — группа кампа с меткой башни.
        private List<ZDOID> _sentryIds;
        /// <summary>
        /// The tower id that _sentryIds belongs to; a different tower id or a null list makes
        /// Sentries re-query the camp by its label.
        /// </summary>
        private string _sentryIdsOf = "";
        /// <summary>
        /// Sentry deaths in this session, used only in log lines.
        /// </summary>
        private int _sentriesKilled;
        /// <summary>
        /// Set after the first exception in OnDestroyed, so that error is logged only once.
        /// </summary>
        private bool _destroyedFailed;
        // Гарнизон — вторая группа кампа: обычные отступники и вожак, на спавнерах ярусов.
        private const float GarrisonLift = 0.25f;            // низ кампа чуть выше точки, чтобы не воткнуться в пол
        private const float LeaderWatchSeconds = 10f;        // проверка жив ли вожак среди гарнизона
        /// <summary>
        /// When WatchLeader last ran, in Time.realtimeSinceStartup seconds; _leaderWatchFailed
        /// makes its error log fire only once.
        /// </summary>
        private float _leaderWatched;
        private bool _leaderWatchFailed;
        /// <summary>
        /// Cached ids of garrison members, valid for the tower in _garrisonIdsOf; null means
        /// re-read from RenegadeHost on the next Garrison call.
        /// </summary>
        private List<ZDOID> _garrisonIds;
        private string _garrisonIdsOf = "";
        private int _garrisonKilled;
        private const float PortalSweepSeconds = 5f;         // круг запрета порталов у башни обходим не реже
        /// <summary>
        /// When SweepPortals last ran; _portalSweepFailed switches sweeping off for the rest of the
        /// session after one exception.
        /// </summary>
        private float _portalsSwept;
        private bool _portalSweepFailed;
        private float _portalBan = -1f;                      // круг запрета порталов сейчас, метры; -1 не считан
        /// <summary>
        /// The tower id that the cached _portalBan was read for.
        /// </summary>
        private string _portalBanOf = "";
        /// <summary>
        /// Interval of TickSecond; LifeSeconds is the longer interval between TickLife runs.
        /// </summary>
        private const float SecondTick = 1f;
        private const float LifeSeconds = 10f;
        private const float NearDistance = 100f;     // игроки ближе — на месте, что бы расписание ни решило
        private const float WarnDistance = 300f;     // предупреждение об истечении срока
        private const double AwaySeconds = 120d;     // игроки ушли, но бой только что шёл — дыхание перевести
        private const double ExpiryWarnSeconds = 600d;
        private const double LastWarnSeconds = 60d;
        private const float TempleKeepOff = 300f;    // стартовый алтарь: башня не ближе
        private const float AliveSeconds = 30f;      // перепись живых гарнизона раз в это время, не каждую секунду
        /// <summary>
        /// Lower bound of the radius whose zones BusyZones reports around the tower.
        /// </summary>
        private const float BusyRadius = 40f;
        /// <summary>
        /// Next Time.realtimeSinceStartup at which TickSecond runs.
        /// </summary>
        private float _nextSecond;
        private float _nextLife;                // приборка башни — реже
        private float _nextPing;                // пинг объекта — реже
        private double _lastNear;               // секунды RealNow, когда игрок был рядом
        private double _lastFight;              // секунды RealNow, когда погиб часовой или боец гарнизона
        private string _warnedOf = "";          // по этой башне предупреждение об истечении срока уже ушло
        private string _waitLoggedOf = "";      // и приборка ждёт игрока подряд — записано в журнал раз
        private string _lastWarnedOf = "";      // и предупреждение «через минуту» ушло — однажды за событие
        private string _busyProblem;            // почему зоны башни пока без защиты от перерисовки
        private float _pingAliveAt = float.MinValue; // перепись живых гарнизона для пинга: когда считалась
        private string _pingAliveOf = "";
        /// <summary>
        /// Consecutive TickLife checks that found no chest; two in a row count the chest as
        /// emptied.
        /// </summary>
        private int _chestMissing;              // проверок подряд, когда сундук башни не найден
        /// <summary>
        /// Garrison count last shown in the ping text. It is recounted at most every AliveSeconds,
        /// or sooner after OnDestroyed resets _pingAliveAt.
        /// </summary>
        private int _pingAlive;
        /// <summary>
        /// Keys of the form "task|exception type|message" for errors Guarded has already logged.
        /// </summary>
        private readonly HashSet<string> _tickLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Cached trial zones read from the trial slots file; TrialX[i] and TrialY[i] form one
        /// zone. The MinValue start makes the first TrialNear call read the file.
        /// </summary>
        private static float _trialsRead = float.MinValue;
        private static readonly List<int> TrialX = new List<int>();
        private static readonly List<int> TrialY = new List<int>();

        /// <summary>
        /// Reply and status warning used while TowerWorld.Broken is set.
        /// </summary>
        private const string BrokenText = "постановка локации в этой сессии завершилась ошибкой (см. журнал): до перезапуска сервера tower start запрещён";

        // Вызывается сервером каждый кадр.
        internal void Tick()
        {
            // Only the server runs the event; clients, and frames before the networking singletons
            // exist, return here.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            if (ZDOMan.instance == null || ZNetScene.instance == null) { return; }

            // Normal path once state is loaded: the pending placement first, then the leader watch
            // every 10 s and the portal sweep every 5 s, one search slice, and the once-per-second
            // work. Each timestamp is taken before its call, so a slow or failing call still waits
            // a full interval.
            if (_state != null)
            {
                TickPending();
                if (Time.realtimeSinceStartup - _leaderWatched >= LeaderWatchSeconds)
                {
                    _leaderWatched = Time.realtimeSinceStartup;
                    WatchLeader();
                }
                if (Time.realtimeSinceStartup - _portalsSwept >= PortalSweepSeconds)
                {
                    _portalsSwept = Time.realtimeSinceStartup;
                    SweepPortals();
                }
                Work();
                if (Time.realtimeSinceStartup >= _nextSecond)
                {
                    _nextSecond = Time.realtimeSinceStartup + SecondTick;
                    TickSecond();
                }
                return;
            }

            // First call only: reads the state file named after the world from the config folder.
            // On any failure it keeps an empty state, sets _unread and returns before
            // InitSchedule, so for this session the schedule is left at its defaults and
            // TickSchedule stays idle.
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
                Directory.CreateDirectory(dir);
                _path = Path.Combine(dir, CampWorld.WorldFileName() + ".tower");
                _state = TowerState.Parse(File.Exists(_path) ? File.ReadAllText(_path) : "");
            }
            catch (Exception e)
            {
                _state = new TowerState();
                _unread = true;
                Plugin.Log.LogError("Отступники: состояние башни не прочитано (" + (_path ?? "путь не получен")
                                    + "), tower start запрещён до перезапуска: " + e);
                return;
            }
            try
            {
                TowerEvent tower = _state.Tower;
                if (tower != null)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "Отступники: башня {0} из файла — у ({1:0}, {2:0}), ярусов ~{3}, {4}.",
                        tower.Id, tower.X, tower.Z, tower.Floors, Objects(tower)));
                }
                // Runs one leader check right away, so a leader or chest state that changed while
                // nobody was watching is caught at load instead of 10 s later.
                _leaderWatched = Time.realtimeSinceStartup;
                WatchLeader();
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: башня из файла — объекты не сосчитаны: " + e); }
            InitSchedule();
        }

        // Время следующей башни по расписанию: из файла, но не дальше интервала от этого запуска.
        private void InitSchedule()
        {
            // Only a changed next time is written back; when the value stays, saved remains true
            // and the log line carries no file warning.
            try
            {
                double now = RealNow();
                // Starting _lastNear here means TickLife treats the tower as busy for AwaySeconds
                // after load, so a tower due for removal is not torn down in the first moments
                // after a restart.
                _lastNear = now;                  // отсчёт с загрузки мира
                TowerTimes times = TowerConfig.Times();
                double had = _state.NextAt;
                double next = TowerSchedule.InitialNext(times, had, now);
                bool saved = true;
                if (next != had)
                {
                    _state.NextAt = next;
                    saved = Save();
                }
                Plugin.Log.LogInfo("Отступники: башня — расписание "
                    + (times.Enabled ? "включено" : "выключено") + ": "
                    + (now < next ? "следующая не раньше чем через " + CampPlanner.Minutes(next - now)
                                  : "время следующей пришло, ждёт условий")
                    + (had <= 0d ? " (времени в файле не было: целый интервал от этого запуска)"
                       : next != had ? " (время в файле было дальше интервала: взят интервал от этого запуска)"
                       : " (время из файла)")
                    + (saved ? "" : "; ВНИМАНИЕ: время не записано в файл")
                    + string.Format(
                        "; интервал {0:0.##} ч, срок башни {1:0.##} ч, ",
                        TowerConfig.IntervalHours.Value, TowerConfig.DurationHours.Value)
                    + "ключ мира: " + ((TowerConfig.RequireKey.Value ?? "").Trim() == ""
                                        ? "не требуется" : TowerConfig.RequireKey.Value.Trim()) + ".");
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: башня — расписание после загрузки: " + e); }
        }

        /// <summary>
        /// Reply used by Start and appended to Status when the state file could not be read.
        /// </summary>
        private string Unread
        {
            get { return "состояние башни не прочитано, см. журнал; исправьте или удалите файл " + (_path ?? "<мир>.tower") + " и перезапустите сервер"; }
        }

        /// <summary>
        /// Writes the whole state to "&lt;path&gt;.tmp" first and replaces the real file only after
        /// that write succeeded, so an error while writing leaves the previous file as it was. Any
        /// error is logged and reported as false rather than thrown; each caller decides whether to
        /// go on.
        /// </summary>
        private bool Save()
        {
            try
            {
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, _state.Serialize());
                if (File.Exists(_path)) { File.Delete(_path); }
                File.Move(tmp, _path);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: состояние башни не записано: " + e);
                return false;
            }
        }
        /// <summary>
        /// Builds the status reply. The tower line (or "no tower") and its lifetime come first.
        /// Below them come the pending placement line, the running search line, the schedule line
        /// and the configuration dump, with the warnings about an unread file or a broken placement
        /// appended last.
        /// </summary>
        public string Status()
        {
            string conf =
                "Tower.Enabled = " + TowerConfig.Enabled.Value
                + ", MinFloors = " + TowerConfig.MinFloors.Value + ", "
                + "Retries = " + TowerConfig.Retries.Value + ", ClearRadius = " + TowerConfig.ClearRadius.Value.ToString("0.#") + ", "
                + "WallRadius = " + TowerConfig.WallRadius.Value.ToString("0.#")
                + ", WallHeight = " + TowerConfig.WallHeight.Value.ToString("0.#") + ", "
                + "Margin = " + TowerConfig.Margin.Value.ToString("0.#") + ", "
                + "Skirt = " + TowerConfig.Skirt.Value.ToString("0.#") + ", "
                + "RingRelief = " + TowerConfig.RingRelief.Value.ToString("0.#") + ", "
                + "Biomes = " + TowerConfig.Biomes.Value + ", "
                + "LevelGround = " + TowerConfig.LevelGround.Value + ", MaxWallRelief = " + TowerConfig.MaxWallRelief.Value.ToString("0.#") + ", "
                + "Sentries = " + TowerConfig.Sentries.Value + ", "
                + "SentryStars = " + TowerConfig.SentryStars.Value + ", "
                + "SentryOutwards = " + TowerConfig.SentryOutwards.Value.ToString("0.##") + ", "
                + "Garrison = " + TowerConfig.Garrison.Value + ", PerFloor = " + TowerConfig.PerFloor.Value + ", "
                + "LeaderStars = " + TowerConfig.LeaderStars.Value + ", "
                + "MemberStars = " + TowerConfig.MemberStars.Value + ", "
                + "MeleeOnPosts = " + TowerConfig.MeleeOnPosts.Value + ", "
                + "Chest = " + TowerConfig.Chest.Value + ", "
                + "RewardCount = " + TowerConfig.RewardCount.Value + ", "
                + "ChestOpens = " + TowerConfig.ChestOpens.Value + ", "
                + "PortalBan = " + TowerConfig.PortalBan.Value + ", "
                + "PortalBanMargin = " + TowerConfig.PortalBanMargin.Value.ToString("0.#") + ", "
                + "Schedule = " + TowerConfig.Schedule.Value + ", "
                + "IntervalHours = " + TowerConfig.IntervalHours.Value.ToString("0.##") + ", "
                + "DurationHours = " + TowerConfig.DurationHours.Value.ToString("0.##") + ", "
                + "AfterOpenMinutes = " + TowerConfig.AfterOpenMinutes.Value.ToString("0.#") + ", "
                + "AfterEmptyMinutes = " + TowerConfig.AfterEmptyMinutes.Value.ToString("0.#") + ", "
                + "WaitPlayersMinutes = " + TowerConfig.WaitPlayersMinutes.Value.ToString("0.#") + ", "
                + "RequireKey = " + TowerConfig.RequireKey.Value + ", "
                + "SearchRadius = " + TowerConfig.SearchRadius.Value.ToString("0") + ", "
                + "MinPlayerDistance = " + TowerConfig.MinPlayerDistance.Value.ToString("0") + ", "
                + "EventDistance = " + TowerConfig.EventDistance.Value.ToString("0") + ", "
                + "BaseDistance = " + TowerConfig.BaseDistance.Value.ToString("0") + ", "
                + "PingSeconds = " + TowerConfig.PingSeconds.Value.ToString("0.#");
            double now = RealNow();
            string plan = ScheduleText(now) + "\n" + conf;
            // Both progress lines are prepended, so the pending line ends up above the search
            // line, and both sit above the schedule text.
            if (_job != null) { plan = "идёт поиск площадки" + (_job.Scheduled ? " (по расписанию)" : "") + " " + Progress(_job) + "\n" + plan; }
            if (_pending != null) { plan = "башня ставится: " + Waiting(_pending) + "\n" + plan; }
            if (_unread) { plan += "\nВНИМАНИЕ: " + Unread; }
            if (TowerWorld.Broken) { plan += "\nВНИМАНИЕ: " + BrokenText; }

            TowerEvent t = _state.Tower;
            if (t == null) { return "башни нет\n" + plan; }
            return "башня " + t.Id + ": у (" + t.X.ToString("0") + ", " + t.Y.ToString("0.#") + ", " + t.Z.ToString("0") + "), "
                + "ярусов ~" + t.Floors + ", зерно " + t.Seed + ", " + Objects(t) + "\n"
                + LifeText(t, now) + "\n" + plan;
        }

        /// <summary>
        /// Picks the first matching state in a fixed order: disabled, stopped by read or placement
        /// errors, search or placement running, tower standing, waiting for the time, waiting for
        /// the world key, waiting for a surface player, and otherwise ready. A missing ZoneSystem
        /// counts as the key condition being met.
        /// </summary>
        private string ScheduleText(double now)
        {
            TowerTimes t = TowerConfig.Times();
            string key = (TowerConfig.RequireKey.Value ?? "").Trim();
            bool keyOk = ZoneSystem.instance == null || TowerSchedule.KeyOk(key, ZoneSystem.instance.GetGlobalKeys());
            string gate = key == "" ? "ключ мира не требуется" : "условие ключа мира " + key + " " + (keyOk ? "выполнено" : "НЕ выполнено");
            string next = now < _state.NextAt ? "через " + CampPlanner.Minutes(_state.NextAt - now) : "время пришло";
            string state;
            // Names the first false switch among General.Enabled and Tower.Enabled; if both are
            // true, the reason shown is Tower.Schedule.
            if (!t.Enabled) { state = "выключено (" + (!Plugin.Enabled.Value ? "General.Enabled" : !TowerConfig.Enabled.Value ? "Tower.Enabled" : "Tower.Schedule") + " = false); по записи следующая башня — " + next; }
            else if (_unread || TowerWorld.Broken) { state = "остановлено до перезапуска сервера (см. ВНИМАНИЕ ниже); по записи следующая башня — " + next; }
            else if (_job != null || _pending != null) { state = ((_job != null ? _job.Scheduled : _pending.Scheduled) ? "башня по расписанию ищет площадку или ставится" : "ждёт: идёт постановка по команде; следующая башня — " + next); }
            else if (_state.Tower != null) { state = "ждёт, пока стоит башня " + _state.Tower.Id + "; следующая башня — " + next; }
            else if (now < _state.NextAt) { state = "следующая башня " + next; }
            else if (!keyOk) { state = "время пришло, ждёт ключа мира"; }
            else if (SurfacePlayers(CampWorld.Players()).Count == 0) { state = "время пришло, ждёт игрока на поверхности мира"; }
            else { state = "время пришло: поиск площадки начнётся при ближайшей проверке"; }
            return "расписание: " + state + "; " + gate
                + (_state.LastStart > 0d ? "; прошлая башня по расписанию поставлена " + CampPlanner.Minutes(now - _state.LastStart) + " назад" : "");
        }

        /// <summary>
        /// Text for a TowerEnd value. Any value other than the three named ones, None included,
        /// gets the "reason no longer holds" text; LifeText shows that text when EndedAt is set but
        /// End now returns None.
        /// </summary>
        private static string EndName(TowerEnd end)
        {
            switch (end)
            {
                case TowerEnd.Emptied: return "сундук открыт и пуст";
                case TowerEnd.Opened: return "сундук открыт, время после открытия вышло";
                case TowerEnd.Expired: return "срок истёк";
                default: return "причины больше нет";
            }
        }

        // Почему и когда уйдёт башня — для status.
        private static string LifeText(TowerEvent t, double now)
        {
            // Branches go from the most advanced stage to the least: removal already decided,
            // chest emptied, chest open, chest still locked.
            TowerTimes times = TowerConfig.Times();
            string since = (t.Scheduled ? "поставлена по расписанию" : "поставлена командой")
                + " " + CampPlanner.Minutes(now - t.StartedAt) + " назад";
            if (t.EndedAt > 0d)
            {
                TowerEnd why = TowerSchedule.End(times, t, now);
                // The removal deadline is EndedAt plus WaitPlayersSeconds. For example, a decision
                // at 1000 s with a 600 s wait gives 1600 s, so at now = 1250 the text shows 350 s
                // left.
                double left = t.EndedAt + times.WaitPlayersSeconds - now;
                return since + "; решено убрать " + CampPlanner.Minutes(now - t.EndedAt) + " назад ("
                    + EndName(why) + "): уйдёт, когда рядом "
                    + "(" + NearDistance.ToString("0") + " м) не станет игроков, но не позже чем через "
                    + CampPlanner.Minutes(left);
            }
            if (t.EmptiedAt > 0d)
                return since + "; сундук открыт и пуст " + CampPlanner.Minutes(now - t.EmptiedAt)
                    + ": башня уйдёт через " + CampPlanner.Minutes(t.EmptiedAt + times.AfterEmptySeconds - now);
            if (t.ChestOpen)
            {
                // Время открытия записывает TickLife при ближайшей проверке.
                if (!(t.OpenedAt > 0d)) { return since + "; сундук открыт, время открытия будет записано при ближайшей проверке"; }
                return since + "; сундук открыт " + CampPlanner.Minutes(now - t.OpenedAt)
                    + " назад: башня уйдёт через " + CampPlanner.Minutes(t.OpenedAt + times.AfterOpenSeconds - now)
                    + " (или через " + CampPlanner.Minutes(times.AfterEmptySeconds) + " после того, как сундук опустеет)";
            }
            return since + "; сундук заперт: срок башни истечёт через "
                + CampPlanner.Minutes(t.StartedAt + times.DurationSeconds - now);
        }

        // Сколько из положенного на месте — для status.
        private string Objects(TowerEvent t)
        {
            // Counts tagged objects and wall blocks found near the centre by tower id, to compare
            // with the counts recorded at placement.
            int found, walls;
            TowerWorld.Count(Centre(t), t.Id, out found, out walls);
            string text = "объектов башни найдено " + found + ", было " + t.Count;
            if (t.WallRadius > 0f) { text += "; стена радиусом " + t.WallRadius.ToString("0.#") + " м: блоков найдено " + walls + ", было " + t.WallCount; }
            if (t.Terrain.Count > 0)
            {
                text += "; рельеф изменён в зонах: " + t.Terrain.Count;
            }
            else if (t.WallRadius > 0f)
            {
                // Рельеф не выравнивался: высоты стены по естественному грунту.
                text += "; земля не выравнивалась: " + Heights(
                    TowerWallPlan.BuildOnGround(t.WallRadius, TowerConfig.WallHeight.Value, TowerWorld.WallBlock,
                        TowerWorld.WallGround(Centre(t), t.WallRadius)));
            }
            // WalkY stays 0 when no wall was built, so the wall walk height is shown only for
            // walled towers.
            if (t.WalkY != 0f)
            {
                text += "; боевой ход на высоте " + t.WalkY.ToString("0.##") + " (" + (t.WalkY - t.Y).ToString("0.#") + " м от основания башни)";
            }
            if (t.Sentries > 0) { text += "; часовых живых " + Sentries(t).Count + " из " + t.Sentries; }
            if (t.Garrison > 0)
            {
                text += "; гарнизон живых " + Garrison(t).Count + " из " + t.Garrison
                    + ", вожак " + (t.LeaderDown ? "убит" : "жив");
            }
            else if (t.LeaderDown)
            {
                text += "; гарнизона нет (вожак не поставлен)";
            }
            if (t.WallRadius > 0f)
            {
                float ban = PortalBan(t);
                text += ban > 0f
                    ? "; порталы запрещены в " + ban.ToString("0.#") + " м от центра" + (TowerConfig.PortalBan.Value ? "" : " (Tower.PortalBan = false: сервер не убирает)")
                    : "; запрета порталов нет";
            }
            if (t.Loot.Count > 0)
            {
                ZDO chest = TowerWorld.FindChest(Centre(t), t.Id);
                int left = chest != null ? TowerWorld.ChestItems(chest) : 0;
                bool locked = chest != null && chest.GetInt(LockedKey, 0) > 0;
                // The condition text depends on the ChestOpens mode: either the leader's death or
                // the number of fighters still alive.
                string open = TowerChest.ByLeader(TowerConfig.ChestOpens.Value)
                    ? "до гибели вожака" : "осталось бойцов " + Garrison(t).Count;
                text += "; сундук: " + (chest == null ? "не найден" : locked ? "заперт (" + open + ")" : "открыт")
                    + (t.ChestOpen != !locked ? " (по записи " + (t.ChestOpen ? "открыт" : "заперт") + ")" : "")
                    + ", наград положено " + t.Loot.Count + " (" + string.Join(", ", t.Loot) + ")"
                    + (chest == null ? "" : left < 0 ? ", содержимое не прочитано" : ", осталось предметов " + left);
            }
            return text;
        }

        // Круг запрета порталов, прочитанный с объектов башни; запоминается по id башни.
        private float PortalBan(TowerEvent t)
        {
            // The value is cached per tower id. Caching happens only after tagged objects were
            // found, so while none are found the value is read again on every call instead of
            // being stuck at 0.
            if (_portalBan < 0f || _portalBanOf != t.Id)
            {
                // Без меток башни нечего защищать.
                if (TowerWorld.Tagged(Centre(t), t.Id).Count == 0) { return 0f; }
                _portalBan = t.WallRadius > 0f ? TowerWorld.PortalBan(Centre(t), t.Id) : 0f;
                _portalBanOf = t.Id;
            }
            return _portalBan;
        }

        // Порталы игроков в круге запрета убираются, материалы не возвращаются.
        private void SweepPortals()
        {
            // After one exception, sweeping stays off until restart.
            if (_portalSweepFailed) { return; }
            try
            {
                TowerEvent tower = _state == null ? null : _state.Tower;
                if (tower == null || !TowerConfig.PortalBan.Value) { return; }
                float ban = PortalBan(tower);
                // A ban radius of 0, whether nothing was read or the tower has no wall, means
                // there is nothing to sweep.
                if (ban <= 0f) { return; }
                List<ZDO> portals = TowerWorld.PlayerPortals(Centre(tower), ban);
                if (portals.Count == 0) { return; }
                List<CampWorld.PlayerInfo> all = CampWorld.Players();
                foreach (ZDO portal in portals)
                {
                    // The creator id is matched against online players only to message them; the
                    // portal is destroyed whether or not its owner is online.
                    long creator = portal.GetLong(ZDOVars.s_creator, 0L);
                    Vector3 at = portal.GetPosition();
                    CampWorld.PlayerInfo owner = all.FirstOrDefault(p => p.PlayerId == creator);
                    CampWorld.Destroy(portal);
                    Plugin.Log.LogInfo("Отступники: башня " + tower.Id + " — портал игрока убран из круга запрета (" + ban.ToString("0.#") + " м): у ("
                                       + at.x.ToString("0.#") + ", " + at.y.ToString("0.#") + ", " + at.z.ToString("0.#") + "), "
                                       + Utils.DistanceXZ(at, Centre(tower)).ToString("0.#") + " м от центра, создатель " + creator
                                       + (owner.Peer != null ? " (" + owner.Name + ", в игре — сообщение отправлено)" : " (не в игре)")
                                       + "; материалы не возвращены.");
                    if (owner.Peer != null) { CampWorld.Message(owner.Peer, "Здесь нельзя ставить портал: идёт осада башни."); }
                }
            }
            catch (Exception e)
            {
                _portalSweepFailed = true;
                Plugin.Log.LogError("Отступники: башня — уборка порталов из круга запрета (выключена до перезапуска): " + e);
            }
        }

        // Сундук с наградами: место штатного сундука нижнего яруса, иначе место спавнера нижнего яруса.
        private string PutChest(Vector3 center, TowerEvent tower, List<TowerPoint> spawners, List<TowerPoint> chests)
        {
            // Builds the reward chest. Every failure (empty pool, no item prefabs, failed
            // creation, exception) returns a text instead of throwing and leaves tower.Loot empty,
            // which the rest of the code reads as "no chest".
            string id = tower.Id;
            try
            {
                // RewardPoolTier gets a function that gives each tier's pool size and may return
                // another tier when this one's pool is empty; that fallback is logged.
                int reward = CampPlanner.RewardPoolTier(Tier,
                    t => CampPlanner.Pool(CampConfig.RewardPool[t].Value).Length);
                if (reward != Tier)
                {
                    Plugin.Log.LogInfo("Отступники: башня " + id + " — Tier" + Tier + ".RewardPool"
                                       + " пуст, награды сундука — из Tier" + reward + ".RewardPool.");
                }
                string[] pool = CampPlanner.Pool(CampConfig.RewardPool[reward].Value);
                if (pool.Length == 0)
                {
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — Tier" + reward + ".RewardPool" +
                                          " пуст: сундук не поставлен.");
                    return "сундука нет (пул наград пуст)";
                }
                List<string> notPrefabs = new List<string>();
                // notPrefabs collects pool entries that ItemRewards rejected, only for the log.
                List<string> items = OutcastRewards.ItemRewards(pool, notPrefabs);
                if (notPrefabs.Count > 0)
                {
                    Plugin.Log.LogInfo("Отступники: башня " + id + " — Tier" + reward + ".RewardPool"
                                       + ", не годятся для сундука: " + string.Join("; ", notPrefabs) + ".");
                }
                if (items.Count == 0)
                {
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — в Tier" + reward + ".RewardPool"
                                          + " нет вещей для сундука: сундук не поставлен.");
                    return "сундука нет (в пуле нет вещей)";
                }
                List<string> picked = TowerChest.Loot(items, TowerConfig.RewardCount.Value, _rng);
                // Uses the lowest-floor chest spot when ChestSpot finds one; otherwise
                // TowerChest.Place chooses. The source text tells which path was taken by checking
                // whether the result is one of the spawner points.
                TowerPoint place = TowerGarrison.ChestSpot(chests, center.y);
                TowerPoint at = TowerChest.Place(place, spawners, center.x, center.y, center.z);
                string from = place != null ? "место штатного сундука нижнего яруса"
                              : spawners.Contains(at) ? "штатного сундука на нижнем ярусе нет — место спавнера нижнего яруса"
                                                      : "штатных сундуков и спавнеров на нижнем ярусе нет — в 6 м от центра";
                Vector3 pos = new Vector3(at.X, at.Y + ChestSink, at.Z);
                // Сундук повёрнут лицом к центру башни.
                float dx = center.x - pos.x;
                float dz = center.z - pos.z;
                // A yaw of atan2(dx, dz) turns the chest's forward axis toward the centre. For
                // example, a chest 6 m east of the centre has dx = -6 and dz = 0, so its yaw is
                // -90°. Within 0.1 m of the centre (squared distance under 0.01) the yaw is 0.
                Quaternion rot = Quaternion.Euler(0f, dx * dx + dz * dz < 0.01f ? 0f : Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 0f);
                string chestOpens = TowerConfig.ChestOpens.Value;
                // The chest starts locked unless ShouldOpen already holds with the whole garrison
                // counted alive. The lock value is derived from the ChestOpens mode, and the full
                // garrison size is written with it as the count.
                bool locked = !TowerChest.ShouldOpen(chestOpens, tower.LeaderDown, tower.Garrison, tower.Garrison);
                List<string> placed; string error;
                if (TowerWorld.CreateRewardChest(pos, rot, id, picked,
                        locked ? TowerChest.LockValue(chestOpens) : 0, tower.Garrison, out placed, out error) == null)
                {
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — сундук не поставлен: " + error
                                          + " (выбраны: " + string.Join(", ", picked) + ").");
                    return "сундука нет (" + error + ")";
                }
                // Записывается только то, что легло в сундук.
                tower.Loot.AddRange(placed);
                tower.ChestOpen = !locked;
                // A chest that is open from the start gets OpenedAt stamped now, so the after-open
                // timer runs from placement.
                if (!locked) { tower.OpenedAt = RealNow(); }
                Plugin.Log.LogInfo("Отступники: башня " + id + " — сундук " + ChestPrefab + " у ("
                    + pos.x.ToString("0.#") + ", " + pos.y.ToString("0.##") + ", " + pos.z.ToString("0.#") + "), "
                    + (pos.y - center.y).ToString("0.##") + " м над основанием башни, ярус "
                    + TowerGarrison.Floor(at.Y, center.y) + " (" + from + "), "
                    + (locked
                        ? (TowerChest.ByLeader(chestOpens) ? "заперт до гибели вожака" : "заперт, пока жив гарнизон (" + tower.Garrison + ")")
                        : "открыт: убивать некого") + "; "
                    + "положено наград " + placed.Count + " из " + picked.Count + ": " + string.Join(", ", placed) + ".");
                return "сундук с наградами: " + placed.Count + " (" + (locked ? "заперт" : "открыт") + ")";
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: башня " + id + " — сундук с наградами: " + e);
                return "сундук не поставлен (ошибка, см. журнал)";
            }
        }

        // Открыть запертый сундук башни; true — если сундук найден и открыт.
        private bool OpenChest(TowerEvent t, string why)
        {
            // Nothing to do when no chest was placed or it is already open.
            if (t.Loot.Count == 0 || t.ChestOpen) { return false; }
            ZDO chest = TowerWorld.FindChest(Centre(t), t.Id);
            if (chest == null)
            {
                // Сундук не найден, а объекты башни на месте: в записи он отмечается открытым.
                if (TowerWorld.Tagged(Centre(t), t.Id).Count == 0) { return false; }
                t.ChestOpen = true;
                t.OpenedAt = RealNow();
                Save();
                Plugin.Log.LogWarning("Отступники: башня " + t.Id + " — сундук по метке не найден (" + why
                                      + "): открывать нечего, в записи отмечен открытым.");
                return false;
            }
            // Writing a zero lock value and count on the chest ZDO unlocks it in the world; the
            // record and the file are updated right after.
            TowerWorld.WriteLock(chest, 0, 0);
            t.ChestOpen = true;
            t.OpenedAt = RealNow();
            Save();
            Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — сундук открыт (" + why + "); в нём предметов "
                               + TowerWorld.ChestItems(chest) + ".");
            return true;
        }

        // Сундук заперт — по записи башни.
        private static bool ChestLocked(TowerEvent t) { return t.Loot.Count > 0 && !t.ChestOpen; }

        // Записать в запертый сундук, сколько бойцов осталось.
        private void TellChest(TowerEvent t, int left)
        {
            // Only a chest that still carries a positive lock is rewritten, so a chest that is
            // already open is never locked again by a late count.
            try
            {
                ZDO chest = ChestLocked(t) ? TowerWorld.FindChest(Centre(t), t.Id) : null;
                if (chest != null && chest.GetInt(LockedKey, 0) > 0)
                {
                    TowerWorld.WriteLock(chest, TowerChest.LockValue(TowerConfig.ChestOpens.Value), left);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Отступники: башня " + t.Id + " — число бойцов в сундук не записано: " + e.Message);
            }
        }

        // Вожака нет среди живых гарнизона, а гибель не записана, или сундуку пора открыться — догоняет запись.
        private void WatchLeader()
        {
            // Runs every LeaderWatchSeconds from Tick. It returns early when there is no tower, or
            // when the chest is not locked and either there is no garrison or the leader is
            // already recorded dead.
            try
            {
                TowerEvent t = _state == null ? null : _state.Tower;
                bool locked = t != null && ChestLocked(t);
                if (t == null || (t.Garrison <= 0 && !locked) || t.LeaderDown && !locked) { return; }
                string chestOpens = TowerConfig.ChestOpens.Value;
                List<ZDO> live = t.Garrison > 0 ? Garrison(t) : new List<ZDO>();
                // The leader counts as lost when a garrison exists, the record still has him
                // alive, and no live member carries LeaderKey = 1.
                bool leaderDown = t.Garrison > 0 && !t.LeaderDown && !live.Any(z => z.GetInt(LeaderKey, 0) == 1);
                // The open check uses the combined leader state, so a leader found lost in this
                // same pass can already open a chest that waits for the leader.
                bool open = locked && TowerChest.ShouldOpen(chestOpens, t.LeaderDown || leaderDown, live.Count, t.Garrison);
                // The pass is also skipped when no tagged tower object is found near the centre,
                // so an empty search result alone never marks the leader dead or opens the chest.
                if (!leaderDown && !open || TowerWorld.Tagged(Centre(t), t.Id).Count == 0) { return; }

                if (leaderDown)
                {
                    t.LeaderDown = true;
                    Save();
                    Plugin.Log.LogWarning("Отступники: башня " + t.Id + " — вожак потерян: его нет среди живых гарнизона, "
                                          + "а гибель не записана (renegade clear? остановка сервера?); считается павшим, игрокам отправлено сообщение.");
                }
                // When the chest opens, only the chest message goes out. Otherwise a newly lost
                // leader gets his own message, and while the chest stays locked the remaining
                // fighter count is also written into it.
                if (open
                    && OpenChest(t, TowerChest.ByLeader(chestOpens) ? "вожака нет" : "в гарнизоне не осталось живых (было " + t.Garrison + ")"))
                {
                    CampWorld.MessageAll(TowerTexts.ChestOpened(chestOpens));
                }
                else if (leaderDown)
                {
                    bool telling = ChestLocked(t) && live.Count > 0;
                    if (telling) { TellChest(t, live.Count); }
                    CampWorld.MessageAll(telling ? TowerTexts.LeaderFellLeft(live.Count) : "Вожак башни пал.");
                }
            }
            catch (Exception e)
            {
                if (!_leaderWatchFailed)
                {
                    _leaderWatchFailed = true;
                    Plugin.Log.LogError("Отступники: башня — поиск вожака гарнизона (дальше без повторов): " + e);
                }
            }
        }

        // Живые бойцы гарнизона башни по метке кампа.
        private List<ZDO> Garrison(TowerEvent t)
        {
            // Ids are cached per tower and re-read from RenegadeHost only when the cache is empty
            // or belongs to another tower. Every call still resolves each id, so dead or
            // relabelled members drop out of the result.
            string camp = TowerPlanner.GarrisonLabel(t.Id);
            bool refreshed = false;
            if (_garrisonIds == null || _garrisonIdsOf != t.Id)
            {
                _garrisonIds = RenegadeHost.Instance.CampMembers(camp).Select(z => z.m_uid).ToList();
                _garrisonIdsOf = t.Id;
                refreshed = true;
            }
            List<ZDO> alive = new List<ZDO>();
            foreach (ZDOID id in _garrisonIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Skipped: the ZDO is gone, it is listed in RenegadeHost.OwnDestroyed, or it now
                // carries a different camp label.
                if (zdo == null || RenegadeHost.OwnDestroyed.Contains(id)
                    || zdo.GetString(CampKey, "") != camp) { continue; }
                alive.Add(zdo);
            }
            if (refreshed && _garrisonIds.Count == 0) { _garrisonIds = null; }   // пустой список перечитаем позже
            return alive;
        }

        // Гарнизон на спавнерах ярусов: вожак и бойцы, не более PerFloor на ярус.
        private int PutGarrison(Vector3 center, TowerEvent tower, List<TowerPoint> spawners, List<TowerPoint> chests)
        {
            // The garrison cache and kill count are reset to this tower before any spawn, so the
            // ids added below form the complete list.
            string id = tower.Id;
            _garrisonIds = new List<ZDOID>();
            _garrisonIdsOf = id;
            _garrisonKilled = 0;
            // Spawner points are kept on the tower record, and the plan limits members per floor,
            // with floors counted from the base height center.y.
            tower.Points.AddRange(spawners);
            tower.Chest = TowerGarrison.ChestSpot(chests, center.y);   // место штатного сундука нижнего яруса, если есть
            TowerGarrisonPlan plan = TowerGarrison.Plan(tower.Points, center.y, TowerConfig.PerFloor.Value);
            // No leader point means the location had no spawner points: the leader is recorded as
            // down and 0 members are returned.
            if (plan.Leader == null)
            {
                tower.LeaderDown = true;
                Plugin.Log.LogWarning("Отступники: башня " + id + " — в локации не было штатных спавнеров: "
                                      + "гарнизон и вожак не поставлены.");
                return 0;
            }
            CampNumbers numbers = CampConfig.Numbers();
            // Star levels come from the tower settings and replace the camp values for this
            // garrison.
            numbers.LeaderStars = TowerConfig.LeaderStars.Value;
            numbers.MemberStars = TowerConfig.MemberStars.Value;
            List<GarrisonSlot> roles = TowerGarrison.Roles(_rng, plan.Members.Count, numbers);
            string camp = TowerPlanner.GarrisonLabel(id);
            bool melee = TowerConfig.MeleeOnPosts.Value;
            int posted = 0, failed = 0;
            bool leaderPlaced = false;
            SortedDictionary<string, int> composition = new SortedDictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < roles.Count; i++)
            {
                GarrisonSlot slot = roles[i];
                // The leader slot uses plan.Leader and every other slot i uses plan.Members[i -
                // 1], which relies on the leader being the first entry of roles.
                TowerPoint at = slot.Leader ? plan.Leader : plan.Members[i - 1];
                Vector3 pos = new Vector3(at.X, at.Y, at.Z);
                try
                {
                    float dx = pos.x - center.x, dz = pos.z - center.z;
                    // Members face away from the centre, because dx and dz point from the centre
                    // to the spawner; a member at the centre itself gets yaw 0.
                    Quaternion rot = Quaternion.Euler(0f, dx * dx + dz * dz < 0.01f ? 0f : Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 0f);
                    // Each member is spawned GarrisonLift above its point. Non-leaders also pass
                    // their spawner point in the optional position argument, while the leader
                    // passes null there.
                    ZDO member = RenegadeHost.Instance.SpawnAt(pos + Vector3.up * GarrisonLift, rot,
                        Tier, slot.Level, slot.Role, slot.Leader, camp,
                        null, slot.Leader ? (Vector3?)null : pos, null, false, slot.School, out string error);
                    if (member == null)
                    {
                        failed++;
                        Plugin.Log.LogWarning("Отступники: башня " + id + " — " + (slot.Leader ? "вожак" : "боец")
                                              + " гарнизона у (" + pos.x.ToString("0.#") + ", " + pos.y.ToString("0.#") + ", "
                                              + pos.z.ToString("0.#") + ") не поставлен: " + error + ".");
                        continue;
                    }
                    // Members that OnPost assigns to posts get PostKey at their spawner point and
                    // PostLooseKey = 1; the rest count as roaming in the log.
                    if (TowerGarrison.OnPost(slot, melee)) { member.Set(PostKey, pos); member.Set(PostLooseKey, 1); posted++; }
                    _garrisonIds.Add(member.m_uid);
                    leaderPlaced |= slot.Leader;
                    string line = (slot.Leader ? "вожак-" : "")
                        + (slot.Role == RenegadeRole.Any ? "без роли" : RoleRules.Name(slot.Role));
                    // Tallies placed members by role label in a map sorted by ordinal key, so the
                    // log line is stable.
                    composition.TryGetValue(line, out int count);
                    composition[line] = count + 1;
                }
                catch (Exception e)
                {
                    failed++;
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — боец гарнизона у ("
                                          + pos.x.ToString("0.#") + ", " + pos.y.ToString("0.#") + ", "
                                          + pos.z.ToString("0.#") + ") не поставлен: " + e);
                }
            }
            // A leader whose spawn returned null or threw is recorded as dead, so leader and chest
            // rules don't wait for him.
            if (!leaderPlaced)
            {
                tower.LeaderDown = true;
                Plugin.Log.LogWarning("Отступники: башня " + id + " — вожак гарнизона не поставлен: считается павшим.");
            }
            Plugin.Log.LogInfo("Отступники: башня " + id + " — гарнизон: поставлено " + _garrisonIds.Count + " из " + roles.Count
                               + " (мест спавнеров " + tower.Points.Count + ", не более " + TowerConfig.PerFloor.Value
                               + " на ярус; не создано " + failed + "), тир " + Tier + ": "
                               + string.Join(", ", composition.Select(r => r.Key + " " + r.Value))
                               + "; на постах " + posted + ", ходят свободно " + (_garrisonIds.Count - posted) + "; "
                               + "вожак на высоте " + (plan.Leader.Y - center.y).ToString("0.#") + " м от основания"
                               + "; место сундука: " + (tower.Chest != null
                                   ? "(" + tower.Chest.X.ToString("0.#") + ", " + tower.Chest.Y.ToString("0.#") + ", " + tower.Chest.Z.ToString("0.#") + ")"
                                   : "нет штатного сундука на нижнем ярусе") + ".");
            // Returns the number of members actually spawned; Put stores it as tower.Garrison.
            return _garrisonIds.Count;
        }

        // Снять гарнизон по метке кампа.
        private int RemoveGarrison(string id)
        {
            _garrisonIds = null;        // список перечитать при следующем обращении
            _garrisonIdsOf = "";
            return RenegadeHost.Instance.ClearCamp(TowerPlanner.GarrisonLabel(id));
        }

        // Живые часовые башни по метке кампа.
        private List<ZDO> Sentries(TowerEvent t)
        {
            // Same caching and filtering as Garrison, keyed by the sentry label instead.
            string camp = TowerPlanner.SentryLabel(t.Id);
            bool refreshed = false;
            if (_sentryIds == null || _sentryIdsOf != t.Id)
            {
                _sentryIds = RenegadeHost.Instance.CampMembers(camp).Select(z => z.m_uid).ToList();
                _sentryIdsOf = t.Id;
                refreshed = true;
            }
            List<ZDO> alive = new List<ZDO>();
            foreach (ZDOID id in _sentryIds)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || RenegadeHost.OwnDestroyed.Contains(id)
                    || zdo.GetString(CampKey, "") != camp) { continue; }
                alive.Add(zdo);
            }
            if (refreshed && _sentryIds.Count == 0) { _sentryIds = null; }   // пустой список перечитаем позже
            return alive;
        }

        // Часовые-лучники на постах боевого хода стены.
        private int PutSentries(Vector3 center, string id, float radius, float walkY)
        {
            // The sentry cache and kill count are reset for this tower before the count check.
            int count = TowerConfig.Sentries.Value;
            _sentryIds = new List<ZDOID>();
            _sentryIdsOf = id;
            _sentriesKilled = 0;
            if (count <= 0) { return 0; }
            string camp = TowerPlanner.SentryLabel(id);
            // SentryStars is a star count and level is one higher, for example 2 stars give level
            // 3; the log subtracts the 1 again.
            int level = TowerConfig.SentryStars.Value + 1;
            // Posts are computed around the centre at the wall walk height walkY - center.y and
            // pushed outward by SentryOutwards; each post carries its own yaw.
            List<WallBlock> posts = TowerPosts.Points(radius, TowerWorld.WallBlock, count, TowerConfig.SentryOutwards.Value, walkY - center.y);
            foreach (WallBlock post in posts)
            {
                Vector3 pos = new Vector3(center.x + post.X, center.y + post.Y, center.z + post.Z);
                try
                {
                    ZDO member = RenegadeHost.Instance.SpawnAt(pos, Quaternion.Euler(0f, post.Yaw, 0f),
                        Tier, level, RenegadeRole.Archer, false, camp, null, (Vector3?)null, out string error);
                    if (member == null)
                    {
                        Plugin.Log.LogWarning("Отступники: башня " + id + " — часовой у ("
                                              + pos.x.ToString("0.#") + ", " + pos.z.ToString("0.#") + ") не поставлен: " + error + ".");
                        continue;
                    }
                    // Every placed sentry gets its post position stored, unlike garrison members,
                    // whose posts depend on their role.
                    member.Set(PostKey, pos);
                    _sentryIds.Add(member.m_uid);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — часовой у ("
                                          + pos.x.ToString("0.#") + ", " + pos.z.ToString("0.#") + ") не поставлен: " + e);
                }
            }
            Plugin.Log.LogInfo("Отступники: башня " + id + " — часовых поставлено " + _sentryIds.Count + " из " + count
                               + " (постов на стене " + posts.Count + "), "
                               + "тир " + Tier + ", звёзд " + (level - 1)
                               + ", боевой ход на высоте " + walkY.ToString("0.##") + ".");
            return _sentryIds.Count;
        }

        // Снять часовых по метке кампа.
        private int RemoveSentries(string id)
        {
            _sentryIds = null;        // список перечитать при следующем обращении
            _sentryIdsOf = "";
            return RenegadeHost.Instance.ClearCamp(TowerPlanner.SentryLabel(id));
        }

        // Гибель часового или бойца гарнизона.
        internal void OnDestroyed(ZDO zdo, bool own)
        {
            // Deaths flagged own are ignored, and so is everything when the tower placed neither
            // sentries nor garrison.
            try
            {
                TowerEvent tower = _state == null ? null : _state.Tower;
                if (tower == null || own || tower.Sentries <= 0 && tower.Garrison <= 0) { return; }
                string camp = zdo.GetString(CampKey, "");
                if (camp == "") { return; }
                // The garrison label is checked first. A garrison death updates _lastFight and
                // resets the ping count timer, so the next ping recounts the living.
                if (tower.Garrison > 0 && camp == TowerPlanner.GarrisonLabel(tower.Id))
                {
                    _lastFight = RealNow();
                    _pingAliveAt = float.MinValue;
                    GarrisonDeath(tower, zdo);
                    return;
                }
                if (tower.Sentries <= 0 || camp != TowerPlanner.SentryLabel(tower.Id)) { return; }
                _lastFight = RealNow();
                _sentriesKilled++;
                // The dying ZDO is excluded by id in case it still resolves as alive.
                int left = Sentries(tower).Count(z => z.m_uid != zdo.m_uid);
                Plugin.Log.LogInfo("Отступники: башня " + tower.Id + " — часовой убит (в этой сессии " + _sentriesKilled
                                   + "), осталось " + left + " из " + tower.Sentries + ".");
            }
            catch (Exception e)
            {
                if (!_destroyedFailed)
                {
                    _destroyedFailed = true;
                    Plugin.Log.LogError("Отступники: башня — учёт гибели часового или бойца гарнизона (дальше без повторов): " + e);
                }
            }
        }

        /// <summary>
        /// Handles one garrison death. It logs the death, records the leader's fall once, then
        /// either opens the chest when its rule now holds or writes the remaining count into it,
        /// and sends at most one announcement.
        /// </summary>
        private void GarrisonDeath(TowerEvent t, ZDO zdo)
        {
            _garrisonKilled++;
            bool leader = zdo.GetInt(LeaderKey, 0) == 1;
            // The victim is excluded by id from the remaining count, as in OnDestroyed.
            int left = Garrison(t).Count(z => z.m_uid != zdo.m_uid);
            Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — " + (leader ? "вожак" : "боец") + " гарнизона убит (в этой сессии "
                               + _garrisonKilled + "), осталось " + left + " из " + t.Garrison + ".");
            // fell is true only for the first recorded leader death; a repeated event for him
            // neither saves nor announces again.
            bool fell = leader && !t.LeaderDown;
            if (fell)
            {
                t.LeaderDown = true;
                Save();
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — вожак пал (" + zdo.GetString(ZDOVars.s_overrideHoverName, "")
                                   + "); игрокам отправлено сообщение.");
            }
            string mode = TowerConfig.ChestOpens.Value;
            bool opened = false;
            if (ChestLocked(t))
            {
                if (TowerChest.ShouldOpen(mode, t.LeaderDown, left, t.Garrison))
                {
                    try
                    {
                        opened = OpenChest(t, TowerChest.ByLeader(mode) ? "вожак пал" : "гарнизон перебит");
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogError("Отступники: башня " + t.Id + " — сундук не открыт (повтор через "
                                            + LeaderWatchSeconds.ToString("0") + " с): " + e);
                    }
                }
                else
                {
                    TellChest(t, left);
                }
            }
            if (opened)
            {
                CampWorld.MessageAll(TowerTexts.ChestOpened(mode));
                return;
            }
            if (fell)
            {
                // The remaining count is mentioned only while the chest is still locked and
                // fighters remain.
                CampWorld.MessageAll(ChestLocked(t) && left > 0 ? TowerTexts.LeaderFellLeft(left) : "Вожак башни пал.");
            }
        }

        /// <summary>
        /// Text for a wall built on natural ground, with heights relative to the tower base. The
        /// lowest outside wall height is where the ground is highest, and the highest is where it
        /// is lowest.
        /// </summary>
        private static string Heights(WallOnGround plan)
        {
            return "грунт под стеной от " + plan.MinGround.ToString("0.#") + " до " + plan.MaxGround.ToString("0.#")
                + " м от основания башни (перепад " + plan.Relief.ToString("0.#") + " м), "
                + "боевой ход на " + plan.Top.ToString("0.#") + " м, высота стены снаружи от " + plan.LowestWall.ToString("0.#")
                + " м (самая высокая точка грунта) "
                + "до " + plan.HighestWall.ToString("0.#") + " м (самая низкая)";
        }

        /// <summary>
        /// Checks each levelled zone against the flat pad (WallRadius + Margin) at the tower's Y. A
        /// read error in one zone becomes its own line instead of ending the check.
        /// </summary>
        public string Check()
        {
            TowerEvent t = _state.Tower;
            if (t == null) { return "башни нет"; }
            if (t.Terrain.Count == 0)
            {
                if (!(t.WallRadius > 0f)) { return "рельеф не выравнивался (башня без стены)"; }
                return "рельеф не менялся (Tower.LevelGround = false): стена стоит на естественном грунте — " + Objects(t);
            }
            float pad = t.WallRadius + TowerConfig.Margin.Value;
            List<string> lines = new List<string>();
            foreach (TowerTerrainZone zone in t.Terrain)
            {
                try
                {
                    // Zone coordinates are stored as ints in the record and cast back to short for
                    // Vector2s.
                    lines.Add(TowerTerrain.Check(new Vector2s((short)zone.ZoneX, (short)zone.ZoneY), Centre(t), pad, t.Y));
                }
                catch (Exception e)
                {
                    lines.Add(zone.ZoneX + "," + zone.ZoneY + ": данные рельефа не прочитаны (" + e.GetType().Name + ": " + e.Message + ")");
                }
            }
            return "площадка радиусом " + pad.ToString("0.#") + " м на высоте " + t.Y.ToString("0.##") + "; у стены земля выше площадки на ~"
                + TowerShape.LocationHeight(t.WallRadius, 0f, 0f).ToString("0.##") + " м (штатная насыпь башни)\n"
                + string.Join("\n", lines);
        }

        /// <summary>
        /// Admin start. It refuses while disabled, after a read or placement failure, or while a
        /// tower, search or pending placement exists. "find" only creates a SearchJob and returns;
        /// otherwise a single zone (the given point, or one ahead of the admin) is evaluated and
        /// handed to Begin.
        /// </summary>
        public string Start(string adminId, TowerStartRequest request)
        {
            bool wall = request.Wall;
            if (!TowerConfig.Enabled.Value) { return "осада башни выключена (Tower.Enabled)"; }
            if (_unread) { return Unread; }
            if (TowerWorld.Broken) { return BrokenText; }
            if (_state.Tower != null)
            {
                return "башня " + _state.Tower.Id + " уже стоит у (" + _state.Tower.X.ToString("0") + ", " + _state.Tower.Z.ToString("0")
                    + ") — сначала tower stop";
            }
            if (_job != null) { return "идёт поиск площадки (" + Progress(_job) + ") — дождитесь его или отмените: tower stop"; }
            if (_pending != null) { return "башня уже ставится: " + Waiting(_pending) + " — дождитесь или отмените: tower stop"; }

            CampWorld.PlayerInfo admin = Admin(adminId);
            bool onSurface = admin.Peer != null && CampWorld.OnSurface(admin.Pos);
            if (request.Find)
            {
                // A search needs a centre: the given point, or the admin's position when he is on
                // the surface. It is then snapped to the centre of its zone.
                if (!request.HasPoint && !onSurface)
                {
                    return "вашего персонажа нет на поверхности мира (команда из файла?): укажите середину поиска — tower start find [nowall] [радиус] x z";
                }
                float sx = request.HasPoint ? request.X : admin.Pos.x;
                float sz = request.HasPoint ? request.Z : admin.Pos.z;
                float x, z;
                TowerPlanner.ZoneCentre(sx, sz, out x, out z);
                _job = new SearchJob
                {
                    AdminId = adminId, Wall = wall, X = x, Z = z, Radius = request.Radius,
                    Search = new TowerSearch(TowerSearch.RingsFor(request.Radius)),
                    Biomes = TowerConfig.Biomes.Value, MinPlayer = TowerConfig.MinPlayerDistance.Value
                };
                Plugin.Log.LogInfo("Отступники: башня — поиск площадки начат вокруг (" + x.ToString("0") + ", " + z.ToString("0")
                                   + "), радиус " + request.Radius.ToString("0") + " м, "
                                   + (wall ? "со стеной" : "без стены") + ", биомы: " + _job.Biomes
                                   + ", не ближе " + _job.MinPlayer.ToString("0") + " м к игрокам.");
                return "поиск площадки начат вокруг (" + x.ToString("0") + ", " + z.ToString("0") + ") в радиусе "
                    + request.Radius.ToString("0") + " м (" + (wall ? "со стеной" : "без стены") + "; биомы: " + _job.Biomes + "; "
                    + "не ближе " + _job.MinPlayer.ToString("0") + " м к игрокам — Tower.MinPlayerDistance); "
                    + "о результате придёт сообщение; ход — tower status, отмена — tower stop";
            }

            // Minimum distance between admin and centre: wall radius plus 3 m with a wall (for
            // example, a 20 m wall gives 23 m), otherwise 15 m.
            float clear = wall ? TowerConfig.WallRadius.Value + WallClear : MinAdminDistance;
            float cx, cz;
            if (request.HasPoint)
            {
                TowerPlanner.ZoneCentre(request.X, request.Z, out cx, out cz);
                // The distance check applies only when the admin is on the surface; an admin who
                // is not on the surface can name any point.
                if (onSurface && Away(admin, cx, cz) < clear)
                {
                    return "не поставлена: вы стоите в " + Away(admin, cx, cz).ToString("0") + " м от центра зоны ("
                        + cx.ToString("0") + ", " + cz.ToString("0") + ") — "
                        + (wall ? "внутри будущей стены" : "в основании будущей башни")
                        + "; отойдите на " + clear.ToString("0") + "+ м от него";
                }
            }
            else
            {
                if (admin.Peer == null)
                {
                    return "вашего персонажа нет в мире (команда из файла?): без координат башня ставится в зоне перед администратором; " + Usage;
                }
                if (!CampWorld.OnSurface(admin.Pos)) { return "вы не на поверхности мира"; }
                ZDO body = ZDOMan.instance.GetZDO(admin.Peer.m_characterID);
                // Uses the direction the character's body faces, flattened to the ground plane. A
                // missing body, or a direction with almost no horizontal part, falls back to world
                // forward (+Z).
                Vector3 look = body != null ? body.GetRotation() * Vector3.forward : Vector3.forward;
                look.y = 0f;
                look = look.sqrMagnitude < 1e-06f ? Vector3.forward : look.normalized;
                // Steps along that direction in 64 m steps with a wall or 32 m without, and fails
                // when it finds no zone centre at least `clear` away.
                if (!TowerPlanner.Ahead(admin.Pos.x, admin.Pos.z, look.x, look.z, wall ? AheadWall : AheadNoWall, clear, AheadSteps, out cx, out cz))
                {
                    return "не поставлена: перед вами нет зоны, центр которой дальше " + clear.ToString("0") + " м от вас — укажите точку: " + Usage;
                }
            }
            string at = onSurface
                ? "центр зоны (" + cx.ToString("0") + ", " + cz.ToString("0") + "), от вас " + Away(admin, cx, cz).ToString("0") + " м"
                : "центр зоны (" + cx.ToString("0") + ", " + cz.ToString("0") + ")";
            Vector3 center;
            TowerReject reject;
            string why, facts;
            // Command starts are checked against all players with no extra player distance, no
            // biome filter, and surroundings built for a non-search (Around(false, 0)).
            if (!Evaluate(cx, cz, wall, null, CampWorld.Players(), Around(false, 0f), out center, out reject, out why, out facts))
            {
                return "не поставлена: " + at + " — " + why + "; выберите другую зону или поручите поиск серверу: tower start find";
            }
            return Begin(center, wall, at, adminId, false, 0f);
        }

        /// <summary>
        /// Progress text: generated zones out of the total, and seconds waited against
        /// GenerateTimeout.
        /// </summary>
        private static string Waiting(Pending p)
        {
            return "(" + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0") + "), генерируются зоны "
                + (p.Zones.Count - p.Missing) + "/" + p.Zones.Count + ", ждём "
                + (Time.realtimeSinceStartup - p.Since).ToString("0") + " с из " + GenerateTimeout.ToString("0");
        }

        // Запросить генерацию зон; вернуть ещё не готовые.
        private static List<Vector2s> Request(List<Vector2s> zones)
        {
            // Readiness is checked again after the requests, so a zone that became generated
            // during the loop is not reported missing.
            foreach (Vector2s zone in zones)
            {
                if (!CampWorld.IsZoneGenerated(zone)) { CampWorld.GenerateZone(zone); }
            }
            return zones.Where(z => !CampWorld.IsZoneGenerated(z)).ToList();
        }

        /// <summary>
        /// Zones to wait for cover the levelled pad plus skirt, or wall radius + 3 m without
        /// levelling, or just the centre area without a wall (reach 0). When all of them exist the
        /// tower is placed within this call; otherwise a Pending is stored and CheckBusy protects
        /// its zones right away.
        /// </summary>
        private string Begin(Vector3 center, bool wall, string at, string adminId, bool scheduled, float playerClear)
        {
            float radius = TowerConfig.WallRadius.Value;
            float reach = wall && TowerConfig.LevelGround.Value ? radius + TowerConfig.Margin.Value + TowerConfig.Skirt.Value
                : wall ? radius + WallClear : 0f;
            List<Vector2s> zones = TowerWorld.SiteZones(center, reach);
            List<Vector2s> missing = Request(zones);
            if (missing.Count == 0) { return Place(center, wall, at, scheduled); }
            _pending = new Pending
            {
                Center = center, Wall = wall, At = at, AdminId = adminId, Zones = zones,
                Since = Time.realtimeSinceStartup, Missing = missing.Count, Scheduled = scheduled, PlayerClear = playerClear
            };
            CheckBusy();
            Plugin.Log.LogInfo("Отступники: башня — место выбрано: " + at + "; генерируются зоны (" + missing.Count + " из " + zones.Count + ").");
            return "ставится в (" + center.x.ToString("0") + ", " + center.z.ToString("0") + "): генерируются зоны ("
                + missing.Count + " из " + zones.Count + "), о готовности — сообщение и журнал (" + at + ")";
        }

        /// <summary>
        /// Runs each frame while a placement waits. It re-requests missing zones and lets
        /// TowerPlanner.Wait choose between waiting, timing out after GenerateTimeout, and going
        /// ahead. Before placing it re-checks player distance, the event state and, for scheduled
        /// towers, surface players, since any of these can change during the wait.
        /// </summary>
        private void TickPending()
        {
            Pending p = _pending;
            if (p == null) { return; }
            string failed = null;
            try
            {
                List<Vector2s> missing = Request(p.Zones);
                p.Missing = missing.Count;
                switch (TowerPlanner.Wait(missing.Count, Time.realtimeSinceStartup - p.Since, GenerateTimeout))
                {
                    case TowerWait.Waiting:
                        return;
                    case TowerWait.TimedOut:
                        _pending = null;
                        string list = string.Join("; ", missing.Select(z => z.x + "," + z.y));
                        Plugin.Log.LogWarning("Отступники: башня не поставлена (" + p.At + "): зоны не сгенерировались за "
                                              + GenerateTimeout.ToString("0") + " с — " + list + ".");
                        Tell(p.AdminId, "Башня не поставлена: зоны у (" + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0")
                                        + ") не сгенерировались за " + GenerateTimeout.ToString("0") + " с");
                        failed = "зоны не сгенерировались за " + GenerateTimeout.ToString("0") + " с";
                        return;
                    default:
                        _pending = null;
                        List<CampWorld.PlayerInfo> players = CampWorld.Players();
                        // Uses the larger of the base clearance and the search's
                        // MinPlayerDistance. Command starts pass 0, so only the base clearance
                        // applies to them.
                        float clear = Mathf.Max(p.Wall ? TowerConfig.WallRadius.Value + WallClear : MinAdminDistance, p.PlayerClear);
                        foreach (CampWorld.PlayerInfo player in players)
                        {
                            if (CampWorld.OnSurface(player.Pos) && Utils.DistanceXZ(player.Pos, p.Center) < clear)
                            {
                                Plugin.Log.LogWarning("Отступники: башня не поставлена (" + p.At + "): пока генерировались зоны, игрок "
                                                      + player.Name + " подошёл ближе " + clear.ToString("0") + " м.");
                                Tell(p.AdminId, "Башня не поставлена: игрок " + player.Name + " ближе " + clear.ToString("0") + " м к ("
                                                + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0") + ")");
                                failed = "пока генерировались зоны, игрок подошёл ближе " + clear.ToString("0") + " м";
                                return;
                            }
                        }
                        // Another tower, a state read failure or a broken placement may have
                        // appeared while the zones were generating.
                        if (_state.Tower != null || _unread || TowerWorld.Broken)
                        {
                            Plugin.Log.LogWarning("Отступники: башня не поставлена (" + p.At + "): состояние изменилось, пока генерировались зоны.");
                            failed = "состояние изменилось, пока генерировались зоны";
                            return;
                        }
                        if (p.Scheduled && SurfacePlayers(players).Count == 0)
                        {
                            Plugin.Log.LogInfo("Отступники: башня по расписанию не поставлена (" + p.At + "): пока генерировались зоны, игроков на поверхности не осталось.");
                            failed = "пока генерировались зоны, игроков на поверхности не осталось";
                            return;
                        }
                        string result = Place(p.Center, p.Wall, p.At, p.Scheduled);
                        Plugin.Log.LogInfo("Отступники: башня — после генерации зон: " + result);
                        Tell(p.AdminId, _state.Tower != null
                            ? "Башня поставлена: (" + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0") + ")"
                            : "Башня не поставлена — см. журнал сервера");
                        if (_state.Tower == null) { failed = "постановка не удалась (см. выше)"; }
                        return;
                }
            }
            catch (Exception e)
            {
                _pending = null;
                Plugin.Log.LogError("Отступники: башня — ожидание зон прервано (" + p.At + "): " + e);
                failed = "ошибка при ожидании зон";
            }
            finally
            {
                // Every failed scheduled placement, whether it timed out, was blocked or threw,
                // goes through ScheduleFailed here, so the schedule always gets a retry time.
                if (failed != null && p.Scheduled) { ScheduleFailed(failed); }
            }
        }

        // Рядом с испытанием Mine Portal (по его файлу слотов) башню не ставят.
        private static bool TrialNear(Vector3 pos)
        {
            // Re-reads the slots file at most once per second. Only lines with exactly three
            // space-separated parts whose second and third parts parse as integers count as zones.
            // A position is near when its zone is within 6 zones of a slot on both axes: zone (10,
            // -3) is near slot (15, 2) but not near slot (17, 2).
            if (Time.realtimeSinceStartup - _trialsRead > 1f)
            {
                _trialsRead = Time.realtimeSinceStartup;
                TrialX.Clear();
                TrialY.Clear();
                string file = Path.Combine(Paths.ConfigPath, "elralix.MinePortal", CampWorld.WorldFileName() + ".slots.txt");
                if (File.Exists(file))
                {
                    foreach (string line in File.ReadAllLines(file))
                    {
                        string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        int x, y;
                        if (parts.Length == 3 && int.TryParse(parts[1], out x) && int.TryParse(parts[2], out y))
                        {
                            TrialX.Add(x);
                            TrialY.Add(y);
                        }
                    }
                }
            }
            Vector2s zone = ZoneSystem.GetZone(pos);
            for (int i = 0; i < TrialX.Count; i++)
            {
                if (Math.Abs(zone.x - TrialX[i]) <= 6 && Math.Abs(zone.y - TrialY[i]) <= 6) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Finds the online player whose socket host name equals adminId. An empty or null id
        /// matches nobody, so scheduled jobs, whose AdminId is empty, never find an admin.
        /// </summary>
        private static CampWorld.PlayerInfo Admin(string adminId)
        {
            return CampWorld.Players().FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket?.GetHostName() == adminId);
        }

        /// <summary>
        /// Decides whether a zone centre can hold the tower, cheap checks first, and returns the
        /// first rejection with its reason. The order is biome, water at the centre, players, start
        /// temple, other events, the rough wall ring, locations, player bases, the detailed ground
        /// check, player items and trials. On success center.y is the ground height, or the flat
        /// pad height when levelling.
        /// </summary>
        private static bool Evaluate(float cx, float cz, bool wall, string biomes, List<CampWorld.PlayerInfo> players, Site site,
            out Vector3 center, out TowerReject reject, out string why, out string facts)
        {
            center = new Vector3(cx, 0f, cz);
            facts = "";
            float radius = TowerConfig.WallRadius.Value;
            float pad = radius + TowerConfig.Margin.Value;
            float reach = pad + TowerConfig.Skirt.Value;
            float ringRelief = TowerConfig.RingRelief.Value;
            bool level = wall && TowerConfig.LevelGround.Value;
            float maxRelief = TowerConfig.MaxWallRelief.Value;
            // Limit for the rough ring check: twice RingRelief when the ground will be levelled
            // (RingRelief 3 gives 6 m), otherwise MaxWallRelief.
            float roughLimit = level ? 2f * ringRelief : maxRelief;
            // Keep-off radius for locations and player items: the whole levelled area, wall radius
            // + 3 m, or 10 m without a wall.
            float keepOff = wall ? level ? reach : radius + WallClear : 10f;
            // Ground below water level + 1.5 m counts as wet.
            float dry = CampWorld.WaterLevel + 1.5f;
            string biome = CampWorld.BiomeAt(cx, cz);
            // A null biomes value, as command starts pass, skips the biome filter.
            if (biomes != null && !TowerPlanner.BiomeFits(biomes, biome))
            {
                reject = TowerReject.Biome;
                why = "биом " + biome + " не из Tower.Biomes";
                return false;
            }
            float ground = CampWorld.Height(cx, cz);
            if (ground < dry)
            {
                reject = TowerReject.Water;
                why = "центр в воде";
                return false;
            }
            center.y = ground;
            if (players != null)
            {
                // The required player distance is the base clearance or the site's PlayerDistance,
                // whichever is larger; only players on the surface are counted.
                float clear = Mathf.Max(wall ? radius + WallClear : MinAdminDistance, site.PlayerDistance);
                foreach (CampWorld.PlayerInfo player in players)
                {
                    if (CampWorld.OnSurface(player.Pos) && Utils.DistanceXZ(player.Pos, center) < clear)
                    {
                        reject = TowerReject.PlayerNear;
                        why = "игрок " + player.Name + " ближе " + clear.ToString("0") + " м";
                        return false;
                    }
                }
            }
            // The start temple is only known for searches (see Around), so command starts skip
            // this check.
            if (site.Search && site.HasTemple && Utils.DistanceXZ(site.Temple, center) < TempleKeepOff)
            {
                reject = TowerReject.Location;
                why = "стартовый алтарь ближе " + TempleKeepOff.ToString("0") + " м";
                return false;
            }
            string near = EventNear(site, center);
            if (near != null)
            {
                reject = TowerReject.EventNear;
                why = "рядом " + near;
                return false;
            }
            if (wall)
            {
                // Грубый учёт: высоты по кругу стены.
                float low = float.MaxValue;
                float high = float.MinValue;
                // Samples RoughPoints heights on the wall circle: point i lies at angle 2πi/16
                // with x = cx + r·sin and z = cz + r·cos, so i = 0 is due +Z and i = 4 is due +X.
                for (int i = 0; i < RoughPoints; i++)
                {
                    double angle = 2d * Math.PI * i / RoughPoints;
                    float h = CampWorld.Height(cx + radius * (float)Math.Sin(angle), cz + radius * (float)Math.Cos(angle));
                    low = Mathf.Min(low, h);
                    high = Mathf.Max(high, h);
                }
                if (low < dry)
                {
                    reject = TowerReject.Water;
                    why = "площадка радиусом " + pad.ToString("0") + " м заходит в воду";
                    return false;
                }
                if (high - low > roughLimit)
                {
                    reject = TowerReject.Ring;
                    why = "неровно у стены: на линии стены перепад " + (high - low).ToString("0.#") + " м, предел " + roughLimit.ToString("0.#") + " м "
                        + (level ? "(дважды Tower.RingRelief)" : "(Tower.MaxWallRelief)");
                    return false;
                }
            }
            string location = TowerWorld.LocationNear(center, keepOff);
            if (location != null)
            {
                reject = TowerReject.Location;
                why = "от него " + location;
                return false;
            }
            // BaseDistance is 0 for command starts (see Around), so player bases are checked only
            // during searches.
            if (site.BaseDistance > 0f)
            {
                string playerBase = CampWorld.PlayerBaseNear(center, site.BaseDistance);
                if (playerBase != null)
                {
                    reject = TowerReject.PlayerBase;
                    why = "рядом база игроков: " + playerBase + " (Tower.BaseDistance = " + site.BaseDistance.ToString("0") + ")";
                    return false;
                }
            }
            if (wall && !level)
            {
                // Without levelling, WallGround returns heights relative to the centre, which is
                // why center.y + min is compared with the water line.
                float[] heights = TowerWorld.WallGround(center, radius);
                float min = heights.Min();
                float max = heights.Max();
                if (center.y + min < dry)
                {
                    reject = TowerReject.Water;
                    why = "стена заходит в воду";
                    return false;
                }
                if (max - min > maxRelief)
                {
                    reject = TowerReject.Ring;
                    why = "перепад под стеной " + (max - min).ToString("0.#") + " м, предел " + maxRelief.ToString("0.#") + " м (Tower.MaxWallRelief)";
                    return false;
                }
                facts = "биом " + biome + ", перепад под стеной " + (max - min).ToString("0.#") + " м";
            }
            else if (wall)
            {
                // With levelling, the pad must be dry, need no more than 8 m of ground shift, and
                // the ring under the wall may differ from the flat height by at most RingRelief;
                // the flat height becomes the tower's Y.
                TowerTerrain.Survey survey = TowerTerrain.Look(center, pad);
                if (survey.Lowest < dry)
                {
                    reject = TowerReject.Water;
                    why = "площадка радиусом " + pad.ToString("0") + " м заходит в воду";
                    return false;
                }
                if (survey.MaxDelta > MaxTerrainShift)
                {
                    reject = TowerReject.Relief;
                    why = "площадка слишком неровная: до ровного нужно сдвинуть землю на " + survey.MaxDelta.ToString("0.#")
                        + " м, игра позволяет " + MaxTerrainShift.ToString("0") + " м";
                    return false;
                }
                float ring = TowerTerrain.RingRelief(center, survey.Flat);
                if (ring > ringRelief)
                {
                    reject = TowerReject.Ring;
                    why = "неровно у стены: в кольце 14–28 м от центра земля отличается от ровного "
                        + "на " + ring.ToString("0.#") + " м, допускается " + ringRelief.ToString("0.#") + " м (Tower.RingRelief)";
                    return false;
                }
                center.y = survey.Flat;
                facts = "биом " + biome + ", перепад площадки до " + survey.MaxDelta.ToString("0.#") + " м, кольца под стеной до " + ring.ToString("0.#") + " м";
            }
            else
            {
                facts = "биом " + biome;
            }
            // Player items are checked at the final center, after its Y has been settled.
            string things = CampWorld.PlayerThings(center, keepOff, PlaceMode.Here);
            if (things != null)
            {
                reject = TowerReject.PlayerThings;
                why = "рядом " + things;
                return false;
            }
            if (TrialNear(center))
            {
                reject = TowerReject.Trial;
                why = "рядом идёт испытание Mine Portal";
                return false;
            }
            reject = TowerReject.None;
            why = null;
            return true;
        }

        // Что вокруг: лагеря, зоны других событий, корабль контрабандиста, стартовый алтарь.
        private static Site Around(bool search, float playerDistance)
        {
            // BaseDistance is used only for searches, so command starts are never refused because
            // of player bases.
            Site site = new Site
            {
                Search = search, PlayerDistance = playerDistance, EventDistance = TowerConfig.EventDistance.Value,
                BaseDistance = search ? TowerConfig.BaseDistance.Value : 0f
            };
            // Camps are added only when CampHost is loaded. Busy zones of other events are merged
            // into one set, which drops duplicates.
            if (CampHost.Ready) { site.Camps.AddRange(CampHost.Instance.Centers()); }
            HashSet<CampZone> zones = new HashSet<CampZone>(OutcastHost.Instance.BusyZones());
            zones.UnionWith(PirateHost.Instance.BusyZones());
            // An IOException while reading the bounty busy data is ignored, and the remaining data
            // is used.
            try
            {
                zones.UnionWith(CampWorld.BountyHuntBusy());
            }
            catch (IOException)
            {
            }
            site.Zones.AddRange(zones);
            Vector3? smuggler = SmugglerHost.Instance.StayPlace();
            if (smuggler.HasValue)
            {
                site.HasSmuggler = true;
                site.Smuggler = smuggler.Value;
            }
            // The start temple is looked up only for searches.
            Vector3? temple = search ? CampWorld.StartTemple() : (Vector3?)null;
            if (temple.HasValue)
            {
                site.HasTemple = true;
                site.Temple = temple.Value;
            }
            return site;
        }

        /// <summary>
        /// Returns the first conflict within EventDistance, checking camps, then the smuggler ship,
        /// then other events' busy zones through ZoneGap. A limit of 0 or less switches the check
        /// off.
        /// </summary>
        private static string EventNear(Site site, Vector3 center)
        {
            float limit = site.EventDistance;
            if (limit <= 0f) { return null; }
            foreach (Vector3 camp in site.Camps)
            {
                if (Utils.DistanceXZ(camp, center) < limit)
                {
                    return "лагерь отступников (" + Utils.DistanceXZ(camp, center).ToString("0") + " м, предел " + limit.ToString("0") + " м)";
                }
            }
            if (site.HasSmuggler && Utils.DistanceXZ(site.Smuggler, center) < limit)
            {
                return "корабль контрабандиста (" + Utils.DistanceXZ(site.Smuggler, center).ToString("0") + " м, предел " + limit.ToString("0") + " м)";
            }
            foreach (CampZone zone in site.Zones)
            {
                if (TowerPlanner.ZoneGap(center.x, center.z, zone.X, zone.Y) < limit)
                {
                    return "зона " + zone.X + "," + zone.Y + " другого события (охота на изгоя, пираты, Охота за головами) ближе " + limit.ToString("0") + " м";
                }
            }
            return null;
        }

        /// <summary>
        /// Makes the tower id from the current Unix seconds, truncated (for example, 123456.8 s
        /// gives "123456"), and runs Put. The terrain list is shared with Put, so after an
        /// exception any levelling already done can be restored and objects, sentries and garrison
        /// tagged with the id are removed. Placed runs only when Put actually recorded a tower with
        /// this id.
        /// </summary>
        private string Place(Vector3 center, bool wall, string at, bool scheduled)
        {
            string id = ((long)RealNow()).ToString(CultureInfo.InvariantCulture);
            List<TowerTerrainZone> terrain = new List<TowerTerrainZone>();
            try
            {
                string result = Put(center, id, wall, terrain, at, scheduled);
                if (_state.Tower != null && _state.Tower.Id == id) { Placed(_state.Tower); }
                return result;
            }
            catch (Exception e)
            {
                _state.Tower = null;
                int removed = 0;
                try
                {
                    removed = RemoveSentries(id);
                    removed += RemoveGarrison(id);
                    removed += TowerWorld.Remove(center, id);
                }
                catch (Exception cleanup)
                {
                    Plugin.Log.LogError("Отступники: башня " + id + " — уборка после сбоя: " + cleanup);
                }
                int restored = RestoreTerrain(terrain);
                Plugin.Log.LogError("Отступники: башня " + id + " у (" + center.x.ToString("0") + ", " + center.z.ToString("0")
                                    + ") не поставлена, убрано объектов " + removed + ", "
                                    + "рельеф возвращён в " + restored + " зонах из " + terrain.Count + ": " + e);
                return "башня не поставлена (" + at + "): " + e.GetType().Name + ": " + e.Message + "; убрано объектов " + removed + ", "
                    + "рельеф возвращён в " + restored + " зонах из " + terrain.Count + ", подробности — в журнале";
            }
        }

        /// <summary>
        /// One-line search progress: counts from the job's stats, the ring position, and the time
        /// and frames spent so far.
        /// </summary>
        private static string Progress(SearchJob job)
        {
            return "вокруг (" + job.X.ToString("0") + ", " + job.Z.ToString("0") + "), радиус " + job.Radius.ToString("0")
                + " м: проверено зон " + job.Stats.Checked + ", кольцо " + job.Search.Ring + " из " + job.Search.MaxRing + "; "
                + "отказы: " + job.Stats.Describe() + "; " + job.Ms.ToString("0") + " мс за " + job.Frames + " кадров";
        }

        // Поиск площадки: за кадр не дольше SearchFrameMs.
        private void Work()
        {
            // Called every frame from Tick; does nothing without a running search.
            SearchJob job = _job;
            if (job == null) { return; }
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                job.Frames++;
                List<CampWorld.PlayerInfo> players = CampWorld.Players();
                // The surroundings are rebuilt at most once a second, not for every candidate.
                if (job.Site == null || Time.realtimeSinceStartup - job.SiteAt >= 1f)
                {
                    job.Site = Around(true, job.MinPlayer);
                    job.SiteAt = Time.realtimeSinceStartup;
                }
                // Checks candidates until 4 ms of this frame are used; a single Evaluate call can
                // still run past the budget.
                while (watch.Elapsed.TotalMilliseconds < SearchFrameMs)
                {
                    int dx, dz;
                    // Search exhausted: the admin is told, and a scheduled job moves the schedule
                    // to the failure retry time.
                    if (!job.Search.Next(out dx, out dz))
                    {
                        job.Ms += watch.Elapsed.TotalMilliseconds;
                        _job = null;
                        string text = "площадка для башни не найдена — " + Progress(job);
                        Plugin.Log.LogInfo("Отступники: башня — " + text + ".");
                        Tell(job.AdminId, "Площадка для башни не найдена в радиусе " + job.Radius.ToString("0") + " м: " + job.Stats.Describe());
                        if (job.Scheduled)
                        {
                            ScheduleFailed("площадка не найдена в радиусе " + job.Radius.ToString("0") + " м (проверено зон "
                                           + job.Stats.Checked + "; отказы: " + job.Stats.Describe() + ")");
                        }
                        return;
                    }
                    // Search offsets are zone steps of 64 m around the snapped centre: offset (2,
                    // -1) from (32, 96) gives (160, 32).
                    float cx = job.X + AheadWall * dx;
                    float cz = job.Z + AheadWall * dz;
                    // Candidates whose centre lies beyond the radius are counted as outside and
                    // skipped without evaluation.
                    if (Utils.DistanceXZ(new Vector3(cx, 0f, cz), new Vector3(job.X, 0f, job.Z)) > job.Radius)
                    {
                        job.Outside++;
                        continue;
                    }
                    Vector3 center;
                    TowerReject reject;
                    string why, facts;
                    bool fits = Evaluate(cx, cz, job.Wall, job.Biomes, players, job.Site, out center, out reject, out why, out facts);
                    // Every evaluated candidate is counted under its reject reason, including the
                    // fitting one under None.
                    job.Stats.Add(reject);
                    if (!fits) { continue; }

                    job.Ms += watch.Elapsed.TotalMilliseconds;
                    // The job ends here whether or not the placement below succeeds.
                    _job = null;
                    CampWorld.PlayerInfo admin = Admin(job.AdminId);
                    bool fromAdmin = admin.Peer != null && CampWorld.OnSurface(admin.Pos);
                    // Distance and compass direction are measured from the admin when he is on the
                    // surface, otherwise from the search centre.
                    Vector3 from = fromAdmin ? admin.Pos : new Vector3(job.X, 0f, job.Z);
                    string where = Utils.DistanceXZ(from, center).ToString("0") + " м на "
                        + TowerPlanner.Compass(center.x - from.x, center.z - from.z) + " "
                        + (fromAdmin ? "от вас" : "от середины поиска");
                    string at = "центр зоны (" + cx.ToString("0") + ", " + cz.ToString("0") + "), " + where + "; " + facts;
                    Plugin.Log.LogInfo("Отступники: башня — площадка найдена: " + at + "; " + Progress(job) + ".");
                    if (job.Scheduled && SurfacePlayers(players).Count == 0)
                    {
                        ScheduleFailed("площадка найдена, но игроков на поверхности не осталось");
                        return;
                    }
                    string result = Begin(center, job.Wall, at, job.AdminId, job.Scheduled, job.MinPlayer);
                    Plugin.Log.LogInfo("Отступники: башня — поиск: " + result);
                    Tell(job.AdminId, _state.Tower != null
                        ? "Башня поставлена: (" + cx.ToString("0") + ", " + cz.ToString("0") + "), " + where
                        : _pending != null
                            ? "Площадка найдена: (" + cx.ToString("0") + ", " + cz.ToString("0") + "), " + where + "; генерируются зоны"
                            : "Площадка найдена, но башня не поставлена — см. журнал сервера");
                    // A scheduled job that neither placed a tower nor left a pending placement
                    // counts as failed.
                    if (job.Scheduled && _state.Tower == null && _pending == null)
                    {
                        ScheduleFailed("площадка найдена, но постановка не удалась (см. выше)");
                    }
                    return;
                }
                job.Ms += watch.Elapsed.TotalMilliseconds;
            }
            catch (Exception e)
            {
                _job = null;
                Plugin.Log.LogError("Отступники: башня — поиск площадки прерван (" + Progress(job) + "): " + e);
                if (job.Scheduled && _state.Tower == null && _pending == null)
                {
                    ScheduleFailed("поиск площадки прерван ошибкой");
                }
            }
        }

        /// <summary>
        /// Sends only to an online admin, so messages for scheduled jobs go nowhere.
        /// </summary>
        private static void Tell(string adminId, string text)
        {
            CampWorld.PlayerInfo admin = Admin(adminId);
            if (admin.Peer != null) { CampWorld.Message(admin.Peer, text); }
        }

        /// <summary>
        /// Builds the tower in order: clears vegetation, levels terrain zone by zone while
        /// recording the originals in `terrain`, places the location within the retry and time
        /// limits, then builds wall and sentries, garrison, portal ban and chest, and finally
        /// records and saves the TowerEvent. A failed location placement restores the terrain and
        /// returns a text; a wall error throws, so that Place cleans everything up.
        /// </summary>
        private string Put(Vector3 center, string id, bool wall, List<TowerTerrainZone> terrain, string at, bool scheduled)
        {
            Stopwatch watch = Stopwatch.StartNew();
            float radius = TowerConfig.WallRadius.Value;
            float height = TowerConfig.WallHeight.Value;
            float skirt = TowerConfig.Skirt.Value;
            float pad = radius + TowerConfig.Margin.Value;
            bool level = wall && TowerConfig.LevelGround.Value;
            int cleared = TowerWorld.Prepare(center, level ? pad + skirt : TowerConfig.ClearRadius.Value,
                level ? pad + skirt : wall ? radius + WallClear : 0f);
            if (wall && !level)
            {
                // Without levelling, also clears a ring from max(ClearRadius, radius - 5) out to
                // radius + 3 m, where the wall will stand.
                cleared += TowerWorld.ClearRing(center, Mathf.Max(TowerConfig.ClearRadius.Value, radius - 5f), radius + WallClear);
            }
            int vertices = 0;
            int clamped = 0;
            float shift = 0f;
            if (level)
            {
                foreach (Vector2s zone in CampWorld.ZonesAround(center, pad + skirt))
                {
                    TowerTerrain.Result r = TowerTerrain.Level(zone, center, pad, skirt, center.y);
                    if (r.Vertices == 0) { continue; }
                    // Each touched zone's original terrain data is kept base64-encoded, so
                    // RestoreTerrain can put it back on removal or failure. Zones where no vertex
                    // changed are not recorded.
                    terrain.Add(new TowerTerrainZone
                    {
                        ZoneX = zone.x, ZoneY = zone.y, Created = r.Created,
                        Original = r.Original == null ? "" : Convert.ToBase64String(r.Original)
                    });
                    vertices += r.Vertices;
                    clamped += r.Clamped;
                    shift = Mathf.Max(shift, r.MaxDelta);
                }
            }

            // The seed stays the same for all attempts; only the variant changes, and int.MinValue
            // marks the first attempt.
            int seed = _rng.Next(0, 99999);
            int attempt = 0;
            Stopwatch tries = Stopwatch.StartNew();
            List<ZDO> kept;
            int stripped;
            float top;
            List<TowerPoint> spawners, chests;
            int floors, minFloors;
            bool outOfTime;
            while (true)
            {
                int variant = attempt == 0 ? int.MinValue : _rng.Next(1, int.MaxValue);
                string error;
                List<ZDO> placed = TowerWorld.Place(center, seed, variant, out error);
                if (placed == null)
                {
                    int restored = RestoreTerrain(terrain);
                    string back = terrain.Count > 0 ? "; рельеф возвращён в " + restored + " зонах из " + terrain.Count : "";
                    terrain.Clear();
                    return "башня не поставлена (" + at + "): " + error + back;
                }
                string described = TowerWorld.Describe(placed);
                // Strip keeps part of the placed objects and counts the stock ones it removed. It
                // reports the top height and the spawner and chest points, and floors are
                // estimated from base to top.
                kept = TowerWorld.Strip(placed, id, out stripped, out top, out spawners, out chests);
                floors = TowerPlanner.Floors(center.y, top);
                Plugin.Log.LogInfo("Отступники: башня " + id + ", попытка " + (attempt + 1) + " — объектов " + placed.Count
                                   + " (" + described + "); убрано штатных " + stripped + ", "
                                   + "оставлено " + kept.Count + " (мест спавнеров " + spawners.Count + ", сундуков " + chests.Count + "), "
                                   + "верхний объект на " + (top - center.y).ToString("0.#") + " м, ярусов ~" + floors + ".");
                minFloors = TowerConfig.MinFloors.Value;
                bool retry = TowerPlanner.Retry(floors, minFloors, attempt, TowerConfig.Retries.Value);
                // Retries stop once 2 s of attempts have passed; the last result is then kept even
                // if it has too few floors.
                outOfTime = retry && tries.Elapsed.TotalSeconds >= PlaceBudgetSeconds;
                if (!retry || outOfTime) { break; }
                // The objects kept from this attempt are destroyed before the next one, so
                // attempts don't pile up.
                foreach (ZDO zdo in kept) { CampWorld.Destroy(zdo); }
                attempt++;
            }

            // Empty when MinFloors is met; otherwise it names why a low tower was kept, either the
            // time budget or the retry count.
            string accepted = floors >= minFloors ? ""
                : outOfTime ? "предел времени постановки (" + PlaceBudgetSeconds.ToString("0") + " с) вышел (ушло "
                              + tries.Elapsed.TotalSeconds.ToString("0.#") + " с)"
                : "попытки исчерпаны (Tower.Retries = " + TowerConfig.Retries.Value + ")";
            if (accepted != "")
            {
                Plugin.Log.LogWarning("Отступники: башня " + id + " — ярусов ~" + floors + " меньше Tower.MinFloors = " + minFloors
                                      + ", но " + accepted + ": принята как есть.");
            }

            int wallCount = 0;
            int sentries = 0;
            float walkY = 0f;
            WallOnGround ground = null;
            if (wall)
            {
                float walk;
                string wallError;
                // When levelling, null ground heights tell BuildWall that the pad is flat;
                // otherwise it gets the natural ground heights and returns the ground plan. walk
                // is the wall walk height above the base.
                wallCount = TowerWorld.BuildWall(center, id, radius, height, level ? null : TowerWorld.WallGround(center, radius),
                    out ground, out walk, out wallError);
                if (wallError != null) { throw new InvalidOperationException(wallError); }
                walkY = center.y + walk;
                sentries = PutSentries(center, id, radius, walkY);
            }

            TowerEvent tower = new TowerEvent
            {
                Id = id, StartedAt = RealNow(), X = center.x, Y = center.y, Z = center.z, Seed = seed, Floors = floors,
                Count = kept.Count, WallRadius = wall ? radius : 0f, WallCount = wallCount, Sentries = sentries, WalkY = walkY
            };
            tower.Terrain.AddRange(terrain);

            int garrison = 0;
            if (wall && TowerConfig.Garrison.Value)
            {
                garrison = tower.Garrison = PutGarrison(center, tower, spawners, chests);
            }

            string portals = "";
            if (wall && TowerConfig.PortalBan.Value)
            {
                // The ban radius is the wall radius plus PortalBanMargin, capped at the cleared
                // area plus 15 m. For example, a 20 m wall with 4 m margin and 6 m skirt when
                // levelled gives a cap of 45; with PortalBanMargin 10 the ban is min(30, 45) = 30
                // m.
                float limit = (level ? pad + skirt : radius + WallClear) + MinAdminDistance;
                float ban = Mathf.Min(radius + TowerConfig.PortalBanMargin.Value, limit);
                if (TowerWorld.WritePortalBan(kept, center, ban))
                {
                    _portalBan = ban;
                    _portalBanOf = id;
                    portals = "; порталы запрещены в " + ban.ToString("0.#") + " м от центра";
                    Plugin.Log.LogInfo("Отступники: башня " + id + " — запрет порталов: круг " + ban.ToString("0.#") + " м от центра (стена "
                                       + radius.ToString("0.#") + " + " + TowerConfig.PortalBanMargin.Value.ToString("0.#") + ").");
                }
                else
                {
                    Plugin.Log.LogWarning("Отступники: башня " + id + " — среди объектов башни нет DG_Hildir_PlainsFortress: запрет порталов не записан.");
                }
            }

            string chest = "";
            if (wall && TowerConfig.Chest.Value && TowerConfig.RewardCount.Value > 0)
            {
                chest = "; " + PutChest(center, tower, spawners, chests);
            }
            // A scheduled tower moves the schedule forward from its own start time; a command
            // tower leaves the schedule alone.
            if (scheduled)
            {
                tower.Scheduled = true;
                _state.LastStart = tower.StartedAt;
                _state.NextAt = TowerSchedule.NextAfterStart(TowerConfig.Times(), tower.StartedAt);
            }
            // The tower becomes current only here, after all its parts exist, and is saved at
            // once.
            _state.Tower = tower;
            Save();

            if (ground != null)
            {
                Plugin.Log.LogInfo("Отступники: башня " + id + " — земля не выравнивалась; стена: блоков " + wallCount + ", радиус "
                                   + radius.ToString("0.#") + ", " + Heights(ground) + "; "
                                   + "постановка заняла " + watch.ElapsedMilliseconds + " мс.");
            }
            else if (wall)
            {
                Plugin.Log.LogInfo("Отступники: башня " + id + " — площадка " + pad.ToString("0.#") + " м на высоте " + center.y.ToString("0.##")
                                   + ", зон " + terrain.Count + ", вершин " + vertices + ", "
                                   + "срезано по пределу " + clamped + ", сдвиг до " + shift.ToString("0.##") + " м; стена: блоков " + wallCount
                                   + ", радиус " + radius.ToString("0.#") + ", "
                                   + "высота " + height.ToString("0.#") + "; постановка заняла " + watch.ElapsedMilliseconds + " мс.");
            }
            return "башня " + id + " поставлена: " + at + "; ярусов ~" + floors + " (попыток " + (attempt + 1) + "), объектов " + kept.Count + ", "
                + "убрано штатных " + stripped + ", расчищено растительности " + cleared
                + (ground != null
                    ? "; стена на естественном грунте: блоков " + wallCount + ", " + Heights(ground)
                    : wall
                        ? "; площадка " + pad.ToString("0.#") + " м (зон " + terrain.Count + ", сдвиг до " + shift.ToString("0.#") + " м), стена: блоков " + wallCount
                        : "; без стены и рельефа")
                + (wall ? "; часовых поставлено " + sentries + ", боевой ход на высоте " + walkY.ToString("0.##") : "")
                + (wall && TowerConfig.Garrison.Value
                    ? "; гарнизон в башне: " + garrison + " (с вожаком" + (tower.LeaderDown ? " — НЕ поставлен" : "") + ")" : "")
                + chest + portals
                + (accepted != "" ? "; ВНИМАНИЕ: башня ниже Tower.MinFloors = " + minFloors + ", но " + accepted + " — принята как есть" : "")
                + "; подробности — в журнале";
        }

        /// <summary>
        /// Restores each zone on its own. A zone without a terrain object or one that throws is
        /// logged and skipped, and the number of restored zones is returned without throwing.
        /// </summary>
        private static int RestoreTerrain(List<TowerTerrainZone> zones)
        {
            int restored = 0;
            foreach (TowerTerrainZone zone in zones)
            {
                try
                {
                    if (TowerTerrain.Restore(new Vector2s((short)zone.ZoneX, (short)zone.ZoneY), zone.Created,
                            zone.Original == "" ? null : Convert.FromBase64String(zone.Original)))
                    {
                        restored++;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("Отступники: башня — в зоне " + zone.ZoneX + "," + zone.ZoneY + " нет объекта рельефа: возвращать нечего.");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Отступники: башня — рельеф зоны " + zone.ZoneX + "," + zone.ZoneY + " не возвращён: " + e);
                }
            }
            return restored;
        }

        /// <summary>
        /// Stops in priority order: a pending placement, then a running search, then the recorded
        /// tower, and with no record it removes stray tagged objects near the admin. Cancelling
        /// scheduled work counts as a schedule failure, so the schedule retries after RetrySeconds.
        /// </summary>
        public string Stop(string adminId)
        {
            TowerEvent tower = _state.Tower;
            if (_pending != null)
            {
                Pending p = _pending;
                _pending = null;
                Plugin.Log.LogInfo("Отступники: башня — постановка отменена: " + Waiting(p) + ".");
                if (p.Scheduled) { ScheduleFailed("постановка отменена командой tower stop"); }
                return "постановка башни отменена: " + Waiting(p) + (p.Scheduled ? "; " + RetryText : "");
            }
            if (_job != null)
            {
                SearchJob job = _job;
                _job = null;
                Plugin.Log.LogInfo("Отступники: башня — поиск площадки отменён (" + Progress(job) + ").");
                if (job.Scheduled) { ScheduleFailed("поиск площадки отменён командой tower stop"); }
                return "поиск площадки отменён: " + Progress(job) + (job.Scheduled ? "; " + RetryText : "");
            }
            if (tower == null) { return StopStray(adminId); }
            return Remove(tower);
        }

        private static string RetryText
        {
            get { return "это был поиск по расписанию — оно повторит попытку через " + CampPlanner.Minutes(TowerConfig.RetrySeconds) + " (выключить: Tower.Schedule = false)"; }
        }

        /// <summary>
        /// Removes everything that belongs to the tower. Sentries and garrison are removed by
        /// label, also when none were recorded but the tower had a wall, then the chest with its
        /// contents and all tagged objects. Terrain is restored, the record is cleared and saved,
        /// and per-tower memory is reset. The record is dropped even when no objects were found, so
        /// a new tower can start.
        /// </summary>
        private string Remove(TowerEvent t)
        {
            int sentries = t.Sentries > 0 || t.WallRadius > 0f ? RemoveSentries(t.Id) : 0;
            int garrison = t.Garrison > 0 || t.WallRadius > 0f ? RemoveGarrison(t.Id) : 0;
            string chestText = "";
            ZDO chest = TowerWorld.FindChest(Centre(t), t.Id);
            if (chest != null)
            {
                int items = TowerWorld.ChestItems(chest);
                bool locked = chest.GetInt(LockedKey, 0) > 0;
                CampWorld.Destroy(chest);
                chestText = "; сундук убран (" + (locked ? "был заперт" : "был открыт") + "), предметов в нём пропало "
                    + (items < 0 ? "неизвестно сколько" : items.ToString());
            }
            else if (t.Loot.Count > 0)
            {
                chestText = "; сундук не найден";
            }
            int removed = TowerWorld.Remove(Centre(t), t.Id);
            int restored = RestoreTerrain(t.Terrain);
            _state.Tower = null;
            Save();
            Forget();
            CampHost.Instance.RefreshBusy();
            // Expected object count: tower pieces plus wall blocks as recorded at placement.
            int total = t.Count + t.WallCount;
            string details = (t.Terrain.Count > 0 ? "; рельеф возвращён в " + restored + " зонах из " + t.Terrain.Count : "")
                + chestText
                + (t.Sentries > 0 || sentries > 0 ? "; часовых убрано без добычи " + sentries + ", было поставлено " + t.Sentries : "")
                + (t.Garrison > 0 || garrison > 0 ? "; бойцов гарнизона убрано без добычи " + garrison + ", было поставлено " + t.Garrison : "");
            if (removed == 0 && total > 0)
            {
                Plugin.Log.LogWarning("Отступники: башня " + t.Id + " у (" + t.X.ToString("0") + ", " + t.Z.ToString("0")
                                      + ") — объекты по метке не найдены (было " + total + "); "
                                      + "ничего не убрано, запись о башне удалена" + details + ".");
                return "ВНИМАНИЕ: объекты башни " + t.Id + " у (" + t.X.ToString("0") + ", " + t.Z.ToString("0") + ") не найдены (было "
                    + total + ") — ничего не убрано; "
                    + "если башня стоит в мире, она осталась. Запись о башне удалена, новую ставить можно" + details;
            }
            Plugin.Log.LogInfo("Отступники: башня " + t.Id + " убрана — объектов найдено и убрано " + removed + ", было " + total + " "
                               + "(башня " + t.Count + ", стена " + t.WallCount + ")" + details + ".");
            return "башня " + t.Id + " убрана: объектов найдено и убрано " + removed + ", было " + total
                + " (башня " + t.Count + ", стена " + t.WallCount + ")" + details;
        }

        // Записи о башне нет — убрать объекты с меткой башни рядом с администратором.
        private string StopStray(string adminId)
        {
            // Needs an online admin, since the stray objects are searched around his position.
            CampWorld.PlayerInfo admin = Admin(adminId);
            if (admin.Peer == null) { return "башни нет"; }
            List<ZDO> stray = TowerWorld.Stray(admin.Pos);
            if (stray.Count == 0) { return "башни нет (и рядом с вами нет объектов с меткой башни)"; }
            // Tower ids come from the TowerKey of each stray object, and every distinct id also
            // gets its sentry and garrison camps cleared.
            List<string> ids = stray.Select(z => z.GetString(TowerKey, "")).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            string names = string.Join(", ", ids);
            int sentries = ids.Sum(id => RemoveSentries(id));
            int garrison = ids.Sum(id => RemoveGarrison(id));
            foreach (ZDO zdo in stray) { CampWorld.Destroy(zdo); }
            Plugin.Log.LogWarning("Отступники: записи о башне не было — рядом с администратором у (" + admin.Pos.x.ToString("0") + ", "
                                  + admin.Pos.z.ToString("0") + ") убрано " + stray.Count + " объектов башни " + names
                                  + ", часовых " + sentries + ", бойцов гарнизона " + garrison + ".");
            return "записи не было, убрано " + stray.Count + " объектов башни " + names + ", часовых " + sentries + ", бойцов гарнизона " + garrison;
        }

        /// <summary>
        /// Runs once a second. Each task has its own Guarded wrapper, so one failing task doesn't
        /// stop the others: ping, lifetime (every LifeSeconds), busy zones while a tower or pending
        /// placement exists, and the schedule. `t` and `now` are taken once for the whole pass.
        /// </summary>
        private void TickSecond()
        {
            if (ZRoutedRpc.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null) { return; }
            double now = RealNow();
            TowerEvent t = _state.Tower;
            if (t != null)
            {
                Guarded("пинг", () => TickPing(t));
                if (Time.realtimeSinceStartup >= _nextLife)
                {
                    _nextLife = Time.realtimeSinceStartup + LifeSeconds;
                    Guarded("жизнь башни", () => TickLife(t, now));
                }
            }
            if (_state.Tower != null || _pending != null)
            {
                Guarded("busy-файл", CheckBusy);
            }
            Guarded("расписание", () => TickSchedule(now));
        }

        // Зоны башни — в busy-файл, чтобы World Renewal их не перерисовал.
        private void CheckBusy()
        {
            // Logs only when the problem text changes or clears, so a lasting problem is logged
            // once while the write is retried every second. With CampHost loaded it handles the
            // zones; otherwise they are merged into the busy file here.
            string problem;
            try
            {
                List<CampZone> zones = BusyZones();
                if (zones.Count == 0)
                {
                    _busyProblem = null;
                    return;
                }
                problem = CampHost.Ready ? CampHost.Instance.BusyProblem(zones) : WriteBusyAlone(zones);
            }
            catch (Exception e)
            {
                problem = e.GetType().Name + ": " + e.Message;
            }
            if (problem != null && problem != _busyProblem)
            {
                Plugin.Log.LogWarning("Отступники: башня — зоны башни не защищены от World Renewal: " + problem + "; запись повторяется каждую секунду.");
            }
            else if (problem == null && _busyProblem != null)
            {
                Plugin.Log.LogInfo("Отступники: башня — зоны башни записаны в busy-файл, защита от World Renewal действует.");
            }
            _busyProblem = problem;
        }

        /// <summary>
        /// Appends the zones to "&lt;world&gt;.busy.txt" only when at least one of them is missing
        /// from it. Returns null on success or when nothing was needed, otherwise the problem text.
        /// </summary>
        private static string WriteBusyAlone(List<CampZone> zones)
        {
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, CampWorld.WorldFileName() + ".busy.txt");
                List<CampZone> all = File.Exists(file) ? CampPlanner.ParseZones(File.ReadAllText(file)) : new List<CampZone>();
                HashSet<CampZone> known = new HashSet<CampZone>(all);
                if (zones.All(known.Contains)) { return null; }
                all.AddRange(zones);
                File.WriteAllText(file, CampPlanner.BusyText(all));
                return null;
            }
            catch (Exception e)
            {
                return "состояние лагерей не загружено, а файл не записан (" + e.GetType().Name + ": " + e.Message + ")";
            }
        }

        /// <summary>
        /// Runs one task and logs each distinct failure (task, exception type and message) only
        /// once per session.
        /// </summary>
        private void Guarded(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (_tickLogged.Add(what + "|" + e.GetType().Name + "|" + e.Message))
                {
                    Plugin.Log.LogError("Отступники: башня — " + what + " (такая же ошибка дальше без повторов в журнале): " + e);
                }
            }
        }

        /// <summary>
        /// Players that count for the schedule: a non-zero player id, on the surface, and not near
        /// a trial.
        /// </summary>
        private static List<CampWorld.PlayerInfo> SurfacePlayers(List<CampWorld.PlayerInfo> all)
        {
            return all.Where(p => p.PlayerId != 0L && CampWorld.OnSurface(p.Pos) && !TrialNear(p.Pos)).ToList();
        }

        private void TickSchedule(double now)
        {
            // Starts a scheduled search only when nothing else runs and the recorded time has
            // come; after that the schedule switch, the world key and Due must also agree.
            if (_unread || TowerWorld.Broken || _state.Tower != null || _job != null || _pending != null || now < _state.NextAt) { return; }
            TowerTimes times = TowerConfig.Times();
            if (!times.Enabled || !TowerSchedule.KeyOk(TowerConfig.RequireKey.Value, ZoneSystem.instance.GetGlobalKeys())) { return; }
            List<CampWorld.PlayerInfo> players = SurfacePlayers(CampWorld.Players());
            if (!TowerSchedule.Due(times, now, _state.NextAt, false, false, true, players.Count)) { return; }
            // NextAt moves forward and is saved before the search starts. If the save fails, this
            // start is dropped and NextAt is set to the failure retry time instead.
            _state.NextAt = TowerSchedule.NextAfterStart(times, now);
            if (!Save())
            {
                _state.NextAt = TowerSchedule.NextAfterFailure(times, now);
                Plugin.Log.LogWarning("Отступники: башня по расписанию не запущена: состояние не записывается (см. ошибку выше); повтор через "
                                      + CampPlanner.Minutes(times.RetrySeconds) + ".");
                return;
            }
            // The search centre is a random surface player's position shifted by SearchOffset from
            // two random numbers and snapped to a zone centre. Scheduled searches always build a
            // wall.
            CampWorld.PlayerInfo player = players[_rng.Next(players.Count)];
            double ox, oz;
            TowerSchedule.SearchOffset(_rng.NextDouble(), _rng.NextDouble(), out ox, out oz);
            float x, z;
            TowerPlanner.ZoneCentre(player.Pos.x + (float)ox, player.Pos.z + (float)oz, out x, out z);
            float radius = TowerConfig.SearchRadius.Value;
            _job = new SearchJob
            {
                AdminId = "", Wall = true, X = x, Z = z, Radius = radius,
                Search = new TowerSearch(TowerSearch.RingsFor(radius)),
                Biomes = TowerConfig.Biomes.Value, Scheduled = true, MinPlayer = TowerConfig.MinPlayerDistance.Value
            };
            Plugin.Log.LogInfo("Отступники: башня — по расписанию начат поиск площадки вокруг точки (" + x.ToString("0") + ", " + z.ToString("0")
                               + ") в " + Math.Sqrt(ox * ox + oz * oz).ToString("0") + " м от игрока " + player.Name
                               + ", радиус " + radius.ToString("0") + " м, "
                               + "биомы: " + _job.Biomes + ", не ближе " + _job.MinPlayer.ToString("0") + " м к игрокам (на поверхности "
                               + players.Count + "), " + TowerConfig.EventDistance.Value.ToString("0") + " м "
                               + "к другим событиям и " + TowerConfig.BaseDistance.Value.ToString("0")
                               + " м к вещам игроков; время следующей башни записано: через " + CampPlanner.Minutes(times.IntervalSeconds) + ".");
        }

        /// <summary>
        /// Sets NextAt to the failure retry time. If the save fails, the file keeps its earlier
        /// value, which the log describes as a full interval ahead.
        /// </summary>
        private void ScheduleFailed(string why)
        {
            TowerTimes times = TowerConfig.Times();
            _state.NextAt = TowerSchedule.NextAfterFailure(times, RealNow());
            bool saved = Save();
            Plugin.Log.LogInfo("Отступники: башня по расписанию не поставлена — " + why + "; повтор через " + CampPlanner.Minutes(times.RetrySeconds)
                               + (saved ? "." : " (в файле осталось время через целый интервал: запись не удалась)."));
        }

        // Башня поставлена: объявление всем, пинг, busy-файл.
        private void Placed(TowerEvent t)
        {
            try
            {
                // Clears memory left from any earlier tower; the first lifetime check waits
                // LifeSeconds.
                Forget();
                _nextLife = Time.realtimeSinceStartup + LifeSeconds;
                CheckBusy();
                float ping = TowerConfig.PingSeconds.Value;
                CampWorld.MessageAll(TowerTexts.Appeared(t.Loot.Count > 0, ping > 0f));
                TickPing(t);
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " объявлена всем игрокам (в сети " + ZNet.instance.GetPeers().Count + "); "
                                   + (ping > 0f ? "пинг «" + PingTitle + "» всем раз в " + Mathf.Max(1f, ping).ToString("0.#") + " с" : "пинга нет (Tower.PingSeconds = 0)")
                                   + "; зон для World Renewal: " + BusyZones().Count + "; срок " + TowerConfig.DurationHours.Value.ToString("0.##") + " ч"
                                   + (t.Scheduled ? "; следующая по расписанию через " + TowerConfig.IntervalHours.Value.ToString("0.##") + " ч"
                                                  : "; поставлена командой — расписание не сдвинуто") + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: башня " + t.Id + " — объявление и пинг: " + e);
            }
        }

        /// <summary>
        /// Resets per-tower memory: ping timing, the once-per-tower warnings and logs, the
        /// missing-chest count, the age of the ping alive count, and the last fight time.
        /// </summary>
        private void Forget()
        {
            _nextPing = 0f;
            _warnedOf = "";
            _waitLoggedOf = "";
            _lastWarnedOf = "";
            _chestMissing = 0;
            _pingAliveAt = float.MinValue;
            _lastFight = 0d;
        }

        /// <summary>
        /// Zones to protect around the tower and around a pending placement, each within max(40 m,
        /// wall radius + margin + skirt). For example, 20 + 4 + 6 = 30 m, so 40 m is used.
        /// </summary>
        internal List<CampZone> BusyZones()
        {
            List<CampZone> zones = new List<CampZone>();
            float radius = Mathf.Max(BusyRadius, TowerConfig.WallRadius.Value + TowerConfig.Margin.Value + TowerConfig.Skirt.Value);
            TowerEvent tower = _state == null ? null : _state.Tower;
            if (tower != null) { zones.AddRange(CampPlanner.BusyZones(tower.X, tower.Z, radius)); }
            Pending p = _pending;
            if (p != null) { zones.AddRange(CampPlanner.BusyZones(p.Center.x, p.Center.z, radius)); }
            return zones;
        }

        /// <summary>
        /// Pinging stops once removal is decided or the chest has emptied, and runs every
        /// PingSeconds but never more often than once a second. The alive count is 0 without
        /// garrison or with the chest open; otherwise it is recounted at most every 30 s.
        /// </summary>
        private void TickPing(TowerEvent t)
        {
            float ping = TowerConfig.PingSeconds.Value;
            if (ping <= 0f || t.EndedAt > 0d || t.EmptiedAt > 0d || Time.realtimeSinceStartup < _nextPing) { return; }
            _nextPing = Time.realtimeSinceStartup + Mathf.Max(1f, ping);
            if (t.Garrison <= 0 || t.ChestOpen)
            {
                _pingAlive = 0;
            }
            else if (_pingAliveOf != t.Id || Time.realtimeSinceStartup - _pingAliveAt >= AliveSeconds)
            {
                _pingAlive = Garrison(t).Count;
                _pingAliveAt = Time.realtimeSinceStartup;
                _pingAliveOf = t.Id;
            }
            CampWorld.PingAll(CampWorld.PingChannel("tower", t.Id), Centre(t), PingTitle, TowerTexts.PingDetail(_pingAlive, t.ChestOpen));
        }

        /// <summary>
        /// Messages surface players within the given horizontal distance of the centre.
        /// </summary>
        private static void TellNear(Vector3 center, float distance, string text)
        {
            foreach (CampWorld.PlayerInfo player in CampWorld.Players())
            {
                if (CampWorld.OnSurface(player.Pos) && Utils.DistanceXZ(player.Pos, center) < distance)
                {
                    CampWorld.Message(player.Peer, text);
                }
            }
        }

        // Срок, сундук и уборка башни.
        private void TickLife(TowerEvent t, double now)
        {
            // Runs every LifeSeconds. It stamps chest times, warns about expiry, decides or
            // withdraws removal, and removes the tower once RemoveNow agrees.
            TowerTimes times = TowerConfig.Times();
            Vector3 centre = Centre(t);
            // Players within 100 m refresh _lastNear, which keeps the tower from being removed for
            // 120 s after they leave.
            int near = CampWorld.Players().Count(p => CampWorld.OnSurface(p.Pos) && Utils.DistanceXZ(p.Pos, centre) < NearDistance);
            if (near > 0) { _lastNear = now; }
            bool changed = false;
            // A chest recorded as open without an open time is treated as opened now.
            if (t.ChestOpen && t.OpenedAt <= 0d)
            {
                t.OpenedAt = now;
                changed = true;
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — сундук открыт, времени открытия в записи не было: считается открытым сейчас.");
            }
            if (t.ChestOpen && t.EmptiedAt <= 0d)
            {
                ZDO chest = TowerWorld.FindChest(centre, t.Id);
                int items = chest != null ? TowerWorld.ChestItems(chest) : 0;
                // A missing chest must be missing on two checks in a row (about 20 s apart) before
                // it counts as emptied. A chest whose contents can't be read (negative count)
                // never counts as empty here.
                _chestMissing = chest == null ? _chestMissing + 1 : 0;
                if (chest != null && items == 0 || _chestMissing >= 2)
                {
                    t.EmptiedAt = now;
                    changed = true;
                    Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — сундук " + (chest != null ? "открыт и пуст" : "не найден (считается пустым)")
                                       + ": башня уйдёт через " + CampPlanner.Minutes(times.AfterEmptySeconds) + "; пинг прекращён.");
                }
            }
            TowerEnd end = TowerSchedule.End(times, t, now);
            // Warns nearby players once per tower when at most 600 s remain and the chest is still
            // locked. Leaving gets the minutes left, for example 480 s gives 8.
            if (t.EndedAt <= 0d && end == TowerEnd.None && !t.ChestOpen && _warnedOf != t.Id)
            {
                double left = t.StartedAt + times.DurationSeconds - now;
                if (left <= ExpiryWarnSeconds)
                {
                    _warnedOf = t.Id;
                    TellNear(centre, WarnDistance, TowerTexts.Leaving(left / LastWarnSeconds));
                    Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — срок истекает через " + CampPlanner.Minutes(left)
                                       + ": игроки ближе " + WarnDistance.ToString("0") + " м предупреждены.");
                }
            }
            // When an end reason first appears, EndedAt is stamped. With a player wait under 60 s
            // the last-minute warning goes out at once; otherwise players hear the wait in
            // minutes, unless the chest has emptied.
            if (t.EndedAt <= 0d && end != TowerEnd.None)
            {
                t.EndedAt = now;
                changed = true;
                if (times.WaitPlayersSeconds < LastWarnSeconds)
                {
                    _lastWarnedOf = t.Id;
                    TellNear(centre, NearDistance, "Башня отступников рухнет через минуту — спускайтесь.");
                }
                else if (end != TowerEnd.Emptied)
                {
                    TellNear(centre, NearDistance, TowerTexts.Leaving(times.WaitPlayersSeconds / LastWarnSeconds));
                }
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — пора уйти (" + EndName(end) + "); игроков ближе "
                                   + NearDistance.ToString("0") + " м: " + near + "; "
                                   + "уйдёт, когда их не станет, но не позже чем через " + CampPlanner.Minutes(times.WaitPlayersSeconds) + ".");
            }
            else if (t.EndedAt > 0d && end == TowerEnd.None)
            {
                // A removal decided earlier is withdrawn when End no longer gives a reason, and
                // the per-tower warnings are reset.
                t.EndedAt = 0d;
                _waitLoggedOf = "";
                _lastWarnedOf = "";
                changed = true;
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — решение об уборке отменено: сундук открыт"
                                   + (t.EmptiedAt > 0d ? " и опустел" : "") + ", башня уйдёт по правилам сундука.");
            }
            if (changed) { Save(); }
            if (t.EndedAt <= 0d) { return; }

            // The tower counts as busy when players are near now, or were near, or a fight
            // happened, within the last 120 s. RemoveNow then gets a player count of at least 1,
            // otherwise 0.
            bool busy = near > 0 || now - _lastNear < AwaySeconds || now - _lastFight < AwaySeconds;
            if (TowerSchedule.RemoveNow(times, t.EndedAt, now, busy ? Math.Max(1, near) : 0))
            {
                Collapse(t, end, now, near);
                return;
            }
            // The last-minute warning goes out once, when less than 60 s remain before the forced
            // deadline EndedAt + WaitPlayersSeconds.
            if (_lastWarnedOf != t.Id && now >= t.EndedAt + times.WaitPlayersSeconds - LastWarnSeconds)
            {
                _lastWarnedOf = t.Id;
                TellNear(centre, NearDistance, "Башня отступников рухнет через минуту — спускайтесь.");
                Plugin.Log.LogInfo("Отступники: башня " + t.Id + " — до принудительной уборки меньше минуты, игроки ближе "
                                   + NearDistance.ToString("0") + " м предупреждены (" + near + ").");
                return;
            }
            // The waiting state is logged once per tower.
            if (_waitLoggedOf != t.Id)
            {
                _waitLoggedOf = t.Id;
                Plugin.Log.LogInfo("Отступники: башню " + t.Id + " пора убрать, но рядом игроки (" + near + ") или только что шёл бой — ждёт, "
                                   + "не дольше чем ещё " + CampPlanner.Minutes(t.EndedAt + times.WaitPlayersSeconds - now) + ".");
            }
        }

        /// <summary>
        /// Logs a final summary with counts taken before removal, then removes the tower through
        /// Remove and tells everyone.
        /// </summary>
        private void Collapse(TowerEvent t, TowerEnd reason, double now, int near)
        {
            int garrison = t.Garrison > 0 ? Garrison(t).Count : 0;
            int sentries = t.Sentries > 0 ? Sentries(t).Count : 0;
            ZDO chest = t.Loot.Count > 0 ? TowerWorld.FindChest(Centre(t), t.Id) : null;
            int items = chest != null ? TowerWorld.ChestItems(chest) : 0;
            string chestText = t.Loot.Count == 0 ? "сундука не было"
                : chest == null ? "сундук не найден"
                : "сундук " + (chest.GetInt(LockedKey, 0) > 0 ? "заперт" : "открыт") + ", предметов в нём "
                  + (items < 0 ? "не прочитано" : items.ToString()) + " (наград было положено " + t.Loot.Count + ")";
            Plugin.Log.LogInfo("Отступники: башня " + t.Id + " уходит — причина: " + EndName(reason) + "; стояла "
                               + CampPlanner.Minutes(now - t.StartedAt) + " (" + (t.Scheduled ? "по расписанию" : "по команде")
                               + "), решение принято " + CampPlanner.Minutes(now - t.EndedAt) + " назад, "
                               + "игроков ближе " + NearDistance.ToString("0") + " м: " + near + "; вожак " + (t.LeaderDown ? "убит" : "жив")
                               + ", гарнизона осталось " + garrison + " из " + t.Garrison + ", "
                               + "часовых " + sentries + " из " + t.Sentries + "; " + chestText + ".");
            Remove(t);
            CampWorld.MessageAll("Башня отступников рухнула.");
        }

        /// <summary>
        /// Horizontal distance from the admin to a zone centre.
        /// </summary>
        private static float Away(CampWorld.PlayerInfo admin, float cx, float cz)
        {
            return Utils.DistanceXZ(admin.Pos, new Vector3(cx, 0f, cz));
        }

        /// <summary>
        /// The tower's base point as recorded at placement.
        /// </summary>
        private static Vector3 Centre(TowerEvent t)
        {
            return new Vector3(t.X, t.Y, t.Z);
        }

        /// <summary>
        /// Seconds since the Unix epoch. All times saved in the state use this clock, so they stay
        /// valid across restarts; Time.realtimeSinceStartup is used only for in-session intervals.
        /// </summary>
        private static double RealNow()
        {
            return (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// A placement that waits for zones. Since is in Time.realtimeSinceStartup seconds, Missing
        /// is the latest count of zones not yet generated, and PlayerClear is the extra player
        /// distance from a search (0 for commands).
        /// </summary>
        private sealed class Pending
        {
            public Vector3 Center;
            public bool Wall;
            public string At;
            public string AdminId;
            public List<Vector2s> Zones;
            public float Since;
            public int Missing;
            public bool Scheduled;
            public float PlayerClear;
        }

        /// <summary>
        /// Surroundings that Around gathers for Evaluate. HasSmuggler and HasTemple tell whether
        /// the matching position holds a real value.
        /// </summary>
        private sealed class Site
        {
            public bool Search;
            public float PlayerDistance;
            public float EventDistance;
            public float BaseDistance;
            public bool HasSmuggler;
            public bool HasTemple;
            public Vector3 Smuggler;
            public Vector3 Temple;
            public readonly List<Vector3> Camps = new List<Vector3>();
            public readonly List<CampZone> Zones = new List<CampZone>();
        }

        /// <summary>
        /// State of one site search across frames: centre, radius, the ring walker, counters for
        /// candidates outside the radius, time and frames spent, and the cached Site, refreshed
        /// once a second using SiteAt.
        /// </summary>
        private sealed class SearchJob
        {
            public string AdminId;
            public bool Wall;
            public float X;
            public float Z;
            public float Radius;
            public string Biomes;
            public TowerSearch Search;
            public int Outside;
            public double Ms;
            public int Frames;
            public bool Scheduled;
            public float MinPlayer;
            public Site Site;
            public float SiteAt;
            public readonly TowerSearchStats Stats = new TowerSearchStats();
        }
    }
}
