/*
 * Gives each resident its bed-related upkeep: throttled ticks move a stranded resident home
 * (HomeTick and SpawnCheck through PutHome, RescueTick directly), each via RescuePlace, Teleport
 * and ResetAfterRescue. A repair trip runs from PlanRepair, which picks and claims pieces, through
 * StartRepairLeg and repeated StepToRepair calls, with NextRepair advancing _repairIndex until the
 * trip ends in Idle. StatusTick and TryRemark publish the current job, notes and remarks through
 * the ZDO for players and other residents. The shared-stock part collects the beds of wards shared
 * with the own bed into _stockBeds, then ChooseLegBed picks which of them a ToBed or Returning leg
 * visits. Per-resident state such as _repairs, _repairSkip, the note fields, _stockBeds and
 * _bedBusy is carried between these calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident
    {
        /// <summary>
        /// Throttled check for a resident standing far below its bed with no path back. It counts
        /// consecutive failed checks and teleports only when ResidentHome.Count reports the limit
        /// reached, so a single failed pathfinding answer does not move it.
        /// </summary>
        private void HomeTick(float now)
        {
            if (now < _nextHomeCheck)
                return;
            // The next check is scheduled before the guards below, so a busy, called or wet
            // resident is also rechecked only every ChatterRange seconds.
            _nextHomeCheck = now + ChatterRange;

            // A limit of zero or less disables the check. It runs only for Idle or Patrol
            // residents that are not answering a call, not dodging and not in water; RescueTick
            // handles water.
            if (HomeFailsLimit <= 0 || (_job != Resident.Job.Idle && _job != Resident.Job.Patrol) || _call != null || _dodging || _character.InWater())
                return;

            ResidentBed bed = ResidentBed.Find(_bed);
            if (bed == null || Pathfinding.instance == null)
                return;

            Vector3 position = transform.position;
            Vector3 home = bed.transform.position;
            // When ResidentHome.FarBelow does not judge the height gap against MaxDrop as too
            // large, this returns without touching _homeFails.
            if (!ResidentHome.FarBelow(position.y, home.y, MaxDrop))
                return;

            bool free;
            // The path is tested to the landing spot beside the bed when RescuePlace finds one,
            // otherwise to the bed itself, which is close to where PutHome would teleport.
            Vector3 landing = RescuePlace(home, out free);
            if (Pathfinding.instance.HavePath(position, free ? landing : home, _ai.m_pathAgentType))
            {
                // Any path found resets the streak, so only failures on consecutive checks add up.
                _homeFails = 0;
                return;
            }

            string why = "ниже лежанки на " + (home.y - position.y).ToString("0.0") + " м, пути к ней нет";
            // ResidentHome.Count updates _homeFails by reference. When it returns true, the
            // resident is moved home with forget set, so ForgetUnreachable also runs.
            if (ResidentHome.Count(ref _homeFails, HomeFailsLimit))
            {
                PutHome(why + " (" + _homeFails + " проверки подряд)", true);
                return;
            }

            // Below the limit, the failure only goes to the diagnostic log.
            Diag(why + ", неудач подряд " + _homeFails);
        }

        // After the first scan, if a placement check is pending: move the resident from a bad
        // spawn point (inside a structure / unsafe ground / too far below the bed) to its bed.
        private void SpawnCheck()
        {
            // _placeChecked makes the check finish at most once per loaded instance.
            if (_placeChecked)
                return;

            ZNetView view = _view;
            ZDO zdo = view.GetZDO();
            // Residents whose ZDO lacks the place-check flag need no check; the flag is read here
            // and cleared below.
            if (!zdo.GetBool("elralix.Renegades.residentPlaceCheck", false))
            {
                _placeChecked = true;
                return;
            }
            ResidentBed bed = ResidentBed.Find(_bed);
            if (bed == null)
                return;                                  // bed not loaded yet - next pass
            // The check is marked done locally and in the ZDO before any move, so the resident is
            // not checked again, whether it is moved or left in place, and not after a reload
            // either.
            _placeChecked = true;
            zdo.Set("elralix.Renegades.residentPlaceCheck", false);     // one-time

            Vector3 position = transform.position;
            Vector3 home = bed.transform.position;

            // Inside a structure: something solid at body height.
            bool inside = Physics.CheckCapsule(position + Vector3.up * 0.5f, position + Vector3.up * 1.4f, 0.3f, SolidMask, QueryTriggerInteraction.Ignore);
            // GroundSafe reports whether the ground under the resident is acceptable; when it is
            // not, hole holds the text used as the move reason.
            bool ground = GroundSafe(position, position.y, out string hole);
            float distance = Utils.DistanceXZ(position, home);
            // ResidentHome.BadSpawn weighs the three findings with the height gap and MaxDrop;
            // false leaves the resident where it appeared.
            if (!ResidentHome.BadSpawn(inside, ground, distance, position.y, home.y, MaxDrop))
            {
                Diag("место появления в порядке (до лежанки " + distance.ToString("0.0") + " м)");
                return;
            }

            // The reason names the first cause found: inside a structure; otherwise, on safe
            // ground, the distance and drop; otherwise the ground text. forget is false here, so
            // no target is dropped.
            PutHome("место появления: " + (inside ? "в постройке"
                : (ground ? "далеко от лежанки (" + distance.ToString("0.0") + " м, ниже на " + (home.y - position.y).ToString("0.0") + " м)" : hole)), false);
        }

        /// <summary>
        /// Teleports the resident beside or onto its bed and resets its job. Returns false without
        /// moving when the bed is not loaded; forget additionally calls ForgetUnreachable.
        /// </summary>
        private bool PutHome(string why, bool forget)
        {
            ResidentBed bed = ResidentBed.Find(_bed);
            if (bed == null)
            {
                Diag(why + " — лежанка не загружена, не переношу");
                return false;
            }

            Vector3 home = bed.transform.position;
            bool free;
            Vector3 landing = RescuePlace(home, out free);
            // Teleport returns the position before the move, so the logged distance is how far the
            // resident was carried.
            Vector3 place = Teleport(landing);
            // The home-fail streak restarts after any move home.
            _homeFails = 0;
            if (forget)
                ForgetUnreachable("перенос к лежанке");
            // The call is ended and the job reset, so the resident does not resume the walk that
            // left it stuck.
            EndCall("перенос к лежанке");
            ResetAfterRescue(Time.time);
            Plugin.Log.LogInfo("Отступники: житель " + _character.GetHoverName() + " (" + _bed + ") перенесён к лежанке: " + why + " (" + Utils.DistanceXZ(place, landing).ToString("0") + " м, " + (free ? "рядом с ней" : "на неё") + ").");
            return true;
        }

        // --- Repair -------------------------------------------------------------------------

        private static bool RepairOn
        {
            // Repair counts as off when the config entry is missing.
            get { return ResidentConfig.Repair != null && ResidentConfig.Repair.Value; }
        }

        // Health factor 0..1 - WearNTear: m_health from the prefab, current from ZDO.
        private static float Health(WearNTear w)
        {
            // The UnityEngine.Object comparison treats a destroyed piece like null.
            ZNetView view = (UnityEngine.Object)w != (UnityEngine.Object)null ? w.GetComponent<ZNetView>() : null;
            // A missing or invalid view, or a prefab without positive max health, counts as fully
            // healthy. Such a piece is never planned, and the division below never sees zero.
            if (view == null || !view.IsValid() || w.m_health <= 0f)
                return 1f;
            // Current health is read from the ZDO, defaulting to the prefab maximum; e.g. 300 of
            // 1000 gives 0.3.
            return view.GetZDO().GetFloat(ZDOVars.s_health, w.m_health) / w.m_health;
        }

        // Expired skips are forgotten.
        private void PruneSkip(float now)
        {
            if (_repairSkip.Count == 0)
                return;
            // Expired keys are gathered first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<ZDOID> dead = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, float> entry in _repairSkip)
            {
                if (entry.Value <= now)
                    dead.Add(entry.Key);
            }
            foreach (ZDOID key in dead)
                _repairSkip.Remove(key);
        }

        // The repair plan: the damaged pieces (health factor below the threshold) within the work
        // radius that are not taken by another resident; they are walked in the plan order.
        private bool PlanRepair(Vector3 home, StringBuilder why)
        {
            if (!RepairOn)
                return false;

            float time = Time.time;
            // Skips whose time has passed are dropped first, so those pieces are flagged as
            // ordinary candidates again.
            PruneSkip(time);
            float radius = ResidentConfig.WorkRadius.Value;
            bool wet = EnvMan.IsWet();
            // ResidentRepair.Below picks the threshold from wetness and both config values; when
            // the wet entry is missing, PlantDelay is passed for it.
            float below = ResidentRepair.Below(wet, ResidentConfig.RepairBelow.Value, ResidentConfig.RepairBelowWet != null ? ResidentConfig.RepairBelowWet.Value : PlantDelay);

            // Enemies near a piece mark it; they are gathered once for the whole plan.
            List<Character> foes = FoesNear(home, radius + 10f);

            // candidates and info grow in step, so each RepairInfo.Id is the index into candidates
            // that the plan's order refers back to.
            List<WearNTear> candidates = new List<WearNTear>();
            List<RepairInfo> info = new List<RepairInfo>();
            int skipped = 0;
            if (_scan != null)
            {
                foreach (WearNTear w in _scan.Wears)
                {
                    if (!ResidentScan.Within(w, home, radius))
                        continue;
                    ZNetView view = w.GetComponent<ZNetView>();
                    // Pieces listed in _taken, keyed by the ZDO id as a string, are left out of
                    // this resident's plan.
                    if (view == null || !view.IsValid() || _taken.Contains(view.GetZDO().m_uid.ToString()))
                        continue;
                    float health = Health(w);
                    if (!ResidentRepair.Needs(health, below))
                        continue;

                    Vector3 point = w.transform.position;
                    bool near = false;
                    foreach (Character foe in foes)
                    {
                        // A piece counts as threatened when any gathered foe stands within 10 m of
                        // it on the ground plane.
                        if (foe != null && Utils.DistanceXZ(foe.transform.position, point) <= 10f)
                        {
                            near = true;
                            break;
                        }
                    }

                    bool skip = _repairSkip.ContainsKey(view.GetZDO().m_uid);
                    if (skip)
                        skipped++; // it stays in the list, the plan decides what to do with it
                    info.Add(new RepairInfo { Id = candidates.Count, X = point.x, Z = point.z, Health = health, InWard = InWard(point), EnemyNear = near, Skip = skip });
                    candidates.Add(w);
                }
            }

            Vector3 position = transform.position;
            // ResidentRepair.Plan returns indices into candidates in the order they are to be
            // walked, given the resident's position, home, radius and threshold.
            List<int> order = ResidentRepair.Plan(info, position.x, position.z, home.x, home.z, radius, below);

            // The trip takes the first pieces of the plan, this resident's share of them.
            List<int> trip = order.Take(Math.Min(ResidentConfig.RepairPerTrip.Value, ResidentQueue.Portion(order.Count, _workers))).ToList();
            if (Dbg)
                why.Append("; починка").Append(wet ? " (дождь)" : "").Append(": повреждённых ниже ").Append(below.ToString("0.##")).Append(' ').Append(info.Count).Append(" (недостижимых недавно ").Append(skipped).Append("), в поход ").Append(trip.Count);
            // The trip size is the smaller of RepairPerTrip and this resident's
            // ResidentQueue.Portion of the order for _workers. E.g. a limit of 5 and a portion of
            // 3 takes the first 3 pieces; an empty trip leaves the job unchanged.
            if (trip.Count == 0)
                return false;

            // The trip replaces any previous list and its counters; ClaimTargets receives the
            // trip's keys before the first leg starts.
            _repairs.Clear();
            foreach (int i in trip)
                _repairs.Add(candidates[i]);
            _repairIndex = 0;
            _repaired = 0;
            ClaimTargets(KeysOf(_repairs), "починка (" + _repairs.Count + ")");
            StartRepairLeg();
            return true;
        }

        // The current repair - the first piece not yet done; passed over are pieces already
        // repaired, gone, or out of the ward.
        private WearNTear CurrentRepair()
        {
            // Moves _repairIndex past pieces that are destroyed, invalid, at full health (0.9999
            // absorbs float rounding) or for which InWard is false, so the index ends on a
            // workable piece or past the end.
            while (_repairIndex < _repairs.Count)
            {
                WearNTear w = _repairs[_repairIndex];
                ZNetView view = (UnityEngine.Object)w != (UnityEngine.Object)null ? w.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid() && Health(w) < 0.9999f && InWard(w.transform.position))
                    return w;
                _repairIndex++;
            }
            // null means the trip has no piece left.
            return null;
        }

        /// <summary>
        /// Resets the per-piece state before walking to the piece at _repairIndex.
        /// </summary>
        private void StartRepairLeg()
        {
            _boundsSet = false;   // bounds of the new piece are taken on the first step toward it
            _diagSight = false;
            // Deadline for reaching this piece: TalkCull seconds, after which StepToRepair skips
            // it.
            _pieceUntil = Time.time + TalkCull;
            _repairBest = float.MaxValue;         // for the closest approach - see StepToRepair
            _repairBestAt = Time.time;
            StartLeg(Job.ToRepair);
        }

        // On to the next piece of the trip; when none is left - back to rest.
        private void NextRepair()
        {
            // The index is incremented before searching, so the piece just handled is not returned
            // again even if it still needs repair.
            _repairIndex++;
            if (CurrentRepair() != null)
            {
                StartRepairLeg();
                return;
            }
            Diag("починка: починено " + _repaired + " из " + _repairs.Count);
            // With no piece left, the resident rests and its next work check is delayed by
            // CheckSeconds.
            SetJob(Job.Idle);
            _nextWork = Time.time + CheckSeconds();
        }

        // Sight of the piece: a ray from the eyes to the nearest point of its bounds over
        // Default/static_solid/piece/terrain, triggers ignored; whether a hit blocks the view
        // is decided by `ResidentRepair.Blocks`.
        private bool SeesPiece(WearNTear w)
        {
            // The layer mask is built on first use and cached in a static field.
            if (s_sightMask == 0)
                s_sightMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            Vector3 eye = transform.position + Vector3.up * 1.5f;
            // The ray aims at the nearest point of the cached bounds, not the pivot, so the
            // closest face of a large piece is tested.
            Vector3 aim = _bounds.ClosestPoint(eye) - eye;
            float distance = aim.magnitude;
            // Standing inside or against the bounds counts as seeing the piece.
            if (distance < 0.05f)
                return true;
            // RaycastNonAlloc fills the shared s_sightHits buffer. At most its length of hits is
            // examined, and they come in no guaranteed distance order, so every hit is checked.
            int hits = Physics.RaycastNonAlloc(eye, aim / distance, s_sightHits, distance, s_sightMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider collider = s_sightHits[i].collider;
                if (collider == null)
                    continue;
                // Whether the hit collider belongs to this same piece, itself or a child, is
                // passed to ResidentRepair.Blocks as owns.
                bool owns = collider.GetComponentInParent<WearNTear>() == w;
                if (ResidentRepair.Blocks(s_sightHits[i].distance, distance, owns))
                {
                    // The blocked-sight message is logged once per leg; StartRepairLeg clears
                    // _diagSight.
                    if (!_diagSight)
                    {
                        _diagSight = true;
                        Diag("починка: " + w.gameObject.name + " в " + distance.ToString("0.0") + " м не видна (мешает " + collider.gameObject.name + ") — подхожу");
                    }
                    return false;
                }
            }
            return true;
        }

        // Bounds of the piece's solid colliders (the piece and its children).
        private static Bounds PieceBounds(WearNTear w)
        {
            // The half-metre box at the pivot is returned only when the piece has no enabled solid
            // collider.
            Bounds bounds = new Bounds(w.transform.position, Vector3.one * 0.5f);
            bool first = false;
            Collider[] colliders = w.GetComponentsInChildren<Collider>();
            foreach (Collider collider in colliders)
            {
                // Disabled and trigger colliders are left out, so the bounds cover only what the
                // resident can bump into.
                if (collider == null || !collider.enabled || collider.isTrigger)
                    continue;
                // The first solid collider replaces the default box rather than merging into it,
                // so the pivot box never enlarges the result.
                if (!first)
                {
                    bounds = collider.bounds;
                    first = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            return bounds;
        }

        /// <summary>
        /// One tick of a repair leg: walk until the piece is reached and visible, then swing once
        /// and move on to the next piece whether or not Repair succeeded.
        /// </summary>
        private void StepToRepair(float now)
        {
            WearNTear w = CurrentRepair();
            if (w == null)
            {
                // Setting the index to the last slot makes NextRepair step past the end and finish
                // the trip; with an empty list it goes from -1 to 0, which ends the trip the same
                // way.
                _repairIndex = _repairs.Count - 1;
                NextRepair();
                return;
            }

            // `ClosestPoint` on the piece's own collider bounds is the point nearest at hand.
            if (!_boundsSet)
            {
                // Bounds are measured once per leg and reused by SeesPiece on later steps.
                _bounds = PieceBounds(w);
                _boundsSet = true;
            }

            // The walk target is the foot of the bounds.
            _point = new Vector3(_bounds.center.x, _bounds.min.y, _bounds.center.z);
            Vector3 position = transform.position;
            // Distance is taken to the nearest point of the bounds, so a long or tall piece can be
            // reached from any side.
            Vector3 there = _bounds.ClosestPoint(position);

            float distance = Vector3.Distance(there, position);
            // The sight check is passed as a delegate, so the raycast in SeesPiece runs only when
            // ResidentRepair.Reached invokes it.
            if (!ResidentRepair.Reached(distance, ResidentConfig.RepairReach.Value, () => SeesPiece(w)))
            {
                // The closest approach of this leg and when it was made.
                if (ResidentRepair.Closer(_repairBest, distance))
                {
                    _repairBest = distance;
                    _repairBestAt = now;
                }
                // Time is up, the path was given up, or no progress for a while: the piece is
                // skipped for some time.
                if (now > _pieceUntil || _passage.Mode == PassageMode.GaveUp
                    || (_passage.Mode == PassageMode.Walking && now - _repairBestAt > 4f))
                {
                    // E.g. while walking, with the best distance last improved at 10 s, the piece
                    // is given up just after 14 s. It is then skipped for 600 s, during which
                    // PlanRepair flags it Skip until PruneSkip drops the entry.
                    ZNetView view = w.GetComponent<ZNetView>();
                    _repairSkip[view.GetZDO().m_uid] = now + 600f;
                    Diag("починка: не дошёл до " + w.gameObject.name + " (до неё " + Utils.DistanceXZ(there, position).ToString("0.0") + " м, выше на " + (there.y - position.y).ToString("0.0") + " м) — пропуск на " + 600f.ToString("0") + " с");
                    NextRepair();
                }
                return;
            }

            // Swings are limited to one per second; a newly reached piece also waits for
            // _nextSwing.
            if (now < _nextSwing)
                return;
            _nextSwing = now + 1f; // seconds per hit

            // Health before the swing is kept only for the log line.
            float before = Health(w);
            Swing(there);          // the swing toward the piece, then the repair itself
            // Repair's result only decides the counter, effect and log. NextRepair runs either
            // way, so a piece that will not repair does not hold up the trip.
            if (w.Repair())
            {
                _repaired++;
                Piece piece = w.GetComponent<Piece>();
                if (piece != null)
                    piece.m_placeEffect.Create(piece.transform.position, piece.transform.rotation, null, 1f, -1, default(ZDOID)); // the build effect, as from the hammer
                Diag("починка: " + w.gameObject.name + " " + (before * 100f).ToString("0") + " % → 100 % (" + (_repairIndex + 1) + "/" + _repairs.Count + ")");
            }
            NextRepair();
        }

        // --- Rescue from water and going home ------------------------------------

        private static float RescueSeconds
        {
            // Defaults to 8 s when the config entry is missing; zero or less turns rescue off.
            get { return ResidentConfig.RescueSeconds == null ? 8f : ResidentConfig.RescueSeconds.Value; }
        }

        private void RescueTick(float now)
        {
            float after = RescueSeconds;
            // Leaving the water, or rescue being off, clears the timer, so only continuous time in
            // water counts.
            if (after <= 0f || !_character.InWater())
            {
                _wetSince = -1f;
                return;
            }
            // The first tick in water only starts the timer.
            if (_wetSince < 0f)
            {
                _wetSince = now;
                return;
            }
            if (!ResidentLedge.ShouldRescue(now - _wetSince, after))
                return;
            // The timer restarts here, so a failed attempt below waits for ShouldRescue to fire
            // again instead of retrying every tick.
            _wetSince = now;

            ResidentBed bed = ResidentBed.Find(_bed);
            if (bed == null)
            {
                Diag("в воде " + after.ToString("0") + " с, лежанка не загружена — не переношу");
                return;
            }

            // The target that led into the water is marked unreachable.
            MarkUnreachable("попал в воду по пути");

            // A dry spot next to the bed - see `RescuePlace`.
            Vector3 home = bed.transform.position;
            bool free;
            Vector3 spot = RescuePlace(home, out free);
            Vector3 place = Teleport(spot);
            // The timer is cleared after the move, so a later immersion counts from scratch.
            _wetSince = -1f;
            if (_call != null)
                _ignore[_call.GetZDOID()] = now + TableSeconds; // the call is ignored for a while
            EndCall("выбрался из воды");
            ResetAfterRescue(now);
            Plugin.Log.LogInfo("Отступники: житель " + _character.GetHoverName() + " (" + _bed + ") выбрался из воды — вернулся к лежанке (" + Utils.DistanceXZ(place, spot).ToString("0") + " м, " + (free ? "рядом с ней" : "на неё") + ").");
        }

        // Moves the resident to the place at once and returns where it stood before.
        private Vector3 Teleport(Vector3 place)
        {
            // Both the transform and the rigidbody are moved and the velocity zeroed; otherwise
            // the body would keep its old position or carry its fall speed into the new spot.
            Vector3 from = transform.position;
            transform.position = place;
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody != null)
            {
                rigidbody.position = place;
                rigidbody.linearVelocity = Vector3.zero;
            }
            // SyncTransforms pushes the new position to physics at once, so casts in the same
            // frame see the resident at its destination.
            Physics.SyncTransforms();
            // A dodge in progress is cancelled because its movement no longer applies.
            _dodging = false;
            return from;
        }

        // The state after a teleport: with a load - carry it back home, otherwise rest.
        private void ResetAfterRescue(float now)
        {
            // A rescue never drops a carried load; the resident walks it back through a Returning
            // leg.
            if (_carry > 0)
            {
                StartLeg(Job.Returning);
                return;
            }
            SetJob(Job.Idle);
            _nextWork = now + CheckSeconds();
        }

        // A dry spot near the bed - see `Renegades.Core.ResidentLedge`.
        // `free` - such ground was found; otherwise the bed itself.
        private static Vector3 RescuePlace(Vector3 home, out bool free)
        {
            // Tries 16 points: 8 directions at 1.5 m, then 8 at 2.5 m, returning the first that
            // ResidentLedge.RescueSpot accepts, so the nearer ring wins.
            float water = WaterLevel;
            float[] steps = { 1.5f, 2.5f };
            for (int s = 0; s < steps.Length; s++)
            {
                for (int i = 0; i < 8; i++)                                 // 8 directions — 45°
                {
                    // E.g. i = 2 gives 90°, a spot along +z at the ring's distance.
                    float angle = i * (Mathf.PI / 4f);
                    Vector3 spot = new Vector3(home.x + (Mathf.Cos(angle) * steps[s]), home.y, home.z + (Mathf.Sin(angle) * steps[s]));

                    // From above: the ground of that spot.
                    bool hit = Physics.Raycast(new Vector3(spot.x, home.y + 2f + 0.5f, spot.z),
                        Vector3.down, out RaycastHit ground, 4.5f, SolidMask);
                    // The ray starts 2.5 m above the bed height and reaches 4.5 m, so it finds
                    // ground from 2.5 m above to 2 m below the bed.
                    bool dry = false;
                    if (hit)
                    {
                        // Room to stand above the ground: nothing solid at body height.
                        Vector3 floor = ground.point + Vector3.up * 0.5f;
                        Vector3 head = ground.point + Vector3.up * 1.4f;
                        // A capsule of radius 0.4 from 0.5 m to 1.4 m above the hit must be clear,
                        // so dry here means room to stand; the water test is left to RescueSpot
                        // with WaterLevel.
                        dry = !Physics.CheckCapsule(floor, head, 0.4f, SolidMask, QueryTriggerInteraction.Ignore);
                    }
                    // With no hit, 0 goes in as the ground height alongside hit false.
                    if (ResidentLedge.RescueSpot(hit, hit ? ground.point.y : 0f, home.y, water, dry))
                    {
                        free = true;
                        // Lifted 0.1 m so the resident does not start inside the ground collider.
                        return ground.point + Vector3.up * 0.1f;
                    }
                }
            }
            free = false;
            // With no spot accepted, the bed position raised by PlantDelay is returned and free is
            // false.
            return home + Vector3.up * PlantDelay;
        }

        // --- Remark and status for the player ------------------------

        private static bool StatusOn
        {
            // Status writing stays on when the config entry is missing.
            get { return ResidentConfig.Status == null || ResidentConfig.Status.Value; }
        }

        private static float RemarkSeconds
        {
            // RemarkMinutes is multiplied by TableSeconds; without the entry, the gap is 600 s.
            get { return ResidentConfig.RemarkMinutes == null ? 600f : ResidentConfig.RemarkMinutes.Value * TableSeconds; }
        }

        private static float WardTalkGap
        {
            get { return ResidentConfig.WardTalkSeconds == null ? TableSeconds : ResidentConfig.WardTalkSeconds.Value; }
        }

        // Planned note: missing item, locked chest. It does not expire by time;
        // `ClearPlanNotes` removes it.
        private void PlanNote(string code, string detail)
        {
            _note = code;
            _noteDetail = detail ?? "";
            _notePlan = true;
            _noteUntil = float.PositiveInfinity;
        }

        // Event note: it expires a while after it was raised.
        private void EventNote(string code, string detail)
        {
            _note = code;
            _noteDetail = detail ?? "";
            _notePlan = false;
            // There is one note slot, so a later note of either kind overwrites this one before it
            // expires.
            _noteUntil = Time.time + TableSeconds;
        }

        private void ClearPlanNotes()
        {
            // Only plan notes are cleared; an unexpired event note survives.
            if (_notePlan)
            {
                _note = "";
                _noteDetail = "";
                _notePlan = false;
            }
        }

        // Records a remark to be spoken later — see `Renegades.Core.ResidentTalk`.
        private void RaiseRemark(ResidentRemark remark, string item)
        {
            // Raising the same remark again only refreshes its time and item; TryRemark removes
            // the entry once it is spoken.
            _remarkRaised[remark] = Time.time;
            _remarkItem[remark] = item ?? "";
        }

        // The status code of the current job and its item.
        private string JobStatus(out string detail)
        {
            // Priority: off, then a pending call, then a fight target, then the job; detail
            // carries the item that job deals with.
            detail = "";
            if (!On)
                return "off";
            if (_call != null)
                return "guard";
            if (_ai != null && _ai.GetTargetCreature() != null)
                return "fight";
            switch (_job)
            {
                case Job.ToBed: detail = _takeItem; return "tobed";
                case Job.ToFire: detail = _carryItem; return "fire";
                case Job.Feeding: detail = _carryItem; return "feed";
                case Job.Returning: detail = _carryItem; return "back";
                case Job.ToCrop:
                case Job.Planting:
                    // Crop work with a non-empty _noSeeds reports harvest0 with _noSeeds as its
                    // detail.
                    if (_noSeeds.Length > 0)
                    {
                        detail = _noSeeds;
                        return "harvest0";
                    }
                    return "harvest";
                case Job.ToHive: return "hives";
                case Job.Gather: detail = _gatherTarget != null ? _gatherItem : ""; return "gather";
                case Job.ToStation: detail = _carryItem; return "load";
                case Job.ToCollect: return "collect";
                case Job.Watching: return "watch";
                case Job.ToRepair: return "repair";
                case Job.Patrol: return "patrol";
                // Idle and any job not listed report rest.
                default: return "rest";
            }
        }

        // Writes the status to the ZDO when it changes (at most every 2 s); an expired event
        // note is dropped first.
        private void StatusTick(float now)
        {
            if (!StatusOn)
                return;

            // Only event notes are dropped here; plan notes wait for ClearPlanNotes.
            if (!_notePlan && _note.Length > 0 && now > _noteUntil)
            {
                _note = "";
                _noteDetail = "";
            }

            string code = JobStatus(out string detail);
            // When the note wins over the job, its own item goes with it.
            string notice = _note.Length > 0 ? _note : null;
            // ResidentStatus.Pick decides whether the note or the job code is shown.
            string announced = ResidentStatus.Pick(code, notice);
            // When the note wins, the job's detail is replaced by the note's.
            if (announced != code)
                detail = _noteDetail;

            string value = ResidentStatus.Encode(announced, detail);
            if (!_statusGate.Due(value, now, 2f))
                return;
            // Wrote must follow the ZDO write, so the gate compares later values against the one
            // actually stored.
            _statusGate.Wrote(value, now);
            _view.GetZDO().Set("elralix.Renegades.residentStatus", value);
        }

        // When the other residents of my own wards last spoke
        // (`Renegades.Core.ResidentTalk.WardQuiet`).
        private List<double> WardSpoke()
        {
            // An empty list is returned when the ZDO manager or this view is unavailable.
            List<double> spoke = new List<double>();
            if (ZDOMan.instance == null || _view == null || !_view.IsValid())
                return spoke;

            ResidentBed own = ResidentBed.Find(_bed);
            // Ward membership is judged at the bed, or at the resident's position when the bed is
            // not loaded.
            Vector3 home = own != null ? own.transform.position : transform.position;
            List<PrivateArea> mine = new List<PrivateArea>();
            foreach (PrivateArea area in ResidentWards.Areas())
            {
                if (area != null && ResidentWards.Inside(area, home))
                    mine.Add(area);
            }
            if (mine.Count == 0)
                return spoke;                          // out in the wild — no ward

            ZDOID mineId = _view.GetZDO().m_uid;
            // Every other known resident ZDO is examined, loaded or not, placed at its bed when
            // that is loaded, else at its ZDO position.
            foreach (ZDOID id in s_residentZdos)
            {
                if (id == mineId)
                    continue;
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                    continue;
                long last = zdo.GetLong("elralix.Renegades.residentSpoke", 0L);
                // Zero means the resident has never spoken.
                if (last <= 0L)
                    continue;
                ResidentBed bed = ResidentBed.Find(zdo.GetString("elralix.Renegades.resident", ""));
                Vector3 point = bed != null ? bed.transform.position : zdo.GetPosition();
                foreach (PrivateArea area in mine)
                {
                    if (ResidentWards.Inside(area, point))
                    {
                        // A resident inside several of these wards is counted once.
                        spoke.Add(last);
                        break;
                    }
                }
            }
            return spoke;
        }

        // Whether my own ward has been quiet long enough for me to speak.
        private bool WardQuiet()
        {
            // ResidentTalk.WardQuiet weighs the current world time against these times with
            // WardTalkGap.
            return ResidentTalk.WardQuiet(WorldNow, WardSpoke(), WardTalkGap);
        }

        // Records when this resident spoke, for the other residents of the ward.
        private void Spoke()
        {
            // Only the owner writes; the world time is rounded up to whole seconds.
            if (_view != null && _view.IsValid() && _view.IsOwner())
                _view.GetZDO().Set("elralix.Renegades.residentSpoke", (long)Math.Ceiling(WorldNow));
        }

        // Speaks one due remark if the ward is quiet; false when nothing was said.
        private bool TryRemark(float now)
        {
            // ResidentTalk.Due picks a remark from the raised and said times, with RemarkSeconds
            // between repeats.
            ResidentRemark remark = ResidentTalk.Due(_remarkRaised, _remarkSaid, now, RemarkSeconds);
            // The ward check comes second, so WardSpoke's ZDO scan runs only when a remark is due.
            if (remark == ResidentRemark.None || !WardQuiet())
                return false;
            _remarkSaid[remark] = now;
            _remarkRaised.Remove(remark); // used - it waits for the next complaint
            string item;
            // A missing entry leaves item null; it goes to ResidentStatus.Item together with
            // ItemName for the item's display name.
            _remarkItem.TryGetValue(remark, out item);
            Say(ResidentTalk.Text(remark, ResidentStatus.Item(item, ItemName)));
            Spoke();
            return true;
        }

        // The item's localized name from its prefab's `ItemDrop`. Empty when the prefab is
        // unknown to the ObjectDB.
        internal static string ItemName(string prefab)
        {
            // Without an ObjectDB or a prefab name there is no item; the UnityEngine.Object cast
            // also treats destroyed objects as null.
            GameObject item = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = (UnityEngine.Object)item != (UnityEngine.Object)null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null || Localization.instance == null)
                return "";
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
        }

        // Plan() with timing in debug mode: the stats go to the log once enough runs are gathered.
        private void TimedPlan()
        {
            if (!Dbg)
            {
                Plan();
                return;
            }
            // The finally block records the time even when Plan throws; the exception still
            // propagates.
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                Plan();
            }
            finally
            {
                watch.Stop();
                ResidentPlanStats stats = ResidentScans.Stats;
                stats.Add(watch.Elapsed.TotalMilliseconds);
                // The stats object is shared through ResidentScans, so runs from all residents add
                // up before being logged and reset.
                if (stats.Ready)
                {
                    Plugin.Log.LogInfo("Отступники: житель [диаг] " + stats.Text() + " (ScanCacheSeconds " + ResidentScans.CacheSeconds.ToString("0.#") + ")");
                    stats.Reset();
                }
            }
        }

        // --- Shared stock of the own wards -------------------------------------

        private static bool SharedStock
        {
            get { return ResidentConfig.SharedStock == null || ResidentConfig.SharedStock.Value; }
        }

        private bool StockShared
        {
            // Sharing applies only when more than one bed was collected; with just the own bed,
            // stock stays private.
            get { return SharedStock && _stockBeds.Count > 1; }
        }

        // The own bed first, then the beds of other residents in wards shared with it.
        private void CollectStockBeds(ResidentBed own)
        {
            // The list is rebuilt on each call; without an own bed or container it stays empty, so
            // InStock returns 0.
            _stockBeds.Clear();
            if (own == null || own.Container == null)
                return;

            _stockBeds.Add(own);
            if (!SharedStock)
                return;

            Vector3 home = own.transform.position;
            List<StockWard> wards = new List<StockWard>();
            foreach (PrivateArea area in ResidentWards.Areas())
            {
                // Only wards that contain the own bed and permit _creator are used, which is why
                // PermitsOwner is always set true.
                if (area == null || !ResidentWards.Inside(area, home) || !ResidentWards.Permits(area, _creator))
                    continue;
                Vector3 at = area.transform.position;
                wards.Add(new StockWard { X = at.x, Z = at.z, Radius = area.m_radius, PermitsOwner = true });
            }
            if (wards.Count == 0)
                return;

            foreach (ResidentBed bed in ResidentBed.All)
            {
                // Skips the own bed, invalid or containerless beds, beds without an id and any bed
                // carrying this resident's id.
                if (bed == null || bed == own || bed.View == null || !bed.View.IsValid() || bed.Container == null || bed.Id.Length == 0 || bed.Id == _bed)
                    continue;
                Vector3 point = bed.transform.position;
                // ResidentStock.WardsShared decides from the collected wards whether this bed
                // shares one with home.
                if (ResidentStock.WardsShared(wards, home.x, home.z, point.x, point.z))
                    _stockBeds.Add(bed);
            }
        }

        private void CollectStockBeds()
        {
            CollectStockBeds(ResidentBed.Find(_bed));
        }

        // Counted across the stock beds.
        private int InStock(string prefab)
        {
            // Summed over every stock bed; e.g. 3 in the own bed and 5 in a shared one gives 8.
            int total = 0;
            foreach (ResidentBed bed in _stockBeds)
            {
                Inventory inventory = bed != null && bed.Container != null ? bed.Container.GetInventory() : null;
                total += InBed(inventory, prefab);
            }
            return total;
        }

        // How much more of one item fits into a container: free stack space plus empty slots.
        private static int RoomFor(Inventory inventory, string prefab)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = (UnityEngine.Object)item != (UnityEngine.Object)null ? item.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null)
                return 0;
            // The stack size is clamped to at least 1. E.g. a stack of 50, 20 free in partial
            // stacks and 2 empty slots give 20 + 2 × 50 = 120.
            int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            // The world level is passed as the quality for the free-stack search.
            int quality = Game.m_worldLevel;
            return inventory.FindFreeStackSpace(drop.m_itemData.m_shared.m_name, quality) + (inventory.GetEmptySlots() * stack);
        }

        private bool BedBusy(ResidentBed bed, float now)
        {
            // An unusable bed counts as busy, so it is never offered as free.
            if (bed == null || bed.View == null || !bed.View.IsValid())
                return true;
            // A container the game marks as in use counts as busy.
            if (bed.View.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
                return true;
            float until;
            return _bedBusy.TryGetValue(bed.Id, out until) && until > now;
        }

        // The bed is skipped for `TalkCull` seconds — see `Renegades.Core.ResidentStock`.
        private void MarkBusy(ResidentBed bed, string why)
        {
            if (bed == null || bed.Id.Length == 0)
                return;
            float time = Time.time;
            float until;
            // Each mark pushes the skip to TalkCull seconds from now.
            bool had = _bedBusy.TryGetValue(bed.Id, out until) && until > time;
            _bedBusy[bed.Id] = time + TalkCull;
            // Logged only when the skip starts.
            if (had)
                return;
            Diag("запас: лежанка " + bed.Id + (bed.Id == _bed ? " (своя)" : "") + " пропускается " + TalkCull.ToString("0") + " с — " + why);
        }

        /// <summary>
        /// Snapshots each stock bed for ResidentStock; Room is measured only for puts and left 0
        /// for takes. It relies on _stockBeds already being collected.
        /// </summary>
        private List<StockBed> StockInfos(string prefab, bool put)
        {
            float now = Time.time;
            List<StockBed> infos = new List<StockBed>();
            foreach (ResidentBed bed in _stockBeds)
            {
                if (bed == null || bed.Container == null)
                    continue;
                Inventory inventory = bed.Container.GetInventory();
                Vector3 at = bed.transform.position;
                infos.Add(new StockBed { Id = bed.Id, X = at.x, Z = at.z, Own = bed.Id == _bed, Have = InBed(inventory, prefab), Room = put ? RoomFor(inventory, prefab) : 0, Busy = BedBusy(bed, now) });
            }
            return infos;
        }

        // Which bed to take `_takeItem` from — `Renegades.Core.ResidentStock.NextTake`.
        private string NextTakeBed()
        {
            // Stock beds are collected again before each choice, so beds loaded or removed since
            // the last choice are taken into account.
            CollectStockBeds();
            // null means no shared choice; ChooseLegBed then leaves the leg on the own bed.
            if (!SharedStock || _takeItem.Length == 0)
                return null;
            Vector3 at = transform.position;
            return ResidentStock.NextTake(StockInfos(_takeItem, false), at.x, at.z);
        }

        // Which bed to put `_carryItem` into — `Renegades.Core.ResidentStock.NextPut`.
        private string NextPutBed()
        {
            CollectStockBeds();
            if (!SharedStock || _carry <= 0 || _carryItem.Length == 0)
                return null;
            Vector3 at = transform.position;
            return ResidentStock.NextPut(StockInfos(_carryItem, true), at.x, at.z);
        }

        // The other bed this leg goes to — `""` for the own bed and for every job that is not
        // ToBed/Returning.
        private void ChooseLegBed(Job job)
        {
            // Nothing is returned; the choice is stored in _legBed for the leg.
            string target = job == Job.ToBed ? NextTakeBed()
                : (job == Job.Returning ? NextPutBed() : null);
            // No choice, or a choice of the own bed, leaves _legBed empty, so empty always means
            // the own bed.
            _legBed = target != null && target != _bed ? target : "";
            if (_legBed.Length > 0)
                Diag("запас: " + (job == Job.ToBed ? "взять " + _takeItem + " из" : "положить " + _carryItem + " в") + " лежанку оберега " + _legBed);
        }
    }
}
