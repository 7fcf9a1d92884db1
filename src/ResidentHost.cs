/*
 * Keeps resident beds and their residents in step on the server. Tick runs at most every 2
 * seconds. It loads a state file per world and refreshes caches of bed and resident ZDOs. Then,
 * for each recorded bed, it tracks the bed's position, trims extra residents, starts the respawn
 * timer on a death, spawns once the timer is due and a ward permits it, and re-dresses residents
 * whose role or outfit is out of date. ScanBeds syncs the state records with the beds in the world
 * and lets ResidentPlanner accept beds within the limits. ScanResidents maps resident ZDOs to beds
 * and removes orphans. List, Respawn and Clear rescan first and then act on matching records, and
 * peers ask over RPC for their bed count and limit.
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
    /// Tracks resident beds on the server, keeps one resident per accepted bed
    /// and saves the state to a file per world.
    sealed class ResidentHost : IResidentHost
    {
        /// <summary>
        /// The single instance; the static RPC handler reads its state.
        /// </summary>
        internal static readonly ResidentHost Instance = new ResidentHost();

        /// <summary>
        /// RegisterPeer registers RpcAsk on a peer's connection, and OnAsk answers on RpcBeds.
        /// </summary>
        internal const string RpcAsk = "elralix.Renegades.ResidentAsk";
        internal const string RpcBeds = "elralix.Renegades.ResidentBeds";

        /// <summary>
        /// Ticks are throttled to 2 s. Beds are rescanned every 30 s and residents every 5 min, and
        /// either scan also runs early when a lookup misses.
        /// </summary>
        const float TickSeconds = 2f;
        const float BedScanSeconds = 30f;
        const float ResidentScanSeconds = 300f;
        // Forward of the bed, on the ground.
        const float SpawnAhead = 1.2f;
        /// <summary>
        /// For 20 s after a load nothing is spawned, removed or re-dressed, and the admin commands
        /// refuse with a retry message.
        /// </summary>
        const float LoadGraceSeconds = 20f;
        // A ward appears, is moved, or is taken down independently of the bed,
        // and nothing notifies the host about it — the answer is cached briefly
        // instead, which also keeps the query out of every 2-second tick.
        const float WardCheckSeconds = 15f;

        /// <summary>
        /// Maps a bed id string to its bed ZDO. It is rebuilt by each ScanBeds, and when two ZDOs
        /// share an id the first one found wins.
        /// </summary>
        readonly Dictionary<string, ZDOID> _beds = new Dictionary<string, ZDOID>(StringComparer.Ordinal);
        /// <summary>
        /// Maps a bed id to the resident ZDOIDs seen for it. Ids can go stale between scans, so
        /// Alive re-checks each one.
        /// </summary>
        readonly Dictionary<string, List<ZDOID>> _residents = new Dictionary<string, List<ZDOID>>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of messages already written, shaped "kind|bed" or "where|type|message", so a
        /// repeating condition is logged once. Some keys are removed when their condition clears so
        /// it can be reported again, and all are cleared on load.
        /// </summary>
        readonly HashSet<string> _logged = new HashSet<string>();
        /// <summary>
        /// Maps a bed id to the expiry Time.time and the cached ward answer.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<float, bool>> _wards = new Dictionary<string, KeyValuePair<float, bool>>(StringComparer.Ordinal);

        /// <summary>
        /// Null until EnsureLoaded reads or creates it.
        /// </summary>
        ResidentState _state;
        string _world;
        /// <summary>
        /// The ZDOMan the caches belong to; a different instance forces a reload.
        /// </summary>
        ZDOMan _zdos;
        string _path;
        /// <summary>
        /// Set when a save failed, so Tick retries it.
        /// </summary>
        bool _unsaved;
        float _nextTick;
        float _loadedAt;
        float _nextBedScan;
        float _nextResidentScan;
        /// <summary>
        /// False right after a load, which forces each scan on the first tick whatever its timer
        /// says.
        /// </summary>
        bool _bedsScanned;
        bool _residentsScanned;

        internal static bool Ready =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null && ZNetScene.instance != null;

        /// <summary>
        /// Both switches must be on. When off, existing residents stay tracked, but none are
        /// spawned or re-dressed.
        /// </summary>
        internal static bool On => Plugin.Enabled.Value && ResidentConfig.Enabled.Value;

        internal void Tick()
        {
            if (!Ready || Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;
            try
            {
                // Returns without a loaded world or during the grace period after a load.
                if (!EnsureLoaded() || Time.time - _loadedAt < LoadGraceSeconds) return;
                // A save that failed on disk is tried again here.
                if (_unsaved) Save();
                // Each scan runs at most once per tick.
                bool scannedResidents = false;
                bool scannedBeds = false;
                if (!_bedsScanned || Time.time >= _nextBedScan) { ScanBeds(); scannedBeds = true; }
                if (!_residentsScanned || Time.time >= _nextResidentScan) { ScanResidents(); scannedResidents = true; }

                double now = RealClock.Now;
                bool changed = false;
                // Loops over a copy, because the ScanBeds calls inside the loop can remove records
                // from _state.Beds.
                foreach (ResidentRecord r in new List<ResidentRecord>(_state.Beds))
                {
                    ZDO bed = Bed(r.Bed);
                    // A bed missing from the cache gets one rescan before it is skipped.
                    if (bed == null && !scannedBeds) { ScanBeds(); scannedBeds = true; bed = Bed(r.Bed); }
                    if (bed != null)
                    {
                        Vector3 place = bed.GetPosition();
                        // A move of more than 0.5 on x or z updates the record. A bed going from x
                        // 10.0 to 10.7 is saved; 10.3 is not.
                        if (Math.Abs(place.x - r.X) > 0.5f || Math.Abs(place.z - r.Z) > 0.5f)
                        {
                            r.X = place.x;
                            r.Z = place.z;
                            changed = true;
                        }
                        if (r.Accepted)
                        {
                            List<ZDO> alive = Alive(r.Bed);
                            // No resident is found although the record says one was spawned, so
                            // the resident cache may be stale. It is rescanned once before the
                            // resident is treated as dead.
                            if (alive.Count == 0 && r.Spawned && !scannedResidents)
                            {
                                ScanResidents();
                                scannedResidents = true;
                                alive = Alive(r.Bed);
                            }
                            // More than one resident on a bed: all but the first are removed.
                            if (alive.Count > 1)
                            {
                                RemoveResidents(alive.Skip(1).ToList(), r.Bed);
                            }
                            if (alive.Count > 0)
                            {
                                // A resident whose bed lost its ward stays, and the log says why it does nothing.
                                bool ward = WardOk(r, bed);
                                if (!ward && _logged.Add("noward-alive|" + r.Bed))
                                {
                                    Plugin.Log.LogWarning("Отступники: у лежанки " + r.Bed + " игрока " + r.Creator +
                                        " (у " + Mathf.RoundToInt(r.X) + " " + Mathf.RoundToInt(r.Z) + ") " +
                                        "больше нет оберега, разрешающего создателю, — житель остаётся, но не работает.");
                                }
                                if (ward) _logged.Remove("noward-alive|" + r.Bed);
                                // A resident found for a record not marked spawned, for example
                                // after a load, is adopted as the bed's resident.
                                if (!r.Spawned)
                                {
                                    r.Spawned = true;
                                    changed = true;
                                }
                                // A resident whose role or outfit no longer matches the config is dressed again.
                                if (On && (ResidentRole.NeedsChange(alive[0].GetInt("elralix.Renegades.role", 0), ResidentRole.Parse(ResidentConfig.Role.Value))
                                    || ResidentOutfit.NeedsChange(alive[0].GetInt("elralix.Renegades.residentOutfit", 0))))
                                {
                                    Rerole(r, alive[0]);
                                }
                            }
                            else if (r.Spawned)
                            {
                                r.Spawned = false;
                                r.RespawnAt = ResidentRules.RespawnAt(now, ResidentConfig.RespawnHours.Value);
                                changed = true;
                                Plugin.Log.LogInfo("Отступники: житель лежанки " + r.Bed + " погиб — вернётся через " +
                                    ResidentRules.Hours(r.RespawnAt - now) + ".");
                            }
                            else if (On && ResidentPlanner.Due(r, false, now))
                            {
                                if (!WardOk(r, bed))
                                {
                                    // Never created and no ward over it — the reason goes to the log once.
                                    if (_logged.Add("noward|" + r.Bed))
                                    {
                                        Plugin.Log.LogWarning("Отступники: лежанка " + r.Bed + " игрока " + r.Creator +
                                            " (у " + Mathf.RoundToInt(r.X) + " " + Mathf.RoundToInt(r.Z) + ") " +
                                            "без оберега — житель не появится (пока не будет оберега, разрешающего создателю лежанки).");
                                    }
                                }
                                else
                                {
                                    if (_logged.Remove("noward|" + r.Bed))
                                    {
                                        Plugin.Log.LogInfo("Отступники: у лежанки " + r.Bed + " появился оберег — житель будет создан.");
                                    }
                                    // Spawn reports a change even when it fails, because the
                                    // failure moves RespawnAt and that must be saved.
                                    if (Spawn(r, bed))
                                    {
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (changed) Save();
            }
            catch (Exception e)
            {
                // On any error the next tick is pushed 30 s out, so a repeating failure does not
                // rerun every 2 s.
                _nextTick = Time.time + BedScanSeconds;
                LogOnce("тик", e);
            }
        }

        private void LogOnce(string where, Exception e)
        {
            // The key holds the place, exception type and message, so each distinct error is
            // logged once until the next load.
            if (_logged.Add(where + "|" + e.GetType().Name + "|" + e.Message))
            {
                Plugin.Log.LogError("Отступники: жители (" + where + "): " + e);
            }
        }

        private bool EnsureLoaded()
        {
            string world = ZNet.instance.GetWorldName();
            // Without a world name Tick waits.
            if (string.IsNullOrEmpty(world)) return false;
            // Reloads only when the world name or the ZDOMan instance has changed.
            if (_state != null && _world == world && _zdos == ZDOMan.instance) return true;

            string dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, CampWorld.WorldFileName() + ".residents");
            // Falls back to the .tmp file when the main file is missing. Save deletes the main
            // file before moving .tmp into place, so an interruption between those steps leaves
            // only .tmp.
            string newest = File.Exists(path) ? path : (File.Exists(path + ".tmp") ? path + ".tmp" : null);
            _state = newest != null ? ResidentState.Parse(File.ReadAllText(newest)) : new ResidentState();
            _world = world;
            _zdos = ZDOMan.instance;
            _path = path;
            _unsaved = false;
            _loadedAt = Time.time;
            _bedsScanned = false;
            _residentsScanned = false;
            // Cached beds, residents, log keys and ward answers all belong to the previous world,
            // so they are cleared.
            _beds.Clear();
            _residents.Clear();
            _logged.Clear();
            _wards.Clear();
            Plugin.Log.LogInfo("Отступники: жители — " + (newest == null ? "файла состояния нет" : "лежанок в файле " + _state.Beds.Count) +
                "; " + "функция " + (On ? "включена" : "выключена") + " (Resident.Enabled = " + ResidentConfig.Enabled.Value + ").");
            return true;
        }

        private void Save()
        {
            try
            {
                // The new content is written to .tmp first. The old file is deleted before the
                // move because File.Move fails when the destination exists.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, _state.Serialize());
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
                _unsaved = false;
            }
            catch (Exception e)
            {
                // Only the first failure in a row is logged; later retries stay silent until one
                // succeeds.
                if (!_unsaved)
                {
                    Plugin.Log.LogError("Отступники: жители — файл состояния не записан (повтор на следующем тике): " + e.Message);
                }
                _unsaved = true;
            }
        }

        private ZDO Bed(string id)
        {
            // Returns a ZDO only if the bed is cached and its ZDO still carries the same bed id.
            // Otherwise it returns null, and Tick rescans.
            if (!_beds.TryGetValue(id, out ZDOID uid)) return null;
            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            return (zdo != null && zdo.GetString("elralix.Renegades.residentBed", "") == id) ? zdo : null;
        }

        /// Cached per bed for WardCheckSeconds.
        private bool WardOk(ResidentRecord r, ZDO bed)
        {
            // An answer less than 15 s old is reused.
            if (_wards.TryGetValue(r.Bed, out KeyValuePair<float, bool> cached) && Time.time < cached.Key)
            {
                return cached.Value;
            }
            // Asks whether a ward at the bed's position permits the bed's creator.
            bool ok = ResidentWardZdos.Permitting(bed.GetPosition(), bed.GetLong(ZDOVars.s_creator, 0L));
            _wards[r.Bed] = new KeyValuePair<float, bool>(Time.time + WardCheckSeconds, ok);
            return ok;
        }

        private List<ZDO> Alive(string bed)
        {
            List<ZDO> result = new List<ZDO>();
            // A bed with no cached residents yields an empty list.
            if (!_residents.TryGetValue(bed, out List<ZDOID> ids)) return result;
            foreach (ZDOID id in ids)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A ZDO the host has already destroyed is not counted.
                if (zdo != null && !RenegadeHost.OwnDestroyed.Contains(id)
                    && (zdo.GetString("elralix.Renegades.resident", "") == bed)) result.Add(zdo);
            }
            return result;
        }

        private void ScanBeds()
        {
            _nextBedScan = Time.time + BedScanSeconds;
            List<ZDO> found = new List<ZDO>();
            int skip = 0;
            // The iterative query returns false until it has gone through all ZDOs, so this loop
            // gathers every bed ZDO within this one call.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("Elralix_ResidentBed", found, ref skip)) { }
            _beds.Clear();
            Dictionary<string, long> creators = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (ZDO zdo in found)
            {
                string id = zdo.GetString("elralix.Renegades.residentBed", "");
                // Bed ZDOs without an id are skipped, and a duplicate id keeps the first ZDO.
                if (string.IsNullOrEmpty(id) || _beds.ContainsKey(id)) continue;
                _beds[id] = zdo.m_uid;
                creators[id] = zdo.GetLong(ZDOVars.s_creator, 0L);
            }

            bool changed = false;
            foreach (ResidentRecord r in new List<ResidentRecord>(_state.Beds))
            {
                // A record whose bed is no longer in the world is dropped, together with its
                // residents.
                if (!_beds.ContainsKey(r.Bed))
                {
                    _state.Beds.Remove(r);
                    changed = true;
                    // Its Residents are removed as well.
                    if (!_residentsScanned) ScanResidents();
                    List<ZDO> orphans = Alive(r.Bed);
                    RemoveResidents(orphans, r.Bed);
                    _residents.Remove(r.Bed);
                    Plugin.Log.LogInfo("Отступники: лежанка " + r.Bed + " снесена — житель убран (" + orphans.Count + ").");
                }
            }
            foreach (KeyValuePair<string, ZDOID> bed in _beds)
            {
                // A bed without a record gets a new one with its creator and position; it is not
                // accepted yet.
                if (_state.Find(bed.Key) == null)
                {
                    Vector3 p = ZDOMan.instance.GetZDO(bed.Value).GetPosition();
                    _state.Beds.Add(new ResidentRecord { Bed = bed.Key, Creator = creators[bed.Key], X = p.x, Z = p.z });
                    changed = true;
                }
            }

            // Which beds are accepted is ResidentPlanner.Accept's decision, by the
            // per-player and per-ward limits.
            Dictionary<string, ResidentPlaceCheck> refused = new Dictionary<string, ResidentPlaceCheck>(StringComparer.Ordinal);
            Func<ResidentRecord, IList<string>> wards = r =>
            {
                // The ward is asked where the bed's ZDO is, else where the bed
                // was last recorded.
                if (_beds.TryGetValue(r.Bed, out ZDOID uid))
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(uid);
                    if (zdo != null) return ResidentWardZdos.WardsAt(zdo.GetPosition());
                }
                return ResidentWardZdos.WardsAt(new Vector3(r.X, 0f, r.Z));
            };

            // Accept returns the records it newly accepted, each logged and saved. For beds it
            // refuses, it fills refused with the reason.
            foreach (ResidentRecord r in ResidentPlanner.Accept(_state.Beds, ResidentConfig.MaxPerPlayer.Value, ResidentConfig.MaxPerWard.Value, wards, refused))
            {
                changed = true;
                Plugin.Log.LogInfo("Отступники: лежанка " + r.Bed + " игрока " + r.Creator + " принята (у " +
                    Mathf.RoundToInt(r.X) + " " + Mathf.RoundToInt(r.Z) + ").");
            }
            foreach (ResidentRecord r in _state.Beds.Where(r => !r.Accepted))
            {
                // WardTaken gets the per-ward message; any other or missing reason gets the
                // per-player one.
                bool byWard = refused.TryGetValue(r.Bed, out ResidentPlaceCheck why) && why == ResidentPlaceCheck.WardTaken;
                // Logged once per bed and kind — the rescan repeats every 30 seconds.
                if (_logged.Add((byWard ? "overward|" : "over|") + r.Bed))
                {
                    Plugin.Log.LogWarning(byWard
                        ? "Отступники: лежанка " + r.Bed + " игрока " + r.Creator + " сверх лимита Resident.MaxPerWard = " + ResidentConfig.MaxPerWard.Value + " в обереге — жителя у неё не будет, пока в обереге не освободится место."
                        : "Отступники: лежанка " + r.Bed + " игрока " + r.Creator + " сверх лимита Resident.MaxPerPlayer = " + ResidentConfig.MaxPerPlayer.Value + " — жителя у неё не будет.");
                }
            }

            if (changed) Save();
            _bedsScanned = true;
        }

        private void ScanResidents()
        {
            _nextResidentScan = Time.time + ResidentScanSeconds;
            // Resident ZDOs grouped by the bed id they carry.
            Dictionary<string, List<ZDO>> found = RenegadeHost.Instance.ResidentsByBed();
            _residents.Clear();
            foreach (KeyValuePair<string, List<ZDO>> bed in found)
            {
                _residents[bed.Key] = bed.Value.Select(z => z.m_uid).ToList();
            }
            _residentsScanned = true;
            // Orphans are removed only after a bed scan, because until then the records may not
            // yet include beds that exist in the world.
            if (!_bedsScanned) return;
            // A resident whose bed is not in the state is removed.
            foreach (KeyValuePair<string, List<ZDO>> bed in found)
            {
                if (_state.Find(bed.Key) == null)
                {
                    RemoveResidents(bed.Value, bed.Key);
                    _residents.Remove(bed.Key);
                    Plugin.Log.LogInfo("Отступники: житель без лежанки " + bed.Key + " убран (" + bed.Value.Count + ").");
                }
            }
        }

        private void RemoveResidents(List<ZDO> zdos, string bed)
        {
            if (zdos.Count == 0) return;
            // Besides removing the ZDOs, their ids are dropped from the cache so Alive stops
            // returning them.
            RenegadeHost.Instance.RemoveQuietly(zdos);
            if (_residents.TryGetValue(bed, out List<ZDOID> ids))
            {
                ids.RemoveAll(id => zdos.Any(z => z.m_uid == id));
            }
        }

        /// A failed attempt retries after a minute — one bad config value must not
        /// disable a bed until the player takes the bed down and back up.
        private bool Spawn(ResidentRecord r, ZDO bed)
        {
            Vector3 pos = bed.GetPosition();
            Quaternion rot = bed.GetRotation();
            // The resident is placed 1.2 ahead of the bed along its facing and 0.2 up. A bed at
            // the origin facing +z gives (0, 0.2, 1.2).
            Vector3 at = pos + rot * Vector3.forward * SpawnAhead + Vector3.up * 0.2f;
            RenegadeRole role = ResidentRole.Parse(ResidentConfig.Role.Value);
            ZDO zdo = RenegadeHost.Instance.SpawnAt(at, rot, ResidentConfig.Tier.Value, 1, role, false, null, null, pos, out string reason);
            if (zdo == null)
            {
                if (_logged.Add("spawn|" + r.Bed + "|" + reason))
                {
                    Plugin.Log.LogWarning("Отступники: житель лежанки " + r.Bed + " не создан: " + reason + ".");
                }
                // A failed spawn is retried 60 s later by RealClock, and the reason is logged once
                // per bed.
                r.RespawnAt = RealClock.Now + 60;
                return true;
            }
            string name = ResidentRules.Name(RenegadeLook.FromSeed(zdo.GetInt("elralix.Renegades.seed", 0)).Name);
            zdo.Set(ZDOVars.s_overrideHoverName, name);
            zdo.Set("elralix.Renegades.resident", r.Bed);
            // The creator comes from the bed ZDO.
            zdo.Set("elralix.Renegades.residentCreator", bed.GetLong(ZDOVars.s_creator, 0L));
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set("elralix.Renegades.residentPlaceCheck", true);
            Outfit(zdo);
            // The new id goes into the cache so the next tick finds the resident without a rescan.
            if (!_residents.TryGetValue(r.Bed, out List<ZDOID> ids)) _residents[r.Bed] = ids = new List<ZDOID>();
            ids.Add(zdo.m_uid);
            r.Spawned = true;
            Plugin.Log.LogInfo("Отступники: житель «" + name + "» создан у лежанки " + r.Bed + " (игрок " + r.Creator +
                ", у " + Mathf.RoundToInt(pos.x) + " " + Mathf.RoundToInt(pos.z) + ", " + RenegadeAdmin.TierName(ResidentConfig.Tier.Value) + ", " + RoleName(role) + ").");
            return true;
        }

        /// Marks the resident's outfit and scales its health by HealthPatch.ResidentHealth.
        static void Outfit(ZDO zdo)
        {
            // Example: a max health of 200 with ResidentHealth 1.5 becomes 300, set as both max
            // and current. A max of 0 leaves health as it is.
            float max = zdo.GetFloat(ZDOVars.s_maxHealth, 0f) * HealthPatch.ResidentHealth;
            zdo.Set("elralix.Renegades.residentOutfit", 2);
            if (max > 0f)
            {
                zdo.Set(ZDOVars.s_maxHealth, max);
                zdo.Set(ZDOVars.s_health, max);
            }
        }

        private static string RoleName(RenegadeRole role)
        {
            return role == RenegadeRole.None ? "без роли" : RoleRules.Name(role);
        }

        /// Replaces the resident with one of the configured role and outfit; the seed,
        /// name, creator and carried item are kept.
        private void Rerole(ResidentRecord r, ZDO old)
        {
            RenegadeRole role = ResidentRole.Parse(ResidentConfig.Role.Value);
            RenegadeRole from = RoleRules.FromInt(old.GetInt("elralix.Renegades.role", 0));
            ZDO bed = Bed(r.Bed);
            // The bed position is used when the bed is found, otherwise the old resident's
            // position.
            Vector3 place = bed != null ? bed.GetPosition() : old.GetPosition();
            // The replacement spawns 0.2 above the old resident and with its rotation.
            ZDO zdo = RenegadeHost.Instance.SpawnAt(old.GetPosition() + Vector3.up * 0.2f, old.GetRotation(),
                ResidentConfig.Tier.Value, 1, role, false, null, null, place, out string reason);
            if (zdo == null)
            {
                if (_logged.Add("rerole|" + r.Bed + "|" + reason))
                {
                    Plugin.Log.LogWarning("Отступники: житель лежанки " + r.Bed + " не переодет (" + RoleName(from) + " → " + RoleName(role) + "): " + reason + ".");
                }
                return;
            }
            int seed = old.GetInt("elralix.Renegades.seed", 0);
            // A seed of 0 is not copied, so the new spawn keeps its own.
            if (seed != 0)
            {
                zdo.Set("elralix.Renegades.seed", seed);
                zdo.Set(ZDOVars.s_seed, old.GetInt(ZDOVars.s_seed, seed));
            }
            string name = old.GetString(ZDOVars.s_overrideHoverName, "");
            // A missing name is generated from the seed, as Spawn does.
            if (string.IsNullOrWhiteSpace(name)) name = ResidentRules.Name(RenegadeLook.FromSeed(zdo.GetInt("elralix.Renegades.seed", 0)).Name);
            zdo.Set(ZDOVars.s_overrideHoverName, name);
            zdo.Set("elralix.Renegades.resident", r.Bed);
            zdo.Set("elralix.Renegades.residentCreator", old.GetLong("elralix.Renegades.residentCreator", 0L));
            zdo.Set("elralix.Renegades.residentCarry", old.GetInt("elralix.Renegades.residentCarry", 0));
            zdo.Set("elralix.Renegades.residentCarryItem", old.GetString("elralix.Renegades.residentCarryItem", "") ?? "");
            zdo.Set(ZDOVars.s_tamed, true);
            Outfit(zdo);
            // The old resident is removed only after the new one is set up. If SpawnAt fails, the
            // old one stays and the next tick tries again.
            RemoveResidents(new List<ZDO> { old }, r.Bed);
            if (!_residents.TryGetValue(r.Bed, out List<ZDOID> ids)) _residents[r.Bed] = ids = new List<ZDOID>();
            ids.Add(zdo.m_uid);
            Plugin.Log.LogInfo("Отступники: житель «" + name + "» лежанки " + r.Bed + " переодет: " + RoleName(from) + " → " +
                RoleName(role) + " (Resident.Role = " + ResidentConfig.Role.Value + ").");
        }

        internal static void RegisterPeer(ZRpc rpc)
        {
            rpc.Register(RpcAsk, OnAsk);
        }

        /// <summary>
        /// Finds the peer by its connection and reads the player id from the peer's character ZDO.
        /// It replies with that player's bed count and the per-player limit, and sends nothing if
        /// the server is not ready or the peer has no character.
        /// </summary>
        private static void OnAsk(ZRpc rpc)
        {
            try
            {
                if (!Ready || ResidentHost.Instance._state == null) return;
                ZNetPeer peer = ZNet.instance.GetPeers().Find(p => p.m_rpc == rpc);
                ZDO zdo = (peer == null || peer.m_characterID.IsNone()) ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) return;
                long player = zdo.GetLong(ZDOVars.s_playerID, 0L);
                rpc.Invoke(RpcBeds, ResidentPlanner.CountFor(ResidentHost.Instance._state.Beds, player), ResidentConfig.MaxPerPlayer.Value);
            }
            catch (Exception e)
            {
                Instance.LogOnce("вопрос клиента", e);
            }
        }

        private static string PlayerName(long id)
        {
            foreach (CampWorld.PlayerInfo info in CampWorld.Players())
            {
                if (info.PlayerId == id) return info.Name;
            }
            // An unknown player id gives an empty name.
            return "";
        }

        public string List()
        {
            if (_state == null || Time.time - _loadedAt < LoadGraceSeconds) return "жители: состояние ещё не прочитано (мир загружается) — повторите через полминуты";
            // Both scans run first so the listing reflects the world now. Health values are -1 for
            // a bed with no resident.
            ScanBeds();
            ScanResidents();
            double now = RealClock.Now;
            string head = "жители базы " + (On ? "включены" : "выключены") + "; лежанок " + _state.Beds.Count +
                ", возвращение через " + ResidentConfig.RespawnHours.Value.ToString("0.##") + " ч" +
                ", лимит " + ResidentConfig.MaxPerPlayer.Value + " на игрока. " + string.Join(", ", ResidentConfig.Lines());
            if (_state.Beds.Count == 0) return head;
            List<string> lines = new List<string> { head };
            foreach (ResidentRecord r in _state.Beds)
            {
                ZDO resident = Alive(r.Bed).FirstOrDefault();
                lines.Add(ResidentAdmin.Describe(r, PlayerName(r.Creator),
                    resident?.GetString(ZDOVars.s_overrideHoverName, ""),
                    resident != null ? resident.GetFloat(ZDOVars.s_health, -1f) : -1f,
                    resident != null ? resident.GetFloat(ZDOVars.s_maxHealth, -1f) : -1f, now));
            }
            return string.Join("\n", lines);
        }

        public string Respawn(string target)
        {
            return Act(target, true);
        }

        public string Clear(string target)
        {
            return Act(target, false);
        }

        private string Act(string target, bool respawn)
        {
            // Refuses during the load grace period, like List.
            if (_state == null || Time.time - _loadedAt < LoadGraceSeconds) return "жители: состояние ещё не прочитано (мир загружается) — повторите через полминуты";
            ScanBeds();
            ScanResidents();
            // A target that matches nothing useful comes back as error text, returned as is.
            List<ResidentRecord> picked = ResidentAdmin.Match(_state.Beds, target, out string error);
            if (error != null) return error;
            double now = RealClock.Now;
            int removed = 0;
            foreach (ResidentRecord r in picked)
            {
                List<ZDO> alive = Alive(r.Bed);
                removed += alive.Count;
                RemoveResidents(alive, r.Bed);
                r.Spawned = false;
                // Respawn sets RespawnAt to 0 so the bed is due at once; Clear starts a full
                // RespawnHours wait.
                r.RespawnAt = respawn ? 0 : ResidentRules.RespawnAt(now, ResidentConfig.RespawnHours.Value);
            }
            // Saved right away. _nextTick = 0 makes the next Tick run without waiting out its 2 s
            // throttle.
            Save();
            _nextTick = 0;
            string state = respawn
                ? "лежанок " + picked.Count + ": жители будут созданы заново на следующем шаге сервера" + (On ? "" : " — но Resident.Enabled = false, жителей не будет")
                : "лежанок " + picked.Count + ": жители убраны, вернутся через " + ResidentConfig.RespawnHours.Value.ToString("0.##") + " ч";
            Plugin.Log.LogInfo("Отступники: resident " + (respawn ? "respawn" : "clear") + " " + target + " — " + state + ", убрано " + removed + ".");
            return state + " (убрано " + removed + ", без добычи)";
        }
    }
}
