/*
 * Runs the server side of a smuggler event. Per-world state is loaded from a file under the config
 * folder and shared with MercHost along with the Save delegate. A once-per-second Tick then does
 * one of two things. If a stay exists, it tracks the stay's ship, crew and trader ZDOs and closes
 * the stay when they go missing or its time runs out. If not, it runs a multi-tick randomized
 * search for a coastal spot near surface players and spawns a ship with its crew there. Clients
 * reach OnAsk through RpcAsk to sell black metal for bank coins or hire a mercenary squad, and get
 * RpcAnswer and RpcState replies. Admin commands Start, Stop and Status work on the same fields
 * and read _state directly, so they depend on a completed load (Ready).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Elralix.Clock;
using UnityEngine;
using Random = System.Random;

namespace Renegades {

    /// <summary>
    /// Контрабандист: корабль у берега, монеты в обмен на чёрный металл и найм отрядов наёмников.
    /// </summary>
    internal sealed class SmugglerHost : Core.ISmugglerHost {

        /// <summary>
        /// RpcAsk is registered on each peer's ZRpc in RegisterPeer and handled by OnAsk. The
        /// server sends RpcAnswer and RpcState back on the asking peer's own ZRpc.
        /// </summary>
        internal const string RpcAsk = "elralix.Renegades.SmugglerAsk";
        internal const string RpcAnswer = "elralix.Renegades.SmugglerAnswer";
        internal const string RpcState = "elralix.Renegades.SmugglerState";

        /// <summary>
        /// Single shared instance; RegisterPeer binds its OnAsk, so every peer's requests reach the
        /// same state.
        /// </summary>
        internal static readonly SmugglerHost Instance = new SmugglerHost();

        public SmugglerHost() { }

        /// <summary>
        /// True once EnsureLoaded has installed state. Tick resets it to false by nulling _state
        /// when loading throws.
        /// </summary>
        internal static bool Ready => Instance._state != null;

        // --- учёт корабля стоянки -------------------------------------------

        private const float SettleSeconds = 10f;
        /// <summary>
        /// The orphan sweep runs once, between 15 and 16 seconds after a load. That is five seconds
        /// after stay tracking starts at SettleSeconds, because the tick runs at most once per
        /// second.
        /// </summary>
        private const float SweepDelay = 15f;
        private const float ScanSeconds = 10f;
        /// <summary>
        /// Number of crew spawn attempts in Spawn: index 0 becomes the marksman trader and the rest
        /// are bruisers. The same number is the "of N" figure in logs and status.
        /// </summary>
        private const int CrewSize = 3;
        private const float LoadRetrySeconds = 5f;
        private const float SaveRetrySeconds = 5f;

        /// <summary>
        /// Null until EnsureLoaded succeeds. The same object is handed to MercHost.Instance.State,
        /// so squads written there are saved by this class's Save.
        /// </summary>
        private Core.SmugglerState _state;
        /// <summary>
        /// _world and _zdos together identify what was loaded. A different world name or a new
        /// ZDOMan instance makes EnsureLoaded load again.
        /// </summary>
        private string _world;
        private ZDOMan _zdos;
        private string _path;
        /// <summary>
        /// Time.time of the last successful load; the settle wait and the one-time sweep are both
        /// measured from it.
        /// </summary>
        private float _loadedAt;
        private float _nextLoad;
        private bool _swept;
        private float _nextTick;
        private float _nextPing;
        private float _nextScan;
        /// <summary>
        /// Cached ids of the ship, the trader and the crew. Alive treats an id as gone once
        /// RenegadeHost.OwnDestroyed holds it, and TickStay and Trader rediscover them by tag.
        /// </summary>
        private ZDOID _ship = ZDOID.None;
        private ZDOID _trader = ZDOID.None;
        private readonly List<ZDOID> _crew = new List<ZDOID>();
        /// <summary>
        /// -1 is the reset value: the first count seen after Forget is stored without a change
        /// message, and later differences are logged.
        /// </summary>
        private int _crewSeen = -1;
        /// <summary>
        /// Passed by ref to SmugglerTerms.Lost, which keeps the time an object went missing here.
        /// Forget and a failed tick write -1 into both fields.
        /// </summary>
        private double _shipLostSince = -1;
        private double _traderLostSince = -1;
        /// <summary>
        /// Reason for the last failed placement; Status shows it while no search is running, and a
        /// successful Spawn clears it.
        /// </summary>
        private string _lastFail = "";
        private readonly Random _rng = new Random();
        /// <summary>
        /// Keys already reported by LogOnce; cleared on every load, so each repeated error is
        /// logged once per loaded world.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// False after Forget. The next TickStay then finds the ship by tag and rebuilds the crew
        /// list before tracking continues.
        /// </summary>
        private bool _tracked;
        /// <summary>
        /// Set when a write failed; Tick retries Save once Time.time reaches _nextSave, which is
        /// five seconds after each failure.
        /// </summary>
        private bool _unsaved;
        private float _nextSave;
        /// <summary>
        /// A running placement search that spans several ticks. It is null when idle, and set by
        /// the schedule in TickSearch or by an admin in Start.
        /// </summary>
        private Search _search;

        internal void Tick() {
            // Only the server with live network managers does any work; clients and the main menu
            // return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
            try {
                if (!EnsureLoaded()) return;
            }
            catch (Exception e) {
                // A load failure drops the state, marks MercHost unloaded so it stops using the
                // shared object, and blocks the next load attempt for LoadRetrySeconds.
                _nextLoad = Time.time + LoadRetrySeconds;
                _state = null;
                MercHost.Instance.Loaded = false;
                LogOnce("load", e);
                return;
            }
            // Everything below needs the world, zone and RPC systems, and runs at most once per
            // second of game time.
            if (ZoneSystem.instance == null || WorldGenerator.instance == null || ZRoutedRpc.instance == null || Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            // Save retries run before the settle check, so a failed write keeps retrying during
            // the first seconds after a load.
            if (_unsaved && Time.time >= _nextSave) Save();
            // For SettleSeconds after a load nothing else happens: no sweep, stay tracking or
            // search.
            if (Time.time - _loadedAt < SettleSeconds) return;
            try {
                double now = RealClock.Now;
                if (!_swept && Time.time - _loadedAt >= SweepDelay) {
                    _swept = true;
                    SweepOrphans();
                }
                Core.SmugglerStay stay = _state.Stay;
                // An existing stay cancels any search in progress, for example when an admin
                // placed the ship while a scheduled search was running.
                if (stay != null) { _search = null; TickStay(stay, now); }
                else TickSearch(now, SmugglerConfig.Numbers());
            }
            catch (Exception e) {
                // Any error in stay or search handling drops the search, resets both loss timers
                // so a missing object is timed afresh, and pauses ticking for 30 seconds.
                _search = null;
                _nextTick = Time.time + 30f;
                _shipLostSince = _traderLostSince = -1;
                LogOnce("tick", e);
            }
        }

        private void LogOnce(string where, Exception e) {
            // Example key "tick|NullReferenceException|message": the first occurrence is logged
            // with its stack trace and identical later ones are suppressed until the next load.
            string key = where + "|" + e.GetType().Name + "|" + e.Message;
            if (_logged.Add(key))
                Plugin.Log.LogError($"Отступники: контрабандист ({where}): {e}");
        }

        /// <summary>
        /// Returns true without work while the same world and ZDOMan are loaded. Otherwise it marks
        /// MercHost unloaded, then reads state at most once per LoadRetrySeconds.
        /// </summary>
        private bool EnsureLoaded() {
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return false;
            if (_state != null && _world == world && ReferenceEquals(_zdos, ZDOMan.instance)) return true;
            MercHost.Instance.Loaded = false;
            if (Time.time < _nextLoad) return false;

            string dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, CampWorld.WorldFileName() + ".smuggler");
            // Save writes ".tmp", deletes the main file, then renames. If that stops between
            // delete and rename, only ".tmp" exists, and it is read instead. With neither file, a
            // fresh state is used.
            string read = File.Exists(path) ? path : File.Exists(path + ".tmp") ? path + ".tmp" : null;
            Core.SmugglerState loaded = read != null ? Core.SmugglerState.Parse(File.ReadAllText(read)) : new Core.SmugglerState();

            double now = RealClock.Now;
            // NextAt from the file is passed through InitialNext against the current real-clock
            // time before anything reads the schedule.
            loaded.NextAt = Core.SmugglerTerms.InitialNext(loaded.NextAt, now);

            _world = world; _zdos = ZDOMan.instance; _path = path; _state = loaded;
            // Per-load caches are reset so the sweep runs again and old search or error data does
            // not carry over to the new world.
            _loadedAt = Time.time; _swept = false; _search = null; _lastFail = ""; _logged.Clear();
            _unsaved = false;
            // Cached ship and crew ids belonged to the previous load; Forget makes TickStay find
            // them again by tag.
            Forget();
            MercHost.Instance.State = loaded;
            MercHost.Instance.Save = Save;
            MercHost.Instance.Loaded = true;
            // Writing right away puts the state into the main file, which also replaces a leftover
            // ".tmp" that was just read.
            Save();

            Core.SmugglerStay stay = loaded.Stay;
            Core.SmugglerNumbers n = SmugglerConfig.Numbers();
            Plugin.Log.LogInfo($"Отступники: контрабандист — "
                               + (read == null ? "файла состояния нет, " : "")
                               + (stay == null ? "стоянки в файле нет" : $"в файле стоянка {stay.Id} ({Core.RenegadeAdmin.TierName(stay.Tier)}, контрабандист {stay.Trader}, "
                                                                          + $"уйдёт через {Core.CampPlanner.Minutes(stay.ExpiresAt - now)}, куплено чёрного металла {Core.SmugglerTerms.Metal(stay)} за {stay.Paid} монет)")
                               + $"; отрядов наёмников в файле {loaded.Squads.Count}; расписание {(n.SmugglerEnabled ? "включено" : "выключено")}, "
                               + $"раз в {SmugglerConfig.EveryHours.Value:0.##} ч, стоянка {SmugglerConfig.StayMinutes.Value:0.#} мин; "
                               + Core.SmugglerTexts.Schedule(loaded, now, 1, n) + ".");
            return true;
        }

        /// <summary>
        /// Clears all per-stay tracking but leaves _state, _search and _unsaved alone. The ping and
        /// scan timers go to zero, so both fire on the next chance.
        /// </summary>
        private void Forget() {
            _tracked = false;
            _ship = ZDOID.None;
            _trader = ZDOID.None;
            _crew.Clear();
            _crewSeen = -1;
            _shipLostSince = _traderLostSince = -1;
            _nextPing = _nextScan = 0f;
        }

        /// <summary>
        /// Writes the temporary file, then replaces the main file with it. A failure logs once per
        /// run of failures, sets _unsaved and schedules a retry; the next success logs the
        /// recovery.
        /// </summary>
        private void Save() {
            try {
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, _state.Serialize());
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
                if (_unsaved) {
                    _unsaved = false;
                    Plugin.Log.LogInfo("Отступники: контрабандист — состояние сохранено после сбоя записи.");
                }
            }
            catch (Exception e) {
                if (!_unsaved)
                    Plugin.Log.LogError($"Отступники: контрабандист — состояние НЕ сохранено ({_path}): {e.Message}. "
                                        + $"Запись повторяется каждые {SaveRetrySeconds:0} с; "
                                        + "до успеха перезапуск сервера потеряет нанятые отряды и счётчики стоянки.");
                _unsaved = true;
                _nextSave = Time.time + SaveRetrySeconds;
            }
        }

        // --- корабли и команда ----------------------------------------------

        private static ZDO Alive(ZDOID uid) {
            // Ids this mod has already destroyed are treated as absent even if the ZDO can still
            // be fetched.
            if (uid.IsNone() || RenegadeHost.OwnDestroyed.Contains(uid)) return null;
            return ZDOMan.instance.GetZDO(uid);
        }

        private static List<ZDO> Ships() {
            List<ZDO> all = new List<ZDO>();
            int index = 0;
            // The iterative lookup returns false until it has gone over all ZDOs, so this empty
            // loop collects every ship in one call.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VikingShip", all, ref index)) { }
            // Only ships carrying a non-empty smuggler event tag count; ordinary player ships of
            // the same prefab are ignored.
            return all.Where(z => !RenegadeHost.OwnDestroyed.Contains(z.m_uid) && !string.IsNullOrEmpty(z.GetString("elralix.Smuggler.event", ""))).ToList();
        }

        private static ZDO FindShip(string stayId) {
            return Ships().FirstOrDefault(z => z.GetString("elralix.Smuggler.event", "") == stayId);
        }

        /// <summary>
        /// Rebuilds the crew list from the stay's camp label. If several members carry the trader
        /// flag, the last one listed becomes _trader; if none does, _trader stays None.
        /// </summary>
        private void TrackCrew(Core.SmugglerStay stay) {
            _crew.Clear();
            _trader = ZDOID.None;
            foreach (ZDO z in RenegadeHost.Instance.CampMembers(Core.SmugglerLabels.Label(stay.Id))) {
                if (RenegadeHost.OwnDestroyed.Contains(z.m_uid)) continue;
                _crew.Add(z.m_uid);
                if (z.GetInt("elralix.Smuggler.trader", 0) == 1) _trader = z.m_uid;
            }
        }
        private List<ZDO> LiveCrew(Core.SmugglerStay stay) {
            string label = Core.SmugglerLabels.Label(stay.Id);
            // A cached member counts only while it exists and still carries this stay's camp
            // label. A relabelled member drops out even though its ZDO lives on.
            return _crew.Select(Alive).Where(z => z != null && z.GetString("elralix.Renegades.camp", "") == label).ToList();
        }

        private static List<CampWorld.PlayerInfo> Surface(List<CampWorld.PlayerInfo> all) {
            // Players with PlayerId 0 are excluded, as are players not on the world surface
            // according to CampWorld.OnSurface.
            return all.Where(p => p.PlayerId != 0L && CampWorld.OnSurface(p.Pos)).ToList();
        }

        private void TickStay(Core.SmugglerStay stay, double now) {
            // First tick for this stay since a load, Forget or Spawn. After a load, the ship and
            // crew are found here by tag.
            bool justLoaded = !_tracked;
            if (justLoaded) {
                _tracked = true;
                ZDO onBoard = FindShip(stay.Id);
                _ship = onBoard != null ? onBoard.m_uid : ZDOID.None;
                TrackCrew(stay);
                _nextScan = Time.time + ScanSeconds;
            }
            // If the cached ship id is gone, a ship carrying the same stay tag is adopted, so
            // tracking continues when the ship's ZDO id changes.
            ZDO ship = Alive(_ship);
            if (ship == null) {
                ship = FindShip(stay.Id);
                if (ship != null) {
                    Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — корабля {_ship} нет, по метке стоянки найден {ship.m_uid}: стоянка следит за ним.");
                    _ship = ship.m_uid;
                }
            }
            List<ZDO> crew = LiveCrew(stay);
            ZDO trader = Alive(_trader);
            // With no trader or no live crew, the camp is rescanned, but at most once per
            // ScanSeconds because CampMembers goes over many ZDOs.
            if (trader == null || crew.Count == 0) {
                if (Time.time >= _nextScan) {
                    _nextScan = Time.time + ScanSeconds;
                    TrackCrew(stay);
                    crew = LiveCrew(stay);
                    trader = Alive(_trader);
                }
            }
            if (justLoaded)
                Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} после запуска — корабль {(ship == null ? "не найден" : $"на месте ({ship.m_uid}, {OwnerText(ship)})")}, "
                                   + $"команды {crew.Count} из {CrewSize}, контрабандист {(trader == null ? "не найден" : "на месте")}; "
                                   + $"уйдёт через {Core.CampPlanner.Minutes(stay.ExpiresAt - now)}.");
            if (crew.Count != _crewSeen) {
                if (_crewSeen >= 0)
                    Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — команды {crew.Count} из {CrewSize} (было {_crewSeen})"
                                       + (trader == null ? ", контрабандиста нет" : "") + ".");
                _crewSeen = crew.Count;
            }
            // Checks run in order: ship loss, then trader loss, then expiry. The first that holds
            // closes the stay and ends the tick.
            if (Core.SmugglerTerms.Lost(ship != null, now, ref _shipLostSince)) {
                Close(stay, "корабль не найден 30 с подряд", now);
                return;
            }
            if (Core.SmugglerTerms.Lost(trader != null, now, ref _traderLostSince)) {
                Close(stay, "контрабандиста нет 30 с подряд (погиб, выбыл за борт или убран renegade clear)", now);
                return;
            }
            if (Core.SmugglerTerms.Expired(stay, now)) {
                Close(stay, "срок стоянки вышел", now);
                return;
            }
            // The map ping is refreshed every PingSeconds at the ship's current position, not at
            // the saved stay coordinates.
            if (ship != null && Time.time >= _nextPing) {
                _nextPing = Time.time + Core.SmugglerTerms.PingSeconds;
                CampWorld.PingAll(CampWorld.PingChannel("smuggler", stay.Id), ship.GetPosition(),
                                  "Контрабандист", Core.SmugglerTexts.PingDetail(stay.ExpiresAt, now));
            }
        }

        private static string OwnerText(ZDO zdo) {
            // 0 means no owner, the server's own session id means the server simulates it, and
            // otherwise the owner is looked up among connected peers.
            long owner = zdo.GetOwner();
            if (owner == 0L) return "владельца нет";
            if (owner == ZDOMan.GetSessionID()) return "владелец сервер";
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            return peer == null ? $"владелец {owner} (не подключён)" : $"владелец клиент {peer.m_playerName}";
        }

        private void Close(Core.SmugglerStay stay, string why, double now) {
            // Crew is removed through the camp label, not the cached ids, so members found only by
            // label are removed too.
            int removed = RenegadeHost.Instance.ClearCamp(Core.SmugglerLabels.Label(stay.Id));
            ZDO ship = Alive(_ship) ?? FindShip(stay.Id);
            if (ship != null) CampWorld.Destroy(ship);
            // Only the stay is dropped; _state.Squads is left untouched, which is why Stop reports
            // that hired squads serve out their time.
            _state.Stay = null;
            Forget();
            Save();
            CampWorld.MessageAll("Контрабандист снялся с якоря.");
            Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — стоянка окончена ({why}); "
                               + $"убрано команды {removed}{(ship != null ? ", корабль убран" : ", корабля не было")}; "
                               + $"стоял {Core.CampPlanner.Minutes(now - stay.StartedAt)}, куплено чёрного металла {Core.SmugglerTerms.Metal(stay)} за {stay.Paid} монет (счетов {stay.Metal.Count}).");
        }

        /// <summary>Осиротевшие стоянки: корабль-отступник не учтённого стоянкой вида, либо метка кэмпа стоянки без неё.</summary>
        private void SweepOrphans() {
            // With no stay, keep and keepLabel are null. Every tagged ship has a non-empty tag, so
            // all of them are destroyed, along with every smuggler camp label.
            string keep = _state.Stay != null ? _state.Stay.Id : null;
            string keepLabel = keep != null ? Core.SmugglerLabels.Label(keep) : null;
            List<ZDO> staleShips = Ships().Where(z => z.GetString("elralix.Smuggler.event", "") != keep).ToList();
            foreach (ZDO z in staleShips) CampWorld.Destroy(z);
            List<string> labels = RenegadeHost.Instance.Renegades().Select(r => r.Camp)
                .Where(c => Core.SmugglerLabels.IsLabel(c) && c != keepLabel).Distinct().ToList();
            // Each distinct stale label is cleared once, and the members removed per label are
            // added into one count.
            int removed = labels.Sum(label => RenegadeHost.Instance.ClearCamp(label));
            if (staleShips.Count > 0 || removed > 0)
                Plugin.Log.LogInfo($"Отступники: контрабандист — убрано без стоянки: кораблей {staleShips.Count}, команды {removed} "
                                   + $"({string.Join(", ", labels)}); файл состояния их не знает (перезапуск сервера между сохранениями?).");
        }

        // --- постановка корабля ---------------------------------------------

        private void TickSearch(double now, Core.SmugglerNumbers n) {
            // Whether a search is due is decided only when none is running. After that, the same
            // search continues every tick until it places a ship or fails.
            if (_search == null) {
                if (!Core.SmugglerSchedule.Due(_state, now, Surface(CampWorld.Players()).Count, n)) return;
                _search = new Search { Scheduled = true };
                Plugin.Log.LogInfo("Отступники: контрабандист — по расписанию ищется место у берега.");
            }
            Search s = _search;
            List<CampWorld.PlayerInfo> surface = Surface(CampWorld.Players());
            // With nobody on the surface there is no anchor for ring points, so the search fails
            // and a scheduled one is retried later.
            if (surface.Count == 0) { Fail(s, now, "нет игроков на поверхности мира"); return; }
            s.Ticks++;
            float level = CampWorld.WaterLevel;
            for (int k = 0; k < Core.SmugglerSite.TriesPerTick; k++) {
                s.Tries++;
                // Each try picks a random surface player and a random point in the ring between
                // RingMin and RingMax around them.
                CampWorld.PlayerInfo anchor = surface[_rng.Next(surface.Count)];
                Core.CampPlanner.RingPoint(_rng, anchor.Pos.x, anchor.Pos.z,
                                           Core.SmugglerSite.RingMin, Core.SmugglerSite.RingMax,
                                           out double cx, out double cz);
                float tx = (float)cx, tz = (float)cz;
                float yaw = 0f;
                // Forbidden zones are checked first; SmugglerSite.Check runs only when that
                // returns null. Check returns a refusal reason or null and sets the ship's heading
                // in yaw.
                string refuse = PirateHost.Forbidden(tx, tz) ?? Core.SmugglerSite.Check(CampWorld.Height, tx, tz, level, out yaw);
                // Refusal reasons are counted by text, so the final failure message can summarise
                // why tries were rejected.
                if (refuse != null) { s.Reasons[refuse] = s.Reasons.TryGetValue(refuse, out int seen) ? seen + 1 : 1; continue; }

                // The search ends before spawning, so the next tick does not search again whether
                // Spawn succeeds or fails.
                _search = null;
                float depth = level - CampWorld.Height(tx, tz);
                string where = $"в {Utils.DistanceXZ(anchor.Pos, new Vector3(tx, 0f, tz)):0} м от {anchor.Name}, глубина {depth:0.#} м, попыток {s.Tries}";
                int tier = Core.CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
                // The ship is placed 0.3 above water level at the accepted point, with a tier from
                // the world's current global keys.
                string failed = Spawn(new Vector3(tx, level + 0.3f, tz), yaw, tier, n, where, out string reply);
                if (failed != null) { Fail(s, now, failed); return; }
                // Only scheduled placements advance NextAt, counted from the new stay's start; an
                // admin-started ship leaves the schedule as it was.
                if (s.Scheduled) { _state.NextAt = Core.SmugglerSchedule.Next(_state.Stay.StartedAt, n); Save(); }
                TellAdmin(s.Admin, reply);
                return;
            }
            // After MaxTicks ticks without a valid point, the search fails with the try count and
            // the tallied reasons.
            if (s.Ticks >= Core.SmugglerSite.MaxTicks)
                Fail(s, now, $"места у берега не нашлось за {s.Tries} попыток ({Core.SmugglerSite.Reasons(s.Reasons)})");
        }

        private void Fail(Search s, double now, string why) {
            _search = null;
            string later = "";
            // A scheduled failure moves NextAt to now plus RetrySeconds and saves. An admin search
            // only reports back, without touching the schedule.
            if (s.Scheduled) {
                _state.NextAt = now + Core.SmugglerTerms.RetrySeconds;
                Save();
                later = "; снова через " + Core.CampPlanner.Minutes(Core.SmugglerTerms.RetrySeconds);
            }
            _lastFail = why;
            Plugin.Log.LogWarning($"Отступники: контрабандист не поставлен — {why}{later}.");
            TellAdmin(s.Admin, "корабль контрабандиста не поставлен: " + why);
        }

        private static void TellAdmin(long admin, string text) {
            // Admin id 0 marks a scheduled search, so nobody is messaged; an admin who has
            // disconnected is skipped as well.
            ZNetPeer peer = admin != 0L ? ZNet.instance.GetPeer(admin) : null;
            if (peer != null && !string.IsNullOrEmpty(text)) CampWorld.Message(peer, text);
        }

        /// <summary>
        /// Returns null on success, with the admin reply text in reply, or a reason for failure.
        /// Anything already created is removed on failure.
        /// </summary>
        private string Spawn(Vector3 pos, float yaw, int tier, Core.SmugglerNumbers n, string where, out string reply) {
            reply = null;
            GameObject prefab = ZNetScene.instance.GetPrefab("VikingShip");
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null || prefab.GetComponent<Ship>() == null) return "префаба VikingShip нет в игре";
            // The start time comes from the real clock kept distinct from LastStart, and the stay
            // id and camp label are both derived from it.
            double start = Core.CampPlanner.UniqueStart(RealClock.Now, _state.LastStart);
            string id = Core.CampPlanner.IdOf(start);
            string label = Core.SmugglerLabels.Label(id);
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);

            ZDO ship = null;
            List<ZDO> made = new List<ZDO>();
            try {
                ship = CreateShip(prefab, view, pos, rotation, id);
                // Clears old tracking before crew spawn, so the crew list filled below holds only
                // this ship's members.
                Forget();
                ZDO contact = null;
                string failed = null;
                for (int i = 0; i < CrewSize; i++) {
                    Core.PirateDeckPoint point = Core.PiratePlanner.Deck[i];
                    Vector3 off = new Vector3(point.X, 0f, point.Z);
                    // Each deck offset is rotated by the ship's heading and raised 2.1 units above
                    // the water-level spawn point.
                    Vector3 place = pos + rotation * new Vector3(off.x, 2.1f, off.z);
                    ZDO m = RenegadeHost.Instance.SpawnAt(place, rotation, tier, 1,
                                                          i == 0 ? Core.RenegadeRole.Marksman : Core.RenegadeRole.Bruiser,
                                                          false, label, null, null, null, false, Core.MageSchool.None, out string err);
                    // A failed member is skipped and its error kept. Only a missing member 0 is
                    // fatal: in that case contact stays null and the whole placement is undone,
                    // even if the others spawned.
                    if (m == null) {
                        failed = err;
                        Plugin.Log.LogWarning($"Отступники: контрабандист {id} — член команды не создан: {err}.");
                        continue;
                    }
                    // Members get the stay id and the pirate-style camp label, plus their deck
                    // offset and the tamed flag.
                    m.Set("elralix.Smuggler.event", id);
                    m.Set("elralix.Pirates.event", label);
                    m.Set("elralix.Pirates.off", off);
                    m.Set(ZDOVars.s_tamed, true);
                    if (i == 0) {
                        // The first member is the trader, with the flag that TrackCrew and Trader
                        // look for and a leader name from its seed.
                        m.Set("elralix.Smuggler.trader", 1);
                        m.Set(ZDOVars.s_overrideHoverName, Core.LeaderRules.LeaderName(m.GetInt("elralix.Renegades.seed", 0)));
                        contact = m;
                    }
                    made.Add(m);
                }
                if (contact == null) {
                    RenegadeHost.Instance.RemoveQuietly(made);
                    CampWorld.Destroy(ship);
                    return "контрабандист не создан: " + (failed ?? "см. журнал");
                }

                var stay = new Core.SmugglerStay {
                    Id = id, StartedAt = start, ExpiresAt = start + n.StaySeconds, Tier = tier,
                    X = pos.x, Y = pos.y, Z = pos.z, Yaw = yaw,
                    Trader = contact.GetString(ZDOVars.s_overrideHoverName, "")
                };
                // LastStart is recorded so the next UniqueStart call cannot hand out the same
                // start time and id again.
                _state.LastStart = start;
                _state.Stay = stay;
                // Tracking is filled from what was just created, so TickStay does not need a tag
                // search on its first pass.
                _tracked = true;
                _ship = ship.m_uid;
                _trader = contact.m_uid;
                _crew.AddRange(made.Select(z => z.m_uid));
                _crewSeen = made.Count;
                _nextScan = Time.time + ScanSeconds;
                _lastFail = "";
                Save();

                CampWorld.MessageAll("У берега встал на якорь корабль контрабандиста. Он скупает чёрный металл за монеты и сдаёт внаём бойцов.");
                Vector2s zone = ZoneSystem.GetZone(pos);
                Plugin.Log.LogInfo($"Отступники: контрабандист {id} — корабль VikingShip {ship.m_uid} (зона {zone.x},{zone.y}) встал на якорь у "
                                   + $"({pos.x:0}, {pos.y:0.#}, {pos.z:0}), курс {yaw:0}°, {where}; {Core.RenegadeAdmin.TierName(tier)}; контрабандист {stay.Trader}, "
                                   + $"команды {made.Count} из {CrewSize}; срок {Core.CampPlanner.Minutes(n.StaySeconds)}.");
                reply = $"корабль контрабандиста {id} поставлен у ({pos.x:0}, {pos.z:0}), {Core.RenegadeAdmin.TierName(tier)}: контрабандист {stay.Trader}, "
                        + $"команды {made.Count}; срок {Core.CampPlanner.Minutes(n.StaySeconds)}";
                return null;
            }
            catch (Exception e) {
                Plugin.Log.LogError($"Отступники: контрабандист {id} — сбой при постановке корабля, созданное убирается: {e}");
                // Undo removes the ship and crew created so far and drops the stay if it was
                // already installed.
                Undo(id, label, ship, made);
                return "сбой при постановке корабля (см. журнал): " + e.Message;
            }
        }

        /// <summary>
        /// Clears the stay if it is this one, removes the listed crew and anything else under the
        /// label, destroys the ship, then saves. If this cleanup throws too, SweepOrphans handles
        /// leftovers after the next load.
        /// </summary>
        private void Undo(string id, string label, ZDO ship, List<ZDO> crew) {
            try {
                if (_state.Stay != null && _state.Stay.Id == id) _state.Stay = null;
                Forget();
                int removed = RenegadeHost.Instance.RemoveQuietly(crew.Where(z => z != null && !RenegadeHost.OwnDestroyed.Contains(z.m_uid)).ToList());
                removed += RenegadeHost.Instance.ClearCamp(label);
                if (ship != null && !RenegadeHost.OwnDestroyed.Contains(ship.m_uid)) CampWorld.Destroy(ship);
                Save();
                Plugin.Log.LogWarning($"Отступники: контрабандист {id} — после сбоя убрано: команды {removed}, корабль {(ship != null ? "убран" : "не был создан")}; стоянки нет.");
            }
            catch (Exception e) {
                Plugin.Log.LogError($"Отступники: контрабандист {id} — уборка после сбоя не удалась (корабль и команду уберёт проверка после перезапуска): {e}");
            }
        }

        /// <summary>ZDO корабля с метками стоянки и бронёй.</summary>
        private static ZDO CreateShip(GameObject prefab, ZNetView view, Vector3 pos, Quaternion rotation, string id) {
            // The raw ZDO gets the network flags of the prefab's ZNetView, so it behaves like a
            // normally spawned ship.
            int prefabId = prefab.name.GetStableHashCode();
            ZDO zdo = CampWorld.CreateRaw(pos, prefabId);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabId);
            zdo.SetRotation(rotation);
            // The smuggler tag is what Ships, FindShip and SweepOrphans look for; the pirate label
            // and hold value share keys with the pirate event.
            zdo.Set("elralix.Smuggler.event", id);
            zdo.Set("elralix.Pirates.event", Core.SmugglerLabels.Label(id));
            zdo.Set("elralix.Pirates.hold", 0);
            PirateHost.WriteArmor(zdo);
            return zdo;
        }

        // --- запросы от клиента ----------------------------------------------

        internal static void RegisterPeer(ZRpc rpc) {
            // Called per connection, so only peers registered this way can reach OnAsk.
            rpc.Register<int, int>(RpcAsk, Instance.OnAsk);
        }

        /// <summary>Контрабандист текущей стоянки, если он жив.</summary>
        private ZDO Trader(Core.SmugglerStay stay) {
            // The rescan shares _nextScan with TickStay, so the two together scan at most once per
            // ScanSeconds.
            ZDO trader = Alive(_trader);
            if (trader == null && Time.time >= _nextScan) {
                _nextScan = Time.time + ScanSeconds;
                TrackCrew(stay);
                trader = Alive(_trader);
            }
            // The trader counts only if it still has the trader flag and the current stay's id,
            // which keeps a trader from an older stay out.
            return trader != null && trader.GetInt("elralix.Smuggler.trader", 0) == 1
                   && trader.GetString("elralix.Smuggler.event", "") == stay.Id ? trader : null;
        }

        /// <summary>
        /// Separate gates, so balance polls do not use up the rate limit for trades.
        /// </summary>
        private readonly Core.SmugglerAskGate _gate = new Core.SmugglerAskGate();
        private readonly Core.SmugglerAskGate _stateGate = new Core.SmugglerAskGate();

        private void OnAsk(ZRpc rpc, int kind, int arg) {
            ZNetPeer peer = null;
            try {
                if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
                // Only a known, ready peer with a spawned character gets an answer; otherwise peer
                // is nulled so the error path sends nothing.
                peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                if (peer == null || !peer.IsReady() || peer.m_characterID.IsNone()) { peer = null; return; }
                if (kind == Core.SmugglerTrade.State) {
                    // A state request needs arg 0 and gets no answer when rate-limited.
                    if (arg == 0 && _stateGate.Allow(peer.m_uid, Time.realtimeSinceStartup)) SendState(peer);
                    return;
                }
                if (!_gate.Allow(peer.m_uid, Time.realtimeSinceStartup)) { Answer(peer, kind, arg, 0, "Не так быстро."); return; }
                if (!Core.SmugglerTrade.ValidAsk(kind, arg)) {
                    Plugin.Log.LogWarning($"Отступники: контрабандист — запрос вне правил от {peer.m_playerName}: вид {kind}, аргумент {arg}.");
                    Answer(peer, kind, arg, 0, "Такой сделки нет.");
                    return;
                }
                Core.SmugglerStay stay = _state?.Stay;
                ZNetPeer asker = peer;
                // If the peer has no player entry, FirstOrDefault returns the default with a null
                // Peer, which the next check refuses.
                CampWorld.PlayerInfo who = CampWorld.Players().FirstOrDefault(p => ReferenceEquals(p.Peer, asker));
                ZDO trader = stay == null ? null : Trader(stay);
                if (who.Peer == null || who.PlayerId == 0L || trader == null) { Answer(peer, kind, arg, 0, "Контрабандиста здесь нет."); return; }
                // An empty id means the bank is closed or has no account for this peer; trading is
                // refused and the client is sent the closed state.
                string id = SmugglerBank.Closed() == null ? SmugglerBank.Id(peer) : "";
                if (id == "") {
                    Answer(peer, kind, arg, 0, "Торговля закрыта: счёт монет недоступен.");
                    SendState(peer);
                    return;
                }
                Core.SmugglerNumbers n = SmugglerConfig.Numbers();
                float distance = Vector3.Distance(who.Pos, trader.GetPosition());
                if (kind == Core.SmugglerTrade.Sell) {
                    int got = Sell(stay, who, id, arg, distance, n, out string text);
                    Answer(peer, kind, arg, got, text);
                    SendState(peer);
                    return;
                }
                Core.SquadKind squad = (Core.SquadKind)arg;
                int made = 0;
                int wanted = Core.MercRules.Members(squad, 1, 0).Count;
                int tier = Core.CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
                long price = Core.SmugglerDeals.CoinsFor(squad, n);
                // HireRefusal checks for an existing squad of this player, the squad count,
                // distance, balance and settings. Hire runs only when it returns null, and its own
                // failure text takes the place of the refusal.
                string refused = Core.SmugglerDeals.HireRefusal(squad, tier,
                    _state.Squads.Any(s => s.Hirer == who.PlayerId), _state.Squads.Count, distance, SmugglerBank.Balance(id), n)
                                 ?? Hire(who, id, squad, tier, price, n, out made);
                if (refused == null)
                    Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — {who.Name} ({who.PlayerId}, счёт {id}) нанял отряд «{Core.MercRules.Name(squad)}» (бойцов {made} из {wanted}) "
                                       + $"за {price} монет со счёта (осталось {SmugglerBank.Balance(id)}) и {n.TokenCost} жетонов.");
                else
                    Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — {who.Name} ({who.PlayerId}) не нанял отряд «{Core.MercRules.Name(squad)}»: {refused}.");
                // Granted is 1 only for a successful hire; the reply text comes from the hire
                // result or from the refusal.
                Answer(peer, kind, arg, refused == null ? 1 : 0,
                       refused == null ? Core.SmugglerTrade.Hired(n.ServiceSeconds, made, wanted) : Core.SmugglerTrade.Sentence(refused));
                SendState(peer);
            }
            catch (Exception e) {
                Plugin.Log.LogError("Отступники: контрабандист — сделка: " + e);
                // A second try keeps a failing reply from throwing out of the RPC handler.
                try { if (peer != null) Answer(peer, kind, arg, 0, "Сделка не состоялась."); } catch (Exception) { }
            }
        }

        private int Sell(Core.SmugglerStay stay, CampWorld.PlayerInfo who, string id, int offered, float distance, Core.SmugglerNumbers n, out string text) {
            if (distance > n.TradeDistance) { text = "Подойдите к контрабандисту ближе."; return 0; }
            // A seller with no record gets 0 already sold during this stay, so the first sale is
            // capped by MetalPerVisit alone.
            stay.Metal.TryGetValue(id, out int taken);
            int metal = Core.SmugglerDeals.MetalTaken(offered, taken, n);
            if (metal <= 0) { text = Core.SmugglerTrade.Sold(offered, 0, 0, 0); return 0; }
            long coins = Core.SmugglerDeals.CoinsForMetal(metal, n);
            // Монеты на счёт — первыми: счёт не сохранён — и металл не забирается.
            if (!SmugglerBank.Deposit(id, who.Name, coins)) {
                Plugin.Log.LogWarning($"Отступники: контрабандист {stay.Id} — счёт {who.Name} ({id}) не сохранён: чёрный металл ({metal}) не куплен.");
                text = "Счёт монет не сохранён: сделка не состоялась, металл при вас.";
                return 0;
            }
            // Metal and coins are recorded on the stay only after the deposit succeeded, then
            // saved. Max guards against a negative stored count.
            stay.Metal[id] = Math.Max(0, taken) + metal;
            stay.Paid += coins;
            Save();
            long balance = SmugglerBank.Balance(id);
            Plugin.Log.LogInfo($"Отступники: контрабандист {stay.Id} — {who.Name} ({who.PlayerId}, счёт {id}) продал {metal} чёрного металла (предлагал {offered}) "
                               + $"за {coins} монет, на счету {balance}; за стоянку у него {stay.Metal[id]}" + (n.MetalPerVisit > 0 ? $" из {n.MetalPerVisit}." : "."));
            text = Core.SmugglerTrade.Sold(offered, metal, coins, balance);
            return metal;
        }

        private static string Hire(CampWorld.PlayerInfo who, string id, Core.SquadKind squad, int tier, long price, Core.SmugglerNumbers n, out int made) {
            // Coins are spent first. If the squad is not created, the price is deposited back, and
            // a failed refund is logged with the amount to return by hand.
            made = 0;
            if (price > 0 && !SmugglerBank.TrySpend(id, price))
                return "монеты со счёта списать не удалось, наём не состоялся";
            string bad;
            try {
                // HireFor errors are caught here, so the refund below still runs.
                bad = MercHost.Instance.HireFor(who, squad, tier, n, out _, out made);
            } catch (Exception e) {
                Plugin.Log.LogError($"Отступники: контрабандист — отряд для {who.Name} не создан: {e}");
                bad = "отряд не создан";
                made = 0;
            }
            if (bad != null && price > 0) {
                if (SmugglerBank.Deposit(id, who.Name, price))
                    Plugin.Log.LogInfo($"Отступники: контрабандист — отряд не создан, {price} монет возвращены на счёт {who.Name} ({id}).");
                else
                    Plugin.Log.LogError($"Отступники: контрабандист — отряд не создан, а {price} монет НЕ возвращены на счёт {who.Name} ({id}): "
                                        + $"вернуть вручную (elralix bank add @{id} {price}).");
            }
            return bad;
        }

        private static void Answer(ZNetPeer peer, int kind, int arg, int granted, string text) {
            peer.m_rpc.Invoke(RpcAnswer, kind, arg, granted, text);
        }

        private static void SendState(ZNetPeer peer) {
            string id = SmugglerBank.Closed() == null ? SmugglerBank.Id(peer) : "";
            // Sends the balance, or the SmugglerTrade.Closed value when the bank is closed or has
            // no account for this peer.
            long balance = id == "" ? Core.SmugglerTrade.Closed : SmugglerBank.Balance(id);
            peer.m_rpc.Invoke(RpcState, balance);
        }

        // --- общее с клиентом -------------------------------------------------

        /// <summary>Место стоянки или null, если корабля нет.</summary>
        internal Vector3? StayPlace() {
            // Uses the saved anchor coordinates, not the live ship position, and returns null
            // while no stay exists or before loading.
            Core.SmugglerStay stay = _state?.Stay;
            return stay == null ? (Vector3?)null : new Vector3(stay.X, stay.Y, stay.Z);
        }

        internal string Brief() {
            Core.SmugglerStay stay = _state?.Stay;
            // Null-safe, unlike Status: before loading it reports no ship, or that a search is
            // running.
            return stay == null ? (_search == null ? "нет" : "ищется место")
                                : "корабль " + stay.Id + ", уйдёт через " + Core.CampPlanner.Minutes(stay.ExpiresAt - RealClock.Now);
        }

        public string Status() {
            double now = RealClock.Now;
            Core.SmugglerNumbers n = SmugglerConfig.Numbers();
            // Reads _state directly, so Status needs a completed load.
            Core.SmugglerStay stay = _state.Stay;
            string schedule = Core.SmugglerTexts.Schedule(_state, now, Surface(CampWorld.Players()).Count, n);
            string head;
            if (stay == null) {
                head = "корабля контрабандиста нет; " + (_search != null
                    ? $"ищется место ({(_search.Scheduled ? "по расписанию" : "по команде")}): попыток {_search.Tries}, проход {_search.Ticks} из {Core.SmugglerSite.MaxTicks}"
                    : schedule + (_lastFail != "" ? " (последняя попытка: " + _lastFail + ")" : ""));
            }
            else {
                ZDO ship = Alive(_ship) ?? FindShip(stay.Id);
                // Counts live camp members by label, independent of the cached crew list used by
                // TickStay.
                List<ZDO> crew = RenegadeHost.Instance.CampMembers(Core.SmugglerLabels.Label(stay.Id));
                bool hasTrader = crew.Any(z => z.GetInt("elralix.Smuggler.trader", 0) == 1);
                Vector3 at = ship != null ? ship.GetPosition() : new Vector3(stay.X, stay.Y, stay.Z);
                head = $"корабль {stay.Id}: {Core.RenegadeAdmin.TierName(stay.Tier)}, " + (ship != null ? $"на якоре ({ship.m_uid}, {OwnerText(ship)})" : "не найден")
                       + $" у {Math.Round(at.x)} {Math.Round(at.z)}, курс {stay.Yaw:0}°; уйдёт через {Core.CampPlanner.Minutes(stay.ExpiresAt - now)}, "
                       + $"стоит {Core.CampPlanner.Minutes(now - stay.StartedAt)}; контрабандист {(stay.Trader == "" ? "?" : stay.Trader)}" + (hasTrader ? "" : " (в мире не найден)") + ", "
                       + $"команды живых {crew.Count} из {CrewSize}; куплено чёрного металла {Core.SmugglerTerms.Metal(stay)} за {stay.Paid} монет (счетов {stay.Metal.Count}); "
                       + "счёт монет: " + (SmugglerBank.Closed() ?? "доступен") + "; расписание: " + schedule;
            }
            return head + $"; отрядов наёмников {_state.Squads.Count} (merc status).\n" + string.Join(", ", SmugglerConfig.SmugglerLines());
        }

        /// <summary>Админская команда: постановка корабля контрабандиста.</summary>
        public string Start(bool here, string adminId) {
            if (_state.Stay != null)
                return "корабль контрабандиста уже стоит: " + _state.Stay.Id + "; smuggler stop — убрать";
            if (_search != null)
                return "уже ищется место для корабля (smuggler status); smuggler stop — отменить";
            List<CampWorld.PlayerInfo> all = CampWorld.Players();
            // The admin is matched by the peer socket's host name. With no match, FirstOrDefault
            // gives a default entry whose Peer is null.
            CampWorld.PlayerInfo self = all.FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket?.GetHostName() == adminId);
            if (!here) {
                if (!Plugin.Enabled.Value) return "отступники выключены (General.Enabled = false)";
                if (Surface(all).Count == 0) return "нет игроков на поверхности мира: место ищется вокруг них";
                // An admin search is not Scheduled, so its failure does not move NextAt, and the
                // admin's peer gets the outcome message.
                _search = new Search { Admin = self.Peer != null ? self.Peer.m_uid : 0L };
                Plugin.Log.LogInfo("Отступники: контрабандист — по команде ищется место у берега.");
                return $"ищется место у берега (в {Core.SmugglerSite.RingMin:0}–{Core.SmugglerSite.RingMax:0} м от случайного игрока, глубина {Core.SmugglerSite.MinDepth:0}–{Core.SmugglerSite.MaxDepth:0} м): "
                       + "до полуминуты; о постановке — сообщение и журнал, ход поиска — smuggler status";
            }
            if (self.Peer == null) return "вашего персонажа нет в мире (команда из файла?): here ставит корабль перед администратором";
            if (!CampWorld.OnSurface(self.Pos)) return "вы не на поверхности мира";
            // The admin's character rotation gives the facing, flattened onto the water plane. A
            // near-zero vector falls back to world forward.
            Vector3 forward = ZDOMan.instance.GetZDO(self.Peer.m_characterID).GetRotation() * Vector3.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude < 1e-6f ? Vector3.forward : forward.normalized;
            Vector3 spot = self.Pos + forward * Core.SmugglerSite.HereDistance;
            float level = CampWorld.WaterLevel;
            float depth = level - CampWorld.Height(spot.x, spot.z);
            // The spot HereDistance ahead must be below water level; other site checks are skipped
            // for admin placement.
            if (depth <= 0f)
                return $"не поставлен: в ({spot.x:0}, {spot.z:0}) суша — повернитесь к воде";
            // Turns the hull 90 degrees from the admin's facing, so it lies across the admin's
            // line of sight.
            float yaw = Quaternion.LookRotation(forward).eulerAngles.y + 90f;
            int tier = Core.CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            string where = $"в {Core.SmugglerSite.HereDistance:0} м перед {self.Name}, глубина в точке {depth:0.#} м (по команде, без проверки места)";
            string failed = Spawn(new Vector3(spot.x, level + 0.3f, spot.z), yaw, tier, SmugglerConfig.Numbers(), where, out string reply);
            if (failed == null)
                return reply + (depth < Core.SmugglerSite.HullDepth ? $"; мелко ({depth:0.#} м) — корабль может сесть на дно" : "");
            return "не поставлен: " + failed;
        }

        /// <summary>Админская команда: убрать корабль контрабандиста с командой или отменить поиск места.</summary>
        public string Stop() {
            Core.SmugglerStay stay = _state.Stay;
            // Without a stay, a running search is cancelled (the assignment always yields null, so
            // the cancel message is returned); otherwise the reply is that there is no ship.
            if (stay == null) return _search != null ? ((_search = null) == null ? "поиск места для корабля контрабандиста отменён" : null) : "корабля контрабандиста нет";
            Close(stay, "по команде", RealClock.Now);
            // Closing leaves hired squads in _state.Squads, so they keep serving.
            return "корабль контрабандиста " + stay.Id + " убран с командой; нанятые отряды дослуживают";
        }

        // --- постановка -------------------------------------------------------

        private sealed class Search {
            /// <summary>
            /// Scheduled is true only for schedule-started searches. Admin is the requesting peer's
            /// id, 0 when none. Ticks and Tries count passes and points for the MaxTicks limit and
            /// status, and Reasons tallies refusal texts.
            /// </summary>
            public bool Scheduled;
            public long Admin;
            public int Ticks, Tries;
            public readonly Dictionary<string, int> Reasons = new Dictionary<string, int>(StringComparer.Ordinal);
        }
    }
}
