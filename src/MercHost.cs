/*
 * Runs the server-side mercenary squads: at most once a second it checks each squad in
 * State.Squads against its hirer and, based on MercService.Step, respawns the members beside the
 * hirer, ends the squad, or leaves it alone. _members caches each squad's member ZDOIDs by squad
 * Id. That cache is cleared when the world object changes or state is loaded, and it is rebuilt
 * from a scan by camp label (Rescan). A periodic sweep removes labelled mercenaries that no squad
 * claims. Hiring picks a fresh numeric id, spawns members in a ring around the hirer, records the
 * squad and calls Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renegades.Core;
using Elralix.Clock;
using UnityEngine;

namespace Renegades
{
    internal sealed class MercHost : IMercHost
    {
        /// <summary>
        /// Pause before the next orphan sweep after a sweep removed something; IdleSweepSeconds is
        /// used when it removed nothing.
        /// </summary>
        private const float SweepSeconds = 10f;

        private const float IdleSweepSeconds = 300f;

        internal static readonly MercHost Instance = new MercHost();

        /// <summary>
        /// Shared generator for squad seeds; Place reads it only inside a lock on this instance.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Squad Id to the ZDOIDs last known to belong to it, compared ordinally; it only caches
        /// and can always be rebuilt by Rescan.
        /// </summary>
        private readonly Dictionary<string, List<ZDOID>> _members =
            new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);

        internal SmugglerState State = new SmugglerState();

        /// <summary>
        /// Persistence hook, a no-op until assigned; called whenever State.Squads changes in a way
        /// that must be kept.
        /// </summary>
        internal Action Save = () => { };

        /// <summary>
        /// Until set, Tick does no squad work and HireFor refuses to hire.
        /// </summary>
        internal bool Loaded;

        /// <summary>
        /// Remembers that the current load has been seen, so the first tick after each load resets
        /// the cache once.
        /// </summary>
        private bool _stateSeen;

        private float _nextTick;

        private float _nextSweep;

        private ZDOMan _world;

        /// <summary>
        /// Time of the last world change or load; SweepOrphans passes the elapsed time since then
        /// to MercService.OrphanLabels.
        /// </summary>
        private float _loadedAt;

        /// <summary>
        /// Numeric base of the last issued squad id, kept between hires so ids keep rising.
        /// </summary>
        private double _lastId;

        internal static bool Ready => ZNet.instance != null && ZNet.instance.IsServer()
                                                            && ZDOMan.instance != null && ZNetScene.instance != null;

        internal void Tick()
        {
            // Throttle: the body runs at most once per second of game time.
            if (!Ready || Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;
            try
            {
                // A different ZDOMan means a new world, whose ZDOIDs the cache cannot match; the
                // first sweep is then held back 61 seconds.
                if (!ReferenceEquals(_world, ZDOMan.instance))
                {
                    _world = ZDOMan.instance;
                    _members.Clear();
                    _loadedAt = Time.time;
                    _nextSweep = Time.time + 60f + 1f;
                }

                // Resetting _stateSeen while unloaded makes the next load go through the reset
                // below again.
                if (!Loaded)
                {
                    _stateSeen = false;
                    return;
                }

                if (!_stateSeen)
                {
                    _stateSeen = true;
                    _members.Clear();
                    _loadedAt = Time.time;
                    _nextSweep = Time.time + 60f + 1f;
                }

                TickSquads();
                // A sweep that found orphans is repeated after 10 seconds; one that found none
                // waits 300.
                if (Time.time >= _nextSweep)
                    _nextSweep = Time.time + (SweepOrphans() ? SweepSeconds : IdleSweepSeconds);
            }
            catch (Exception ex)
            {
                // After a failure the tick backs off for 30 seconds instead of retrying every
                // second.
                _nextTick = Time.time + 30f;
                Plugin.Log.LogError("Отступники: наёмники — тик: " + ex);
            }
        }

        /// <summary>
        /// Rebuilds the whole cache from one label scan; a squad with no labelled members gets an
        /// empty list, not a missing entry. The scan is returned so callers can reuse it.
        /// </summary>
        private Dictionary<string, List<ZDO>> Rescan()
        {
            var found = RenegadeHost.Instance.MercsByLabel();
            _members.Clear();
            foreach (var squad in State.Squads)
                _members[squad.Id] = found.TryGetValue(squad.Label, out var list)
                    ? list.Select(z => z.m_uid).ToList()
                    : new List<ZDOID>();
            return found;
        }

        private List<ZDO> Members(MercSquad squad)
        {
            // Null means the squad has no cache entry, which callers treat like an empty squad.
            if (!_members.TryGetValue(squad.Id, out var ids)) return null;
            var list = new List<ZDO>();
            var label = squad.Label;
            foreach (var id in ids)
            {
                var z = ZDOMan.instance.GetZDO(id);
                // Drops ids that no longer resolve, that RenegadeHost has destroyed itself, or
                // whose camp label no longer matches the squad.
                if (z != null && !RenegadeHost.OwnDestroyed.Contains(id)
                              && z.GetString("elralix.Renegades.camp", "") == label)
                    list.Add(z);
            }

            return list;
        }

        private void TickSquads()
        {
            if (State.Squads.Count == 0) return;
            var n = SmugglerConfig.Numbers();
            var now = RealClock.Now;
            var players = CampWorld.Players();
            var any = false;
            var rescanned = false;
            // Iterates a copy because End removes squads from State.Squads during the loop.
            foreach (var squad in State.Squads.ToList())
            {
                var members = Members(squad);
                // At most one full rescan per tick; squads later in the loop reuse its result.
                if ((members == null || members.Count == 0) && !rescanned)
                {
                    rescanned = true;
                    Rescan();
                    members = Members(squad);
                }

                if (members == null) members = new List<ZDO>();

                var who = players.FirstOrDefault(p => p.PlayerId == squad.Hirer);
                var online = who.Peer != null;
                float gap = 0f;
                var landing = false;
                // Gap is the largest MercService.Gap over all members; while the hirer is offline,
                // gap stays 0 and landing stays false.
                if (online)
                {
                    foreach (var m in members)
                    {
                        var p = m.GetPosition();
                        gap = Mathf.Max(gap, MercService.Gap(Utils.DistanceXZ(p, who.Pos), who.Pos.y, p.y));
                    }

                    landing = CanStand(who.Pos);
                }

                switch (MercService.Step(squad, now, online, members.Count, gap, landing, n))
                {
                    // CatchUp only changes the cache, so it skips the save flag.
                    case MercStep.CatchUp:
                        CatchUp(squad, members, who.Pos);
                        continue;
                    case MercStep.Expire:
                        End(squad, members, "срок службы вышел", who.Peer, "Наёмники отслужили своё и ушли.");
                        break;
                    case MercStep.Dead:
                        End(squad, members, "все погибли", who.Peer, "Ваш отряд наёмников пал.");
                        break;
                    case MercStep.Dismiss:
                        End(squad, members, "нанявшего нет в игре", null, null);
                        break;
                    case MercStep.Keep:
                        continue;
                }

                // Reached only after End, so Save runs only when a squad was removed this tick.
                any = true;
            }

            if (any) Save();
        }

        /// <summary>
        /// Returns true when orphan labels were found, which shortens the next sweep interval in
        /// Tick.
        /// </summary>
        private bool SweepOrphans()
        {
            var found = Rescan();
            var orphans = MercService.OrphanLabels(found.Keys, State.Squads, Time.time - _loadedAt);
            if (orphans.Count == 0) return false;

            var removed = orphans.Sum(label => RenegadeHost.Instance.RemoveQuietly(found[label]));
            Plugin.Log.LogInfo($"Отступники: наёмники — убрано без отряда: {removed} (отрядов {orphans.Count}: "
                               + $"{string.Join(", ", orphans)}); "
                               + "список отрядов их не знает (перезапуск сервера?).");
            return true;
        }

        /// <summary>
        /// When the height counts as aloft, 0 is passed as ground instead of sampling terrain.
        /// </summary>
        private static bool CanStand(Vector3 pos) => MercService.CanStand(pos.y,
            MercService.Aloft(pos.y) ? 0f : CampWorld.Height(pos.x, pos.z), CampWorld.WaterLevel);

        /// <summary>
        /// Spreads count slots evenly on a circle: with count 4, slot 1 lies at 90°. Max(1, count)
        /// avoids division by zero. If RingPoint rejects the RingRadius point, the SpreadRadius
        /// point in the same direction is used. In both cases the height comes from RingPoint, and
        /// the look rotation faces back toward the center.
        /// </summary>
        private static Vector3 Spot(Vector3 center, int i, int count, out Quaternion look)
        {
            var dir = Quaternion.Euler(0f, 360f * i / Mathf.Max(1, count), 0f) * Vector3.forward;
            var want = center + dir * MercService.RingRadius;
            var ground = MercService.Aloft(center.y) ? 0f
                : CampWorld.Height(want.x, want.z);
            Vector3 position;
            float snapped;
            position = MercService.RingPoint(center.y, ground, CampWorld.WaterLevel, out snapped)
                ? want : center + dir * MercService.SpreadRadius;
            position.y = snapped;
            look = Quaternion.LookRotation(-dir);
            return position;
        }

        /// <summary>
        /// Respawns every revivable member around the hirer, carrying over role, school, seed, name
        /// and health fraction, then removes all old members, revivable or not, and re-caches the
        /// new ones.
        /// </summary>
        private void CatchUp(MercSquad s, List<ZDO> members, Vector3 at)
        {
            var keep = members.Where(m =>
                MercService.Revivable(m.GetFloat(ZDOVars.s_health, 1f))).ToList();
            var made = new List<ZDO>();
            for (var i = 0; i < keep.Count; i++)
            {
                var old = keep[i];
                var slot = new MercSlot
                {
                    Role = RoleRules.FromInt(old.GetInt("elralix.Renegades.role", 0)),
                    School = RenegadeStaffs.SchoolFromInt(old.GetInt("elralix.Renegades.school", 0)),
                };
                var pos = Spot(at, i, keep.Count, out var look);
                var z = RenegadeHost.Instance.SpawnMerc(pos, look, s.Tier, slot, s.Id, s.Hirer, out var why);
                if (z == null)
                {
                    Plugin.Log.LogWarning($"Отступники: наёмники {s.Id} — боец не пересоздан: {why}.");
                    continue;
                }

                var seed = old.GetInt("elralix.Renegades.seed", 0);
                // A seed of 0 counts as unset, so the new member keeps its own.
                if (seed != 0)
                {
                    z.Set("elralix.Renegades.seed", seed);
                    z.Set(ZDOVars.s_seed, seed, false);
                }

                var name = old.GetString(ZDOVars.s_overrideHoverName, "");
                if (!string.IsNullOrWhiteSpace(name)) z.Set(ZDOVars.s_overrideHoverName, name);

                var max = old.GetFloat(ZDOVars.s_maxHealth, 0f);
                // Example: old health 50 of max 200 gives 0.25; with a new max of 400 health
                // becomes 100. An old max of 0 gives 1, which leaves health untouched.
                var fraction = max > 0f
                    ? Mathf.Clamp01(old.GetFloat(ZDOVars.s_health, max) / max) : 1f;
                if (fraction < 1f) z.Set(ZDOVars.s_health, z.GetFloat(ZDOVars.s_maxHealth, 1f) * fraction);
                made.Add(z);
            }

            // If every respawn failed, the old members stay where they are. With nothing
            // revivable, the code continues and removes them all, leaving an empty cache entry.
            if (made.Count == 0 && keep.Count > 0)
            {
                Plugin.Log.LogWarning($"Отступники: наёмники {s.Id} ({s.HirerName}) — догон не удался: ни один из "
                                      + $"{keep.Count} не пересоздан, отряд остаётся на месте.");
                return;
            }

            RenegadeHost.Instance.RemoveQuietly(members);
            _members[s.Id] = made.Select(z => z.m_uid).ToList();
            Plugin.Log.LogInfo($"Отступники: наёмники {s.Id} ({s.HirerName}) — догон: {made.Count} из {members.Count} у ({at.x:0}, {at.y:0}, {at.z:0}).");
        }

        private void End(MercSquad s, List<ZDO> members, string why, ZNetPeer hirer, string message)
        {
            var gone = RenegadeHost.Instance.RemoveQuietly(members);
            State.Squads.Remove(s);
            _members.Remove(s.Id);
            // The hirer is messaged only when both peer and text are given; Dismiss passes
            // neither.
            if (hirer != null && message != null) CampWorld.Message(hirer, message);
            Plugin.Log.LogInfo($"Отступники: наёмники {s.Id} ({s.HirerName}) — конец службы: {why}; убрано {gone}.");
        }

        public string Status()
        {
            var now = RealClock.Now;
            var lines = new List<string>();
            var players = CampWorld.Players();
            // Also rebuilds the cache as a side effect; the alive counts come from this raw label
            // scan, without Members' filtering.
            var found = Rescan();
            lines.Add(State.Squads.Count == 0
                ? "отрядов нет"
                : $"отрядов {State.Squads.Count} (предел для найма — {SmugglerConfig.MaxSquads.Value}):");
            foreach (var s in State.Squads)
            {
                var online = players.Any(p => p.PlayerId == s.Hirer);
                // Kind values outside MercRules.Kinds are shown as "?".
                var kind = s.Kind >= 0 && s.Kind < MercRules.Kinds
                    ? MercRules.Name((SquadKind)s.Kind) : "?";
                var alive = found.TryGetValue(s.Label, out var list) ? list.Count : 0;
                lines.Add($"{s.Id} — {s.HirerName}"
                          + $"{(online ? "" : " (не в игре)")}: "
                          + $"{kind}, {RenegadeAdmin.TierName(s.Tier)}, "
                          + $"живых {alive}, {MercService.Remaining(s, now)}");
            }

            var all = RenegadeHost.Instance.Renegades();
            var mercs = all.Where(r => MercRules.IsLabel(r.Camp)).ToList();
            if (mercs.Count > 0)
            {
                lines.Add($"наёмников {mercs.Count}:");
                lines.AddRange(mercs.Select(r => RenegadeAdmin.Describe(r) + "   [" + r.Camp + "]"));
            }

            lines.AddRange(SmugglerConfig.MercLines());
            return string.Join("\n", lines);
        }

        public string Hire(SquadKind kind, int tier, string adminId)
        {
            // The admin's peer is found by matching its socket host name to adminId; it must be
            // ready and have a character.
            var peer = string.IsNullOrEmpty(adminId) ? null
                : ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && !p.m_characterID.IsNone()
                                                                           && p.m_socket?.GetHostName() == adminId);
            var me = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (me == null) return "вашего персонажа нет в мире: отряд появляется рядом с нанявшим";
            // A tier of 0 or less means the highest tier the world's global keys have opened.
            if (tier <= 0) tier = CampPlanner.OpenTier(ZoneSystem.instance.GetGlobalKeys());
            if (!MercRules.Available(kind, tier))
                return "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";
            var hirer = me.GetLong(ZDOVars.s_playerID, 0L);
            if (hirer == 0L)
                return "у вашего персонажа ещё нет id игрока в мире: повторите через несколько секунд";
            // Only one squad per hirer id.
            if (State.Squads.Any(s => s.Hirer == hirer)) return "у вас уже есть отряд — merc clear";

            var who = new CampWorld.PlayerInfo
                { Peer = peer, PlayerId = hirer, Name = peer.m_playerName ?? "", Pos = me.GetPosition() };
            var n = SmugglerConfig.Numbers();
            var error = HireFor(who, kind, tier, n, out var squad, out var made);
            return error == null
                ? $"нанят отряд {squad.Id}: {MercRules.Name(kind)}, {RenegadeAdmin.TierName(tier)}, "
                  + $"бойцов {made}, срок {CampPlanner.Minutes(n.ServiceSeconds)}"
                : "не нанят: " + error;
        }

        internal string HireFor(CampWorld.PlayerInfo who, SquadKind kind, int tier, SmugglerNumbers n)
            => HireFor(who, kind, tier, n, out _, out _);

        /// <summary>
        /// Creates the squad only if at least one member spawned; a partial squad is kept and
        /// logged as a warning.
        /// </summary>
        internal string HireFor(CampWorld.PlayerInfo who, SquadKind kind, int tier, SmugglerNumbers n,
            out MercSquad squad, out int made)
        {
            squad = null;
            made = 0;
            if (!Loaded) return "состояние ещё загружается, повторите через несколько секунд";
            // Ids must exceed every numeric squad id already stored: if a squad "1005" exists and
            // _lastId is 1000, _lastId becomes 1006. Ids that are not plain digits are ignored
            // here.
            _lastId = CampPlanner.UniqueStart(RealClock.Now, _lastId);
            foreach (var s in State.Squads)
                if (double.TryParse(s.Id, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var used) && used >= _lastId)
                    _lastId = used + 1;

            var id = CampPlanner.IdOf(_lastId);
            var members = Place(id, kind, tier, who.PlayerId, who.Pos, out var why);
            made = members.Count;
            if (made == 0) return why ?? "отряд не создан";

            squad = new MercSquad
            {
                Id = id,
                Hirer = who.PlayerId,
                HirerName = who.Name ?? "",
                Kind = (int)kind,
                Tier = tier,
                Until = RealClock.Now + n.ServiceSeconds,
            };
            State.Squads.Add(squad);
            _members[id] = members.Select(z => z.m_uid).ToList();
            Save();
            // The planned size is taken from MercRules.Members called with seed 0, and only its
            // count is compared.
            var planned = MercRules.Members(kind, tier, 0).Count;
            if (made < planned)
                Plugin.Log.LogWarning($"Отступники: наёмники {id} — отряд создан не полностью: {made} из {planned} "
                                      + $"({why ?? "причина неизвестна"}); отряд служит как есть.");
            Plugin.Log.LogInfo($"Отступники: наёмники {id} — {MercRules.Name(kind)}, {RenegadeAdmin.TierName(tier)}, "
                               + $"{made} бойцов у {who.Name} ({who.PlayerId}), "
                               + $"срок {CampPlanner.Minutes(n.ServiceSeconds)}.");
            return null;
        }

        /// <summary>
        /// Spawns members from a random seed and returns those that were created. Error holds the
        /// reason from the last failed spawn, even when others succeeded.
        /// </summary>
        internal List<ZDO> Place(string squad, SquadKind kind, int tier, long hirer, Vector3 center,
            out string error)
        {
            error = null;
            int seed;
            // The seed lies between 1 and int.MaxValue - 1, so it is never 0.
            lock (_rng) seed = _rng.Next(1, int.MaxValue);
            var members = MercRules.Members(kind, tier, seed);
            var made = new List<ZDO>();
            for (var i = 0; i < members.Count; i++)
            {
                var pos = Spot(center, i, members.Count, out var look);
                var z = RenegadeHost.Instance.SpawnMerc(pos, look, tier, members[i], squad, hirer, out var why);
                if (z != null) made.Add(z);
                else error = why;
            }

            return made;
        }

        /// <summary>
        /// Removes every labelled mercenary, whether or not a squad owns it, and then drops all
        /// squads.
        /// </summary>
        public string Clear()
        {
            var gone = RenegadeHost.Instance.MercsByLabel().Values
                .Sum(list => RenegadeHost.Instance.RemoveQuietly(list));
            var squads = Forget("merc clear");
            return gone == 0 && squads == 0 ? "наёмников нет" : $"распущено отрядов: {squads}, наёмников: {gone}";
        }

        /// <summary>
        /// Always empties the cache, but saves and logs only when squads existed; returns how many
        /// were dropped.
        /// </summary>
        internal int Forget(string why)
        {
            var n = State.Squads.Count;
            _members.Clear();
            if (n > 0)
            {
                State.Squads.Clear();
                Save();
                Plugin.Log.LogInfo($"Отступники: наёмники — отрядов распущено: {n} ({why}).");
            }

            return n;
        }
    }
}
