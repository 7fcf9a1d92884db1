/*
 * Runs a server-side hunt for one "outcast" leader and its retinue, keeping per-world state in a
 * file in the config folder. Tick runs at most once a second: it loads the state, updates the
 * reward mark, rebuilds the leader and retinue ids once after a delay, advances the running hunt,
 * and every HeavySeconds tries to schedule a new one. A hunt starts in three stages. Prepare picks
 * the tier and kit, StartSearch asks CampHost for a site and returns at once, and the deferred
 * Searched callback calls Spawn, which writes the hunt into _state and saves it. OnDestroyed marks
 * the leader killed, and a later TickHunt calls Drop, which lays out the reward and creates the
 * RewardMark that TickMark pings. The console methods Status, Start, Probe and Stop read and
 * change the same _state and tracking fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Renegades.Core;
using Elralix.Clock;
using UnityEngine;

namespace Renegades
{
    // Охота на изгоя (отступника). Состояние — файл <мир>.outcast в папке конфигов;
    // сервер — единственный источник истины.
    internal sealed class OutcastHost : IOutcastHost
    {
        /// <summary>
        /// Single shared host; every other member works on this instance's fields, and Ready
        /// reports whether a world state has been loaded into it.
        /// </summary>
        internal static readonly OutcastHost Instance = new OutcastHost();

        /// <summary>
        /// Seconds of game time between Schedule calls in Tick.
        /// </summary>
        private const float HeavySeconds = 10f;
        /// <summary>
        /// Seconds of game time after a world load before Recount runs, giving the world objects
        /// time to arrive.
        /// </summary>
        private const float RecountDelay = 10f;
        /// <summary>
        /// Radius handed to CampPlanner.BusyZones around both the start point and the last seen
        /// point of a running hunt.
        /// </summary>
        private const float BusyRadius = 64f;
        /// <summary>
        /// Minimum game-time seconds between file saves triggered by the leader moving.
        /// </summary>
        private const float SeenSaveSeconds = 30f;
        /// <summary>
        /// Seconds after a drop before hitters near the reward get the text notice.
        /// </summary>
        private const float NoticeDelay = 5f;
        /// <summary>
        /// Horizontal (XZ) radius within which a surface player counts as near the reward for
        /// notices and pings.
        /// </summary>
        private const float RewardPingRadius = 300f;
        /// <summary>
        /// Radius of the ring on which Spawn places retinue members around the leader.
        /// </summary>
        private const float RetinueRadius = 3.5f;

        /// <summary>
        /// Null until EnsureLoaded succeeds; Hunt inside it is null whenever no hunt is running.
        /// </summary>
        private OutcastState _state;
        /// <summary>
        /// World name the state was loaded for; a different name from ZNet triggers a full reload.
        /// </summary>
        private string _world;
        private string _path;
        /// <summary>
        /// Last reason the schedule did not start a hunt, shown by Status; empty means no reason is
        /// pending.
        /// </summary>
        private string _lastWait = "";
        /// <summary>
        /// Real-clock time of the state load, passed to ShouldStart as the server start time.
        /// </summary>
        private double _serverStartedAt;

        /// <summary>
        /// Id of the leader's ZDO, or None when it is unknown or the hunt has ended.
        /// </summary>
        private ZDOID _outcast = ZDOID.None;
        private readonly List<ZDOID> _retinue = new List<ZDOID>();
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Keys already written by LogOnce and InfoOnce; cleared on world reload, so each message
        /// can appear again once per loaded world.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Time.time at load; Tick compares against it to hold off Recount.
        /// </summary>
        private float _loadedAt;
        /// <summary>
        /// Set once Recount has run for the current load.
        /// </summary>
        private bool _recounted;
        /// <summary>
        /// Game-time deadlines (Time.time) for the once-a-second tick, the heavy schedule check,
        /// the leader ping and the throttled position save.
        /// </summary>
        private float _nextTick;
        private float _nextHeavy;
        private float _nextPing;
        private float _nextSeenSave;
        /// <summary>
        /// False forces TickHunt to rebuild the ids with Track before using them; End and
        /// EnsureLoaded reset it.
        /// </summary>
        private bool _tracked;
        /// <summary>
        /// Ensures the "expired but players nearby" line is logged only once per hunt.
        /// </summary>
        private bool _waitLogged;

        // Метка на месте выложенной награды: пинг ударившим и игрокам рядом, на поверхности,
        // не дальше RewardPingRadius и до срока метки; через NoticeDelay — сообщение ударившим рядом.
        private sealed class RewardMark
        {
            /// <summary>
            /// World point where the reward was placed.
            /// </summary>
            public Vector3 Pos;
            /// <summary>
            /// Time.time after which pings stop; with a zero reward-ping setting it equals the drop
            /// time, so no ping is ever sent.
            /// </summary>
            public float Until;
            public float NextPing;
            /// <summary>
            /// Time.time at which the one-off text notice goes out; Noticed records that it has
            /// gone.
            /// </summary>
            public float NoticeAt;
            public bool Noticed;
            /// <summary>
            /// Player ids of the hitters copied at drop time; later changes to the hunt do not
            /// affect them.
            /// </summary>
            public readonly HashSet<long> Hitters = new HashSet<long>();
            public string Text = "";
            public string Channel = "";
        }

        /// <summary>
        /// Tier and kit chosen by Prepare, carried through the deferred site search into Spawn.
        /// </summary>
        private sealed class Plan
        {
            public int Tier;
            public List<OutcastCandidate> Kit;
            /// <summary>
            /// Random seed shared by kit choice, retinue mage choice and drop choice, and stored in
            /// the hunt.
            /// </summary>
            public int Seed;
            public bool Scheduled;
            public long AdminPeer;
            /// <summary>
            /// Magic reward item when the leader is a mage; it then becomes the drop instead of a
            /// kit item.
            /// </summary>
            public OutcastCandidate Magic;
            public MageSchool School;
        }

        /// <summary>
        /// At most one reward mark at a time; a new drop replaces it, and TickMark drops it once it
        /// has finished.
        /// </summary>
        private RewardMark _mark;

        internal static bool Ready => Instance._state != null;

        /// <summary>
        /// Returns at once on clients or while any listed game singleton is missing, so every step
        /// below can use ZNet, ZDOMan, ZNetScene, ZoneSystem, WorldGenerator and ZRoutedRpc without
        /// checks.
        /// </summary>
        internal void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null
                || WorldGenerator.instance == null || ZRoutedRpc.instance == null)
                return;
            // A load failure is logged once under "load" and ends this call without moving
            // _nextTick, so loading is tried again on the next call.
            try
            {
                if (!EnsureLoaded() || Time.time < _nextTick)
                    return; // 1 с, не раз за такт
            }
            catch (Exception e) { LogOnce("load", e); return; }
            // Throttles the rest to once per second of game time.
            _nextTick = Time.time + 1f;

            // Runs every second even while Recount is still being delayed, so a reward mark left
            // from before keeps working.
            Guard("mark", TickMark);

            if (!_recounted)
            {
                // пересчёт — не сразу: дождаться загрузки ZDO.
                if (Time.time - _loadedAt < RecountDelay) return;
                // Set before Recount runs, so an exception inside it is logged once and not
                // retried every second.
                _recounted = true;
                Guard("recount", Recount);
            }

            // Real-clock seconds, used for hunt expiry and scheduling; the local throttles above
            // use Time.time instead.
            var now = RealClock.Now;
            Guard("hunt", () => TickHunt(now));
            if (Time.time >= _nextHeavy)
            {
                _nextHeavy = Time.time + HeavySeconds;
                Guard("schedule", () => Schedule(now));
            }
        }

        /// <summary>
        /// Runs one step and logs any exception once, so a failing step does not stop the steps
        /// after it.
        /// </summary>
        private void Guard(string where, Action action)
        {
            try { action(); }
            catch (Exception e) { LogOnce(where, e); }
        }

        private void LogOnce(string where, Exception e)
        {
            // Deduplicates on place, exception type and message; the same error repeats silently
            // until a world reload clears the set.
            if (_logged.Add(where + "|" + e.GetType().Name + "|" + e.Message))
                Plugin.Log.LogError($"Отступники: охота на изгоя ({where}): {e}");
        }

        private void InfoOnce(string key, string text)
        {
            // Uses an "info|" prefix, so its keys never clash with error keys from LogOnce.
            if (_logged.Add("info|" + key))
                Plugin.Log.LogInfo("Отступники: охота на изгоя — " + text + ".");
        }

        // ---------- файл мира ----------

        private bool EnsureLoaded()
        {
            // Returns false while no world name exists yet, and true at once for the world already
            // loaded. On a new name it reads or creates the state, normalises NextAt, resets all
            // tracking and saves.
            var name = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(name)) return false;
            if (_state != null && _world == name) return true;

            _world = name;
            var dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
            Directory.CreateDirectory(dir);
            // The file name comes from CampWorld.WorldFileName; the name from ZNet is only used to
            // detect a world change.
            _path = Path.Combine(dir, CampWorld.WorldFileName() + ".outcast");
            var s = File.Exists(_path) ? OutcastState.Parse(File.ReadAllText(_path)) : new OutcastState();
            var now = RealClock.Now;
            // InitialNext recomputes the next start time from the stored value, the current real
            // time and the configured numbers.
            s.NextAt = OutcastPlanner.InitialNext(s.NextAt, now, OutcastConfig.Numbers());
            _state = s;
            _serverStartedAt = now;
            _loadedAt = Time.time;
            // Schedules a fresh Recount RecountDelay seconds after this load.
            _recounted = false;

            // домашнее состояние сначала обнулить, потом из файла — иначе прошлый мир даёт ложные «убит»
            _tracked = false;
            _outcast = ZDOID.None;
            _retinue.Clear();
            _waitLogged = false;
            _mark = null;
            _logged.Clear();

            // Hooks up RenegadeHost's destruction events, which reach OnDestroyed.
            RenegadeHost.ListenDestroyed();
            // Writes the normalised NextAt back at once; a new world also gets its file here.
            Save();

            // отчёт о загрузке
            var h = _state.Hunt;
            var hunt = h == null
                ? "в файле нет"
                : $"в файле {h.Id} ({h.Name}, тир {h.Tier}{(h.Killed ? ", убит" : "")})";
            Plugin.Log.LogInfo("Отступники: охота на изгоя — " + hunt
                               + $"; расписание {(OutcastConfig.Enabled.Value ? "включено" : "выключено")}, "
                               + $"первая не раньше чем через {OutcastConfig.FirstDelayMinutes.Value:0.#} мин.");
            return true;
        }

        private void Save()
        {
            // Overwrites the whole file; on failure the in-memory state stays as it is and the
            // error is logged once.
            try { File.WriteAllText(_path, _state.Serialize()); }
            catch (Exception e) { LogOnce("save", e); }
        }

        // ---------- поиск своих ZDO ----------

        // Пересчёт своих ZDO после перезапуска.
        private void Recount()
        {
            // Rebuilds the leader and retinue ids from the creatures in the hunt's camp and logs
            // whether the leader was found.
            var h = _state.Hunt;
            if (h == null) return;
            Track(h);
            Plugin.Log.LogInfo($"Отступники: охота {h.Id} после запуска — изгой "
                               + (_outcast.IsNone() ? (h.Killed ? "убит" : "не найден") : "на месте")
                               + $", свиты {_retinue.Count} из {h.Retinue}.");
        }

        private void Track(OutcastHunt h)
        {
            // Every camp member with the hunt's label is sorted by its outcast flag: flag 1 sets
            // the leader id (the last one seen wins), and every other member joins the retinue
            // list.
            _tracked = true;
            _outcast = ZDOID.None;
            _retinue.Clear();
            foreach (var zdo in RenegadeHost.Instance.CampMembers(h.Label))
            {
                if (zdo.GetInt("elralix.Renegades.outcast", 0) == 1) _outcast = zdo.m_uid;
                else _retinue.Add(zdo.m_uid);
            }
        }

        private static ZDO Alive(ZDOID uid)
        {
            // Returns null for None, for ids RenegadeHost destroyed itself, or for ids ZDOMan
            // cannot return.
            if (uid.IsNone() || RenegadeHost.OwnDestroyed.Contains(uid)) return null;
            return ZDOMan.instance.GetZDO(uid);
        }

        // ---------- охота ----------

        private void TickHunt(double now)
        {
            var h = _state.Hunt;
            if (h == null) return;
            if (!_tracked) Track(h);

            // A leader recorded as killed never counts as alive, even if its ZDO can still be
            // found.
            var outcast = h.Killed ? null : Alive(_outcast);
            var mobs = _retinue.Select(Alive).Where(z => z != null).ToList();

            if (outcast != null)
            {
                // While the leader lives, each tick records its position and hitters, and pings
                // all players every PingSeconds, at least 1 s apart.
                Seen(h, outcast.GetPosition());
                Marks(h, outcast);
                if (Time.time >= _nextPing)
                {
                    _nextPing = Time.time + Mathf.Max(1f, OutcastConfig.PingSeconds.Value);
                    CampWorld.PingAll(CampWorld.PingChannel("outcast", h.Id), outcast.GetPosition(),
                        OutcastTexts.PingName(h.Name), OutcastTexts.PingDetail(h.ExpiresAt, now));
                }
            }

            // Checked before Step on every tick; Drop sets Dropped and saves.
            if (h.DropDue) Drop(h);

            // A player counts as nearby if on the surface and within DespawnDistance (XZ) of the
            // last known leader point, the live leader, or any live retinue member. For example,
            // with a distance of 100 m, a player 80 m from the last point counts even if the
            // leader is gone.
            var points = new List<Vector3> { new Vector3(h.LastX, h.LastY, h.LastZ) };
            if (outcast != null) points.Add(outcast.GetPosition());
            points.AddRange(mobs.Select(z => z.GetPosition()));
            var despawn = OutcastConfig.DespawnDistance.Value;
            var players = CampWorld.Players().Count(p => CampWorld.OnSurface(p.Pos)
                                                         && points.Any(q => Utils.DistanceXZ(p.Pos, q) < despawn));

            // The planner decides the outcome from the time, whether the leader is alive, the
            // retinue count and whether players are nearby.
            var step = OutcastPlanner.Step(h, now, outcast != null, mobs.Count, players > 0);
            switch (step)
            {
                case OutcastStep.Vanished:
                    // Vanished and Done end the hunt without clearing creatures; only Remove
                    // passes remove: true, so End clears the camp.
                    End(h, "изгой пропал не в бою (renegade clear?)", remove: false);
                    break;
                case OutcastStep.Done:
                    End(h, "изгой и свита погибли", remove: false);
                    break;
                case OutcastStep.Remove:
                    if (!h.Killed) CampWorld.MessageAll(OutcastTexts.Gone(h.Name));
                    // The logged reason tells apart expiry plus the planner's grace period from
                    // plain expiry.
                    End(h, now >= h.ExpiresAt + OutcastPlanner.GraceSeconds ? "вышел срок и час ожидания" : "вышел срок",
                        remove: true);
                    break;
                case OutcastStep.WaitPlayers:
                    // Logged once per hunt; End and Spawn reset the flag.
                    if (!_waitLogged)
                    {
                        _waitLogged = true;
                        Plugin.Log.LogInfo($"Отступники: охота {h.Id} — срок вышел, но рядом игроки ({players}); ждёт до часа.");
                    }
                    break;
            }
        }

        // Последняя позиция изгоя; в файл — только при заметном сдвиге и не чаще раза в SeenSaveSeconds.
        private void Seen(OutcastHunt h, Vector3 pos)
        {
            // A zero position is treated as missing and ignored.
            if (pos == Vector3.zero) return;
            // Movement is the XZ Manhattan distance: from (0,0) to (3,3) gives 6 > 5, so it counts
            // as moved. Memory is always updated, but the file is written only after a real move
            // and once the throttle has passed.
            var moved = Mathf.Abs(pos.x - h.LastX) + Mathf.Abs(pos.z - h.LastZ) > 5f;
            h.LastX = pos.x; h.LastY = pos.y; h.LastZ = pos.z;
            if (moved && Time.time >= _nextSeenSave)
            {
                _nextSeenSave = Time.time + SeenSaveSeconds;
                Save();
            }
        }

        // ударившие — по отметкам атакующих в ZDO изгоя
        private void Marks(OutcastHunt h, ZDO zdo)
        {
            // Looks up the attackers flag on the leader's ZDO, keyed by each player's name, and
            // records new hitters by id. Players without an id or name are skipped, and the file
            // is saved once if anyone was added.
            var changed = false;
            foreach (var p in CampWorld.Players())
            {
                if (p.PlayerId == 0 || p.Name == "") continue;
                if (!zdo.GetBool($"{ZDOVars.s_attackers}{p.Name}")) continue;
                if (h.AddPlayer(p.PlayerId, p.Name))
                {
                    changed = true;
                    Plugin.Log.LogInfo($"Отступники: охота {h.Id} — игрок {p.PlayerId} ({p.Name}) ранил изгоя.");
                }
            }
            if (changed) Save();
        }

        // Система разрушения ZDO (RenegadeHost.ListenDestroyed): изгой или свита погиб.
        internal void OnDestroyed(ZDO zdo, bool own)
        {
            // Only the hunt's own leader is handled: the event is ignored with no hunt, for own
            // destructions, after a kill, for ZDOs without the outcast flag, or for ZDOs from
            // another camp.
            try
            {
                var h = _state?.Hunt;
                if (h == null || own || h.Killed) return;
                if (zdo.GetInt("elralix.Renegades.outcast", 0) != 1) return;
                if (zdo.GetString("elralix.Renegades.camp", "") != h.Label) return;
                // Hitters are read before Killed is set, so hits marked on the dying ZDO still
                // count.
                Marks(h, zdo);
                h.Killed = true;
                h.KilledAt = RealClock.Now;
                // The kill counts as by players if any hitter was recorded or the ZDO's attackers
                // count is above zero.
                h.ByPlayers = h.Players.Count > 0 || zdo.GetInt(ZDOVars.s_attackers, 0) > 0;
                var pos = zdo.GetPosition();
                // A zero death position keeps the last seen point as the drop location.
                if (pos != Vector3.zero) { h.LastX = pos.x; h.LastY = pos.y; h.LastZ = pos.z; }
                Save();
                Plugin.Log.LogInfo($"Отступники: охота {h.Id} — изгой {h.Name} погиб у ({h.LastX:0}, {h.LastY:0}, {h.LastZ:0}); "
                                   + $"ударившие: {(h.Players.Count == 0 ? "никто" : string.Join(", ", h.Players.Select(p => $"{p.Name} ({p.Id})")))}"
                                   + (h.ByPlayers ? $"; на землю пойдёт {h.Drop}" : "; без игроков — вещи нет") + ".");
                // Without players, the loss is announced here; a kill with players is announced
                // later by Drop.
                if (!h.ByPlayers) CampWorld.MessageAll(OutcastTexts.Perished(h.Name));
            }
            catch (Exception e) { LogOnce("destroyed", e); }
        }

        // Награда — на месте гибели изгоя.
        private void Drop(OutcastHunt h)
        {
            // Places the reward near the death point, falling back to the hunt's start point when
            // the last position is zero.
            var last = new Vector3(h.LastX, h.LastY, h.LastZ);
            // фолбэк: если позиция не записалась
            var at = last != Vector3.zero ? last : new Vector3(h.X, h.Y, h.Z);

            // Only hitters who are currently online go to the drop planner, each with position and
            // surface flag, so the spot can depend on them.
            var hitters = new HashSet<long>(h.Players.Select(p => p.Id));
            var present = CampWorld.Players()
                .Where(p => p.PlayerId != 0 && hitters.Contains(p.PlayerId))
                .Select(p => new OutcastDropPlayer
                {
                    Id = p.PlayerId, Name = p.Name, X = p.Pos.x, Y = p.Pos.y, Z = p.Pos.z,
                    OnSurface = CampWorld.OnSurface(p.Pos),
                })
                .ToList();
            var point = OutcastDropPlanner.Choose(at.x, at.y, at.z, CampWorld.WaterLevel, CampWorld.Height, present);
            var spot = new Vector3(point.X, point.Y, point.Z);

            // Floating is reported only when the planner chose the water surface and the reward
            // floats; SafeFloats turns any exception into false.
            var floats = point.Place == OutcastDropPlace.WaterSurface && SafeFloats(h.Drop);
            string msg;
            // DropAt returns null on success and otherwise an error text; an exception's inner
            // message is used in the same way.
            try { msg = OutcastRewards.DropAt(spot, h.Drop, OutcastPlanner.Reason(h.Id)); }
            catch (Exception e) { msg = (e.InnerException ?? e).Message; }
            // Dropped is set and saved even after a failure, so a failed drop is not tried again;
            // the error log lists the hitters for a manual hand-out.
            h.Dropped = true;
            Save();

            var where = OutcastDropPlanner.Where(point, floats);
            if (msg == null)
                Plugin.Log.LogInfo($"Отступники: охота {h.Id} — награда {h.Drop} на земле у ({spot.x:0}, {spot.y:0}, {spot.z:0}): "
                                   + $"{OutcastDropPlanner.Describe(point, floats)}.");
            else
            {
                Plugin.Log.LogError($"Отступники: охота {h.Id} — награда {h.Drop} не выложена: {msg}. "
                                    + $"Выдать вручную (ударившие: {string.Join(", ", h.Players.Select(p => $"{p.Name} ({p.Id})"))}).");
            }
            // The message goes to everyone with the hitters' names and a success flag; the
            // location is included only on success.
            CampWorld.MessageAll(OutcastTexts.Killed(h.Name, h.Players.Select(p => p.Name), msg == null, msg == null ? where : null));
            // No reward mark after a failed drop.
            if (msg != null) return;

            // A negative RewardPingSeconds counts as 0: then Until equals the drop time and no
            // ping is sent, but the notice still goes out after NoticeDelay.
            var reward = Math.Max(0f, OutcastConfig.RewardPingSeconds.Value);
            var mark = new RewardMark
            {
                Pos = spot,
                Until = Time.time + reward,
                NextPing = Time.time,
                NoticeAt = Time.time + NoticeDelay,
                Text = OutcastTexts.RewardNotice(h.Name, where, reward > 0f),
                Channel = CampWorld.PingChannel("outcast-reward", h.Id),
            };
            mark.Hitters.UnionWith(hitters);
            _mark = mark;
            Plugin.Log.LogInfo($"Отступники: охота {h.Id} — "
                               + (reward > 0f ? $"метка награды {reward:0} с (ударившим в сети и игрокам ближе {RewardPingRadius:0} м)" : "метки награды нет (Outcast.RewardPingSeconds = 0)")
                               + $"; сообщение ударившим ближе {RewardPingRadius:0} м через {NoticeDelay:0} с.");
        }

        private static bool SafeFloats(string rewardId)
        {
            try { return OutcastRewards.Floats(rewardId); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Removes the mark only after the notice has been sent and the ping window has closed. The
        /// notice goes only to hitters near the reward. Pings go to any hitter wherever they are,
        /// or to anyone near. For example, a non-hitter on the surface 200 m away gets pings but no
        /// notice, and a hitter 500 m away gets pings only.
        /// </summary>
        private void TickMark()
        {
            var m = _mark;
            if (m == null) return;
            var time = Time.time;
            var pinging = time < m.Until;
            if (m.Noticed && !pinging) { _mark = null; return; }
            var notice = !m.Noticed && time >= m.NoticeAt;
            var ping = pinging && time >= m.NextPing;
            if (!notice && !ping) return;
            foreach (var p in CampWorld.Players())
            {
                // Players without a network peer cannot be addressed and get nothing.
                if (p.Peer == null) continue;
                var hitter = p.PlayerId != 0 && m.Hitters.Contains(p.PlayerId);
                var near = CampWorld.OnSurface(p.Pos) && Utils.DistanceXZ(p.Pos, m.Pos) <= RewardPingRadius;
                if (notice && hitter && near)
                    CampWorld.Message(p.Peer, m.Text);
                if (ping && (hitter || near))
                    CampWorld.Ping(m.Channel, p.Peer, m.Pos, "Награда изгоя", "{dist}");
            }
            if (notice) m.Noticed = true;
            // The next ping follows PingSeconds, at least 1 s later, the same pace as the leader
            // pings.
            if (ping) m.NextPing = time + Mathf.Max(1f, OutcastConfig.PingSeconds.Value);
        }

        private void End(OutcastHunt h, string why, bool remove)
        {
            // With remove, every creature with the hunt's label is cleared and the count is
            // logged; otherwise they stay in the world.
            var cleared = remove ? RenegadeHost.Instance.ClearCamp(h.Label) : 0;
            // Clearing the hunt and tracking lets Schedule consider a new hunt; NextAt is left
            // unchanged here.
            _state.Hunt = null;
            _tracked = false;
            _outcast = ZDOID.None;
            _retinue.Clear();
            _waitLogged = false;
            Save();
            Plugin.Log.LogInfo($"Отступники: охота {h.Id} окончена ({why})"
                               + (remove ? $", убрано существ {cleared}" : "")
                               + $"; изгой {(h.Killed ? (h.ByPlayers ? "убит игроками" : "погиб без игроков") : "не убит")}"
                               + ".");
        }

        private static double RetrySeconds => OutcastPlanner.RetrySeconds(OutcastConfig.RetryMinutes.Value);

        /// <summary>
        /// Does nothing while a hunt runs. ShouldStart gives the waiting reason, and a busy
        /// CampHost search also blocks. Prepare picks an automatic tier without a forced mage, and
        /// on success a deferred site search starts around the surface players. NextAt is only
        /// moved on a Prepare failure here; Searched or Spawn move it later.
        /// </summary>
        private void Schedule(double now)
        {
            if (_state.Hunt != null) return;
            var state = _state;
            var players = CampWorld.Players();
            var surface = Surface(players);

            if (!OutcastPlanner.ShouldStart(now, state, OutcastConfig.Numbers(), Plugin.Enabled.Value,
                    _serverStartedAt, CampWorld.OtherHunts(), surface.Count, out var why))
            {
                _lastWait = why;
                return;
            }
            var busy = CampHost.Instance.Busy();
            if (busy != "")
            {
                _lastWait = "ждёт: ищется место (" + busy + ")";
                return;
            }
            var problem = Prepare(0, surface, false, out var plan);
            if (problem == null)
            {
                plan.Scheduled = true;
                if (StartSearch(CampHost.SearchKind.OutcastSchedule, plan,
                        surface.Select(CampHost.SiteCenter).ToList(), players, CampHost.OpenTier(), 0))
                    _lastWait = "ищет место";
                return;
            }
            // A Prepare failure postpones the schedule by RetrySeconds and saves.
            state.NextAt = now + RetrySeconds;
            Save();
            _lastWait = problem + "; снова через " + CampPlanner.Minutes(RetrySeconds);
            // The key includes the problem text, so each distinct problem is logged once per
            // loaded world.
            InfoOnce("wait|" + problem, $"{problem} — охота не начинается (эта строка пишется один раз за запуск сервера)");
        }

        private static List<CampWorld.PlayerInfo> Surface(List<CampWorld.PlayerInfo> all)
            => all.Where(p => p.PlayerId != 0 && CampWorld.OnSurface(p.Pos) && !CampWorld.NearTrial(p.Pos)).ToList();

        private List<OutcastCandidate> KitFor(int tier, int seed, List<string> notes, bool forceMage,
            out OutcastCandidate magic, out MageSchool school)
        {
            magic = null;
            school = MageSchool.None;
            var pool = CampPlanner.Pool(CampConfig.RewardPool[tier].Value);
            if (pool.Length == 0)
            {
                notes?.Add($"Tier{tier}.RewardPool пуст");
                return new List<OutcastCandidate>();
            }
            var skipped = new List<string>();
            var candidates = OutcastRewards.Candidates(pool, skipped);
            // Skipped pool entries are logged once per tier and pool text.
            if (skipped.Count > 0)
                InfoOnce("skip|" + tier + "|" + CampConfig.RewardPool[tier].Value,
                    $"Tier{tier}.RewardPool: не берутся в снаряжение — {string.Join("; ", skipped)}");

            if (OutcastPlanner.WantsMage(tier, candidates, seed, OutcastConfig.MageChance.Value, forceMage))
            {
                var mageKit = OutcastPlanner.ChooseMageKit(candidates, tier, seed,
                    out magic, out school);
                if (mageKit.Count > 0) return mageKit;
            }
            // Reached only when the mage kit was not wanted or came back empty; the note tells
            // apart a tier without mages from a pool without magic items.
            if (forceMage)
            {
                notes?.Add(RenegadeStaffs.TierHasMages(tier)
                    ? $"в Tier{tier}.RewardPool нет магической наградной вещи (посох магии стихий или крови, награда с заклинанием двергов)"
                    : $"тир {tier} — маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)");
                return new List<OutcastCandidate>();
            }

            var kit = OutcastPlanner.ChooseKit(candidates, seed, OutcastPlanner.MaxItems);
            if (kit.Count == 0)
                notes?.Add($"в Tier{tier}.RewardPool нет оружия, которое носит изгой (одноручное или двуручное ближнего боя)");
            return kit;
        }

        // Шаг 1 охоты — снаряжение: подходящий тир и что в руки. Без выбора точки и без спавна.
        // Возвращает текст отказа, null — снаряжение подобрано.
        private string Prepare(int forcedTier, List<CampWorld.PlayerInfo> surface, bool forceMage, out Plan plan)
        {
            // Returns the first blocking reason: missing reward data, no surface players, or no
            // kit. A zero forcedTier lets PickTier search the open tiers using KitFor.
            plan = null;
            var missing = OutcastRewards.Missing();
            if (missing != null) return missing;
            if (surface.Count == 0) return "нет игроков на поверхности мира";
            // Seed in [1, int.MaxValue), shared by all later random choices for this hunt.
            var seed = _rng.Next(1, int.MaxValue);
            var notes = new List<string>();
            OutcastCandidate magic = null;
            MageSchool school = MageSchool.None;

            int tier;
            List<OutcastCandidate> kit;
            if (forcedTier > 0)
            {
                tier = forcedTier;
                kit = KitFor(tier, seed, notes, forceMage, out magic, out school);
                if (kit.Count == 0) return string.Join("; ", notes);
            }
            else
            {
                var open = CampHost.OpenTier();
                // magic and school are captured by the lambda, so they hold whatever the last
                // KitFor call made by PickTier set; each call first resets them to null and None.
                tier = OutcastPlanner.PickTier(open, t => KitFor(t, seed, notes, forceMage, out magic, out school), out kit);
                if (tier == 0)
                    return $"нет снаряжения ни для одного открытого тира 1–{open}: {string.Join("; ", notes)}";
            }

            // School is forced to None when no magic item was chosen.
            plan = new Plan { Tier = tier, Kit = kit, Seed = seed, Magic = magic, School = magic != null ? school : MageSchool.None };
            return null;
        }

        // Запуск поиска места изгоя; итог приходит отложенно. Возвращает false —
        // поиск уже идёт/мир не готов (вызывающий пишет причину сам).
        private bool StartSearch(CampHost.SearchKind kind, Plan plan, List<CampSiteCenter> centers,
            List<CampWorld.PlayerInfo> all, int open, long adminPeer)
        {
            var min = OutcastConfig.MinDistance.Value;
            var settings = OutcastPlanner.SiteSettings(min, OutcastConfig.MaxDistance.Value,
                OutcastConfig.SearchWiden.Value, open, plan?.Tier ?? 0, OutcastConfig.MaxRelief.Value);
            return CampHost.Instance.SearchOutcast(kind, centers, all, settings, min, adminPeer,
                (s, full) => Searched(kind, plan, adminPeer, s, full));
        }

        private void Searched(CampHost.SearchKind kind, Plan plan, long adminPeer, CampSiteSearch s, string full)
        {
            // Probes only report. Otherwise failures are checked in this order: a hunt already
            // running, no site found, and, for scheduled hunts, any player now within MinDistance
            // (XZ) of the site. Manual failures go to the admin; scheduled failures postpone
            // NextAt.
            try
            {
                if (kind == CampHost.SearchKind.OutcastProbe)
                {
                    Plugin.Log.LogInfo("Отступники: outcast probe — " + full + ".");
                    CampHost.TellPeer(adminPeer, "Пробный поиск места изгоя: " + s.Summary + ".");
                    return;
                }
                var scheduled = kind == CampHost.SearchKind.OutcastSchedule;
                string failure = null;
                if (_state.Hunt != null)
                    failure = "охота уже идёт";
                else if (s.State != CampSiteState.Found)
                    failure = "места не нашлось (" + s.Summary + ")";
                else if (scheduled && CampWorld.Players().Any(o =>
                             Utils.DistanceXZ(o.Pos, new Vector3(s.X, 0f, s.Z)) < OutcastConfig.MinDistance.Value))
                    failure = "к месту подошли игроки";

                if (failure == null)
                {
                    Plugin.Log.LogInfo($"Отступники: место изгоя {(scheduled ? "по расписанию" : "(outcast start)")} — {full}.");
                    var spot = new Vector3(s.X, s.Height, s.Z);
                    // StageIndex is shown one-based.
                    var where = $"в {s.Distance:0} м от {s.Center.Name}, {s.Biome}, шаг {s.StageIndex + 1}";
                    // The site tier is raised to at least 1 and used only in the announcement; the
                    // kit tier comes from the plan.
                    failure = Spawn(spot, plan, Math.Max(1, s.Tier), scheduled, where, out var reply);
                    if (failure == null)                     // охота пошла
                    {
                        _lastWait = "";
                        CampHost.TellPeer(adminPeer, reply);
                        return;
                    }
                }
                if (!scheduled)
                {
                    Plugin.Log.LogInfo($"Отступники: outcast start — охота не начата: {failure}. {full}.");
                    CampHost.TellPeer(adminPeer, "Охота не начата: " + failure + " (подробно — журнал сервера).");
                    return;
                }
                var now = RealClock.Now;
                // When the failure is that a hunt is already running, NextAt is left as that hunt
                // set it.
                if (_state.Hunt == null) { _state.NextAt = now + RetrySeconds; Save(); }
                _lastWait = failure + "; снова через " + CampPlanner.Minutes(RetrySeconds);
                Plugin.Log.LogInfo($"Отступники: охота на изгоя — {(s.State != CampSiteState.Found ? "места не нашлось" : failure)}; "
                                   + $"тир охоты {plan.Tier}; снова через {CampPlanner.Minutes(RetrySeconds)}. {full}.");
            }
            catch (Exception e) { LogOnce("place", e); }
        }

        // Спавн на месте и запись состояния. reply — итог для того, кто запустил охоту.
        private string Spawn(Vector3 place, Plan plan, int placeTier, bool scheduled, string where, out string reply)
        {
            // Spawns the leader and retinue and records the hunt; returns null on success, or a
            // failure text when the leader could not be created.
            reply = null;
            var tier = plan.Tier;
            var kitItems = plan.Kit;
            var seed = plan.Seed;
            var magicGiven = plan.Magic != null && plan.School != MageSchool.None;
            var now = RealClock.Now;
            // UniqueStart takes the current time and the previous start, and IdOf and Label derive
            // the hunt id and camp label from the result.
            var start = CampPlanner.UniqueStart(now, _state.LastStart);
            var id = CampPlanner.IdOf(start);
            var label = OutcastPlanner.Label(id);

            // A mage leader takes the Mage role. Otherwise the first weapon decides: a two-handed
            // weapon gives Berserk, a shield in the kit gives Shield, and anything else gives
            // None.
            RenegadeRole role;
            if (magicGiven) role = RenegadeRole.Mage;
            else
            {
                var weapon = kitItems.First(k => OutcastPlanner.IsWeapon(k.Slot));
                var shield = kitItems.Any(k => k.Slot == OutcastSlot.Shield);
                role = weapon.Slot == OutcastSlot.TwoHanded ? RenegadeRole.Berserk : shield ? RenegadeRole.Shield : RenegadeRole.None;
            }
            // The configured star setting is clamped to 0–2 and shifted to 1–3; a setting of 5
            // gives 3.
            var stars = Mathf.Clamp(OutcastConfig.Stars.Value, 0, 2) + 1;

            // The leader appears half a metre above the site with a random yaw.
            var pos = new Vector3(place.x, place.y + 0.5f, place.z);
            var rot = Quaternion.Euler(0f, (float)(_rng.NextDouble() * 360.0), 0f);
            var leader = RenegadeHost.Instance.SpawnAt(pos, rot, tier, stars, role, true, label,
                null, new Vector3?(place), OutcastPlanner.FormatKit(kitItems),
                true, magicGiven ? plan.School : MageSchool.None, out var fault);
            if (leader == null) return "изгой не создан: " + fault;
            // LastStart moves forward only once the leader exists.
            _state.LastStart = start;

            var name = leader.GetString(ZDOVars.s_overrideHoverName, "");

            var retinue = new List<string>();
            // ParseRetinue fills the description lines, each logged once, and the counts of
            // shield-bearers and berserks.
            OutcastPlanner.ParseRetinue(OutcastConfig.Retinue.Value, retinue, out var shieldBearers, out var berserks);
            foreach (var line in retinue) InfoOnce("retinue|" + line, line);

            _retinue.Clear();
            var mages = OutcastPlanner.RetinueMages(tier, OutcastConfig.Mages.Value, seed);
            var roster = new MageRoster();
            roster.Add(true, role, magicGiven ? plan.School : MageSchool.None);
            var count = shieldBearers + berserks + mages.Count;
            // Members stand at equal angles on a RetinueRadius circle facing the centre; with 4
            // members the angles are 0, 90, 180 and 270, each 3.5 m from the site, at ground
            // height plus 0.5 m.
            for (var i = 0; i < count; i++)
            {
                var angle = 360f * i / Math.Max(1, count);
                var offset = Quaternion.Euler(0f, angle, 0f) * Vector3.forward * RetinueRadius;
                var x = place.x + offset.x;
                var z = place.z + offset.z;
                var at = new Vector3(x, CampWorld.Height(x, z), z);
                // The index order is fixed: the shield-bearer count gets Shield, the berserk count
                // gets Berserk, and the rest are mages in the order of the mages list.
                var member = i < shieldBearers ? RenegadeRole.Shield
                    : i < shieldBearers + berserks ? RenegadeRole.Berserk
                    : RenegadeRole.Mage;
                // Mage schools are taken in list order after the other roles: with 2
                // shield-bearers and 1 berserk, i=3 uses mages[0] and i=4 uses mages[1].
                var school = member == RenegadeRole.Mage ? mages[i - shieldBearers - berserks] : MageSchool.None;
                var zdo = RenegadeHost.Instance.SpawnAt(at + Vector3.up * 0.5f, Quaternion.Euler(0f, angle + 180f, 0f),
                    tier, 1, member, false, label, null, new Vector3?(at), null,
                    false, school, out var why);
                // A member that fails to spawn is skipped, so Retinue records only the members
                // actually created.
                if (zdo == null) { Plugin.Log.LogWarning($"Отступники: охота {id} — свита не создана: {why}."); continue; }
                _retinue.Add(zdo.m_uid);
                roster.Add(false, member, school);
            }

            var hunt = new OutcastHunt
            {
                Id = id, StartedAt = start,
                ExpiresAt = start + Mathf.Max(0.05f, OutcastConfig.LifetimeHours.Value) * 3600.0,
                Tier = tier, Seed = seed,
                X = place.x, Y = place.y, Z = place.z,
                LastX = place.x, LastY = place.y, LastZ = place.z,
                Name = name,
                // у мага выпадает его магическая вещь
                Drop = magicGiven ? plan.Magic.RewardId : OutcastPlanner.ChooseDrop(kitItems, seed),
                Retinue = _retinue.Count,
                Mages = roster,
            };
            hunt.Kit.AddRange(OutcastPlanner.RewardIds(kitItems, magicGiven ? plan.Magic : null));
            _state.Hunt = hunt;
            // Only scheduled hunts push the next scheduled start forward, by at least 0.05 h;
            // manual hunts leave the schedule alone.
            if (scheduled) _state.NextAt = now + Mathf.Max(0.05f, OutcastConfig.IntervalHours.Value) * 3600.0;

            _outcast = leader.m_uid;
            _tracked = true;
            // Zero makes the first TickHunt after the start ping at once.
            _nextPing = 0f;
            _waitLogged = false;
            Save();

            // The announcement uses the site tier, not the kit tier.
            CampWorld.MessageAll(OutcastTexts.Appeared(name, placeTier, OutcastConfig.LifetimeHours.Value));
            var kit = string.Join(", ", kitItems.Select(k => (k.RewardId == "" ? k.Prefab + " (не награда)"
                : $"{k.RewardId} ({k.Prefab} q{k.Quality}{(k.Variant != 0 ? " v" + k.Variant : "")})")));
            var mageNote = magicGiven
                ? $"; изгой-маг ({RenegadeStaffs.SchoolName(plan.School)}{(plan.Magic.School != MageSchool.None ? ", школа по вещи" : ", школа случайная")}), "
                  + $"магическая вещь {plan.Magic.RewardId} ({plan.Magic.Prefab}) — выпадет она"
                : "";
            var mageTail = roster.Members.Count > 0 ? $" (магов {roster.Members.Count}: {string.Join(", ", roster.Members.Select(RenegadeStaffs.SchoolName))})" : "";
            Plugin.Log.LogInfo($"Отступники: охота {id} начата — {name}, тир {tier}, {RenegadeAdmin.Stars(stars)}, {RoleRules.Name(role)}, "
                               + $"({place.x:0}, {place.y:0}, {place.z:0}), {where}; "
                               + $"вещи: {kit}{mageNote}; выпадет {hunt.Drop}; свита {_retinue.Count}{mageTail}; срок {OutcastConfig.LifetimeHours.Value:0.##} ч"
                               + (scheduled ? $"; следующая через {OutcastConfig.IntervalHours.Value:0.##} ч" : " (по команде)") + ".");
            reply = $"охота {id} начата: {name}, {RenegadeAdmin.TierName(tier)}, у ({place.x:0}, {place.z:0}), {where}; вещи: {string.Join(", ", hunt.Kit)}; выпадет {hunt.Drop}; свита {_retinue.Count}"
                    + (roster.Any ? "; " + roster.Describe("изгой") : "");
            return null;
        }

        // ---------- чужое ----------

        internal List<CampZone> BusyZones()
        {
            // Zones around both the start and the last seen point while a hunt exists; an empty
            // list otherwise.
            var zones = new List<CampZone>();
            var h = _state?.Hunt;
            if (h != null)
            {
                zones.AddRange(CampPlanner.BusyZones(h.X, h.Z, BusyRadius));
                zones.AddRange(CampPlanner.BusyZones(h.LastX, h.LastZ, BusyRadius));
            }
            return zones;
        }

        internal string Brief()
        {
            var h = _state?.Hunt;
            return h == null ? "нет" : ("идёт " + h.Id + " (" + h.Name + (h.Killed ? ", убит" : "") + ")");
        }

        // ---------- консоль ----------

        public string Status()
        {
            // With no hunt, ShouldStart is called only for its reason text, falling back to
            // _lastWait and then to a default; a running search and missing reward data are
            // appended. With a hunt, it reports live leader and retinue state, hitters, time left
            // and the next scheduled start.
            var now = RealClock.Now;
            var h = _state.Hunt;
            string part;
            if (h == null)
            {
                var players = Surface(CampWorld.Players());
                OutcastPlanner.ShouldStart(now, _state, OutcastConfig.Numbers(), Plugin.Enabled.Value,
                    _serverStartedAt, CampWorld.OtherHunts(), players.Count, out var next);
                var pool = OutcastRewards.Missing();
                var busy = CampHost.Instance.Busy();
                part = "охоты нет; расписание: " + (next ?? (_lastWait != "" ? _lastWait : "следующая — при ближайшей проверке"))
                       + (busy != "" ? $"; сейчас ищется место ({busy})" : "")
                       + (pool != null ? $"; {pool} — охота не начнётся" : "");
            }
            else
            {
                var outcast = h.Killed ? null : Alive(_outcast);
                var mobs = _retinue.Count(u => Alive(u) != null);
                var pos = outcast != null ? outcast.GetPosition() : new Vector3(h.LastX, h.LastY, h.LastZ);
                var state = h.Killed ? (h.ByPlayers ? (h.Dropped ? "убит, вещь выложена" : "убит, вещь ещё не выложена") : "погиб без игроков")
                    : (outcast != null ? "жив" : "не найден");
                part = $"идёт охота {h.Id}: {h.Name}, {RenegadeAdmin.TierName(h.Tier)}, {state}, "
                       + $"у {Math.Round(pos.x)} {Math.Round(pos.z)} "
                       + $"(поставлен у {Math.Round(h.X)} {Math.Round(h.Z)})"
                       + $"; свита {mobs} из {h.Retinue}"
                       + (h.Mages.Any ? $" ({h.Mages.Describe("изгой")}; живых магов свиты {_retinue.Select(Alive).Count(z => z != null && z.GetInt("elralix.Renegades.role", 0) == (int)RenegadeRole.Mage)})" : "")
                       + $"; вещи: {string.Join(", ", h.Kit)}; выпадет {h.Drop}"
                       + $"; ударившие: {(h.Players.Count == 0 ? "никто" : string.Join(", ", h.Players.Select(p => p.Name)))}"
                       + $"; {(now < h.ExpiresAt ? "уйдёт через " + CampPlanner.Minutes(h.ExpiresAt - now) : "срок вышел, ждёт ухода игроков")}"
                       + $"; следующая по расписанию — не раньше чем через {CampPlanner.Minutes(_state.NextAt - now)}";
            }
            // The open tier here is computed from the world's global keys and shown together with
            // the pool sizes for tiers 1–8.
            var tier = CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            var pools = string.Join(", ", Enumerable.Range(1, 8)
                .Select(t => $"T{t} {CampPlanner.Pool(CampConfig.RewardPool[t].Value).Length}"));
            return part + $".\nоткрытый тир {tier}; наград в пулах: {pools}.\n"
                   + string.Join(", ", OutcastConfig.Lines());
        }

        // Ручной запуск охоты. tier — 0 случайный в пределах открытого, mage — false без
        // требования наградной магической вещи, adminId — кто зовёт.
        // Выбор места — отдельно; итог — отложенно.
        public string Start(int tier, bool mage, string adminId)
        {
            // Checks in order: plugin enabled, no running hunt, no running search, then Prepare
            // with the requested tier and mage flag. The reply only confirms that the search
            // started; the outcome reaches the admin peer later through Searched.
            if (!Plugin.Enabled.Value) return "отступники выключены (General.Enabled = false)";
            if (_state.Hunt != null) return $"охота уже идёт: {_state.Hunt.Id} ({_state.Hunt.Name}); outcast stop — убрать";
            var busy0 = CampHost.Instance.Busy();
            if (busy0 != "") return "место уже ищется (" + busy0 + ") — подождите несколько секунд";
            var all = CampWorld.Players();
            var surface = Surface(all);
            var admin = Admin(all, adminId);
            var problem = Prepare(tier, surface, mage, out var plan);
            if (problem != null) return "охота не начата: " + problem;
            // 0 when the calling player was not found, so no one gets the later reply.
            var peer = admin.Peer?.m_uid ?? 0L;
            plan.AdminPeer = peer;
            var open = CampHost.OpenTier();
            if (!StartSearch(CampHost.SearchKind.OutcastStart, plan,
                    surface.Select(CampHost.SiteCenter).ToList(), all, open, peer))
                return "охота не начата: поиск места не запустился (другой поиск или мир ещё загружается)";
            var magic = plan.Magic != null ? $", изгой-маг ({RenegadeStaffs.SchoolName(plan.School)}), выпадет {plan.Magic.RewardId}" : "";
            return $"ищу место изгоя вокруг игроков ({surface.Count}), {RenegadeAdmin.TierName(plan.Tier)} снаряжения{magic}, "
                   + $"биомы тиров 1–{Math.Max(open, plan.Tier)}: итог — сообщением и в журнале через несколько секунд";
        }

        // игрок, вызвавший команду (по хосту соединения)
        private static CampWorld.PlayerInfo Admin(List<CampWorld.PlayerInfo> all, string adminId)
            => all.FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer?.m_socket?.GetHostName() == adminId);

        // Пробный выбор места изгоя — без спавна
        public string Probe(CampProbeRequest request, string adminId)
        {
            // Searches around a given point or around the caller, who must be in the world and on
            // the surface. A requested tier replaces the open tier for this search only, and a
            // null plan means Searched just reports the result.
            var busy = CampHost.Instance.Busy();
            if (busy != "") return "место уже ищется (" + busy + ") — подождите несколько секунд";
            var all = CampWorld.Players();
            var admin = Admin(all, adminId);

            // где искать: заданная точка или вокруг вызвавшего
            CampSiteCenter center;
            if (request.HasPoint)
                center = new CampSiteCenter { Name = $"точки ({request.X:0}, {request.Z:0})", X = request.X, Z = request.Z, Biome = CampWorld.BiomeAt(request.X, request.Z) };
            else
            {
                if (admin.Peer == null) return "вашего персонажа нет в мире (команда из файла?): укажите точку — outcast probe [x z] [тир 1-8]";
                if (!CampWorld.OnSurface(admin.Pos)) return "вы не на поверхности мира: укажите точку — outcast probe [x z] [тир 1-8]";
                center = CampHost.SiteCenter(admin);
            }
            var open = CampHost.OpenTier();
            var tier = request.Tier > 0 ? request.Tier : open;
            var peer = admin.Peer?.m_uid ?? 0L;
            if (!StartSearch(CampHost.SearchKind.OutcastProbe, null, new List<CampSiteCenter> { center }, all, tier, peer))
                return "поиск не запустился (другой поиск или мир ещё загружается)";
            return $"пробный поиск места изгоя вокруг {center.Name} ({center.Biome}), открытый тир {tier}" + (request.Tier > 0 ? $" (задан; в мире {open})" : "")
                   + ": изгой не ставится; результат — в журнале" + (admin.Peer != null ? " и сообщением" : "") + " через несколько секунд";
        }

        public string Stop()
        {
            var h = _state.Hunt;
            if (h == null) return "охоты нет";
            // Creatures are cleared here and End runs with remove: false, so the camp is cleared
            // only once and its count is reported; no reward is dropped.
            var cleared = RenegadeHost.Instance.ClearCamp(h.Label);
            End(h, "по команде", remove: false);
            return $"охота {h.Id} остановлена: убрано существ {cleared}, без добычи";
        }

    }
}
