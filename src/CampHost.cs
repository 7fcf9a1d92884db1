/*
 * Runs the whole life of renegade camps on the server, driven by Tick. Tick loads per-world state
 * from a file. Every frame it advances a time-limited site search. Once per second it handles
 * pending placement, each camp, the schedule (every ten seconds) and the busy-zones file. A found
 * site becomes a Pending that waits for its zones to generate; Build then creates pieces and
 * garrison and saves a Camp. Each camp then records attackers, reveals itself to nearby players,
 * gets a chest and rewards when cleared, and is finally removed. Scheduler and admin commands
 * share one search slot (_job) and one pending slot (_pending).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Renegades.Core;
using Elralix.Clock;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Сервер: по расписанию ищет место лагеря вокруг игроков, ставит его (детали и гарнизон),
    /// ведёт, ставит сундук и выдаёт награды ударившим, когда гарнизон побит, и убирает лагерь.
    /// </summary>
    internal sealed class CampHost : Renegades.Core.ICampHost
    {
        /// <summary>
        /// Per-frame time budget in milliseconds for Work. Chunks of SearchChunk steps keep running
        /// until 3 ms have elapsed, so the last chunk can run slightly past the budget.
        /// </summary>
        private const double SearchFrameMs = 3d;
        private const int SearchChunk = 2;
        /// <summary>
        /// Schedule runs at most once per 10 seconds of game time (Time.time), not on every
        /// one-second tick.
        /// </summary>
        private const float HeavySeconds = 10f;
        /// <summary>
        /// A pending camp whose zones are still not generated 60 s after StartPending is aborted by
        /// TickPending.
        /// </summary>
        private const float GenerateTimeout = 60f;
        /// <summary>
        /// Recount waits 10 s after load so that members loading with the world are found; counting
        /// earlier would record them as lost.
        /// </summary>
        private const float RecountDelay = 10f;
        /// <summary>
        /// Site points closer than 300 m (XZ) to the start temple are rejected in Hard.
        /// </summary>
        private const float TempleKeepOff = 300f;
        /// <summary>
        /// "camp start here" puts the camp 60 m ahead of the admin's facing direction.
        /// </summary>
        private const float HereDistance = 60f;

        /// <summary>
        /// Single shared instance; Ready reads its state, and the other hosts reach it through this
        /// field.
        /// </summary>
        internal static readonly CampHost Instance = new CampHost();

        /// <summary>
        /// Null until EnsureLoaded succeeds; Ready, Count, Centers, WriteBusy and the outcast
        /// search test it before use.
        /// </summary>
        private CampState _state;
        /// <summary>
        /// World name the loaded state belongs to; a different name makes EnsureLoaded reload
        /// everything.
        /// </summary>
        private string _world;
        private string _statePath;
        /// <summary>
        /// Path of the busy-zones file, the text last written successfully, and the error of the
        /// last failed write (null after a success).
        /// </summary>
        private string _busyPath;
        private string _busyText;
        private string _busyError;
        /// <summary>
        /// Real-clock time of the load, passed to CampPlanner.ShouldStart.
        /// </summary>
        private double _serverStartedAt;
        /// <summary>
        /// Game time of the load, compared with RecountDelay.
        /// </summary>
        private float _loadedAt;
        private bool _recounted;
        /// <summary>
        /// Game time when the next once-per-second part of Tick may run.
        /// </summary>
        private float _nextTick;
        private float _nextHeavy;
        /// <summary>
        /// Search in progress, or null when the search slot is free. Work advances it each frame,
        /// and Guard drops it if it throws.
        /// </summary>
        private SearchJob _job;
        /// <summary>
        /// Chosen site waiting for its zones to generate; Centers, Hard and WriteBusy treat it as
        /// an occupied camp.
        /// </summary>
        private Pending _pending;
        /// <summary>
        /// Cached reflection lookup; _enqueueChecked makes the lookup run once even when it found
        /// nothing.
        /// </summary>
        private MethodInfo _enqueue;
        private bool _enqueueChecked;
        /// <summary>
        /// Last reason the scheduler gave for not starting, shown by Status.
        /// </summary>
        private string _lastWait = "";
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Per camp id, the game time before which no new map ping is sent.
        /// </summary>
        private readonly Dictionary<string, float> _nextPing = new Dictionary<string, float>();
        /// <summary>
        /// Per camp id, the member ZDOIDs. Filled by Build before spawning, or from RenegadeHost on
        /// the first Members call; dropped in Remove.
        /// </summary>
        private readonly Dictionary<string, List<ZDOID>> _members = new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already logged, so a failure that repeats every tick produces one log entry.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Camp ids whose "waiting for players" message has already been logged.
        /// </summary>
        private readonly HashSet<string> _waitLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Prefab lookups by name, including null for missing or invalid prefabs.
        /// </summary>
        private readonly Dictionary<string, GameObject> _pieces = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // --- Готовность ---------------------------------------------------------------

        /// <summary>Состояние лагерей загружено.</summary>
        internal static bool Ready
        {
            // Readiness is decided by the state object alone.
            get { return Instance._state != null; }
        }

        /// <summary>Число лагерей (0, пока состояние не загружено).</summary>
        internal int Count
        {
            get { return _state == null ? 0 : _state.Camps.Count; }
        }

        /// <summary>
        /// Saved camp centers plus the pending one; an empty list before the state is loaded.
        /// </summary>
        internal List<Vector3> Centers()
        {
            // A new list is built on each call, so callers may change it freely.
            var all = new List<Vector3>();
            if (_state != null) all.AddRange(_state.Camps.Select(Center));
            if (_pending != null) all.Add(_pending.Center);
            return all;
        }

        // --- Тик сервера --------------------------------------------------------------

        /// <summary>Каждый кадр — поиск места; раз в секунду — постановка, лагеря, расписание и
        /// файл занятых зон.</summary>
        internal void Tick()
        {
            // Stops on clients and while any game singleton is still missing, because every later
            // step uses them.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null
                || WorldGenerator.instance == null || ZRoutedRpc.instance == null) return;

            // False while the world name is unknown. A load error is logged once and this tick is
            // skipped, so loading is tried again next frame.
            try { if (!EnsureLoaded()) return; }
            catch (Exception e) { LogOnce("load", e); return; }

            // The search runs every frame under its own time budget, ahead of the once-per-second
            // gate.
            Guard("search", Work);

            // Example: with Time.time 12.3 and _nextTick 12.0 the body runs and sets the next run
            // for 13.3.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            var now = RealClock.Now;

            // Pending placement is advanced before camps, so a camp built here is ticked in the
            // same pass.
            Guard("pending", () => TickPending(now));
            // Runs once per load. The return below also holds back camp ticks, the schedule and
            // busy writes until the recount has happened.
            if (!_recounted)
            {
                if (Time.time - _loadedAt < RecountDelay) return; // мобы грузятся с миром
                Guard("recount", Recount);
                _recounted = true;
            }
            // Iterates over a copy because TickCamp may Remove the camp from _state.Camps. Each
            // camp gets its own Guard, so one failing camp does not stop the others.
            foreach (var camp in _state.Camps.ToList()) Guard("camp", () => TickCamp(camp, now));
            if (Time.time >= _nextHeavy) { _nextHeavy = Time.time + HeavySeconds; Guard("schedule", () => Schedule(now)); }
            // Called every second, but WriteBusy does not touch the file when the text is
            // unchanged.
            Guard("busy", WriteBusy);
        }

        /// <summary>
        /// Runs one step and logs its failure once per distinct exception.
        /// </summary>
        private void Guard(string where, System.Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                LogOnce(where, e);
                // Dropping the slot keeps a failing placement or search from repeating every tick
                // and lets the scheduler start a new one.
                if (where == "pending") _pending = null; // пусть следующий ход поставит заново
                if (where == "search") _job = null;
            }
        }

        private void LogOnce(string where, Exception e)
        {
            // The key joins step, exception type and message, so the same error at the same step
            // is logged once per process.
            if (_logged.Add(where + "|" + e.GetType().Name + "|" + e.Message))
                Plugin.Log.LogError("Отступники: лагеря (" + where + "): " + e);
        }

        /// <summary>Файл состояния под текущий мир; смена мира — полный сброс состояния.</summary>
        private bool EnsureLoaded()
        {
            // Checked again every tick, so a change of world name reloads the state.
            var world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return false;
            // Same world already loaded: nothing to do.
            if (_state != null && _world == world) return true;

            _world = world;
            CampWorld.Reset();
            var dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
            Directory.CreateDirectory(dir);
            // State and busy files share a stem taken from CampWorld.WorldFileName and live in the
            // mod's folder under the config path.
            var stem = CampWorld.WorldFileName();
            _statePath = Path.Combine(dir, stem + ".camps");
            _busyPath = Path.Combine(dir, stem + ".busy.txt");

            // With no file the world starts with an empty state.
            var state = File.Exists(_statePath) ? CampState.Parse(File.ReadAllText(_statePath)) : new CampState();
            var now = RealClock.Now;
            // The stored next start time is passed through CampPlanner.InitialNext together with
            // the current config numbers.
            state.NextAt = CampPlanner.InitialNext(state.NextAt, now, CampConfig.Numbers());
            _state = state;
            _serverStartedAt = now;
            _loadedAt = Time.time;
            // Every per-world cache and slot below is reset, so nothing from the previous world
            // carries over.
            _recounted = false;
            _pending = null;
            _job = null;
            _busyText = null;
            _nextPing.Clear();
            _members.Clear();
            _waitLogged.Clear();
            _pieces.Clear();
            RenegadeHost.ListenDestroyed();
            // Written back at once, so the file exists and holds the adjusted NextAt.
            Save();

            Plugin.Log.LogInfo("Отступники: лагерей в файле " + _state.Camps.Count +
                (_state.Camps.Count > 0 ? ": " + string.Join(", ", _state.Camps.Select(
                    c => c.Id + " (тир " + c.Tier + (c.Cleared ? ", разбит" : "") + ")")) : "")
                + "; расписание " + (CampConfig.Enabled.Value ? "включено" : "выключено")
                + ", первый не раньше чем через " + CampConfig.FirstDelayMinutes.Value.ToString("0.#") + " мин.");
            return true;
        }

        private void Save()
        {
            // A failed write is logged once and otherwise ignored; the in-memory state stays
            // current.
            try { File.WriteAllText(_statePath, _state.Serialize()); }
            catch (Exception e) { LogOnce("save", e); }
        }

        /// <summary>Подсчёт живых членов после перезапуска; недостающих без боя записывает в
        /// пропавшие и сообщает о них.</summary>
        private void Recount()
        {
            // After a load, compares live members with camp.Expected for camps that are not
            // cleared, and adds any shortfall to Lost. Example: Expected 5 and 3 alive gives Lost
            // += 2, and the file is saved once at the end.
            bool changed = false;
            foreach (var camp in _state.Camps)
            {
                int alive = Members(camp).Count;
                // The object count is used only in the log line.
                int objects = CampWorld.CampObjects(Center(camp), camp.Id).Count;
                var line = "Отступники: лагерь " + camp.Id + " после запуска — живых " + alive + " из " + camp.Total
                    + ", погибло " + camp.Killed + ", деталей " + objects;
                if (!camp.Cleared && alive < camp.Expected)
                {
                    var gone = camp.Expected - alive;
                    camp.Lost += gone;
                    changed = true;
                    line += "; пропало без боя " + gone;
                }
                Plugin.Log.LogInfo(line + ".");
            }
            if (changed) Save();
        }

        /// <summary>Точка лагеря.</summary>
        private static Vector3 Center(Camp camp)
        {
            // Uses the stored Y, which Build took from the terrain height at placement.
            return new Vector3(camp.X, camp.Y, camp.Z);
        }

        // --- Житель мира --------------------------------------------------------------

        /// <summary>Живые члены лагеря: список идентификаторов берётся у <see cref="RenegadeHost"/>
        /// один раз и запоминается; уничтоженные и чужие отбрасываются.</summary>
        private List<ZDO> Members(Camp camp)
        {
            // The id list comes from RenegadeHost once per camp id and is reused afterwards.
            List<ZDOID> ids;
            if (!_members.TryGetValue(camp.Id, out ids))
                _members[camp.Id] = ids = RenegadeHost.Instance.CampMembers(camp.Id).Select(z => z.m_uid).ToList();
            var list = new List<ZDO>();
            foreach (var id in ids)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                // Keeps only ZDOs that still exist, are not in RenegadeHost.OwnDestroyed, and
                // still carry this camp's tag.
                if (zdo != null && !RenegadeHost.OwnDestroyed.Contains(id)
                    && zdo.GetString("elralix.Renegades.camp", "") == camp.Id) list.Add(zdo);
            }
            return list;
        }

        /// <summary>
        /// Per-second work for one camp: lost members, attacker marks, reveal, chest, then the
        /// CampPlanner step.
        /// </summary>
        private void TickCamp(Camp camp, double now)
        {
            var members = Members(camp);
            // Members gone without a recorded kill are added to Lost and saved at once.
            if (!camp.Cleared && members.Count < camp.Expected)
            {
                var gone = camp.Expected - members.Count;
                camp.Lost += gone;
                Save(); // пропавший без боя: лагерь не дойдёт до клада
                Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " — членов убрано не в бою: " + gone
                    + " (renegade clear?); такой лагерь уйдёт без сундука.");
            }
            Marks(camp, members);
            // Players within RevealDistance (XZ) of the center who are on the surface count as
            // near; they drive reveal and the WaitPlayers step.
            var near = CampWorld.Players().Where(p => Utils.DistanceXZ(p.Pos, Center(camp)) <= CampConfig.RevealDistance.Value
                && CampWorld.OnSurface(p.Pos)).ToList();
            // Reveal messages and pings stop once the camp is cleared.
            if (!camp.Cleared) Reveal(camp, near);
            // Places the chest for a cleared camp that does not yet have one.
            if (camp.Cleared && !camp.ChestPlaced) PlaceChest(camp);
            // CampPlanner.Step picks the action from camp, time, live member count and whether
            // players are near.
            switch (CampPlanner.Step(camp, now, members.Count, near.Count > 0, CampConfig.Numbers()))
            {
                case CampStep.Clear:
                    Take(camp, now);
                    break;
                case CampStep.Remove:
                    // The removal reason is checked in order: cleared first, then no members left,
                    // otherwise expired.
                    Remove(camp, camp.Cleared ? "разбит, время уборки" : members.Count == 0 ? "гарнизон пропал" : "вышел срок");
                    break;
                case CampStep.WaitPlayers:
                    // Logged only the first time for each camp; Remove clears the mark.
                    if (_waitLogged.Add(camp.Id))
                        Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " пора убрать, но рядом игроки ("
                            + near.Count + ") — ждёт.");
                    break;
            }
        }

        /// <summary>Игроки, ранившие члена лагеря (отметка держится в ZDO), записываются в лагерь.</summary>
        private void Marks(Camp camp, IList<ZDO> members)
        {
            // With no members there are no ZDOs to read marks from.
            if (members.Count == 0) return;
            bool changed = false;
            foreach (var p in CampWorld.Players())
            {
                // Players without an id or a name are skipped, because the mark key is built from
                // the name and the record needs the id.
                if (p.PlayerId == 0 || p.Name == "") continue;
                // A per-player bool on a member ZDO, keyed by s_attackers plus the player's name,
                // marks that this player hit that member.
                string key = ZDOVars.s_attackers + p.Name;
                // Saved only when AddPlayer reports a new record, so a player is logged once per
                // camp.
                if (members.Any(z => z.GetBool(key, false)) && camp.AddPlayer(p.PlayerId, p.Name))
                {
                    changed = true;
                    Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " — игрок " + p.PlayerId
                        + " (" + p.Name + ") ранил его члена.");
                }
            }
            if (changed) Save();
        }

        /// <summary>
        /// Sends each nearby player a reveal message the first time, and pings the camp on their
        /// map at a throttled rate.
        /// </summary>
        private void Reveal(Camp camp, List<CampWorld.PlayerInfo> near)
        {
            if (near.Count == 0) return;
            bool changed = false;
            foreach (var p in near)
            {
                // The Seen set of player ids makes the reveal message go out once per player per
                // camp.
                if (p.PlayerId != 0 && camp.Seen.Add(p.PlayerId))
                {
                    changed = true;
                    CampWorld.Message(p.Peer, CampTexts.Revealed(camp.Tier, camp.Leader));
                    Plugin.Log.LogInfo("Отступники: игрок " + p.Name + " (" + p.PlayerId + ") нашёл лагерь "
                        + camp.Id + ", в " + Utils.DistanceXZ(p.Pos, Center(camp)).ToString("0") + " м.");
                }
            }
            if (changed) Save();
            float nextPing;
            // The ping interval is at least 1 s; with PingSeconds 0 or negative, pings still come
            // at most once per second.
            if (!_nextPing.TryGetValue(camp.Id, out nextPing) || Time.time >= nextPing)
            {
                _nextPing[camp.Id] = Time.time + Mathf.Max(1f, CampConfig.PingSeconds.Value);
                foreach (var p in near)
                    CampWorld.Ping(CampWorld.PingChannel("camp", camp.Id), p.Peer, Center(camp),
                        "Лагерь отступников", CampTexts.PingDetail(camp.Tier));
            }
        }

        /// <summary><see cref="RenegadeHost.OnDestroyed"/>.</summary>
        internal void OnDestroyed(ZDO zdo, bool own)
        {
            // Called for destroyed ZDOs. Counts kills of camp members and records the attackers
            // found on the dying ZDO.
            try
            {
                if (_state == null) return;
                var id = zdo.GetString("elralix.Renegades.camp", "");
                // Skips untagged ZDOs, the "admin" tag and camp pieces (which carry a campPiece
                // tag).
                if (id == "" || id == "admin" || zdo.GetString("elralix.Renegades.campPiece", "") != "") return;
                var camp = _state.Find(id);
                // Kills are not counted for unknown or cleared camps, or for camps with no
                // expected members.
                if (camp == null || camp.Cleared || camp.Expected <= 0) return;
                // Destroys this code made itself (own) do not count as kills.
                if (own) return;
                // Marks run on the dying ZDO before it disappears, so whoever landed the final hit
                // is still recorded.
                Marks(camp, new[] { zdo });
                camp.Killed++;
                Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " — погиб "
                    + (zdo.GetInt("elralix.Renegades.leader", 0) == 1 ? "вожак" : "член")
                    + " " + "(" + camp.Killed + " из " + camp.Total + ", ударивших игроков "
                    + zdo.GetInt(ZDOVars.s_attackers, 0) + ").");
                Save();
            }
            catch (Exception e) { LogOnce("destroyed", e); }
        }

        /// <summary>Весь гарнизон побит: сундук, награды, срок уборки.</summary>
        private void Take(Camp camp, double now)
        {
            // Cleared and its time are saved before the chest and rewards are handed out.
            camp.Cleared = true;
            camp.ClearedAt = now;
            Save();
            PlaceChest(camp);
            var rewarded = GiveRewards(camp);
            // The message lists every recorded attacker, whether or not a reward was queued for
            // them.
            CampWorld.MessageAll(CampTexts.Taken(camp.Tier, camp.Players.Select(pl => pl.Name)));
            Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " разбит — погибло " + camp.Killed + " из " + camp.Total
                + "; ударившие: " + (camp.Players.Count == 0 ? "никто"
                    : string.Join(", ", camp.Players.Select(p => p.Name + " (" + p.Id + ")")))
                + "; награждены: " + (rewarded.Count == 0 ? "никто" : string.Join(", ", rewarded))
                + "; уберётся через " + CampConfig.CleanupMinutes.Value.ToString("0.#") + " мин.");
        }

        /// <summary>Сундук у костра с клановыми жетонами по таблице тира; ставится один раз
        /// (<see cref="Camp.ChestPlaced"/>).</summary>
        private void PlaceChest(Camp camp)
        {
            // Uses the configured chest prefab when it exists and has both a Container and a
            // ZNetView; otherwise it falls back to piece_chest_wood and warns once per name.
            var wantedPrefab = (CampConfig.ChestPrefab.Value ?? "").Trim();
            var prefab = ZNetScene.instance.GetPrefab(wantedPrefab);
            if (prefab == null || prefab.GetComponent<Container>() == null || prefab.GetComponent<ZNetView>() == null)
            {
                if (_logged.Add("chestprefab|" + wantedPrefab))
                    Plugin.Log.LogWarning("Отступники: Camps.ChestPrefab «" + wantedPrefab
                        + "» — не сундук игры; взят piece_chest_wood.");
                prefab = ZNetScene.instance.GetPrefab("piece_chest_wood");
            }
            // Marked and saved before creation, so a failure while creating the chest cannot cause
            // a second chest on a later tick.
            camp.ChestPlaced = true;
            Save();
            if (prefab == null)
            {
                Plugin.Log.LogError("Отступники: сундука piece_chest_wood нет в игре — лагерь " + camp.Id + " без сундука.");
                return;
            }
            // The layout is rebuilt from the camp's stored seed, the same seed Build used.
            var layout = CampLayout.Build(camp.Seed);
            var chest = layout.FirstOrDefault(p => p.Kind == CampPieceKind.Chest)
                ?? new CampPiece { X = 2 }; // старый лагерь без сундука в макете — у костра
            float x = camp.X + chest.X;
            float z = camp.Z + chest.Z;
            // The chest stands on the terrain height at its spot.
            var at = new Vector3(x, CampWorld.Height(x, z), z);
            var warnings = new List<string>();
            // Token ranges come from config, with a built-in default string; each parse warning is
            // logged once.
            var table = TokenTable.Parse(CampConfig.ChestTokens.Value,
                "2-3,3-4,4-6,5-8,6-10,8-12,10-15", warnings);
            foreach (var w in warnings)
                if (_logged.Add("chesttokens|" + w))
                    Plugin.Log.LogWarning("Отступники: Camps.ChestTokens: " + w + ".");
            // The number requested comes from the tier row of the table; CreateChest reports
            // through tokens how many were actually put in.
            int wanted = CampPlanner.ChestTokens(table, camp.Tier, _rng);
            CampWorld.CreateChest(prefab, at, Quaternion.Euler(0, chest.Yaw, 0),
                camp.Id, "ElralixClanToken", wanted, out int tokens);
            Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " — сундук " + prefab.name + " у костра ("
                + at.x.ToString("0") + ", " + at.y.ToString("0") + ", " + at.z.ToString("0") + "), жетонов " + tokens + ".");
        }

        /// <summary>Награды через Event Rewards: каждому ударившему по <see cref="CampConfig.RewardCount"/>
        /// предметов из пула тира. Возвращает тех, кому хоть что-то поставлено.</summary>
        private List<long> GiveRewards(Camp camp)
        {
            // For each recorded attacker, queues count items drawn at random from the tier pool,
            // and returns the ids that got at least one item.
            var done = new List<long>();
            // Negative config values are treated as 0, which means no rewards.
            int count = Math.Max(0, CampConfig.RewardCount.Value);
            var pool = CampPlanner.Pool(CampConfig.RewardPool[camp.Tier].Value);
            // Returns an empty list when there is nothing to give, no pool, or no attackers, and
            // logs which case applied.
            if (count <= 0 || pool.Length == 0 || camp.Players.Count == 0)
            {
                Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " — наград нет ("
                    + (count <= 0 ? "Camps.RewardCount = 0"
                       : pool.Length == 0 ? "Tier" + camp.Tier + ".RewardPool пуст"
                       : "никто не ударил") + ").");
                return done;
            }
            var enqueue = Enqueue();
            // Without the Enqueue method nobody is rewarded; this is logged as an error.
            if (enqueue == null)
            {
                Plugin.Log.LogError("Отступники: лагерь " + camp.Id
                    + " — награды не выданы: нет Event Rewards (ExternalRewards.Enqueue).");
                return done;
            }
            var players = CampWorld.Players();
            foreach (var player in camp.Players)
            {
                bool any = false;
                // Items are drawn with replacement: with count 2 and a pool of 3, both draws can
                // be the same item.
                for (int n = 1; n <= count; n++)
                {
                    var prefab = pool[_rng.Next(pool.Length)];
                    // The reason string is built from the camp id and the item number n, which
                    // runs from 1 to count.
                    var reason = CampPlanner.RewardReason(camp.Id, n);
                    try
                    {
                        // Enqueue returns null on success and an error text otherwise; a failed
                        // item is logged and the loop goes on to the next one.
                        var error = (string)enqueue.Invoke(null, new object[] { player.Id, prefab, reason });
                        if (error != null)
                        {
                            Plugin.Log.LogError("Отступники: награда " + prefab + " игроку " + player.Id + " не выдана: " + error + ".");
                            continue;
                        }
                        any = true;
                        Plugin.Log.LogInfo("Отступники: игроку " + player.Id + " (" + player.Name + ") поставлена награда "
                            + prefab + " (" + reason + ").");
                    }
                    catch (Exception e) { Plugin.Log.LogError("Отступники: награда " + prefab + " игроку " + player.Id + ": " + e); }
                }
                // Only players with at least one queued item are counted as rewarded.
                if (any) done.Add(player.Id);
                else
                {
                    // When the player is offline, FirstOrDefault yields an entry with no Peer, and
                    // no message is sent.
                    var online = players.FirstOrDefault(o => o.PlayerId == player.Id);
                    if (online.Peer != null) CampWorld.Message(online.Peer, CampTexts.NoReward);
                }
            }
            return done;
        }

        /// <summary>Event Rewards: <c>Enqueue(long playerID, string itemID, string reason)</c>, найденный
        /// через отражение. Возвращает <c>null</c>, если такого метода нет: тогда не награждаем.</summary>
        private MethodInfo Enqueue()
        {
            // Looks up once per process. A missing method is cached as null, so reflection is not
            // repeated.
            if (!_enqueueChecked)
            {
                _enqueueChecked = true;
                var host = AccessTools.TypeByName("EventRewards.ExternalRewards");
                // A static method taking (long, string, string); it is invoked with a null target.
                _enqueue = host == null ? null : AccessTools.Method(host, "Enqueue", new[] { typeof(long), typeof(string), typeof(string) });
            }
            return _enqueue;
        }

        /// <summary>Убрать лагерь: гарнизон <see cref="RenegadeHost.ClearCamp"/>, детали, лагерь из
        /// файла — без наград.</summary>
        private int Remove(Camp camp, string why)
        {
            // Deletes the camp without rewards: garrison via RenegadeHost, then camp objects, then
            // its record.
            int mobs = RenegadeHost.Instance.ClearCamp(camp.Id);
            int objects = 0;
            // Objects already in OwnDestroyed are skipped, so they are not destroyed or counted
            // twice.
            foreach (var zdo in CampWorld.CampObjects(Center(camp), camp.Id))
                if (!RenegadeHost.OwnDestroyed.Contains(zdo.m_uid)) { CampWorld.Destroy(zdo); objects++; }
            // The record and every per-camp cache entry are dropped, so a later camp cannot
            // inherit them.
            _state.Camps.Remove(camp);
            _members.Remove(camp.Id);
            _nextPing.Remove(camp.Id);
            _waitLogged.Remove(camp.Id);
            Save();
            // Saved and the busy file rewritten at once, so the freed zones become visible
            // immediately.
            WriteBusy();
            Plugin.Log.LogInfo("Отступники: лагерь " + camp.Id + " убран (" + why + ") — существ "
                + mobs + ", объектов " + objects + ".");
            // The creature and object counts are added together; Stop sums them.
            return mobs + objects;
        }

        // --- Расписание ---------------------------------------------------------------

        private void Schedule(double now)
        {
            // Never schedules while a placement is pending or a search is running.
            if (_pending != null || _job != null) return; // ставится, или место уже ищут
            var all = CampWorld.Players();
            // Only players with an id, on the surface and away from trials can be search centers.
            // All players are still passed on for the distance checks.
            var onSurface = all.Where(p => p.PlayerId != 0 && CampWorld.OnSurface(p.Pos) && !CampWorld.NearTrial(p.Pos)).ToList();
            // ShouldStart decides from time, state, config, the enabled flag, the load time and
            // the eligible count; when it says no, its wait reason is kept for Status.
            if (!CampPlanner.ShouldStart(now, _state, CampConfig.Numbers(), Plugin.Enabled.Value,
                _serverStartedAt, onSurface.Count, out var wait))
            {
                _lastWait = wait;
                return;
            }
            // Searches around each eligible player at the camp open tier, with no forced tier and
            // no admin to notify.
            StartSearch(SearchKind.Schedule, onSurface.Select(p => SiteCenter(p)).ToList(), all, CampOpenTier(), 0, 0);
            _lastWait = "ищет место";
        }

        /// <summary>Открытый тир мира по глобальным ключам; читается заново при каждом вызове.</summary>
        internal static int OpenTier()
        {
            // Global keys are read fresh on every call, so a newly unlocked tier applies at once.
            return CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
        }

        /// <summary>Открытый тир лагерей по глобальным ключам мира.</summary>
        internal static int CampOpenTier()
        {
            return CampPlanner.CampOpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
        }

        internal static Renegades.Core.CampSiteCenter SiteCenter(CampWorld.PlayerInfo p)
        {
            // Players without a name are named by their id in search logs.
            return new Renegades.Core.CampSiteCenter
            {
                Name = p.Name == "" ? "игрока " + p.PlayerId : p.Name, X = p.Pos.x, Z = p.Pos.z,
                Biome = CampWorld.BiomeAt(p.Pos.x, p.Pos.z)
            };
        }

        /// <summary>Поиск места лагеря вокруг центров; идёт порциями в <see cref="Work"/>.</summary>
        private void StartSearch(SearchKind kind, List<Renegades.Core.CampSiteCenter> centers,
            List<CampWorld.PlayerInfo> all, int open, int forcedTier, long adminPeer)
        {
            // MaxDistance is kept at least 50 m above MinDistance: with Min 300 and Max 200, Max
            // becomes 350.
            float min = CampConfig.MinDistance.Value;
            var settings = new CampSiteSettings
            {
                MinDistance = min, MaxDistance = Mathf.Max(min + 50, CampConfig.MaxDistance.Value),
                Widen = CampConfig.SearchWiden.Value,
                MaxRelief = CampConfig.MaxRelief.Value, MaxReliefRelaxed = CampConfig.MaxReliefRelaxed.Value,
                OpenTier = open, ForcedTier = forcedTier
            };
            // Camp searches keep 12 m clear of player things and locations; the player distance
            // comes from config.
            var rules = new SiteRules { PlayerDistance = CampConfig.MinPlayerDistance.Value, ThingsRadius = 12, LocationRadius = 12 };
            Begin(kind, centers, all, settings, rules, adminPeer, null);
        }

        /// <summary>Запуск поиска: зоны других событий, зоны Охоты и правила точки собираются заранее.</summary>
        private void Begin(SearchKind kind, List<Renegades.Core.CampSiteCenter> centers,
            List<CampWorld.PlayerInfo> all, CampSiteSettings settings, SiteRules rules, long adminPeer,
            Action<CampSiteSearch, string> done)
        {
            // Busy zones of the other events and of the bounty hunt are copied once here, so Hard
            // checks them against a fixed snapshot.
            var events = new HashSet<Renegades.Core.CampZone>(PirateHost.Instance.BusyZones());
            events.UnionWith(TowerHost.Instance.BusyZones());
            // зоны изгоя не мешают поиску самого изгоя
            if (!IsOutcast(kind)) events.UnionWith(OutcastHost.Instance.BusyZones());
            var job = new SearchJob
            {
                Kind = kind, Search = new CampSiteSearch(centers, settings, _rng.Next()), Players = all,
                Hunt = CampWorld.BountyHuntBusy(), Events = events, Rules = rules, Done = done, AdminPeer = adminPeer
            };
            // The world sampler's point filter is Hard bound to this job. The job is created
            // first, so the lambda can refer to it.
            job.World = new Renegades.Core.CampSiteWorld(CampWorld.BiomeAt, CampWorld.Height,
                CampWorld.WaterLevel, (x, z) => Hard(x, z, job));
            // Setting the slot last means Work picks the job up on its next call.
            _job = job;
        }

        private static bool IsOutcast(SearchKind kind)
        {
            // The three outcast kinds; their results go to a callback instead of camp placement.
            return kind == SearchKind.OutcastSchedule || kind == SearchKind.OutcastStart || kind == SearchKind.OutcastProbe;
        }

        /// <summary>Чем сейчас занят поиск места; пусто — свободен.</summary>
        internal string Busy()
        {
            // The search summary for admin commands; an empty string when the slot is free.
            return _job == null ? "" : KindName(_job.Kind) + ": " + _job.Search.Summary;
        }

        /// <summary>Поиск места для изгоя: результат отдаётся в <paramref name="done"/>, а не в
        /// постановку лагеря. false — поиск занят или состояние не загружено.</summary>
        internal bool SearchOutcast(SearchKind kind, List<Renegades.Core.CampSiteCenter> centers,
            List<CampWorld.PlayerInfo> all, CampSiteSettings settings, float playerDistance, long adminPeer,
            Action<CampSiteSearch, string> done)
        {
            // Refuses when the state is not loaded, a search is running, the kind is not an
            // outcast kind, or there is no callback.
            if (_state == null || _job != null || !IsOutcast(kind) || done == null) return false;
            // Outcast searches use their own player distance and things radius, and a 6 m location
            // radius.
            Begin(kind, centers, all, settings, new SiteRules { PlayerDistance = playerDistance, ThingsRadius = OutcastPlanner.ThingsRadius, LocationRadius = 6 }, adminPeer, done);
            return true;
        }

        /// <summary>Порция поиска за кадр — пока не выйдет бюджет времени.</summary>
        private void Work()
        {
            // Takes one slice of the search per frame and hands a finished search to Finish.
            var job = _job;
            if (job == null) return;
            var clock = Stopwatch.StartNew();
            // Runs chunks until the search leaves Searching or the 3 ms budget is used up.
            while (job.Search.State == CampSiteState.Searching && clock.Elapsed.TotalMilliseconds < SearchFrameMs)
                job.Search.Run(job.World, SearchChunk);
            // Time and frame totals are kept only for the result log.
            job.Ms += clock.Elapsed.TotalMilliseconds;
            job.Frames++;
            if (job.Search.State == CampSiteState.Searching) return;
            // The slot is freed before Finish, so an outcast callback can start another search
            // right away.
            _job = null;
            Finish(job, RealClock.Now);
        }

        private void Finish(SearchJob job, double now)
        {
            var search = job.Search;
            // The log line joins the search details, total milliseconds, frame count and number of
            // generator samples.
            var log = "" + search.Details + "; "
                + job.Ms.ToString("0", CultureInfo.InvariantCulture) + " мс за " + job.Frames
                + " кадров, вызовов генератора " + job.World.Samples;
            // у поиска изгоя свой обработчик результата
            if (job.Done != null) { job.Done(search, log); return; }
            // Coordinates, height and tier are taken from the search and are used only when it
            // found a site.
            bool found = search.State == CampSiteState.Found;
            var at = new Vector3(search.X, search.Height, search.Z);
            var tier = search.Tier;
            var where = found ? "в " + search.Distance.ToString("0") + " м от " + search.Center.Name
                + ", шаг " + (search.StageIndex + 1) : "";
            switch (job.Kind)
            {
                case SearchKind.Start:
                    Plugin.Log.LogInfo("Отступники: camp start — " + log + ".");
                    // An admin start that found nothing, or that finds another camp already
                    // pending, is reported and dropped.
                    if (!found) { TellPeer(job.AdminPeer, "Лагерь не поставлен: " + search.Summary + " (подробно — журнал сервера)."); return; }
                    if (_pending != null) { TellPeer(job.AdminPeer, "Лагерь не поставлен: другой уже ставится."); return; }
                    // Admin camps are not scheduled: the schedule is not pushed back, and
                    // ForceMage comes from the request.
                    StartPending(at, tier, false, job.AdminPeer, where + " (по команде)", false, job.ForceMage);
                    TellPeer(job.AdminPeer, "Лагерь ставится в (" + search.X.ToString("0") + ", "
                        + search.Z.ToString("0") + "), " + RenegadeAdmin.TierName(tier) + ".");
                    break;
                case SearchKind.Probe:
                    // A probe only reports; it never places a camp.
                    Plugin.Log.LogInfo("Отступники: camp probe — " + log + ".");
                    TellPeer(job.AdminPeer, "Пробный поиск места: " + search.Summary + ".");
                    break;
                default: // Schedule
                    if (!found)
                    {
                        // A failed scheduled search retries after RetrySeconds instead of waiting
                        // for the next heavy tick.
                        _state.NextAt = now + CampPlanner.RetrySeconds;
                        Save();
                        _lastWait = "места не нашлось (" + search.Summary + "); снова через " + CampPlanner.Minutes(CampPlanner.RetrySeconds);
                        Plugin.Log.LogInfo("Отступники: лагерь — места не нашлось; снова через "
                            + CampPlanner.Minutes(CampPlanner.RetrySeconds) + ". " + log + ".");
                        return;
                    }
                    _lastWait = "";
                    // A site found while another placement became pending is dropped without
                    // changing the schedule.
                    if (_pending != null) return; // успели поставить под другим условием
                    Plugin.Log.LogInfo("Отступники: место лагеря по расписанию — " + log + ".");
                    StartPending(at, tier, true, 0, where, false, false);
                    break;
            }
        }

        /// <summary>Запреты точки поиска; null — точка годится, иначе причина.</summary>
        private string Hard(float x, float z, SearchJob job)
        {
            // Returns the first reason the point is forbidden; the final check returns null when
            // the point is acceptable.
            var p = new Vector3(x, 0, z);
            // Points more than 9700 m from the world origin (XZ) are rejected.
            if (Utils.LengthXZ(p) > 9700f) return "край мира";
            var temple = CampWorld.StartTemple();
            if (temple.HasValue && Utils.DistanceXZ(temple.Value, p) < TempleKeepOff) return "стартовый алтарь";
            float spacing = CampConfig.Spacing.Value;
            // Keeps Spacing meters from every saved camp and from the pending one.
            if (_state.Camps.Any(c => Utils.DistanceXZ(Center(c), p) < spacing)
                || _pending != null && Utils.DistanceXZ(_pending.Center, p) < spacing)
                return "другой лагерь";
            // Uses the players captured when the search began, not current positions.
            if (job.Players.Any(o => Utils.DistanceXZ(o.Pos, p) < job.Rules.PlayerDistance)) return "игроки рядом";
            var zone = CampPlanner.ZoneOf(p.x, p.z);
            // Rejects zones within one zone of the bounty hunt's zones.
            if (CampPlanner.NearZones(zone, job.Hunt, 1)) return "зоны Охоты";
            if (NearEvent(zone, job.Events)) return "другое событие отступников";
            if (CampWorld.NearTrial(p)) return "испытание Mine Portal";
            if (CampWorld.NearLocation(p, job.Rules.LocationRadius)) return "локация";
            // The last check; its result is null when no player things are within the radius,
            // otherwise the reason.
            return CampWorld.PlayerThings(p, job.Rules.ThingsRadius, PlaceMode.Schedule);
        }

        /// <summary>Занятые другими событиями зоны (<see cref="Renegades.Core.CampZone"/>) вокруг точки.</summary>
        private static bool NearEvent(Renegades.Core.CampZone zone, HashSet<Renegades.Core.CampZone> events)
        {
            // Checks the 3×3 block of zones around the point. Example: zone (4, -2) checks x 3..5
            // and y -3..-1.
            if (events == null || events.Count == 0) return false;
            for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                    if (events.Contains(new Renegades.Core.CampZone(zone.X + dx, zone.Y + dy))) return true;
            return false;
        }

        private static string KindName(SearchKind kind)
        {
            switch (kind)
            {
                case SearchKind.Schedule: return "лагерь по расписанию";
                case SearchKind.Start: return "camp start";
                case SearchKind.Probe: return "camp probe";
                case SearchKind.OutcastSchedule: return "изгой по расписанию";
                case SearchKind.OutcastStart: return "outcast start";
                default: return "outcast probe";
            }
        }

        /// <summary>Сообщение запросившему; 0 — сообщать некому.</summary>
        internal static void TellPeer(long uid, string text)
        {
            // Uid 0, or a peer that is no longer connected, means nobody is told.
            var peer = uid == 0 ? null : ZNet.instance.GetPeer(uid);
            if (peer != null) CampWorld.Message(peer, text);
        }

        private void StartPending(Vector3 center, int tier, bool scheduled, long adminPeer,
            string where, bool here = false, bool forceMage = false)
        {
            // Seed is drawn from 1..int.MaxValue-1; the same seed drives both the layout and the
            // garrison in Build.
            _pending = new Pending
            {
                Center = center, Tier = tier, Scheduled = scheduled, Here = here, AdminPeer = adminPeer,
                Seed = _rng.Next(1, int.MaxValue), Since = Time.time, Where = where ?? "",
                ForceMage = forceMage,
                Zones = CampWorld.ZonesAround(center, 14f)
            };
            Plugin.Log.LogInfo("Отступники: место лагеря (" + center.x.ToString("0") + ", " + center.z.ToString("0")
                + "), тир " + tier + ", " + where + "; генерирую зоны (" + _pending.Zones.Count + ").");
        }

        private void TickPending(double now)
        {
            var p = _pending;
            if (p == null) return;
            // zdo постройки лагеря не видны, пока не сгенерированы зоны под ними
            var missing = p.Zones.Where(z => !CampWorld.IsZoneGenerated(z)).ToList();
            foreach (var zone in missing) CampWorld.GenerateZone(zone);
            if (p.Zones.Any(z => !CampWorld.IsZoneGenerated(z)))
            {
                // Gives up 60 s after StartPending if zones are still missing.
                if (Time.time - p.Since > GenerateTimeout)
                    Abort(p, now, "зоны не сгенерировались за " + GenerateTimeout.ToString("0") + " с");
                return;
            }
            // The slot is cleared before Build, so each placement is attempted once even if Build
            // throws.
            _pending = null;
            Build(p, now);
        }

        private void Abort(Pending p, double now, string why)
        {
            _pending = null;
            // Only scheduled camps push the schedule back; admin camps leave it unchanged.
            if (p.Scheduled)
            {
                _state.NextAt = now + CampPlanner.RetrySeconds;
                Save();
            }
            Plugin.Log.LogWarning("Отступники: лагерь в (" + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0")
                + ") не поставлен — " + why + ".");
            // The admin who ordered the camp, if any, is told why it failed.
            Tell(p, "Лагерь не поставлен: " + why + ".");
        }

        /// <summary>Сообщение администратору, заказавшему лагерь.</summary>
        private void Tell(Pending p, string text)
        {
            // Uid 0, or a peer that has left, means no message.
            var peer = p.AdminPeer == 0 ? null : ZNet.instance.GetPeer(p.AdminPeer);
            if (peer != null) CampWorld.Message(peer, text);
        }

        private void Build(Pending p, double now)
        {
            // Checked again because zones took time to generate: player things within 12 m abort
            // the placement, using the Here mode for admin-here camps.
            var near = CampWorld.PlayerThings(p.Center, 12f,
                p.Here ? PlaceMode.Here : PlaceMode.Schedule);
            if (near != null) { Abort(p, now, "рядом " + near); return; }
            // Scheduled camps also abort when players came closer than MinPlayerDistance
            // meanwhile.
            if (p.Scheduled && CampWorld.Players().Any(o => Utils.DistanceXZ(o.Pos, p.Center) < CampConfig.MinPlayerDistance.Value))
            { Abort(p, now, "подошли игроки"); return; }
            // UniqueStart derives a start time from now and LastStart; the camp id comes from that
            // time, and LastStart is stored so the next camp gets a different one.
            double startedAt = CampPlanner.UniqueStart(now, _state.LastStart);
            var id = CampPlanner.IdOf(startedAt);
            _state.LastStart = startedAt;
            // Vegetation within 13 m of the center is cleared before pieces are placed.
            int cleared = CampWorld.ClearVegetation(p.Center, 13f);
            var layout = CampLayout.Build(p.Seed);
            int build = 0, skipped = 0;
            // Structures are tagged "fire" and plain pieces "piece"; pieces whose prefab is
            // missing are counted as skipped.
            foreach (var piece in layout.Where(i => i.Kind == CampPieceKind.Structure || i.Kind == CampPieceKind.Piece))
            {
                var prefab = PiecePrefab(piece.Prefab);
                if (prefab == null) { skipped++; continue; }
                float x = p.Center.x + piece.X;
                float z = p.Center.z + piece.Z;
                // Each piece sits on the terrain height at its own spot, plus its Lift.
                var at = new Vector3(x, CampWorld.Height(x, z) + piece.Lift, z);
                CampWorld.CreatePiece(prefab, at, Quaternion.Euler(0, piece.Yaw, 0), id,
                    piece.Kind == CampPieceKind.Structure ? "fire" : "piece");
                build++;
            }
            // The garrison roster uses a Random seeded with the camp seed, plus config numbers,
            // tier and the ForceMage flag.
            var slots = CampPlanner.Garrison(new System.Random(p.Seed), CampConfig.Numbers(), p.Tier, p.ForceMage);
            var jarl = layout.First(i => i.Kind == CampPieceKind.LeaderPost);
            var guards = layout.Where(i => i.Kind == CampPieceKind.Post).ToList();
            int spawned = 0, guard = 0;
            string jarlName = "";
            var members = new List<ZDOID>();
            // The list is registered before spawning and filled as members appear, so Members
            // never asks RenegadeHost for this camp.
            _members[id] = members; // список членов заводится до их появления
            foreach (var slot in slots)
            {
                // The leader takes the LeaderPost; the others cycle through the Post spots. With 3
                // posts and 5 guards they use posts 0, 1, 2, 0, 1.
                var spot = slot.Leader ? jarl : guards[guard++ % guards.Count];
                float x = p.Center.x + spot.X, z = p.Center.z + spot.Z;
                var at = new Vector3(x, CampWorld.Height(x, z) + 0.5f, z);
                // The yaw toward the center is taken from the negated offset, so each member faces
                // the fire.
                var turn = Quaternion.Euler(0, CampLayout.YawToward(-spot.X, -spot.Z), 0); // мордой к костру
                // Passed to SpawnAt as the ground point under the spawn position.
                var faint = new Vector3(x, at.y - 0.5f, z);
                ZDO zdo = RenegadeHost.Instance.SpawnAt(at, turn, p.Tier, slot.Level, slot.Role,
                    slot.Leader, id, null, faint, null, false, slot.School, out string reason);
                // A failed spawn is logged and skipped; Total counts only members that were
                // actually created.
                if (zdo == null)
                {
                    Plugin.Log.LogWarning("Отступники: лагерь " + id + " — отступник не создан: " + reason + ".");
                    continue;
                }
                spawned++;
                members.Add(zdo.m_uid);
                // The leader's name is its hover name, used in reveal texts and logs.
                if (slot.Leader) jarlName = zdo.GetString(ZDOVars.s_overrideHoverName, "");
            }
            var camp = new Camp
            {
                Id = id, StartedAt = startedAt, Tier = p.Tier, X = p.Center.x, Y = CampWorld.Height(p.Center.x, p.Center.z),
                Z = p.Center.z, Seed = p.Seed, Leader = jarlName, Total = spawned,
                ExpiresAt = startedAt + Mathf.Max(0.05f, CampConfig.LifetimeHours.Value) * 3600,
                Mages = CampPlanner.Mages(slots),
            };
            // With no garrison, the camp is added and removed at once so its pieces are deleted;
            // the abort then pushes back a scheduled retry.
            if (spawned == 0)
            {
                _state.Camps.Add(camp);
                Remove(camp, "гарнизон не создан");
                Abort(p, now, "гарнизон не создан (см. журнал)");
                return;
            }
            _state.Camps.Add(camp);
            // Only scheduled camps set the next start; the interval is at least 0.05 h.
            if (p.Scheduled) _state.NextAt = now + Mathf.Max(0.05f, CampConfig.IntervalHours.Value) * 3600;
            Save();
            WriteBusy();
            var what = "щитоносцев " + slots.Count(s => s.Role == RenegadeRole.Shield) + ", берсерков "
                + slots.Count(s => s.Role == RenegadeRole.Berserk) + (camp.Mages.Any ? ", " + camp.Mages.Describe("вожак") : "");
            Plugin.Log.LogInfo("Отступники: лагерь " + id + " поставлен — тир " + p.Tier + ", ("
                + p.Center.x.ToString("0") + ", " + camp.Y.ToString("0") + ", " + p.Center.z.ToString("0") + "), " + p.Where + "; "
                + "вожак " + (jarlName == "" ? "?" : jarlName) + ", отступников " + spawned + " (" + what + ", с вожаком); деталей " + build
                + (skipped > 0 ? ", пропущено " + skipped : "") + ", расчищено растительности " + cleared
                + "; срок " + CampConfig.LifetimeHours.Value.ToString("0.##") + " ч"
                + (p.Scheduled ? "; следующий через " + CampConfig.IntervalHours.Value.ToString("0.##") + " ч" : " (по команде)") + ".");
            Tell(p, "Лагерь отступников " + id + " поставлен: тир " + p.Tier + ", ("
                + p.Center.x.ToString("0") + ", " + p.Center.z.ToString("0") + "), вожак " + jarlName
                + (camp.Mages.Any ? "; " + camp.Mages.Describe("вожак") : p.ForceMage ? "; магов нет (тир без магов)" : "") + ".");
        }

        // --- Детали лагеря ------------------------------------------------------------

        /// <summary>Префаб детали лагеря; null, если его нет в игре или это не деталь. Результат
        /// запоминается, так что предупреждение выходит в журнал один раз.</summary>
        private GameObject PiecePrefab(string name)
        {
            GameObject prefab;
            // Cached results, including null, are returned at once, so the warning appears only
            // once per name.
            if (_pieces.TryGetValue(name, out prefab)) return prefab;
            prefab = ZNetScene.instance.GetPrefab(name);
            // A usable piece prefab needs both a ZNetView and a Piece component.
            if (prefab == null || prefab.GetComponent<ZNetView>() == null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Отступники: детали лагеря " + name + " нет в игре (или это не деталь) — пропускается.");
                prefab = null;
            }
            _pieces[name] = prefab;
            return prefab;
        }

        /// <summary>Переписать файл занятых зон, если он изменился.</summary>
        internal void RefreshBusy() { Guard("busy", WriteBusy); }

        /// <summary>null, если все переданные зоны есть в записанном файле занятых; иначе причина.</summary>
        internal string BusyProblem(ICollection<Renegades.Core.CampZone> zones)
        {
            // Rewrites the busy file if needed, then reports whether every given zone is in the
            // text that was written.
            if (_busyPath == null || _state == null) return "состояние лагерей не загружено";
            RefreshBusy();
            if (_busyError != null) return "файл не записан: " + _busyError;
            if (_busyText == null) return "файл не записан (см. ошибку лагерей в журнале)";
            var written = new HashSet<Renegades.Core.CampZone>(CampPlanner.ParseZones(_busyText));
            int missing = zones.Count(z => !written.Contains(z));
            // Example: 3 zones with one not written gives a reason ending "1 из 3".
            return missing == 0 ? null : "в записанном файле нет зон башни: " + missing + " из " + zones.Count;
        }

        private void WriteBusy()
        {
            // Collects zones within 12 of each camp and of the pending site, plus the busy zones
            // of the other hosts.
            if (_busyPath == null || _state == null) return;
            var zones = new List<Renegades.Core.CampZone>();
            foreach (var camp in _state.Camps)
                zones.AddRange(CampPlanner.BusyZones(camp.X, camp.Z, 12d));
            if (_pending != null)
                zones.AddRange(CampPlanner.BusyZones(_pending.Center.x, _pending.Center.z, 12d));
            zones.AddRange(OutcastHost.Instance.BusyZones());
            zones.AddRange(PirateHost.Instance.BusyZones());
            zones.AddRange(TowerHost.Instance.BusyZones());
            var text = CampPlanner.BusyText(zones);
            // Unchanged text is not written again.
            if (text == _busyText) return;
            try
            {
                File.WriteAllText(_busyPath, text);
                // _busyText changes only after a successful write, so a failed write is retried on
                // the next call.
                _busyText = text;
                _busyError = null;
            }
            catch (Exception e)
            {
                _busyError = e.GetType().Name + ": " + e.Message;
                LogOnce("busy", e);
            }
        }

        // --- Администрирование --------------------------------------------------------

        public string Status()
        {
            // ShouldStart is called only to get its wait reason; the scheduler is not started
            // here.
            var now = RealClock.Now;
            var onSurface = CampWorld.Players().Where(p => p.PlayerId != 0 && CampWorld.OnSurface(p.Pos)).ToList();
            CampPlanner.ShouldStart(now, _state, CampConfig.Numbers(), Plugin.Enabled.Value,
                _serverStartedAt, onSurface.Count, out var wait);
            // Precedence of the schedule text: pending placement, running search, ShouldStart's
            // reason, the last stored reason, then a default.
            var sched = _pending != null ? "лагерь ставится (генерируются зоны)"
                : _job != null ? ("ищет место (" + KindName(_job.Kind) + "): " + _job.Search.Summary)
                : wait ?? (_lastWait != "" ? _lastWait : "следующий — при ближайшей проверке");
            var cleared = _state.Camps.Count(c => c.Cleared);
            return "лагерей " + _state.Camps.Count + " (разбитых " + cleared + "), открытый тир лагерей "
                + CampOpenTier() + " (мира " + OpenTier() + ", лагеря — до " + CampPlanner.MaxCampTier + "); "
                + "в лагерях " + MageRoster.Summary(_state.Camps.Select(c => c.Mages))
                + "; расписание: " + sched + ".\n" + string.Join(", ", CampConfig.Lines());
        }

        public IReadOnlyList<CampInfo> Camps()
        {
            double now = RealClock.Now;
            var numbers = CampConfig.Numbers();
            // Members is evaluated for each camp, so Alive reflects current live members.
            return _state.Camps.Select(c =>
            {
                var members = Members(c);
                return new CampInfo
                {
                    Id = c.Id, Tier = c.Tier, X = c.X, Z = c.Z, Leader = c.Leader,
                    Alive = members.Count, Total = c.Total,
                    AgeSeconds = now - c.StartedAt, Cleared = c.Cleared,
                    LeftSeconds = (c.Cleared ? c.ClearedAt + numbers.CleanupMinutes * 60 : c.ExpiresAt) - now,
                    Mages = c.Mages,
                    MagesAlive = c.Mages.Any ? members.Count(z => z.GetInt("elralix.Renegades.role", 0) == (int)RenegadeRole.Mage) : -1
                };
            }).ToList();
        }

        public string Start(CampStartRequest request, string adminId)
        {
            // Admin start. Here places the camp in front of the admin, otherwise it searches
            // around surface players.
            if (!Plugin.Enabled.Value) return "отступники выключены (General.Enabled = false)";
            if (_pending != null) return "лагерь уже ставится (генерируются зоны) — подождите несколько секунд";
            // A running search blocks a normal start but not a here-start, which needs no search.
            if (_job != null && !request.Here) return "место уже ищется (" + KindName(_job.Kind) + ": " + _job.Search.Summary + ") — подождите несколько секунд";
            var all = CampWorld.Players();
            // The admin is found by matching the peer socket host name with adminId; if there is
            // no match, the Peer is null.
            CampWorld.PlayerInfo admin = all.FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket != null && p.Peer.m_socket.GetHostName() == adminId);
            if (request.Here)
            {
                if (admin.Peer == null) return "вашего персонажа нет в мире (команда из файла?): here ставит лагерь перед администратором";
                // The character's facing is flattened to XZ; when it is almost vertical, forward
                // is used instead.
                var dir = ZDOMan.instance.GetZDO(admin.Peer.m_characterID).GetRotation() * Vector3.forward;
                dir.y = 0;
                dir = dir.sqrMagnitude < 1e-6f ? Vector3.forward : dir.normalized;
                Vector3 p = admin.Pos + dir * HereDistance;
                if (!CampWorld.OnSurface(admin.Pos)) return "вы не на поверхности мира";
                float h0 = CampWorld.Height(p.x, p.z);
                // Ground less than 0.5 m above the water level is refused.
                if (h0 < CampWorld.WaterLevel + 0.5f) return "перед вами вода ((" + p.x.ToString("0") + ", " + p.z.ToString("0") + ")) — повернитесь к суше";
                var near0 = CampWorld.PlayerThings(p, 12f, PlaceMode.Here);
                if (near0 != null) return "не поставлен: у (" + p.x.ToString("0") + ", " + p.z.ToString("0") + ") " + near0;
                // без тира — по биому места перед администратором
                int t = request.Tier > 0 ? request.Tier : Mathf.Max(1, CampPlanner.CampTierOfBiome(CampWorld.BiomeAt(p.x, p.z)));
                if (request.Mage && !RenegadeStaffs.TierHasMages(t))
                    return "не поставлен: маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север); перед вами " + RenegadeAdmin.TierName(t) + " — укажите тир 6 или 7";
                p.y = h0;
                StartPending(p, t, false, admin.Peer.m_uid, "в " + HereDistance.ToString("0") + " м перед " + admin.Name + " (here)", true, request.Mage);
                // The relief warning is only added to the reply; it does not stop placement.
                var warning = CampObstacles.ReliefWarning(CampWorld.ReliefSpread(p, 12f), CampConfig.MaxRelief.Value);
                return "лагерь ставится в (" + p.x.ToString("0") + ", " + p.z.ToString("0") + "), " + RenegadeAdmin.TierName(t) + ": генерируются зоны, о готовности — сообщение и журнал" + (warning != null ? "\n" + warning : "");
            }
            var onSurface = all.Where(p => p.PlayerId != 0 && CampWorld.OnSurface(p.Pos) && !CampWorld.NearTrial(p.Pos)).ToList();
            if (onSurface.Count == 0) return "нет игроков на поверхности мира: место ищется в кольце вокруг них (или camp start here)";
            // A requested tier is passed as the forced tier; 0 means none. The admin is notified
            // only if online.
            StartSearch(SearchKind.Start, onSurface.Select(p => SiteCenter(p)).ToList(), all, CampOpenTier(), request.Tier, admin.Peer != null ? admin.Peer.m_uid : 0);
            // ForceMage is set on the new job here because StartSearch has no parameter for it.
            if (_job != null) _job.ForceMage = request.Mage;
            return "ищу место каскадом вокруг игроков (" + onSurface.Count + ")" + (request.Tier > 0 ? ", " + RenegadeAdmin.TierName(request.Tier) : "") + ": "
                + "результат и постановка — сообщением и в журнале через несколько секунд";
        }

        public string Probe(CampProbeRequest request, string adminId)
        {
            // Probe searches around a given point or the admin's position and never places a camp.
            if (_job != null) return "место уже ищется (" + KindName(_job.Kind) + ": " + _job.Search.Summary + ") — подождите несколько секунд";
            var all = CampWorld.Players();
            CampWorld.PlayerInfo admin = all.FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket != null && p.Peer.m_socket.GetHostName() == adminId);
            Renegades.Core.CampSiteCenter center;
            if (request.HasPoint)
            {
                center = new Renegades.Core.CampSiteCenter { Name = "точки (" + request.X.ToString("0") + ", " + request.Z.ToString("0") + ")",
                    X = request.X, Z = request.Z, Biome = CampWorld.BiomeAt(request.X, request.Z) };
            }
            else
            {
                if (admin.Peer == null) return "вашего персонажа нет в мире (команда из файла?): укажите точку — camp probe [x z] [тир 1-7]";
                if (!CampWorld.OnSurface(admin.Pos)) return "вы не на поверхности мира: укажите точку — camp probe [x z] [тир 1-7]";
                center = SiteCenter(admin);
            }
            int open = CampOpenTier();
            int tier = request.Tier > 0 ? request.Tier : open;
            // A requested tier replaces the open tier passed to the search, rather than being
            // forced.
            StartSearch(SearchKind.Probe, new List<Renegades.Core.CampSiteCenter> { center }, all, tier, 0, admin.Peer != null ? admin.Peer.m_uid : 0);
            return "пробный поиск места вокруг " + center.Name + " (" + center.Biome + "), открытый тир " + tier
                + (request.Tier > 0 ? " (задан; в мире " + open + ")" : "")
                + ": лагерь не ставится; результат — в журнале" + (admin.Peer != null ? " и сообщением" : "") + " через несколько секунд";
        }

        public string Stop(string id)
        {
            // "all" (any case) or "все" cancels the pending placement and removes every camp.
            if (string.Equals(id, "all", StringComparison.OrdinalIgnoreCase) || id == "все")
            {
                bool pending = _pending != null;
                _pending = null;
                // A copy is taken because Remove changes _state.Camps.
                var victims = _state.Camps.ToList();
                int total = victims.Sum(c => Remove(c, "по команде"));
                // "no camps" is returned only when nothing was removed or cancelled.
                if (victims.Count == 0 && !pending) return "лагерей нет";
                return "убрано лагерей " + victims.Count + (pending ? " (и отменён ставящийся)" : "")
                    + ", объектов и существ " + total + ", без наград";
            }
            var camp = _state.Find(id);
            // An unknown id gets the list of existing ids in the reply.
            if (camp == null) return "лагеря " + id + " нет" + (_state.Camps.Count > 0
                ? "; есть: " + string.Join(", ", _state.Camps.Select(c => c.Id)) : "");
            int n = Remove(camp, "по команде");
            return "лагерь " + id + " убран: объектов и существ " + n + ", без наград";
        }

        // --- Вспомогательные типы -----------------------------------------------------

        private sealed class Pending
        {
            /// <summary>
            /// One chosen site waiting for zone generation; Build turns it into a Camp.
            /// </summary>
            public Vector3 Center;
            public int Tier;
            public int Seed;
            /// <summary>
            /// Zones that must be generated before Build runs.
            /// </summary>
            public List<Vector2s> Zones;
            /// <summary>
            /// Game time of StartPending, used for GenerateTimeout.
            /// </summary>
            public float Since;
            public bool Scheduled;
            /// <summary>
            /// Set for admin-here camps; Build then checks player things in Here mode.
            /// </summary>
            public bool Here;
            public long AdminPeer;
            public bool ForceMage;
            public string Where = "";
        }

        /// <summary>
        /// Per-search distance rules read by Hard.
        /// </summary>
        internal sealed class SiteRules
        {
            public float PlayerDistance;
            public float ThingsRadius;
            public float LocationRadius;
        }

        /// <summary>
        /// One running site search with the snapshots Hard checks against.
        /// </summary>
        private sealed class SearchJob
        {
            public SearchKind Kind;
            public CampSiteSearch Search;
            public Renegades.Core.CampSiteWorld World;
            public List<CampWorld.PlayerInfo> Players;
            public List<Renegades.Core.CampZone> Hunt;
            public HashSet<Renegades.Core.CampZone> Events;
            public SiteRules Rules;
            /// <summary>
            /// Result callback for outcast searches; null means Finish handles the result.
            /// </summary>
            public Action<CampSiteSearch, string> Done;
            public long AdminPeer;
            public bool ForceMage;
            public double Ms;
            public int Frames;
        }

        /// <summary>
        /// Kind of search; the outcast kinds deliver their result to a callback, the others to
        /// Finish.
        /// </summary>
        internal enum SearchKind
        {
            Schedule = 0,
            Start = 1,
            Probe = 2,
            OutcastSchedule = 3,
            OutcastStart = 4,
            OutcastProbe = 5,
        }
    }
}
