/*
 * Runs the guard, patrol and hand logic of a resident, plus a few kitchen helpers. GuardTick runs
 * about once a second. It either keeps a running call through KeepCall, or scores nearby foes with
 * ResidentGuard.Pick and sets the chosen one as the AI target. While a call lasts, ApplyLeash
 * shortens the AI's chase distance and widens its alert range; EndCall and RestoreLeash put them
 * back. Patrol picks random ward points, finds floors under them by raycast and snaps them to the
 * navmesh. UpdateHands asks ResidentHands for one action per update, and back items are mirrored
 * to VisEquipment and the ZDO.
 */
using HarmonyLib;
using Renegades.Core;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        // === Охрана ===

        private void GuardTick(float now)
        {
            // _nextGuard is pushed forward before any other check, so even a tick that stops early
            // waits a full second before the next one.
            if (now < _nextGuard) return;
            _nextGuard = now + 1f;
            LookGuard();
            // EndCall does nothing when no call or leash is active, so calling it on every
            // disabled tick costs nothing.
            if (!On || !GuardOn || s_setTarget == null) { EndCall("охрана выключена"); return; }
            ResidentBed bed = ResidentBed.Find(_bed);
            if (bed == null) { EndCall("лежанка не загружена"); return; }
            Vector3 home = bed.transform.position;
            float work = ResidentConfig.WorkRadius.Value;
            // The AI's current target goes to KeepCall, so a target the AI picked on its own is
            // checked against the leash there.
            Character current = _ai.GetTargetCreature();
            List<PatrolWard> wards = PermittingWards(home, work);
            // While a call or leash is active only KeepCall runs; a new foe is never picked until
            // the call has ended.
            if (_call != null || _leashed) { KeepCall(now, home, work, current, wards); return; }
            // The AI already chases something of its own, and the guard does not override it.
            if (current != null) return;
            // New calls start only when the bed itself stands inside a ward.
            if (!InWard(home)) return;
            List<Character> foes = FoesNear(home, work);
            if (foes.Count == 0) return;
            KitchenStep step = CurrentStep();
            bool attacked = false;
            // Any foe that targets this resident starts a call whatever the kitchen step is.
            // Otherwise MayCall decides from the cooking order and step whether work may be left.
            foreach (Character foe in foes)
            {
                BaseAI foeAi = foe.GetBaseAI();
                if (foeAi != null && foeAi.GetTargetCreature() == _character) { attacked = true; break; }
            }
            if (!attacked && !ResidentGuard.MayCall(ResidentKitchen.Order(_cooking), step)) return;
            List<GuardHit> hits = ResidentGuardHits.Recent(now);
            // Hit records hold only X and Z, so zero is passed as the height when testing the
            // ward.
            foreach (GuardHit hit in hits) hit.InWard = InWard(new Vector3(hit.X, 0f, hit.Z));
            var seen = new List<GuardFoe>();
            // Id is the index into foes, so pick.Id later maps straight back to foes[pick.Id];
            // seen and foes must keep the same order.
            for (int i = 0; i < foes.Count; i++)
            {
                Character foe = foes[i];
                Vector3 pos = foe.transform.position;
                ZDOID id = foe.GetZDOID();
                BaseAI foeAi = foe.GetBaseAI();
                Character victim = foeAi != null ? foeAi.GetTargetCreature() : null;
                MonsterAI monster = foeAi as MonsterAI;
                StaticTarget piece = monster != null ? monster.GetStaticTarget() : null;
                float ignoredUntil;
                // AttacksFriend needs a victim other than the foe itself, a player or tamed
                // creature, inside a ward and within the work radius of the bed. Ignored marks
                // foes dropped as unreachable whose ignore time has not yet passed.
                seen.Add(new GuardFoe
                {
                    Id = i,
                    X = pos.x,
                    Z = pos.z,
                    InWard = InWard(pos),
                    AttacksFriend = victim != null && victim != foe && (victim.IsPlayer() || victim.IsTamed())
                        && InWard(victim.transform.position) && Utils.DistanceXZ(victim.transform.position, home) <= work,
                    TargetsWardPiece = piece != null && InWard(piece.transform.position),
                    Ignored = _ignore.TryGetValue(id, out ignoredUntil) && now < ignoredUntil,
                    Key = KeyOf(id),
                    Animal = AnimalOf(foe),
                    Aggressive = Aggressive(foe),
                    BeyondWard = ResidentGuard.BeyondWards(pos.x, pos.z, wards)
                });
            }
            Vector3 me = transform.position;
            GuardPick pick = ResidentGuard.Pick(seen, hits, now, me.x, me.z, home.x, home.z, work, ResidentConfig.GuardRange.Value, GuardAnimalsOn, BeyondWard);
            // Pick returns null when no foe qualifies, and the tick ends without a call.
            if (pick == null) return;
            Character target = foes[pick.Id];
            // The leash is set before the target, so the AI's chase distance is already limited
            // when the chase begins.
            ApplyLeash(home, work, wards);
            s_setTarget(_ai, target);
            _ai.Alert();
            // If the AI did not take the target, the leash is undone and _call stays null, so a
            // later tick can try again.
            if (_ai.GetTargetCreature() != target) { RestoreLeash(); return; }
            _call = target;
            float dist = Vector3.Distance(me, target.transform.position);
            // The chase tracker starts with the opening distance; GiveUp compares later distances
            // against it.
            _chase.Start(now, dist);
            // Repair and patrol are dropped to Idle and the next work check is put off by
            // CheckSeconds; other jobs keep running during the call.
            if (_job == Job.ToRepair || _job == Job.Patrol)
            {
                SetJob(Job.Idle);
                _nextWork = now + CheckSeconds();
            }
            Diag("охрана: вызов к " + target.m_name + " (" + ReasonText(pick.Reason) + "), до цели " + dist.ToString("0.0")
                + " м, от лежанки " + Utils.DistanceXZ(target.transform.position, home).ToString("0.0")
                + " м, за оберегом " + seen[pick.Id].BeyondWard.ToString("0.0")
                + " м, поводок " + _ai.m_maxChaseDistance.ToString("0") + " м, задача была " + step.ToString());
        }

        /// <summary>
        /// Gives the log text for a pick reason; any reason other than Piece or Friend reads as a
        /// foe in the ward nearby.
        /// </summary>
        private static string ReasonText(GuardReason reason)
        {
            switch (reason)
            {
                case GuardReason.Piece: return "бьёт постройку оберега";
                case GuardReason.Friend: return "нападает на игрока или питомца в обереге";
                default: return "в обереге рядом";
            }
        }

        /// <summary>
        /// Two limits are checked in order: horizontal distance from the bed above the work radius,
        /// then distance past the ward edges above BeyondWard. The second applies only when there
        /// are wards. For example, with work 30 a target 34 m from the bed fails the first check.
        /// </summary>
        private bool OutOfLeash(Character target, Vector3 home, float work, List<PatrolWard> wards, out string why)
        {
            Vector3 pos = target.transform.position;
            float fromHome = Utils.DistanceXZ(pos, home);
            if (fromHome > work)
            {
                why = "цель вне области работы (" + fromHome.ToString("0.0") + " м от лежанки)";
                return true;
            }
            float beyond = ResidentGuard.BeyondWards(pos.x, pos.z, wards);
            if (wards.Count > 0 && beyond > BeyondWard)
            {
                why = "цель за оберегом (" + beyond.ToString("0.0") + " м от его края, предел " + BeyondWard.ToString("0") + " м)";
                return true;
            }
            why = "";
            return false;
        }

        /// <summary>
        /// target is the AI's current creature, which may differ from _call.
        /// </summary>
        private void KeepCall(float now, Vector3 home, float work, Character target, List<PatrolWard> wards)
        {
            // A null target also ends a leash-only state, since EndCall acts whenever _leashed is
            // set.
            if (target == null || target.IsDead())
            {
                EndCall(target == null ? "цели нет (убита или потеряна)" : "цель убита");
                return;
            }
            // The AI switched targets. The call goes on only if the new target is hostile and
            // inside the leash, and the chase tracker restarts for it.
            if (target != _call)
            {
                string ignored;
                if (!Hostile(_character, target) || OutOfLeash(target, home, work, wards, out ignored))
                {
                    EndCall("ИИ сменил цель на " + target.m_name);
                    return;
                }
                _call = target;
                _chase.Start(now, Vector3.Distance(transform.position, target.transform.position));
                Diag("охрана: ИИ сменил цель на " + target.m_name + ", вызов продолжается");
            }
            string why;
            if (OutOfLeash(target, home, work, wards, out why)) { Drop(target, why); return; }
            float dist = Vector3.Distance(transform.position, target.transform.position);
            // When GiveUp fires, the target goes into _ignore for TableSeconds, so Pick marks it
            // Ignored until then.
            if (_chase.GiveUp(now, dist, WeaponReach(work)))
            {
                _ignore[target.GetZDOID()] = now + TableSeconds;
                Drop(target, "не подойти к цели за " + TalkCull.ToString() + " с (до неё " + dist.ToString("0.0") + " м)");
                return;
            }
            // The leash is worked out again each tick from the current wards list.
            ApplyLeash(home, work, wards);
        }

        /// <summary>
        /// The AI target, static target and alert flag are cleared only if the AI still holds this
        /// target, so a creature it has since switched to is left alone.
        /// </summary>
        private void Drop(Character target, string why)
        {
            if (_ai.GetTargetCreature() == target)
            {
                AiTarget(_ai) = null;
                AiStatic(_ai) = null;
                s_setAlerted?.Invoke(_ai, false);
            }
            EndCall(why);
        }

        private void EndCall(string why)
        {
            // Repeated calls are harmless: nothing happens unless a call or leash is active.
            if (_call == null && !_leashed) return;
            Diag("охрана: вызов окончен — " + why);
            _call = null;
            RestoreLeash();
            // Expired ignore entries are pruned only here, when a call ends; until then they stay
            // but fail the time test in GuardTick.
            PruneIgnore(Time.time);
        }

        private void PruneIgnore(float now)
        {
            // Expired keys are gathered first and removed after, because removing from a
            // Dictionary while enumerating it throws.
            if (_ignore.Count == 0) return;
            var expired = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, float> entry in _ignore)
                if (entry.Value <= now) expired.Add(entry.Key);
            foreach (ZDOID id in expired) _ignore.Remove(id);
        }

        private void ApplyLeash(Vector3 home, float work, List<PatrolWard> wards)
        {
            // The AI's own alert range is saved only on the first ApplyLeash of a call, so later
            // calls during the same call cannot overwrite it with a raised value.
            if (!_leashed)
            {
                _leashed = true;
                _baseAlert = _ai.m_alertRange;
            }
            float leash = ResidentGuard.Leash(wards, home.x, home.z, BeyondWard, work);
            _ai.m_maxChaseDistance = leash;
            float alert = ResidentGuard.AlertRange(_baseAlert, leash);
            // The alert range is only ever raised here, never lowered.
            if (_ai.m_alertRange < alert) _ai.m_alertRange = alert;
            // _setAlert remembers the value set here, so RestoreLeash can tell whether other code
            // has changed the range since.
            _setAlert = _ai.m_alertRange;
        }

        private void RestoreLeash()
        {
            if (!_leashed || _ai == null) return;
            _leashed = false;
            // The chase distance goes back to ChaseLimit, not to a saved value.
            _ai.m_maxChaseDistance = ChaseLimit;
            // The alert range is put back only if it still equals the value set here; a value
            // changed elsewhere is kept.
            if (Mathf.Approximately(_ai.m_alertRange, _setAlert)) _ai.m_alertRange = _baseAlert;
        }

        // === Обход ===

        private static float Ground(Vector3 p)
        {
            // Without a ZoneSystem the point's own height stands in for the ground.
            if (ZoneSystem.instance == null) return p.y;
            return ZoneSystem.instance.GetGroundHeight(p);
        }

        private static bool AboveWater(Vector3 p)
        {
            // With no ZoneSystem every point counts as above water.
            return ZoneSystem.instance == null || p.y >= ZoneSystem.instance.m_waterLevel;
        }

        private static int FloorMask
        {
            get
            {
                // Zero means the mask has not been built yet. s_terrainLayer is set at the same
                // moment, so FloorMask must be read before s_terrainLayer is used; FloorLevels
                // reads it in the raycast before its loop.
                if (s_floorMask == 0)
                {
                    s_floorMask = LayerMask.GetMask(new string[] { "Default", "static_solid", "piece", "terrain" });
                    s_terrainLayer = LayerMask.NameToLayer("terrain");
                }
                return s_floorMask;
            }
        }

        /// <summary>
        /// Returns the shared _floorYs list, which the next call overwrites; callers must finish
        /// with it before calling again.
        /// </summary>
        private List<float> FloorLevels(float x, float z, float bedY, bool raised)
        {
            _floorYs.Clear();
            // The ray starts 10 m above the bed height (8 + 2).
            float top = bedY + 8f + 2f;
            // Hits go into the static s_floorHits buffer, so any hits beyond its capacity are
            // lost. RaycastNonAlloc returns them in no guaranteed order.
            int count = Physics.RaycastNonAlloc(new Vector3(x, top, z), Vector3.down, s_floorHits, TalkCull, FloorMask, QueryTriggerInteraction.Ignore);
            var levels = new List<float>();
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = s_floorHits[i];
                // Surfaces whose normal.y is below RollMargin are skipped.
                if (hit.collider == null || hit.normal.y < RollMargin) continue;
                bool terrain = hit.collider.gameObject.layer == s_terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null;
                // Terrain is known by its layer or a Heightmap parent. Any other hit counts only
                // if it belongs to a Piece.
                if (!terrain && hit.collider.GetComponentInParent<Piece>() == null) continue;
                if (ResidentPatrol.FloorOk(hit.point.y, terrain, bedY, raised)) levels.Add(hit.point.y);
            }
            // For a bed at ground level the ground height is always added, even when the raycast
            // missed the terrain. A raised bed uses building floors only.
            if (!raised) levels.Add(Ground(new Vector3(x, bedY, z)));
            _floorYs.AddRange(ResidentPatrol.Distinct(levels));
            return _floorYs;
        }

        /// <summary>
        /// The search starts 0.1 m above the level within 1 m. A result more than 1 m off in height
        /// is rejected, so a snap onto another floor is not taken. Without Pathfinding the raw
        /// point is accepted.
        /// </summary>
        private bool SnapFloor(float x, float y, float z, out Vector3 point)
        {
            point = new Vector3(x, y, z);
            if (Pathfinding.instance == null) return true;
            Vector3 valid;
            if (!Pathfinding.instance.FindValidPoint(out valid, new Vector3(x, y + 0.1f, z), 1f, _ai.m_pathAgentType)
                || Mathf.Abs(valid.y - y) > 1f) return false;
            point = valid;
            return true;
        }

        private List<Vector3> FloorPoints(float x, float z, float bedY, bool raised)
        {
            _floorPoints.Clear();
            foreach (float level in FloorLevels(x, z, bedY, raised))
            {
                Vector3 point;
                if (SnapFloor(x, level, z, out point)) _floorPoints.Add(point);
            }
            // Fisher–Yates shuffle, so floor levels are tried in random order rather than in
            // raycast order.
            for (int i = _floorPoints.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                Vector3 swap = _floorPoints[i];
                _floorPoints[i] = _floorPoints[j];
                _floorPoints[j] = swap;
            }
            return _floorPoints;
        }

        /// <summary>
        /// Returns true when a patrol is already running or has just started. On failure it adds
        /// the reason to why, in debug mode only.
        /// </summary>
        private bool PlanPatrol(Vector3 home, StringBuilder why)
        {
            LookGuard();
            if (!PatrolOn || s_havePath == null) return false;
            float now = Time.time;
            if (_job == Job.Patrol && now < _patrolUntil) return true;
            float work = ResidentConfig.WorkRadius.Value;
            List<PatrolWard> wards = PermittingWards(home, work);
            bool raised = ResidentPatrol.Raised(home.y, Ground(home));
            int checks = 0;
            int floors = 0;
            // Up to 3 sampled positions and at most 4 path checks. Points under water or outside a
            // ward do not use up a check.
            for (int tries = 0; tries < 3 && checks < 4; tries++)
            {
                float px, pz;
                if (!ResidentPatrol.Point(wards, home.x, home.z, work, _rng.NextDouble, out px, out pz)) break;
                foreach (Vector3 point in FloorPoints(px, pz, home.y, raised))
                {
                    floors++;
                    if (!AboveWater(point) || !InWard(point)) continue;
                    // The post-increment lets four path checks run. The fifth candidate breaks the
                    // inner loop, and then the outer loop condition ends the search.
                    if (checks++ >= 4) break;
                    // Only a point the AI can path to becomes the patrol center.
                    if (!s_havePath(_ai, point)) continue;
                    _patrolCenter = point;
                    _patrolBedY = home.y;
                    _patrolRaised = raised;
                    _point = point;
                    _nextHop = 0f;
                    StartLeg(Job.Patrol);
                    _patrolUntil = now + ResidentConfig.PatrolSeconds.Value;
                    // The leg deadline runs 5 s past the end of the patrol.
                    _legUntil = _patrolUntil + 5f;
                    Diag("обход: к точке " + point.ToString("F0") + ", " + Utils.DistanceXZ(point, home).ToString("0") + " м от лежанки, "
                        + (point.y - home.y).ToString("+0.0;-0.0") + " м по высоте"
                        + (raised ? " (лежанка над землёй: только полы построек)" : "") + ", оберегов " + wards.Count.ToString());
                    return true;
                }
            }
            if (Dbg)
                why.Append("; обход: точки нет (оберегов ").Append(wards.Count).Append(", полов ").Append(floors)
                    .Append(", проверок пути ").Append(checks).Append(raised ? ", лежанка над землёй" : "").Append(')');
            return false;
        }

        /// <summary>
        /// At _patrolUntil the patrol ends and a work check runs at once. Otherwise it waits for
        /// arrival, or for the passage to give up, then waits a random 5–10 s before picking a hop.
        /// </summary>
        private void StepPatrol(float now)
        {
            if (now >= _patrolUntil)
            {
                SetJob(Job.Idle);
                _nextWork = now;
                return;
            }
            if (!Near(transform.position, _point) && _passage.Mode != PassageMode.GaveUp) return;
            // A _nextHop of zero means no wait is scheduled, so the first arrival schedules one.
            if (_nextHop <= 0f)
            {
                _nextHop = now + 5f + (float)_rng.NextDouble() * 5f;
                return;
            }
            if (now < _nextHop) return;
            // Taking the square root of a uniform value spreads hops evenly over the disk's area.
            // With WanderRadius 6 and a draw of 0.25 the radius is 3.
            float radius = ResidentConfig.WanderRadius.Value * (float)Math.Sqrt(_rng.NextDouble());
            float angle = (float)(_rng.NextDouble() * 2d * Math.PI);
            float x = _patrolCenter.x + radius * Mathf.Cos(angle);
            float z = _patrolCenter.z + radius * Mathf.Sin(angle);
            // The center is the fallback, so a hop that fails to resolve sends the resident back
            // to the center.
            _point = _patrolCenter;
            float level;
            Vector3 hop;
            if (ResidentPatrol.HopLevel(FloorLevels(x, z, _patrolBedY, _patrolRaised), _patrolCenter.y, out level)
                && SnapFloor(x, level, z, out hop) && AboveWater(hop))
                _point = hop;
            // The reset makes the next arrival schedule a fresh wait.
            _nextHop = 0f;
        }

        // === Руки ===

        internal bool ManagesHands
        {
            // True while this code owns a tool in hand or weapons on the back.
            get { return _tool != null || _backRight != null || _backLeft != null; }
        }

        private bool HoldsTool
        {
            // Compares against the exact tool instance, so a weapon the game equipped in its place
            // does not count.
            get { return _tool != null && _humanoid != null && HandRight(_humanoid) == _tool; }
        }

        private static bool Gear(ItemDrop.ItemData item)
        {
            return item != null && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
        }

        private bool HoldsGear()
        {
            ItemDrop.ItemData right = HandRight(_humanoid);
            // Parsed as (right is gear and not the tool) or (left is gear).
            return right != _tool && Gear(right) || Gear(HandLeft(_humanoid));
        }

        /// <summary>
        /// Zero stands for no item in WriteBack and ResetHands.
        /// </summary>
        private static int Hash(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return 0;
            return item.m_dropPrefab.name.GetStableHashCode();
        }

        private static string Name(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return "—";
            return item.m_dropPrefab.name;
        }

        /// <summary>
        /// Components are looked up lazily and again on each call while _humanoid is still null.
        /// </summary>
        private bool HandsReady()
        {
            if (_humanoid == null)
            {
                _humanoid = GetComponent<Humanoid>();
                _vis = GetComponent<VisEquipment>();
            }
            return _humanoid != null && _vis != null && _humanoid.GetInventory() != null;
        }

        /// <summary>
        /// The tool name is read from the setting and the prefab is cached by name; a destroyed
        /// cached prefab fails the Unity null test and is looked up again. Only right-hand types
        /// are accepted. ToolWarned limits the warning to one per name, and an empty name returns
        /// null with no warning.
        /// </summary>
        private static GameObject ToolPrefab(string setting, string what)
        {
            string name = ResidentHands.ToolName(setting);
            if (name.Length == 0 || ObjectDB.instance == null) return null;
            GameObject cached;
            if (s_tools.TryGetValue(name, out cached) && cached != null) return cached;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.ItemType type = drop != null ? drop.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
            bool fits = type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.Tool;
            if (!fits)
            {
                if (ToolWarned.Add(name))
                    Plugin.Log.LogWarning("Отступники: житель — инструмента " + what + " «" + name + "» нет в ObjectDB (или он не для правой руки): работа руками.");
                return null;
            }
            s_tools[name] = prefab;
            return prefab;
        }

        /// <summary>
        /// The reflective lookup is tried once. When the method is missing the delegate stays null
        /// and tools are never taken.
        /// </summary>
        private static Action<Humanoid> SetupEquipment()
        {
            if (!s_setupLooked)
            {
                s_setupLooked = true;
                MethodInfo method = AccessTools.Method(typeof(Humanoid), "SetupEquipment", Type.EmptyTypes);
                if (method != null)
                    s_setupEquipment = AccessTools.MethodDelegate<Action<Humanoid>>(method);
                else
                    Plugin.Log.LogWarning("Отступники: Humanoid.SetupEquipment нет в игре — житель собирает урожай без инструмента.");
            }
            return s_setupEquipment;
        }

        private void UpdateHands(float now)
        {
            // Reconcile runs first, so the decision below sees any change the game made to the
            // hands.
            if (!HandsReady()) return;
            Reconcile();
            bool alarm = _ai.IsAlerted() || _ai.GetTargetCreature() != null || _ai.GetStaticTarget() != null || _character.InAttack();
            // Observe runs on every update, even during an attack, before the attack check
            // returns.
            bool armed = _hands.Observe(now, alarm);
            if (_character.InAttack()) return;
            bool harvest = _job == Job.ToCrop || _job == Job.Planting;
            bool repair = _job == Job.ToRepair;
            string setting = harvest ? ResidentConfig.HarvestTool.Value : repair ? ResidentConfig.RepairTool.Value : null;
            // A prefab is sought only when the task needs a tool and SetupEquipment can be
            // invoked.
            GameObject prefab = setting != null && SetupEquipment() != null ? ToolPrefab(setting, harvest ? "урожая" : "починки") : null;
            // Swapping tools takes two updates: this one puts the old tool away, and a later one
            // takes the new tool through TakeTool.
            if (HoldsTool && prefab != null && _tool.m_dropPrefab != prefab)
            {
                PutToolAway("другой инструмент для задачи " + _job.ToString());
                return;
            }
            HandsAction action = ResidentHands.Next(
                ResidentHands.Goal(armed, ResidentConfig.SheatheWeapons.Value, harvest || repair, prefab != null),
                HoldsTool, HoldsGear(), _backRight != null || _backLeft != null);
            switch (action)
            {
                case HandsAction.Sheathe: Sheathe(); return;
                case HandsAction.Draw: Draw(alarm); return;
                case HandsAction.TakeTool: TakeTool(prefab); return;
                case HandsAction.PutToolAway: PutToolAway(alarm ? "тревога" : "поход окончен"); return;
                default: return;
            }
        }

        /// <summary>
        /// Catches changes made by the game. A tool no longer in the right hand is released, and a
        /// back item that is now equipped or gone from the inventory is forgotten; visuals are then
        /// refreshed.
        /// </summary>
        private void Reconcile()
        {
            if (_tool != null && HandRight(_humanoid) != _tool)
            {
                _tool.m_equipped = false;
                _tool = null;
                Diag("инструмент вынут из рук игрой (взято оружие)");
            }
            Inventory inventory = _humanoid.GetInventory();
            bool changed = false;
            if (_backRight != null && (_humanoid.IsItemEquiped(_backRight) || !inventory.ContainsItem(_backRight)))
            {
                _backRight = null;
                changed = true;
            }
            if (_backLeft != null && (_humanoid.IsItemEquiped(_backLeft) || !inventory.ContainsItem(_backLeft)))
            {
                _backLeft = null;
                changed = true;
            }
            if (changed)
            {
                WriteBack();
                Diag("оружие взято из-за спины игрой; за спиной: " + Name(_backRight) + " / " + Name(_backLeft));
            }
        }

        /// <summary>
        /// The tool stays in hand; only weapons and shields move to the back. A hand without gear
        /// leaves its back slot as it was.
        /// </summary>
        private void Sheathe()
        {
            ItemDrop.ItemData right = HandRight(_humanoid);
            ItemDrop.ItemData left = HandLeft(_humanoid);
            if (right != null && right != _tool && Gear(right))
            {
                _humanoid.UnequipItem(right, false);
                _backRight = right;
            }
            if (left != null && Gear(left))
            {
                _humanoid.UnequipItem(left, false);
                _backLeft = left;
            }
            WriteBack();
            Trigger("equip_hip");
            Diag("оружие за спину: " + Name(_backRight) + " / " + Name(_backLeft));
        }

        /// <summary>
        /// Both back slots are cleared first, so a back item that cannot be equipped is simply
        /// dropped from the back. The right item is equipped only when not already armed. A shield
        /// goes left only with an empty or one-handed right hand, and any other left item only with
        /// an empty right hand.
        /// </summary>
        private void Draw(bool alarm)
        {
            ItemDrop.ItemData backRight = _backRight;
            ItemDrop.ItemData backLeft = _backLeft;
            _backRight = null;
            _backLeft = null;
            ItemDrop.ItemData right = HandRight(_humanoid);
            ItemDrop.ItemData left = HandLeft(_humanoid);
            bool armed = Gear(right) || left != null && left.IsWeapon();
            if (backRight != null && !armed) _humanoid.EquipItem(backRight, false);
            if (backLeft != null && HandLeft(_humanoid) == null)
            {
                ItemDrop.ItemData nowRight = HandRight(_humanoid);
                bool fits = backLeft.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    ? nowRight == null || nowRight.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    : nowRight == null;
                if (fits) _humanoid.EquipItem(backLeft, false);
            }
            WriteBack();
            Trigger("equip_hip");
            Diag("оружие в руки (" + (alarm ? "тревога" : "SheatheWeapons выключен") + "): "
                + Name(HandRight(_humanoid)) + " / " + Name(HandLeft(_humanoid)));
        }

        /// <summary>
        /// Works only when both hands are empty. The tool is a clone at quality 1 with full
        /// durability, placed straight into the right-hand slot rather than the inventory;
        /// SetupEquipment then refreshes the equipment.
        /// </summary>
        private void TakeTool(GameObject prefab)
        {
            Action<Humanoid> setup = SetupEquipment();
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (setup == null || drop == null || HandRight(_humanoid) != null || HandLeft(_humanoid) != null) return;
            ItemDrop.ItemData tool = drop.m_itemData.Clone();
            tool.m_dropPrefab = prefab;
            tool.m_stack = 1;
            tool.m_quality = 1;
            tool.m_durability = tool.GetMaxDurability();
            tool.m_equipped = true;
            HandRight(_humanoid) = tool;
            _tool = tool;
            setup(_humanoid);
            Trigger("equip_hip");
            Diag("инструмент в руки: " + prefab.name);
        }

        private void PutToolAway(string why)
        {
            // _tool is cleared before anything else, so HoldsTool is false from here on.
            ItemDrop.ItemData tool = _tool;
            _tool = null;
            if (tool == null) return;
            _humanoid.UnequipItem(tool, false);
            // If unequipping left the tool in the slot, the slot is cleared directly and the
            // equipment set up again.
            if (HandRight(_humanoid) == tool)
            {
                HandRight(_humanoid) = null;
                SetupEquipment()?.Invoke(_humanoid);
            }
            tool.m_equipped = false;
            Diag("инструмент убран (" + why + ")");
        }

        /// <summary>
        /// Turns to face the point on the horizontal plane, then plays the tool's attack animation.
        /// It does nothing unless the tool is in hand and no attack is running.
        /// </summary>
        private void Swing(Vector3 at)
        {
            if (!HoldsTool || _character.InAttack()) return;
            Vector3 dir = at - transform.position;
            dir.y = 0f;
            // Within about 0.1 m the direction is too short to normalize, so the facing is kept.
            if (dir.sqrMagnitude > 0.01f) _character.SetLookDir(dir.normalized, 0f);
            string anim = _tool.m_shared.m_attack != null ? _tool.m_shared.m_attack.m_attackAnimation : "";
            if (!string.IsNullOrEmpty(anim))
            {
                Trigger(anim);
                Diag("взмах «" + anim + "» инструментом " + Name(_tool));
            }
        }

        private void Trigger(string name)
        {
            ZSyncAnimation anim = _character != null ? _character.GetZAnim() : null;
            if (anim != null) anim.SetTrigger(name);
        }

        /// <summary>
        /// Local visuals are always updated; the ZDO is written only by its valid owner. Empty
        /// slots are written as hash 0 and quality 0.
        /// </summary>
        private void WriteBack()
        {
            int rightHash = Hash(_backRight);
            int leftHash = Hash(_backLeft);
            int rightQuality = _backRight != null ? _backRight.m_quality : 0;
            int leftVariant = _backLeft != null ? _backLeft.m_variant : 0;
            int leftQuality = _backLeft != null ? _backLeft.m_quality : 0;
            _vis.SetRightBackItem(rightHash, rightQuality);
            _vis.SetLeftBackItem(leftHash, leftVariant, leftQuality);
            ZDO zdo = _view != null && _view.IsValid() && _view.IsOwner() ? _view.GetZDO() : null;
            if (zdo == null) return;
            zdo.Set(ZDOVars.s_rightBackItem, rightHash, false);
            zdo.Set(ZDOVars.s_rightBackItemQuality, rightQuality, false);
            zdo.Set(ZDOVars.s_leftBackItem, leftHash, false);
            zdo.Set(ZDOVars.s_leftBackItemVariant, leftVariant, false);
            zdo.Set(ZDOVars.s_leftBackItemQuality, leftQuality, false);
        }

        /// <summary>
        /// Runs on an owner change. It puts the tool away and forgets back items without
        /// re-equipping them. If unarmed it equips the best weapon, then the first shield when the
        /// left hand is empty and the right is empty or one-handed. Finally it writes the hand
        /// items to the ZDO.
        /// </summary>
        private void ResetHands()
        {
            _hands.Reset();
            if (!HandsReady()) return;
            if (_tool != null) PutToolAway("смена владельца");
            _backRight = null;
            _backLeft = null;
            ItemDrop.ItemData right = HandRight(_humanoid);
            ItemDrop.ItemData left = HandLeft(_humanoid);
            if (!Gear(right) && (left == null || !left.IsWeapon()))
                _humanoid.EquipBestWeapon(null, null, null, null);
            if (HandLeft(_humanoid) == null)
            {
                ItemDrop.ItemData nowRight = HandRight(_humanoid);
                if (nowRight == null || nowRight.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                {
                    foreach (ItemDrop.ItemData item in _humanoid.GetInventory().GetAllItems())
                    {
                        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                        {
                            _humanoid.EquipItem(item, false);
                            break;
                        }
                    }
                }
            }
            ZDO zdo = _view.GetZDO();
            right = HandRight(_humanoid);
            left = HandLeft(_humanoid);
            zdo.Set(ZDOVars.s_rightItem, Hash(right), false);
            zdo.Set(ZDOVars.s_rightItemQuality, right != null ? right.m_quality : 0, false);
            zdo.Set(ZDOVars.s_leftItem, Hash(left), false);
            zdo.Set(ZDOVars.s_leftItemVariant, left != null ? left.m_variant : 0, false);
            zdo.Set(ZDOVars.s_leftItemQuality, left != null ? left.m_quality : 0, false);
            WriteBack();
            Diag("руки после смены владельца: " + Name(right) + " / " + Name(left));
        }

        /// <summary>
        /// Clears local tracking only, with no visual or ZDO writes; a tool still in the right hand
        /// is removed from the slot.
        /// </summary>
        private void ForgetHands()
        {
            if (_humanoid != null && _tool != null && HandRight(_humanoid) == _tool) HandRight(_humanoid) = null;
            if (_tool != null) _tool.m_equipped = false;
            _tool = null;
            _backRight = null;
            _backLeft = null;
        }

        // === Кухня ===

        private static bool CookOn
        {
            // A config entry that is not bound counts as off.
            get { return ResidentConfig.Cook != null && ResidentConfig.Cook.Value; }
        }

        private static bool BrewOn
        {
            get { return ResidentConfig.Brew != null && ResidentConfig.Brew.Value; }
        }

        /// <summary>
        /// When CookWatchSeconds is not bound, 2 s is passed in its place.
        /// </summary>
        private float CheckSeconds()
        {
            return ResidentKitchen.CheckSeconds(_cooking, ResidentConfig.WorkCheckSeconds.Value,
                ResidentConfig.CookWatchSeconds != null ? ResidentConfig.CookWatchSeconds.Value : 2f);
        }

        /// <summary>
        /// The reflective lookup runs once. If it fails every station counts as unlit and a warning
        /// is logged a single time.
        /// </summary>
        private static bool IsFireLit(CookingStation station)
        {
            if (!s_isFireLitTried)
            {
                s_isFireLitTried = true;
                MethodInfo method = AccessTools.Method(typeof(CookingStation), "IsFireLit");
                if (method != null)
                    s_isFireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(method);
                else
                    Plugin.Log.LogWarning("Отступники: житель — CookingStation.IsFireLit нет в игре, станции с огнём не загружаются.");
            }
            return s_isFireLit != null && s_isFireLit(station);
        }
    }
}
