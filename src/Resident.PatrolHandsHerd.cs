/*
 * Drives a resident's patrol, hand and herd behaviour. Patrol planning picks points inside
 * permitting wards, finds floor heights under each with a downward raycast, snaps them to the
 * navmesh and shuffles them. The first reachable point becomes the centre that StepPatrol hops
 * around until the patrol time ends. UpdateHands reconciles cached hand state with what the game
 * changed, asks ResidentHands for one action, and sheathes, draws, takes a cloned tool or puts it
 * away, mirroring back items to VisEquipment and the ZDO. SurveyHerd fills the parallel lists
 * _herd and _herdInfos plus species counts, which PlanHerd uses to pick culls and AddHerdDrops
 * uses to gather drops and eggs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using Renegades.Core;
namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Casts one ray down from 10 m above the bed height (bedY + 8 + 2) for a distance of
        /// TalkCull. A hit counts only if it is terrain (the terrain layer or a Heightmap parent)
        /// or a Piece, and if ResidentPatrol.FloorOk accepts its height against the bed height and
        /// the raised flag. The result is the shared _floorYs field, so the next call overwrites it
        /// and callers must use it up first.
        /// </summary>
        private List<float> FloorLevels(float x, float z, float bedY, bool raised)
        {
            _floorYs.Clear();
            float startY = bedY + 8f + 2f;
            float length = TalkCull;
            // RaycastNonAlloc fills the static s_floorHits buffer, so n is capped by its length
            // and later hits are dropped; trigger colliders are ignored.
            int n = Physics.RaycastNonAlloc(new Vector3(x, startY, z), Vector3.down, s_floorHits, length, FloorMask, QueryTriggerInteraction.Ignore);
            List<float> candidates = new List<float>();
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = s_floorHits[i];
                // Null colliders are skipped, and so are steep surfaces: the normal must point up
                // by at least ResidentPatrol.FloorNormalY.
                if (hit.collider == null || hit.normal.y < ResidentPatrol.FloorNormalY) continue;
                bool terrain = hit.collider.gameObject.layer == s_terrainLayer || hit.collider.GetComponentInParent<Heightmap>() != null;
                if (!terrain && hit.collider.GetComponentInParent<global::Piece>() == null) continue;
                if (ResidentPatrol.FloorOk(hit.point.y, terrain, bedY, raised))
                {
                    candidates.Add(hit.point.y);
                }
            }
            // A bed that is not raised also offers the ground height under the point, whether or
            // not a terrain hit passed the filter above.
            if (!raised)
            {
                candidates.Add(Ground(new Vector3(x, bedY, z)));
            }
            // Candidates go through ResidentPatrol.Distinct before they are copied into the reused
            // list.
            _floorYs.AddRange(ResidentPatrol.Distinct(candidates));
            return _floorYs;
        }
        /// <summary>
        /// With no Pathfinding instance this returns true with the raw point, so every floor height
        /// is accepted. Otherwise it looks for a valid point for this agent type within 1 m of a
        /// spot 0.1 m above the floor. The result is rejected if its height differs from the floor
        /// by more than 1 m; for example, floor 12.0 snapping to 13.4 fails.
        /// </summary>
        private bool SnapFloor(float x, float y, float z, out Vector3 point)
        {
            point = new Vector3(x, y, z);
            if (Pathfinding.instance == null) return true;
            if (!Pathfinding.instance.FindValidPoint(out Vector3 snapped, new Vector3(x, y + 0.1f, z), 1f,
                _ai.m_pathAgentType) || Mathf.Abs(snapped.y - y) > 1f) return false;
            point = snapped;
            return true;
        }
        /// <summary>
        /// Snaps every floor height at (x, z) to the navmesh and returns the survivors in random
        /// order. The result is the reused _floorPoints field, which the next call clears.
        /// </summary>
        private List<Vector3> FloorPoints(float x, float z, float bedY, bool raised)
        {
            _floorPoints.Clear();
            foreach (float floorY in FloorLevels(x, z, bedY, raised))
            {
                if (SnapFloor(x, floorY, z, out Vector3 stand))
                {
                    _floorPoints.Add(stand);
                }
            }
            // Fisher–Yates shuffle: each index i, from the end down, swaps with a random j in
            // 0..i, so with a uniform _rng every order is equally likely.
            for (int i = _floorPoints.Count - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                Vector3 tmp = _floorPoints[i];
                _floorPoints[i] = _floorPoints[j];
                _floorPoints[j] = tmp;
            }
            return _floorPoints;
        }
        /// <summary>
        /// Returns true at once while the current patrol is still within its time. Otherwise it
        /// tries up to 3 random points in the permitting wards, with at most 4 path checks in all;
        /// the first dry, in-ward floor point with a path becomes the patrol centre. On failure it
        /// appends a reason to why when Dbg is set and returns false.
        /// </summary>
        private bool PlanPatrol(Vector3 home, System.Text.StringBuilder why)
        {
            LookGuard();
            // s_havePath is the reachability test; without it no patrol is planned.
            if (!PatrolOn || s_havePath == null) return false;
            float now = Time.time;
            if (_job == Job.Patrol && now < _patrolUntil) return true;
            float workRadius = ResidentConfig.WorkRadius.Value;
            List<PatrolWard> zones = PermittingWards(home, workRadius);
            // Raised is worked out once from the bed height and the ground under it. It is used
            // for every floor lookup and saved for StepPatrol.
            bool raised = ResidentPatrol.Raised(home.y, Ground(home));
            int tested = 0;
            int candidates = 0;
            // tested limits the path queries. candidates counts every snapped floor point and is
            // used only in the debug message.
            for (int attempt = 0; attempt < 3 && tested < 4; attempt++)
            {
                // The loop stops at the first point that cannot be drawn instead of trying again.
                if (!ResidentPatrol.Point(zones, home.x, home.z, workRadius, _rng.NextDouble, out float px, out float pz))
                {
                    break;
                }
                foreach (Vector3 stand in FloorPoints(px, pz, home.y, raised))
                {
                    candidates++;
                    // Points over water or outside a ward are skipped before they use up one of
                    // the four path checks.
                    if (!AboveWater(stand) || !InWard(stand)) continue;
                    // tested is compared before it grows, so checks 0 to 3 run and the fifth point
                    // breaks out. tested is then 5, which also ends the outer loop.
                    if (tested++ >= 4) break;
                    if (!s_havePath(_ai, stand)) continue;
                    // Centre, bed height and raised flag are kept so StepPatrol looks up hop
                    // floors against the same bed.
                    _patrolCenter = stand;
                    _patrolBedY = home.y;
                    _patrolRaised = raised;
                    _point = stand;
                    // A zero _nextHop makes StepPatrol schedule the first hop only after the
                    // resident reaches the point.
                    _nextHop = 0f;
                    StartLeg(Job.Patrol);
                    _patrolUntil = now + PatrolSecondsNow;
                    // The leg deadline is 5 s later than the patrol end.
                    _legUntil = _patrolUntil + 5f;
                    Diag("обход: к точке " + stand.ToString("F0") +
                        ", " + Utils.DistanceXZ(stand, home).ToString("0") +
                        " м от лежанки, " + (stand.y - home.y).ToString("+0.0;-0.0") + " м по высоте" +
                        (raised ? " (лежанка над землёй: только полы построек)" : "") +
                        ", оберегов " + zones.Count);
                    return true;
                }
            }
            if (Dbg) why.Append("; обход: точки нет (оберегов ").Append(zones.Count)
                .Append(", полов ").Append(candidates).Append(", проверок пути ").Append(tested).Append(raised ? ", лежанка над землёй" : "").Append(')');
            return false;
        }
        /// <summary>
        /// At _patrolUntil the job goes Idle and the next work check is due at once. Before that,
        /// it waits until the resident is near the current point or its passage gave up, then waits
        /// a random 5–10 s before choosing a new hop.
        /// </summary>
        private void StepPatrol(float now)
        {
            if (now >= _patrolUntil) { SetJob(Job.Idle); _nextWork = now; return; }
            if (!(Near(transform.position, _point) || _passage.Mode == PassageMode.GaveUp)) return;
            // The first arrival only schedules the hop: _nextHop = now + 5 + r·5, so r = 0.4 gives
            // 7 s from now.
            if (_nextHop <= 0f) { _nextHop = now + 5f + (float)_rng.NextDouble() * 5f; return; }
            if (now < _nextHop) return;
            // The square root of a uniform number spreads hops evenly over the disc area instead
            // of crowding the centre. With WanderRadius 10 and r = 0.25, the radius is 5.
            float radius = ResidentConfig.WanderRadius.Value * (float)Math.Sqrt(_rng.NextDouble());
            float angle = (float)(_rng.NextDouble() * 2.0 * Math.PI);
            float x = _patrolCenter.x + radius * Mathf.Cos(angle);
            float z = _patrolCenter.z + radius * Mathf.Sin(angle);
            // The centre is the fallback: a hop with no floor, off the navmesh or over water sends
            // the resident back to the centre.
            _point = _patrolCenter;
            // HopLevel picks among the floor heights at the hop position, relative to the centre's
            // height. The reused FloorLevels list is used up here before any other call.
            if (ResidentPatrol.HopLevel(FloorLevels(x, z, _patrolBedY, _patrolRaised), _patrolCenter.y, out float y) &&
                SnapFloor(x, y, z, out Vector3 hop) && AboveWater(hop))
            {
                _point = hop;
            }
            // Zero restarts the cycle, so the next hop is scheduled once the new point is reached.
            _nextHop = 0f;
        }
        /// <summary>
        /// True while this component holds a tool it created or remembers an item on either side of
        /// the back.
        /// </summary>
        internal bool ManagesHands => _tool != null || _backRight != null || _backLeft != null;
        /// <summary>
        /// Reference comparison: the tool counts as held only while the right hand holds that exact
        /// cloned ItemData, which TakeTool never adds to the inventory.
        /// </summary>
        private bool HoldsTool => _tool != null && _humanoid != null && HandRight(_humanoid) == _tool;
        /// <summary>
        /// Weapons and shields count as gear; null does not.
        /// </summary>
        private static bool Gear(ItemDrop.ItemData item) =>
            item != null && (item.IsWeapon() || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);
        private bool HoldsGear()
        {
            ItemDrop.ItemData right = HandRight(_humanoid);
            ItemDrop.ItemData left = HandLeft(_humanoid);
            // && binds tighter than ||, so this means: right-hand gear other than the tool, or any
            // left-hand gear.
            return right != _tool && Gear(right) || Gear(left);
        }
        /// <summary>
        /// Stable hash of the drop prefab name, the item id form written to VisEquipment and the
        /// ZDO; 0 when there is no item or no prefab.
        /// </summary>
        private static int Hash(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        private static string Name(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name : "—";
        /// <summary>
        /// Looks up Humanoid and VisEquipment only while _humanoid is null. Hand logic needs both,
        /// plus an inventory.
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
        /// Resolves the setting through ResidentHands.ToolName and ObjectDB and accepts only
        /// one-handed weapons, two-handed weapons and tools. Accepted prefabs are cached in
        /// s_tools, and a cached entry whose object was destroyed is looked up again. An empty name
        /// returns null silently. An unusable name logs one warning per name through ToolWarned and
        /// returns null, so the resident works without a tool.
        /// </summary>
        private static GameObject ToolPrefab(string setting, string what)
        {
            string name = ResidentHands.ToolName(setting);
            if (name.Length == 0 || ObjectDB.instance == null) return null;
            if (s_tools.TryGetValue(name, out GameObject cached) && cached != null) return cached;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop def = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.ItemType type = def != null ? def.m_itemData.m_shared.m_itemType : ItemDrop.ItemData.ItemType.None;
            if (type != ItemDrop.ItemData.ItemType.OneHandedWeapon && type != ItemDrop.ItemData.ItemType.TwoHandedWeapon &&
                type != ItemDrop.ItemData.ItemType.Tool)
            {
                if (ToolWarned.Add(name))
                    Plugin.Log.LogWarning("Отступники: житель — инструмента " + what + " «" + name +
                        "» нет в ObjectDB (или он не для правой руки): работа руками.");
                return null;
            }
            s_tools[name] = prefab;
            return prefab;
        }
        /// <summary>
        /// Finds Humanoid.SetupEquipment by reflection on the first call and caches the delegate.
        /// If it is missing, one warning is logged and null is returned from then on; with null, no
        /// tool is wanted or taken.
        /// </summary>
        private static Action<Humanoid> SetupEquipment()
        {
            if (!s_setupLooked)
            {
                s_setupLooked = true;
                MethodInfo m = AccessTools.Method(typeof(Humanoid), "SetupEquipment", Type.EmptyTypes);
                if (m != null) s_setupEquipment = AccessTools.MethodDelegate<Action<Humanoid>>(m);
                else Plugin.Log.LogWarning("Отступники: Humanoid.SetupEquipment нет в игре — житель собирает урожай без инструмента.");
            }
            return s_setupEquipment;
        }
        /// <summary>
        /// Reconcile runs first so the hand flags below match what the game changed. Danger means
        /// alerted, having a creature or static target, or attacking; _hands.Observe turns it into
        /// the going flag. Crop and planting jobs use HarvestTool, repair uses RepairTool and
        /// culling uses KnifeButcher.
        /// </summary>
        private void UpdateHands(float now)
        {
            if (!HandsReady()) return;
            Reconcile();
            bool danger = _ai.IsAlerted() || _ai.GetTargetCreature() != null || _ai.GetStaticTarget() != null ||
                _character.InAttack();
            bool going = _hands.Observe(now, danger);
            // Observe has already run, so the danger history stays current even though the hands
            // are left alone during an attack.
            if (_character.InAttack()) return;
            bool harvesting = _job == Job.ToCrop || _job == Job.Planting;
            bool repairing = _job == Job.ToRepair;
            bool culling = _job == Job.ToCull || _job == Job.Culling;
            string toolName = harvesting ? ResidentConfig.HarvestTool.Value
                : repairing ? ResidentConfig.RepairTool.Value
                : culling ? "KnifeButcher" : null;
            GameObject wanted = toolName != null && SetupEquipment() != null
                ? ToolPrefab(toolName, harvesting ? "урожая" : repairing ? "починки" : "забоя") : null;
            // A held tool of the wrong prefab is put away first. The new one can only come on a
            // later call, since TakeTool needs both hands empty.
            if (HoldsTool && wanted != null && _tool.m_dropPrefab != wanted)
            {
                PutToolAway("другой инструмент для задачи " + _job);
                return;
            }
            // Goal combines the going flag, the sheathe setting, whether this is a tool job and
            // whether a tool prefab was found. Next compares that goal with the tool, the gear in
            // hand and the back items, and the switch carries out at most one action per call.
            switch (ResidentHands.Next(ResidentHands.Goal(going, ResidentConfig.SheatheWeapons.Value,
                harvesting || repairing || culling, wanted != null), HoldsTool, HoldsGear(), _backRight != null || _backLeft != null))
            {
                case HandsAction.Sheathe: Sheathe(); break;
                case HandsAction.Draw: Draw(danger); break;
                case HandsAction.TakeTool: TakeTool(wanted); break;
                case HandsAction.PutToolAway: PutToolAway(danger ? "тревога" : "поход окончен"); break;
            }
        }
        /// <summary>
        /// A tool no longer in the right hand is marked unequipped and forgotten. A back item that
        /// is now equipped or gone from the inventory is cleared. If any back item was cleared,
        /// WriteBack republishes the back visuals to match.
        /// </summary>
        private void Reconcile()
        {
            if (_tool != null && HandRight(_humanoid) != _tool)
            {
                _tool.m_equipped = false;
                _tool = null;
                Diag("инструмент вынут из рук игрой (взято оружие)");
            }
            Inventory inv = _humanoid.GetInventory();
            bool lost = false;
            if (_backRight != null && (_humanoid.IsItemEquiped(_backRight) || !inv.ContainsItem(_backRight)))
            {
                _backRight = null;
                lost = true;
            }
            if (_backLeft != null && (_humanoid.IsItemEquiped(_backLeft) || !inv.ContainsItem(_backLeft)))
            {
                _backLeft = null;
                lost = true;
            }
            if (lost)
            {
                WriteBack();
                Diag("оружие взято из-за спины игрой; за спиной: " + Name(_backRight) + " / " + Name(_backLeft));
            }
        }
        /// <summary>
        /// Unequips right-hand gear other than the tool, and any left-hand gear, and remembers them
        /// as back items. A hand without gear leaves its old back reference as it was. The back is
        /// then shown and the equip_hip trigger played.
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
        /// Both back references are cleared before equipping, so an item that is not re-equipped is
        /// no longer listed as on the back. The right item is equipped only if the hands hold no
        /// weapon or shield; a left-hand shield alone does not block it.
        /// </summary>
        private void Draw(bool alarm)
        {
            ItemDrop.ItemData right = _backRight;
            ItemDrop.ItemData left = _backLeft;
            _backRight = null;
            _backLeft = null;
            ItemDrop.ItemData curRight = HandRight(_humanoid);
            ItemDrop.ItemData curLeft = HandLeft(_humanoid);
            bool holdsGear = Gear(curRight) || curLeft != null && curLeft.IsWeapon();
            if (right != null && !holdsGear)
            {
                _humanoid.EquipItem(right, false);
            }
            // The left item goes only into an empty left hand. A shield needs the right hand empty
            // or holding a one-handed weapon; any other left item needs it empty. HandRight is
            // read again to see an item equipped just above.
            if (left != null && HandLeft(_humanoid) == null)
            {
                ItemDrop.ItemData inHand = HandRight(_humanoid);
                bool roomLeft = left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
                    ? inHand == null || inHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                    : inHand == null;
                if (roomLeft) _humanoid.EquipItem(left, false);
            }
            WriteBack();
            Trigger("equip_hip");
            Diag("оружие в руки (" + (alarm ? "тревога" : "SheatheWeapons выключен") +
                "): " + Name(HandRight(_humanoid)) + " / " + Name(HandLeft(_humanoid)));
        }
        /// <summary>
        /// Needs the reflected SetupEquipment, an ItemDrop on the prefab and both hands empty. It
        /// clones the prefab's item data as one quality-1 item at full durability and writes it
        /// straight into the right-hand slot without adding it to the inventory. SetupEquipment is
        /// then called to apply the change.
        /// </summary>
        private void TakeTool(GameObject prefab)
        {
            Action<Humanoid> setup = SetupEquipment();
            ItemDrop def = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (setup == null || def == null || HandRight(_humanoid) != null || HandLeft(_humanoid) != null) return;
            ItemDrop.ItemData tool = def.m_itemData.Clone();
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
        /// <summary>
        /// _tool is cleared first, so the call does nothing when no tool is held. If the hand still
        /// holds the clone after UnequipItem, the slot is emptied directly and SetupEquipment is
        /// run again; either way the clone ends up unequipped.
        /// </summary>
        private void PutToolAway(string why)
        {
            ItemDrop.ItemData tool = _tool;
            _tool = null;
            if (tool == null) return;
            _humanoid.UnequipItem(tool, false);
            if (HandRight(_humanoid) == tool)
            {
                HandRight(_humanoid) = null;
                SetupEquipment()?.Invoke(_humanoid);
            }
            tool.m_equipped = false;
            Diag("инструмент убран (" + why + ")");
        }
        /// <summary>
        /// Does nothing without a held tool or during an attack. Otherwise it turns the resident
        /// toward the target on the horizontal plane, unless it is within 0.1 m (sqrMagnitude
        /// 0.01), and plays the tool's attack animation trigger if it has one.
        /// </summary>
        private void Swing(Vector3 at)
        {
            if (!HoldsTool || _character.InAttack()) return;
            Vector3 dir = at - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.01f) _character.SetLookDir(dir.normalized);
            string anim = _tool.m_shared.m_attack != null ? _tool.m_shared.m_attack.m_attackAnimation : "";
            if (!string.IsNullOrEmpty(anim))
            {
                Trigger(anim);
                Diag("взмах «" + anim + "» инструментом " + Name(_tool));
            }
        }
        /// <summary>
        /// Sets an animation trigger through ZSyncAnimation; it does nothing if the character or
        /// its animation sync is missing.
        /// </summary>
        private void Trigger(string name)
        {
            ZSyncAnimation za = _character != null ? _character.GetZAnim() : null;
            if (za != null) za.SetTrigger(name);
        }
        /// <summary>
        /// Pushes the back items to VisEquipment locally, then, only on the owner of a valid view,
        /// to the ZDO back-item keys so other clients get them. An empty slot is written as hash 0,
        /// variant 0 and quality 0.
        /// </summary>
        private void WriteBack()
        {
            int r = Hash(_backRight);
            int l = Hash(_backLeft);
            int rq = _backRight != null ? _backRight.m_quality : 0;
            int lv = _backLeft != null ? _backLeft.m_variant : 0;
            int lq = _backLeft != null ? _backLeft.m_quality : 0;

            _vis.SetRightBackItem(r, rq);
            _vis.SetLeftBackItem(l, lv, lq);

            ZDO zdo = _view != null && _view.IsValid() && _view.IsOwner() ? _view.GetZDO() : null;
            if (zdo == null) return;
            zdo.Set(ZDOVars.s_rightBackItem, r);
            zdo.Set(ZDOVars.s_rightBackItemQuality, rq);
            zdo.Set(ZDOVars.s_leftBackItem, l);
            zdo.Set(ZDOVars.s_leftBackItemVariant, lv);
            zdo.Set(ZDOVars.s_leftBackItemQuality, lq);
        }
        /// <summary>
        /// Rebuilds hand state from scratch. It resets the hands state machine, puts away any tool
        /// and forgets the back items. If no weapon or shield is in hand it equips the best weapon.
        /// If the left hand is then free and the right is empty or one-handed, it equips the first
        /// shield in the inventory.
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
            {
                _humanoid.EquipBestWeapon(null, null, null, null);
            }
            if (HandLeft(_humanoid) == null)
            {
                ItemDrop.ItemData inHand = HandRight(_humanoid);
                if (inHand == null || inHand.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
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
            // Hands are read again after the equips above, so the ZDO gets the final right and
            // left items with their variant and quality.
            ZDO zdo = _view.GetZDO();
            right = HandRight(_humanoid);
            left = HandLeft(_humanoid);
            zdo.Set(ZDOVars.s_rightItem, Hash(right));
            zdo.Set(ZDOVars.s_rightItemQuality, right != null ? right.m_quality : 0);
            zdo.Set(ZDOVars.s_leftItem, Hash(left));
            zdo.Set(ZDOVars.s_leftItemVariant, left != null ? left.m_variant : 0);
            zdo.Set(ZDOVars.s_leftItemQuality, left != null ? left.m_quality : 0);
            WriteBack();
            Diag("руки после смены владельца: " + Name(right) + " / " + Name(left));
        }
        /// <summary>
        /// Drops every hand reference without Humanoid calls, visuals or ZDO writes; a tool still
        /// in the right hand is removed from the slot directly.
        /// </summary>
        private void ForgetHands()
        {
            if (_humanoid != null && _tool != null && HandRight(_humanoid) == _tool) HandRight(_humanoid) = null;
            if (_tool != null) _tool.m_equipped = false;
            _tool = null;
            _backRight = null;
            _backLeft = null;
        }
        /// <summary>
        /// Only a Herdsman herds; a missing Herd setting counts as on.
        /// </summary>
        private bool HerdOn => _specialty == ResidentSpecialty.Herdsman && (ResidentConfig.Herd == null || ResidentConfig.Herd.Value);
        /// <summary>
        /// 10 when the HerdMax setting is missing.
        /// </summary>
        private static int HerdMaxNow => ResidentConfig.HerdMax != null ? ResidentConfig.HerdMax.Value : ResidentHerd.DefaultMax;
        /// <summary>
        /// With no drop names and no species counts from SurveyHerd, gathering stays off.
        /// </summary>
        private bool HerdGatherOn => HerdOn && CollectOn && (_herdDrops.Count > 0 || _herdCounts.Count > 0);

        /// <summary>
        /// Lists the item prefab names that a creature prefab's CharacterDrop can drop, cached per
        /// prefab name. The list is cached only when the prefab was found, so a lookup made before
        /// ZNetScene exists is tried again later. A prefab without drops caches an empty list.
        /// </summary>
        private static List<string> DropsOf(string prefab)
        {
            if (s_dropsOf.TryGetValue(prefab, out List<string> known)) return known;
            List<string> drops = new List<string>();
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            CharacterDrop cd = go != null ? go.GetComponent<CharacterDrop>() : null;
            if (cd != null && cd.m_drops != null)
            {
                foreach (CharacterDrop.Drop d in cd.m_drops)
                {
                    if (d != null && d.m_prefab != null) drops.Add(d.m_prefab.name);
                }
            }
            if (go != null) s_dropsOf[prefab] = drops;
            return drops;
        }

        /// <summary>
        /// Counts as protected when its ZDO cannot be read, when a tameable animal has a name, or
        /// when the saddle flag is set.
        /// </summary>
        private static bool Protected(Character c, Tameable t)
        {
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return true;
            if (t != null && !string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_tamedName, ""))) return true;
            return zdo.GetBool(ZDOVars.s_haveSaddleHash, false);
        }

        /// <summary>
        /// True when the MonsterAI has a follow target or the ZDO holds a non-empty follow value.
        /// </summary>
        private static bool FollowsPlayer(Character c)
        {
            MonsterAI follower = c != null ? c.GetBaseAI() as MonsterAI : null;
            if (follower != null && follower.GetFollowTarget() != null) return true;
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            return nv != null && nv.IsValid() && !string.IsNullOrEmpty(nv.GetZDO().GetString(ZDOVars.s_follow, ""));
        }

        /// <summary>
        /// Rebuilds the herd from every character within WorkRadius of home that is tame, alive,
        /// not a player, not in Characters, not tagged RenegadeTag and has a Tameable or Growup.
        /// _herd and _herdInfos are filled together, so each Id equals the creature's index in
        /// _herd, which PlanHerd uses to map picks back. Drop names are gathered only for unnamed
        /// animals inside a ward.
        /// </summary>
        private void SurveyHerd(Vector3 home)
        {
            _herd.Clear();
            _herdInfos.Clear();
            _herdDrops.Clear();
            // Counts are emptied before the HerdOn check, so with herding off HerdGatherOn is
            // false.
            _herdCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!HerdOn) return;
            float workRadius = ResidentConfig.WorkRadius.Value;
            HashSet<string> drops = new HashSet<string>(StringComparer.Ordinal);
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch.IsPlayer() || ch.IsDead() || !ch.IsTamed() || Characters.Contains(ch)) continue;
                if (ch.GetComponent<RenegadeTag>() != null) continue;
                if (Vector3.Distance(home, ch.transform.position) > workRadius) continue;
                Tameable tame = ch.GetComponent<Tameable>();
                Growup grow = ch.GetComponent<Growup>();
                if (tame == null && grow == null) continue;
                ZNetView nv = ch.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                string prefab = Utils.GetPrefabName(ch.gameObject);
                string adult = grow != null && grow.m_grownPrefab != null ? grow.m_grownPrefab.name : "";
                Vector3 pos = ch.transform.position;
                // A cull skip lasts until its stored time passes and is keyed by the animal's ZDO
                // id.
                bool skipped = _cullSkip.TryGetValue(nv.GetZDO().m_uid, out float until) && until > Time.time;
                HerdAnimal info = new HerdAnimal
                {
                    Id = _herd.Count,
                    Species = ResidentHerd.Species(prefab, adult),
                    X = pos.x,
                    Z = pos.z,
                    InWard = InWard(pos),
                    Named = Protected(ch, tame),
                    Young = grow != null,
                    Taken = Taken(ch),
                    Skipped = skipped,
                    Follows = FollowsPlayer(ch),
                };
                _herdInfos.Add(info);
                _herd.Add(ch);
                // Both the prefab name and the species name are looked up for drops.
                if (info.InWard && !info.Named)
                {
                    drops.Add(prefab);
                    drops.Add(info.Species);
                }
            }
            _herdCounts = ResidentHerd.Count(_herdInfos);
            foreach (string prefab in drops)
            {
                foreach (string item in DropsOf(prefab)) _herdDrops.Add(item);
            }
        }

        /// <summary>
        /// Maps an egg to the species it hatches into, using EggGrow's prefab and that prefab's
        /// grown-up form if it has one; empty when the item is not an egg.
        /// </summary>
        private static string EggSpecies(ItemDrop d)
        {
            EggGrow egg = d != null ? d.GetComponent<EggGrow>() : null;
            if (egg == null || egg.m_grownPrefab == null) return "";
            Growup grow = egg.m_grownPrefab.GetComponent<Growup>();
            return ResidentHerd.Species(egg.m_grownPrefab.name, grow != null && grow.m_grownPrefab != null ? grow.m_grownPrefab.name : "");
        }

        /// <summary>
        /// Appends loose items around the bed to found and infos with matching Ids: drops of the
        /// surveyed herd, or eggs of a species still wanted. Items already in seen are skipped.
        /// Each item needs a valid non-piece ZDO and a known ObjectDB prefab, must lie within
        /// WorkRadius horizontally and inside a ward, and must pass ResidentGather.Wanted.
        /// </summary>
        private void AddHerdDrops(List<ItemDrop> found, List<GatherDrop> infos, HashSet<ItemDrop> seen,
            Dictionary<string, List<Container>> chests, float now)
        {
            ResidentBed bed = ResidentBed.Find(_bed);
            if (!HerdGatherOn || bed == null) return;
            // The item layer mask is looked up once and cached; 0 means it has not been looked up
            // yet.
            if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
            Vector3 home = bed.transform.position;
            float workRadius = ResidentConfig.WorkRadius.Value;
            // The sphere overlap is 3D and the later distance check is horizontal, so both must
            // pass. Triggers are included, and the s_herdItems buffer size caps the results.
            int n = Physics.OverlapSphereNonAlloc(home, workRadius, s_herdItems, s_itemMask, QueryTriggerInteraction.Collide);
            int max = HerdMaxNow;
            for (int i = 0; i < n; i++)
            {
                ItemDrop d = s_herdItems[i] != null ? s_herdItems[i].GetComponentInParent<ItemDrop>() : null;
                if (d == null || seen.Contains(d)) continue;
                string prefabName = Utils.GetPrefabName(d.gameObject);
                bool wanted = _herdDrops.Contains(prefabName);
                if (!wanted)
                {
                    string sp = EggSpecies(d);
                    // Eggs are wanted only for species counted in the last survey;
                    // ResidentHerd.EggsWanted decides from that count and HerdMaxNow.
                    wanted = sp.Length > 0 && _herdCounts.TryGetValue(sp, out int have) && ResidentHerd.EggsWanted(have, max);
                }
                if (!wanted) continue;
                ZNetView nv = d.GetComponent<ZNetView>();
                // Items flagged as pieces in their ZDO are skipped.
                if (nv == null || !nv.IsValid() || nv.GetZDO().GetBool(ZDOVars.s_piece, false)) continue;
                if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefabName) == null) continue;
                Vector3 pos = d.transform.position;
                if (Utils.DistanceXZ(pos, home) > workRadius || !InWard(pos)) continue;
                // The item goes into seen before the Wanted test, so anything else sharing seen
                // will not reconsider it.
                seen.Add(d);
                GatherDrop info = new GatherDrop
                {
                    Id = found.Count,
                    X = pos.x,
                    Y = pos.y,
                    Z = pos.z,
                    Item = prefabName,
                    SpawnTicks = nv.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L),
                    Plain = Plain(d.m_itemData),
                    Skip = _gatherSkip.TryGetValue(nv.GetZDO().m_uid, out float skipTo) && skipTo > now,
                    Loose = true,
                };
                info.ChestHasIt = ChestHas(d.m_itemData.m_shared.m_name, pos, chests);
                if (!ResidentGather.Wanted(info, _spots, RoomInStock)) continue;
                infos.Add(info);
                found.Add(d);
            }
        }

        /// <summary>
        /// Asks ResidentHerd.PickCulls for a cull list from the last survey. It passes HerdMax
        /// (default 10), HerdCullsPerTrip (default 3), the resident's position and HerdKeepAdults
        /// (default 2). Picked indices map to creatures through _herd, so the survey lists must be
        /// unchanged since SurveyHerd. The chosen animals are claimed as targets and the first cull
        /// leg starts.
        /// </summary>
        private bool PlanHerd(Vector3 home, System.Text.StringBuilder why)
        {
            if (!HerdOn) return false;
            int want = ResidentConfig.HerdCullsPerTrip != null ? ResidentConfig.HerdCullsPerTrip.Value : ResidentHerd.DefaultCulls;
            Vector3 origin = transform.position;
            int keepAdults = ResidentConfig.HerdKeepAdults != null ? ResidentConfig.HerdKeepAdults.Value : ResidentHerd.DefaultKeepAdults;
            List<int> picked = ResidentHerd.PickCulls(_herdInfos, HerdMaxNow, want, origin.x, origin.z, keepAdults);
            if (Dbg)
            {
                why.Append("; стадо: животных ").Append(_herdInfos.Count).Append(", видов ").Append(_herdCounts.Count);
                foreach (KeyValuePair<string, int> kv in _herdCounts) why.Append(' ').Append(kv.Key).Append('=').Append(kv.Value);
                why.Append(", на забой ").Append(picked.Count);
            }
            if (picked.Count == 0) return false;
            _culls.Clear();
            foreach (int index in picked) _culls.Add(_herd[index]);
            // Index and count start again for the new trip.
            _cullIndex = 0;
            _culled = 0;
            ClaimTargets(KeysOf(_culls), "забой (" + _culls.Count + ")");
            StartCullLeg();
            return true;
        }
        /// <summary>
        /// Sets the cull deadline ResidentHerd.CullSeconds from now and starts a ToCull leg.
        /// </summary>
        private void StartCullLeg()
        {
            _cullUntil = Time.time + ResidentHerd.CullSeconds;
            StartLeg(Job.ToCull);
        }
    }
}
