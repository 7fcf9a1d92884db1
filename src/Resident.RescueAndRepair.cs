/*
 * Moves a resident toward its current target, follows its own navmesh path when the target is on
 * another floor, and pauses when another character stands just ahead. A leg that fails records the
 * target as unreachable so planning skips it for a while; alternatively it sends a loaded resident
 * home, or leaves it idle. Repeated failures near home, a spawn inside a building, a spawn far
 * from the bed, or too long a time in water end in a teleport next to the bed through one shared
 * path. The repair planner picks damaged pieces near home, claims them, and visits them one by one
 * with one swing each. Shared fields such as _job, _point, _passage and the climb and repair
 * cursors link these steps, and ResetAfterRescue and FailLeg choose the next job. A cached table
 * maps tools to specialties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// True at once when Near holds. Otherwise StationNeedsLine must accept the horizontal
        /// distance and drop, and a ray from 1.5 m above the resident to 0.5 m above the station
        /// must meet nothing solid except the station's own hierarchy or a fireplace.
        /// StationReached then gives the final answer with visible set to true.
        /// </summary>
        private bool NearStation(Component station)
        {
            if (station == null) return false;
            var me = transform.position;
            var at = station.transform.position;
            if (Near(me, at)) return true;
            var dist = Utils.DistanceXZ(me, at);
            var down = at.y - me.y;
            if (!Core.ResidentReach.NeedsLine(dist, down)) return false;
            var eye = me + Vector3.up * Core.ResidentReach.EyeHeight;
            var vis = at + Vector3.up * 0.5f;
            var to = vis - eye;
            var length = to.magnitude;
            // Eye and aim point are practically the same place, so the station counts as seen;
            // this also avoids dividing by a near-zero length below.
            if (length < 0.01f) return true;
            var count = Physics.RaycastNonAlloc(eye, to / length, s_stationHits, length,
                                                SolidMask, QueryTriggerInteraction.Ignore);
            var root = station.transform.root;
            // RaycastNonAlloc does not sort hits by distance, so any solid blocker along the
            // segment fails the check, whatever its order in the buffer.
            for (var i = 0; i < count && i < s_stationHits.Length; i++)
            {
                var hit = s_stationHits[i].collider;
                if (hit == null || hit.transform.IsChildOf(root)) continue;
                if (hit.GetComponentInParent<Fireplace>() != null) continue;
                return false;
            }
            return Core.ResidentReach.Reached(dist, down, clearAbove: true);
        }

        /// <summary>
        /// The jobs for which the climb routine may drive movement; ToChest and ToRepair are not
        /// among them.
        /// </summary>
        private bool ClimbJob => _job == Job.ToBed || _job == Job.Returning || _job == Job.ToFire
                                 || _job == Job.ToCrop || _job == Job.ToHive || _job == Job.ToStation
                                 || _job == Job.ToCollect || _job == Job.Gather || _job == Job.ToCauldron;

        /// <summary>
        /// _climbSince below zero marks "not climbing". The next Climb call therefore restarts the
        /// timer and, because _climbPathAt is set to that moment, requests a path at once.
        /// </summary>
        private void ResetClimb() { _climbSince = -1f; _climbPath.Clear(); _climbCorner = 0; }

        /// <summary>
        /// Pauses normal passage handling and steers corner by corner along a full navmesh path to
        /// _point. The path is requested again at most once a second. The whole attempt gives up
        /// ResidentReach.ClimbSeconds after it started, whether or not it was making progress.
        /// </summary>
        private void Climb(Vector3 pos, float now)
        {
            _passage.Pause();
            if (_climbSince < 0f)
            {
                _climbSince = now;
                _climbPathAt = now;
                Diag("ход: цель " + (_point.y > pos.y ? "выше" : "ниже") + " на " + Mathf.Abs(_point.y - pos.y).ToString("0.0")
                     + " м, рядом по горизонтали — иду по пути навмеша сам (задача " + _job + ")");
            }

            if (now - _climbSince > Core.ResidentReach.ClimbSeconds)
            {
                GiveUpClimb("не добрался до этажа цели за " + Core.ResidentReach.ClimbSeconds.ToString("0") + " с");
                return;
            }
            // A new path restarts at its first corner; the skip loop below then moves past corners
            // that are already within reach.
            if (now >= _climbPathAt)
            {
                _climbPathAt = now + Core.ResidentReach.RepathSeconds;
                _climbCorner = 0;
                if (Pathfinding.instance == null
                    || !Pathfinding.instance.GetPath(pos, _point, _climbPath, _ai.m_pathAgentType, requireFullPath: true)
                    || _climbPath.Count == 0)
                {
                    GiveUpClimb("полного пути к цели на её этаж нет");
                    return;
                }
                // A path is accepted only if its last corner lies close enough to _point by
                // PathEndReaches. A path that ends on the wrong floor is rejected here, even
                // though GetPath reported success.
                var tail = _climbPath[_climbPath.Count - 1];
                if (!Core.ResidentReach.PathEndReaches(Utils.DistanceXZ(tail, _point), _point.y - tail.y))
                {
                    GiveUpClimb("путь кончается не у цели (до неё " + Utils.DistanceXZ(tail, _point).ToString("0.0")
                                + " м, по высоте " + (_point.y - tail.y).ToString("0.0") + " м)");
                    return;
                }
            }
            // A corner closer than CornerReach counts as passed. So does a corner straight above or
            // below, since its flattened direction is zero and would produce no horizontal move.
            while (_climbCorner < _climbPath.Count && (Vector3.Distance(_climbPath[_climbCorner], pos) < Core.ResidentReach.CornerReach
                                                       || Flat(_climbPath[_climbCorner] - pos) == Vector3.zero))
            {
                _climbCorner++;
            }
            // Out of corners: stand still until the next once-a-second request supplies a fresh
            // path or the timeout ends the climb.
            if (_climbCorner >= _climbPath.Count)
            {
                _ai.StopMoving();
                return;
            }
            _ai.MoveTowards(Flat(_climbPath[_climbCorner] - pos), false);
        }

        private void GiveUpClimb(string why)
        {
            _ai.StopMoving();
            // The message is logged only when GiveUp returns true.
            if (_passage.GiveUp()) Diag("ход: " + why + " — поход окончен");
        }

        /// <summary>
        /// SomebodyAhead is sampled every 0.25 s, and a positive sample keeps the resident blocked
        /// for BlockHoldSeconds. For example, a hit at t=10.0 keeps it blocked until 10.0 +
        /// BlockHoldSeconds, even if the checks at 10.25 and later find nobody.
        /// </summary>
        private bool Blocked(Vector3 pos, float now)
        {
            if (now >= _nextBlockCheck)
            {
                _nextBlockCheck = now + BlockCheckSeconds;
                if (SomebodyAhead(pos)) _blockedUntil = now + BlockHoldSeconds;
            }
            return now < _blockedUntil;
        }

        /// <summary>
        /// Counts a living character other than this one that is within 1.5 m horizontally and 2 m
        /// vertically. The dot product of the unit direction to that character with the flattened
        /// vector toward _point must also be at least 0.3.
        /// </summary>
        private bool SomebodyAhead(Vector3 pos)
        {
            var toPoint = Flat(_point - pos);
            if (toPoint == Vector3.zero) return false;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == _character || c.IsDead()) continue;
                var d = c.transform.position - pos;
                if (Mathf.Abs(d.y) > 2f) continue;   // иной этаж
                d.y = 0f;
                var distance = d.magnitude;
                // Skipping distances of 0.01 m or less also keeps the d / distance division below
                // finite.
                if (distance > BlockRange || distance <= 0.01f) continue;
                if (Vector3.Dot(d / distance, toPoint) < BlockAheadDot) continue;   // за спиной, не на пути
                return true;
            }
            return false;
        }

        private void DiagWaiting()
        {
            // Logs only on the change into waiting; _diagWaiting keeps the last state, so a long
            // wait produces one line.
            if (_passage.Waiting && !_diagWaiting) Diag("ход: на пути кто-то стоит — жду, путь не бросаю");
            _diagWaiting = _passage.Waiting;
        }

        /// <summary>
        /// Maps the current job to its target. Crops are keyed by the cell of their x and z; the
        /// other targets are keyed by KeyOf. Jobs without a case, such as ToBed or ToRepair, return
        /// false, as does a null key.
        /// </summary>
        private bool CurrentTarget(out string key, out Vector3 at, out string name)
        {
            key = null;
            at = Vector3.zero;
            name = "";
            Component c = null;
            switch (_job)
            {
                case Job.ToFire: c = CurrentFire(); break;
                case Job.ToHive: c = CurrentHive(); break;
                case Job.ToStation: c = CurrentStation(); break;
                case Job.ToCollect: c = CurrentCollect(); break;
                case Job.ToCauldron: c = _cauldron; break;
                case Job.ToChest: c = _chest; break;
                case Job.ToCrop:
                    var crop = CurrentCrop();
                    if (crop == null) return false;
                    at = crop.transform.position;
                    key = Core.ResidentQueue.Cell(at.x, at.z);
                    name = crop.gameObject.name;
                    return true;
            }
            if (c == null) return false;
            key = KeyOf(c);
            at = c.transform.position;
            name = c.gameObject.name;
            return key != null;
        }

        /// <summary>Отметить цель недостижимой</summary>
        private bool MarkUnreachable(string why)
        {
            // No mark when there is no target, when the resident already stands at it, or when a
            // cauldron is reachable by station rules. Standing beside a target is not treated as
            // failing to reach it.
            if (!CurrentTarget(out var key, out var at, out var name)) return false;
            if (Near(transform.position, at)) return false;
            if (_job == Job.ToCauldron && NearStation(_cauldron)) return false;
            // && binds tighter than ||, so this is cauldron, or chest, or a cook heading to a
            // station.
            var sleeper = _job == Job.ToCauldron || _job == Job.ToChest
                          || _job == Job.ToStation && _specialty == Core.ResidentSpecialty.Cook;
            // The result is in seconds; the log divides it by 60 to show minutes.
            var minutes = Core.ResidentReach.MemorySeconds(UnreachableSeconds, sleeper);
            // When Mark refuses, nothing is logged and the caller treats the target as not
            // memorised.
            if (!_unreachable.Mark(key, Time.time, minutes)) return false;
            var me = transform.position;
            Diag("цель " + name + " у (" + at.x.ToString("0") + ", " + at.z.ToString("0") + ") недостижима "
                 + "(" + why + ") — пропуск на " + (minutes / 60f).ToString("0.#") + " мин; до неё по горизонтали "
                 + Utils.DistanceXZ(me, at).ToString("0.0") + " м, по высоте " + (at.y - me.y).ToString("0.0")
                 + " м; в памяти " + _unreachable.Count);
            EventNote("skip", Core.ResidentStatus.MinutesDetail(minutes));
            return true;
        }

        private void ForgetUnreachable(string why)
        {
            if (_unreachable.Count <= 0) return;
            Diag("память о недостижимых целях сброшена (" + why + ")");
            _unreachable.Clear();
        }

        /// <summary>
        /// Home legs count failures toward HomeFailsLimit and teleport home when ResidentHome.Count
        /// reports the limit; other legs try to memorise the target. A loaded resident heads home,
        /// unless its target was just memorised: then it goes idle and keeps the load to try
        /// another target. Example: with CheckSeconds at 5, a memorised failure retries after 2 s,
        /// any other after 5 s.
        /// </summary>
        private void FailLeg(float now, string why)
        {
            var homeLeg = _job == Job.ToBed || _job == Job.Returning;
            if (homeLeg)
            {
                if (LegToOtherBed) { FailOtherBed(now, why); return; }

                var bed = ResidentBed.Find(_bed);
                // A failure counts only while the resident is away from its bed; failing while
                // already beside it adds nothing.
                if (bed != null && !Near(transform.position, bed.transform.position))
                {
                    if (Core.ResidentHome.Count(ref _homeFails, HomeFailsLimit))
                    {
                        PutHome("не может дойти до лежанки (" + _homeFails + " раз подряд, " + why + ")", forget: true);
                        return;
                    }
                    Diag("не дошёл до лежанки (" + why + "), неудач подряд " + _homeFails);
                }
            }

            // Short-circuit: home legs never reach MarkUnreachable.
            var memorised = !homeLeg && MarkUnreachable(why);
            if (_carry > 0 && _job != Job.Returning)
            {
                if (memorised)
                {
                    SetJob(Job.Idle);
                    _nextWork = now + Mathf.Min(FailReplanSeconds, CheckSeconds());
                    return;
                }
                StartLeg(Job.Returning);
                return;
            }
            SetJob(Job.Idle);
            _nextWork = now + (memorised ? Mathf.Min(FailReplanSeconds, CheckSeconds()) : CheckSeconds());
        }

        /// <summary>
        /// Runs once every ResidentHome.CheckSeconds. While the resident is idle or patrolling, and far
        /// enough below its bed, each check with no navmesh path counts as a failure. After
        /// HomeFailsLimit consecutive failed checks it teleports home, and any check that finds a
        /// path resets the count.
        /// </summary>
        private void HomeTick(float now)
        {
            if (now < _nextHomeCheck) return;
            _nextHomeCheck = now + Core.ResidentHome.CheckSeconds;
            // Precedence makes this "limit disabled, or job neither Idle nor Patrol"; a limit of
            // zero or less turns the whole check off.
            if (HomeFailsLimit <= 0 || _job != Job.Idle && _job != Job.Patrol) return;
            if (_call != null || _dodging || _character.InWater()) return;
            var bed = ResidentBed.Find(_bed);
            if (bed == null || Pathfinding.instance == null) return;
            var me = transform.position;
            var home = bed.transform.position;
            if (!Core.ResidentHome.FarBelow(me.y, home.y, MaxDrop)) return;
            Vector3 place = RescuePlace(home, out var free);
            // Tests the path to the same spot PutHome would use, or to the bed itself when no free
            // spot exists.
            var stuck = !Pathfinding.instance.HavePath(me, free ? place : home, _ai.m_pathAgentType);
            if (!stuck) { _homeFails = 0; return; }
            var why = "ниже лежанки на " + (home.y - me.y).ToString("0.0") + " м, пути к ней нет";
            if (!Core.ResidentHome.Count(ref _homeFails, HomeFailsLimit))
            {
                Diag(why + ", неудач подряд " + _homeFails);
                return;
            }
            PutHome(why + " (" + _homeFails + " проверки подряд)", forget: true);
        }

        /// <summary>
        /// One-off check enabled by a ZDO flag; without the flag it finishes at once. If the bed is
        /// not loaded yet, it returns without setting _placeChecked, so later calls try again. Once
        /// the check runs, the flag is also cleared in the ZDO.
        /// </summary>
        private void SpawnCheck()
        {
            if (_placeChecked) return;
            var zdo = _view.GetZDO();
            if (!zdo.GetBool("elralix.Renegades.residentPlaceCheck", false)) { _placeChecked = true; return; }
            var bed = ResidentBed.Find(_bed);
            if (bed == null) return;
            _placeChecked = true;
            zdo.Set("elralix.Renegades.residentPlaceCheck", false);
            var me = transform.position;
            var there = bed.transform.position;
            // Capsule of radius 0.3 from 0.5 m to 1.4 m above the feet; any solid overlap means
            // the resident appeared inside geometry.
            var capsule = Physics.CheckCapsule(me + Vector3.up * 0.5f, me + Vector3.up * 1.4f, 0.3f,
                                               SolidMask, QueryTriggerInteraction.Ignore);
            var safe = GroundSafe(me, me.y, out var trouble);
            var distance = Utils.DistanceXZ(me, there);
            if (!Core.ResidentHome.BadSpawn(capsule, safe, distance, me.y, there.y, MaxDrop))
            {
                Diag("место появления в порядке (до лежанки " + distance.ToString("0.0") + " м)");
                return;
            }
            // The reason given is picked in order: inside a building first, then ground trouble
            // from GroundSafe, and otherwise distance and height from the bed.
            PutHome("место появления: " + (capsule ? "в постройке" : !safe ? trouble
                                           : "далеко от лежанки (" + distance.ToString("0.0") + " м, ниже на "
                                             + (there.y - me.y).ToString("0.0") + " м)"), forget: false);
        }

        /// <summary>
        /// Does nothing and returns false when the bed is not loaded. Otherwise it teleports,
        /// clears the home-failure count, optionally forgets unreachable targets, ends any call and
        /// chooses the next job.
        /// </summary>
        private bool PutHome(string why, bool forget)
        {
            var bed = ResidentBed.Find(_bed);
            if (bed == null) { Diag(why + " — лежанка не загружена, не переношу"); return false; }
            var to = bed.transform.position;
            Vector3 place = RescuePlace(to, out var free);
            var old = Teleport(place);
            _homeFails = 0;
            if (forget) ForgetUnreachable("перенос к лежанке");
            EndCall("перенос к лежанке");
            ResetAfterRescue(Time.time);
            Plugin.Log.LogInfo("Отступники: житель " + _character.GetHoverName() + " (" + _bed + ") перенесён к лежанке: "
                               + why + " (" + Utils.DistanceXZ(old, place).ToString("0") + " м, "
                               + (free ? "рядом с ней" : "на неё") + ").");
            return true;
        }

        // ---- Починка по пути ----

        private static bool RepairOn => ResidentConfig.Repair != null && ResidentConfig.Repair.Value;

        /// <summary>
        /// Fraction of the current to the maximum health, read from the ZDO; the maximum is used
        /// when no value is stored. Null, an invalid view or a non-positive maximum count as intact
        /// (1). Example: m_health 400 and stored 100 give 0.25.
        /// </summary>
        private static float Health(WearNTear w)
        {
            var zn = w != null ? w.GetComponent<ZNetView>() : null;
            if (zn == null || !zn.IsValid() || w.m_health <= 0f) return 1f;
            return zn.GetZDO().GetFloat(ZDOVars.s_health, w.m_health) / w.m_health;
        }

        /// <summary>
        /// Expired keys are gathered first because removing entries from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void PruneSkip(float now)
        {
            if (_repairSkip.Count == 0) return;
            var dead = new List<ZDOID>();
            foreach (var pair in _repairSkip) { if (pair.Value <= now) dead.Add(pair.Key); }
            foreach (var id in dead) _repairSkip.Remove(id);
        }

        /// <summary>
        /// Collects damaged pieces within the work radius that are not taken by others and that
        /// Needs accepts under the weather-dependent threshold. Each RepairInfo Id is the piece's
        /// index in wears, so the ids Plan returns index straight back into wears. The trip is then
        /// claimed and its first leg started. why is filled only when Dbg is set.
        /// </summary>
        private bool PlanRepair(Vector3 home, StringBuilder why)
        {
            if (!RepairOn) return false;
            var now = Time.time;
            PruneSkip(now);
            var radius = ResidentConfig.WorkRadius.Value;
            var wet = EnvMan.IsWet();
            var below = Core.ResidentRepair.Below(wet, ResidentConfig.RepairBelow.Value,
                                                  ResidentConfig.RepairBelowWet != null ? ResidentConfig.RepairBelowWet.Value : Core.ResidentRepair.DefaultBelowWet);
            // Foes are searched 10 m beyond the radius, so pieces at the edge still see foes
            // within their 10 m check.
            var foes = FoesNear(home, radius + Core.ResidentRepair.EnemyRange);
            var attacked = AttackedFirst;
            var wears = new List<WearNTear>();
            var infos = new List<Core.RepairInfo>();
            var missing = 0;
            foreach (var w in _scan != null ? _scan.Wears : new List<WearNTear>())
            {
                if (!ResidentScan.Within(w, home, radius)) continue;
                var zn = w.GetComponent<ZNetView>();
                if (zn == null || !zn.IsValid() || _taken.Contains(zn.GetZDO().m_uid.ToString())) continue;
                var health = Health(w);
                if (!Core.ResidentRepair.Needs(health, below)) continue;
                var position = w.transform.position;
                var enemyNear = false;
                foreach (var foe in foes)
                {
                    if (foe != null && Utils.DistanceXZ(foe.transform.position, position) <= Core.ResidentRepair.EnemyRange) { enemyNear = true; break; }
                }
                // Recently skipped pieces still go to Plan, flagged as Skip, and are counted in
                // missing for the log.
                var skipped = _repairSkip.ContainsKey(zn.GetZDO().m_uid);
                if (skipped) missing++;
                infos.Add(new Core.RepairInfo { Id = wears.Count, X = position.x, Z = position.z,
                                                Health = health, InWard = InWard(position), EnemyNear = enemyNear,
                                                Skip = skipped,
                                                Attacked = attacked && ResidentGuardHits.AttackedLately(zn.GetZDO().m_uid, now) });
                wears.Add(w);
            }
            var here = transform.position;
            var order = Core.ResidentRepair.Plan(infos, here.x, here.z, home.x, home.z, radius, below, int.MaxValue,
                                                 attacked);
            // Example: 12 ordered pieces, a Portion of 4 and RepairPerTripNow of 3 give a trip of
            // 3.
            var trip = order.Take(System.Math.Min(RepairPerTripNow, Core.ResidentQueue.Portion(order.Count, _workers)))
                            .ToList();
            if (Dbg)
            {
                why.Append("; починка").Append(wet ? " (дождь)" : "").Append(": повреждённых ниже ")
                   .Append(below.ToString("0.##")).Append(' ').Append(infos.Count)
                   .Append(" (недостижимых недавно ").Append(missing).Append("), в поход ").Append(trip.Count);
            }
            if (trip.Count == 0) return false;
            _repairs.Clear();
            foreach (var index in trip) _repairs.Add(wears[index]);
            _repairIndex = 0;
            _repaired = 0;
            ClaimTargets(KeysOf(_repairs), "починка (" + _repairs.Count + ")");
            StartRepairLeg();
            return true;
        }

        /// <summary>
        /// Moves _repairIndex past pieces that lost their view, reached 0.9999 health or lie
        /// outside a ward, and returns the first usable one. Returns null once the list is used up;
        /// the cursor is moved as a side effect.
        /// </summary>
        private WearNTear CurrentRepair()
        {
            while (_repairIndex < _repairs.Count)
            {
                var w = _repairs[_repairIndex];
                var zn = w != null ? w.GetComponent<ZNetView>() : null;
                if (zn != null && zn.IsValid()
                    && Health(w) < 0.9999f && InWard(w.transform.position)) return w;
                _repairIndex++;
            }
            return null;
        }

        /// <summary>
        /// Resets the state kept per piece: the sight log flag, the cached bounds, a 20 s time
        /// limit, and the best distance used to track progress.
        /// </summary>
        private void StartRepairLeg()
        {
            _diagSight = false;
            _boundsSet = false;
            _pieceUntil = Time.time + Core.ResidentRepair.PieceSeconds;
            _repairBest = float.MaxValue;
            _repairBestAt = Time.time;
            StartLeg(Job.ToRepair);
        }

        /// <summary>
        /// Advances, then lets CurrentRepair skip any further unusable pieces; when none remain it
        /// reports the count and goes idle.
        /// </summary>
        private void NextRepair()
        {
            _repairIndex++;
            if (CurrentRepair() != null) { StartRepairLeg(); return; }
            Diag("починка: починено " + _repaired + " из " + _repairs.Count);
            SetJob(Job.Idle);
            _nextWork = Time.time + CheckSeconds();
        }

        /// <summary>
        /// Casts from eye height to the nearest point of the cached bounds; Blocks decides for each
        /// hit, given its distance, the full length and whether it belongs to this piece. The layer
        /// mask is built on first use. Only the first blocked sight in each leg is logged.
        /// </summary>
        private bool SeesPiece(WearNTear w)
        {
            if (s_sightMask == 0) s_sightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            var eye = transform.position + Vector3.up * 1.5f;
            var to = _bounds.ClosestPoint(eye) - eye;
            var length = to.magnitude;
            if (length < 0.05f) return true;
            var count = Physics.RaycastNonAlloc(eye, to / length, s_sightHits, length, s_sightMask,
                                                QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count && i < s_sightHits.Length; i++)
            {
                var hit = s_sightHits[i].collider;
                if (hit == null) continue;
                var own = hit.GetComponentInParent<WearNTear>() == w;
                if (!Core.ResidentRepair.Blocks(s_sightHits[i].distance, length, own)) continue;
                if (!_diagSight)
                {
                    _diagSight = true;
                    Diag("починка: " + w.gameObject.name + " в " + length.ToString("0.0")
                         + " м не видна (мешает " + hit.gameObject.name + ") — подхожу");
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Union of the bounds of enabled, non-trigger colliders; with none, a 0.5 m cube at the
        /// piece's origin.
        /// </summary>
        private static Bounds PieceBounds(WearNTear w)
        {
            var b = new Bounds(w.transform.position, Vector3.one * 0.5f);
            bool any = false;
            foreach (var collider in w.GetComponentsInChildren<Collider>())
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (!any) { b = collider.bounds; any = true; }
                else b.Encapsulate(collider.bounds);
            }
            return b;
        }

        /// <summary>
        /// Walks to the bottom centre of the piece's bounds but measures reach to their nearest
        /// point. The piece is skipped for 600 s after 20 s, when passage gave up, or after 4 s in
        /// Direct mode without a new best distance. Once in reach, it gives one swing per second
        /// and one Repair attempt, then moves to the next piece.
        /// </summary>
        private void StepToRepair(float now)
        {
            var w = CurrentRepair();
            // Setting the index to the last entry lets NextRepair step past the end, so the trip
            // finishes with its summary.
            if (w == null) { _repairIndex = _repairs.Count - 1; NextRepair(); return; }
            if (!_boundsSet) { _bounds = PieceBounds(w); _boundsSet = true; }
            _point = new Vector3(_bounds.center.x, _bounds.min.y, _bounds.center.z);
            var pos = transform.position;
            var nearest = _bounds.ClosestPoint(pos);
            var dist = Vector3.Distance(nearest, pos);
            if (!Core.ResidentRepair.Reached(dist, RepairReachNow, () => SeesPiece(w)))
            {
                if (Core.ResidentRepair.Closer(_repairBest, dist)) { _repairBest = dist; _repairBestAt = now; }
                if (now > _pieceUntil || _passage.Mode == Core.PassageMode.GaveUp
                    || _passage.Mode == Core.PassageMode.Direct && now - _repairBestAt > Core.ResidentRepair.StuckSeconds)
                {
                    var zn = w.GetComponent<ZNetView>();
                    // CurrentRepair returns only pieces with a valid ZNetView, so zn is usable
                    // here.
                    _repairSkip[zn.GetZDO().m_uid] = now + Core.ResidentRepair.SkipSeconds;
                    Diag("починка: не дошёл до " + w.gameObject.name + " (до неё "
                         + Utils.DistanceXZ(nearest, pos).ToString("0.0") + " м, выше на "
                         + (nearest.y - pos.y).ToString("0.0") + " м) — пропуск на " + Core.ResidentRepair.SkipSeconds.ToString("0") + " с");
                    NextRepair();
                }
                return;
            }
            if (now < _nextSwing) return;
            _nextSwing = now + Core.ResidentRepair.SwingSeconds;
            var before = Health(w);
            Swing(nearest);
            if (w.Repair())
            {
                _repaired++;
                var piece = w.GetComponent<Piece>();
                if (piece != null) piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f);
                Diag("починка: " + w.gameObject.name + " " + (before * 100f).ToString("0") + " % → 100 % ("
                     + (_repairIndex + 1) + "/" + _repairs.Count + ")");
            }
            // Moves on whether or not Repair succeeded, so each piece gets one attempt per leg.
            NextRepair();
        }

        /// <summary>
        /// Defaults to 8 s when the config entry is absent.
        /// </summary>
        private static float RescueSeconds => ResidentConfig.RescueSeconds == null
                                             ? Core.ResidentLedge.DefaultRescueSeconds : ResidentConfig.RescueSeconds.Value;
        /// <summary>
        /// The first tick in water stores the start time and whether a fight caused it: fighting
        /// now, or a fight within the last 5 s. Fighting while in the water also sets that flag,
        /// and it stays set. Once ShouldRescue accepts the time spent, the resident is teleported
        /// near its bed. The current target is marked unreachable unless a fight caused the swim.
        /// </summary>
        private void RescueTick(float now)
        {
            var limit = RescueSeconds;
            // Leaving the water, or a limit of zero or less, resets the timer.
            if (limit <= 0f || !_character.InWater()) { _wetSince = -1f; return; }
            if (_wetSince < 0f) { _wetSince = now; _wetByFight = Fighting || now - _lastFightAt < 5f; return; }
            _wetByFight |= Fighting;
            if (!Core.ResidentLedge.ShouldRescue(now - _wetSince, limit)) return;
            // Restarted before the bed lookup, so a missing bed is retried only after another full
            // period.
            _wetSince = now;
            var bed = ResidentBed.Find(_bed);
            if (bed == null) { Diag("в воде " + limit.ToString("0") + " с, лежанка не загружена — не переношу"); return; }

            if (_wetByFight) Diag("в воду завёл бой — цель работы недостижимой не помечаю");
            else MarkUnreachable("попал в воду по пути");
            _wetByFight = false;
            var to = RescuePlace(bed.transform.position, out var free);
            var old = Teleport(to);
            _wetSince = -1f;
            // The caller being answered is ignored until now + IgnoreSeconds.
            if (_call != null) _ignore[_call.GetZDOID()] = now + Core.ResidentGuard.IgnoreSeconds;
            EndCall("выбрался из воды");
            ResetAfterRescue(now);
            Plugin.Log.LogInfo("Отступники: житель " + _character.GetHoverName() + " (" + _bed + ") выбрался из воды — "
                               + "вернулся к лежанке (" + Utils.DistanceXZ(old, to).ToString("0") + " м, "
                               + (free ? "рядом с ней" : "на неё") + ").");
        }

        /// <summary>
        /// Moves both the transform and any rigidbody and zeros its velocity, so no momentum
        /// carries over. SyncTransforms lets physics queries later in the same frame see the new
        /// position. Returns the old position for the logged distance.
        /// </summary>
        private Vector3 Teleport(Vector3 place)
        {
            var old = transform.position;
            transform.position = place;
            var body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = place;
                body.linearVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
            _dodging = false;
            return old;
        }

        private void ResetAfterRescue(float now)
        {
            // A resident still carrying goods first heads home to drop them; otherwise it idles
            // until the next work check.
            if (_carry > 0) { StartLeg(Job.Returning); return; }
            SetJob(Job.Idle);
            _nextWork = now + CheckSeconds();
        }

        /// <summary>
        /// Tries 8 directions at 45° steps on a 1.5 m ring, then on a 2.5 m ring; step 2 gives
        /// angle π/2 and an offset of (0, 0, 1.5). Each ray starts 2.5 m above bed height and runs
        /// 4.5 m down. The 0.5–1.4 m capsule above the hit must be clear, and RescueSpot must
        /// accept it. Otherwise the spot is 0.6 m above the bed, with free false.
        /// </summary>
        private static Vector3 RescuePlace(Vector3 home, out bool free)
        {
            var water = WaterLevel;
            foreach (var radius in new[] { Core.ResidentLedge.RescueRadiusNear, Core.ResidentLedge.RescueRadiusFar })
            {
                for (var step = 0; step < Core.ResidentLedge.RescueAngles; step++)
                {
                    var angle = step * (Mathf.PI / 4f);
                    var candidate = home + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    var ray = Physics.Raycast(new Vector3(candidate.x, home.y + Core.ResidentLedge.RescueMaxRise + 0.5f, candidate.z), Vector3.down,
                                              out var hit, Core.ResidentLedge.RescueMaxRise + 0.5f + Core.ResidentLedge.RescueMaxRise, SolidMask);
                    var room = false;
                    if (ray)
                    {
                        var a = hit.point + Vector3.up * 0.5f;
                        var b = hit.point + Vector3.up * 1.4f;
                        room = !Physics.CheckCapsule(a, b, RescueRoomRadius, SolidMask, QueryTriggerInteraction.Ignore);
                    }
                    // When the ray misses, a height of 0 is passed along with ray set to false.
                    if (Core.ResidentLedge.RescueSpot(ray, ray ? hit.point.y : 0f, home.y, water, room))
                    {
                        free = true;
                        // Placed 0.1 m above the ground hit.
                        return hit.point + Vector3.up * 0.1f;
                    }
                }
            }
            free = false;
            return home + Vector3.up * 0.6f;
        }

        private static bool ExclusiveOn => ResidentConfig.Exclusive != null && ResidentConfig.Exclusive.Value;

        /// <summary>
        /// Parses the tool text only when it differs from the cached text, so invalid entries are
        /// warned about once per change. The built-in text is used when the config entry is absent.
        /// </summary>
        private static IList<Core.SpecialtyTool> ToolTable()
        {
            var text = ResidentConfig.Tools != null
                ? ResidentConfig.Tools.Value
                : "Cultivator:Farmer,Hammer:Master,@Bow:Guard,KnifeButcher:Herdsman,Tankard:Cook,TankardAnniversary:Cook,TankardOdin:Cook,TankardDvergr:Cook";
            if (s_toolTable != null && s_toolText == text) return s_toolTable;
            var bad = new List<string>();
            s_toolTable = Core.ResidentSpecialties.ParseTools(text, bad);
            s_toolText = text;
            if (bad.Count > 0)
            {
                Plugin.Log.LogWarning("Отступники: [Specialties] Tools — пропущены неверные записи: " + string.Join(", ", bad)
                                      + " (нужно Префаб:Специальность или @Тип:Специальность; специальности Farmer, Master, Guard, Herdsman, Cook).");
            }
            return s_toolTable;
        }

        /// <summary>
        /// Empty string when the item or its drop prefab is missing.
        /// </summary>
        private static string PrefabOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return "";
            return item.m_dropPrefab.name;
        }
    }
}
