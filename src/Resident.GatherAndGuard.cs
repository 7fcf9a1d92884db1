/*
 * Gives a settler two duties on top of its normal work. For gathering, it scans spheres around
 * recorded drop spots for loose items whose position and spawn time prove this settler dropped
 * them, and filters them by core rules, free room in the stock beds and nearby chests. It then
 * walks to one, takes network ownership, destroys it and adds the stack to a carry count that
 * holds one kind of item, then picks the next item or heads home. For guarding, once a second it
 * looks for hostiles near the bed inside a ward that admits the creator, hands one to the
 * MonsterAI through a reflected SetTarget, and widens the chase and alert ranges. It ends the call
 * when the target dies, leaves the leash or cannot be reached. The parts share _spots,
 * _gatherSkip, _gatherTarget, _carry/_carryItem, _call, _leashed and _ignore, and LookGuard must
 * fill the static delegates before guarding uses them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Drops every record of own throws, so nothing dropped before this point is later treated
        /// as his to pick up.
        /// </summary>
        private void ForgetDrops()
        {
            _spots.Clear();
            _gatherSkip.Clear();
            _gatherTarget = null;
        }

        // Поход кончился: сначала подбор, с грузом — домой, иначе ждать.
        private void EndTrip(float checkSeconds)
        {
            // Gathering comes first so items lying nearby are collected before the trip home;
            // StartGather returns true once it has started a Gather leg, including a wait in
            // place.
            if (StartGather("поход окончен")) return;
            if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + checkSeconds; }
        }

        // Свободных ячеек в лежанках оберега за раз: занятые лежанки не считаются.
        private int RoomInStock(string prefab)
        {
            // Sums the free slots for the prefab over every stock bed that is present and not busy
            // now, then subtracts what he already carries of that prefab. Example: beds with room
            // 10 and 5, carrying 4 of the same item gives 11. The result can drop below zero,
            // which callers treat as no room.
            float now = Time.time;
            int n = 0;
            foreach (var b in _stockBeds)
            {
                if (b == null || b.Container == null || BedBusy(b, now)) continue;
                n += RoomFor(b.Container.GetInventory(), prefab);
            }
            // Несомое тоже займёт место.
            return n - (prefab == _carryItem ? _carry : 0);
        }

        // Есть ли рядом сундук с таким предметом.
        private bool ChestHas(string sharedName, Vector3 at,
                              Dictionary<string, List<Container>> cache)
        {
            float range = ChestRange;
            // A range of zero or less, no scan, or an empty shared name switches the chest check
            // off.
            if (range <= 0f || _scan == null || string.IsNullOrEmpty(sharedName)) return false;
            List<Container> near;
            // The cache is built once per GatherCandidates pass and keyed by shared name. The
            // first lookup for a name scans every known chest holding that item, at any distance;
            // later drops of the same name only test distance against that list.
            if (!cache.TryGetValue(sharedName, out near))
            {
                near = new List<Container>();
                foreach (var c in _scan.Chests)
                {
                    var inv = c != null ? c.GetInventory() : null;
                    if (inv != null && inv.HaveItem(sharedName)) near.Add(c);
                }
                cache[sharedName] = near;
            }
            foreach (var c in near)
                if (c != null && Vector3.Distance(c.transform.position, at) <= range) return true;
            return false;
        }

        private static bool Plain(ItemDrop.ItemData d)
        {
            // Plain means quality at most 1, variant 0, no crafter and no custom data. The carry
            // keeps only a prefab name and a count, so anything with extra state is refused in
            // Take.
            return d != null
                   && d.m_quality <= 1 && d.m_variant == 0 && d.m_crafterID == 0L
                   && (d.m_customData == null || d.m_customData.Count == 0);
        }

        // Лежащие у меток свои предметы, которые стоит подобрать.
        private List<ItemDrop> GatherCandidates(List<Renegades.Core.GatherDrop> infos)
        {
            // Fills infos and the returned list in step: Id is set to result.Count just before
            // both lists grow together, so in this loop it equals the item's index in both, and
            // StartGather relies on that to pair items[pick] with infos[pick].
            var result = new List<ItemDrop>();
            infos.Clear();
            float now = Time.time;
            // Expired spots are pruned first so the Count test below sees only live ones.
            _spots.Prune(now);
            if (_spots.Count == 0 && !HerdGatherOn) return result;   // и стада нет — и метки пусты

            // The layer mask is looked up once and cached in a static; zero means not looked up
            // yet.
            if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
            // Shared by the herd pass and every spot, so a drop that falls in overlapping spheres
            // is weighed only once.
            var seen = new HashSet<ItemDrop>();
            var chestNear = new Dictionary<string, List<Container>>(StringComparer.Ordinal);
            AddHerdDrops(result, infos, seen, chestNear, now);
            foreach (var spot in _spots.Spots)
            {
                // Hits go into the shared static buffer s_items, so n is bounded by its size, and
                // LeftOnGround reuses the same buffer.
                int n = Physics.OverlapSphereNonAlloc(new Vector3(spot.X, spot.Y, spot.Z),
                                                      6.5f, s_items, s_itemMask,
                                                      QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var d = s_items[i] != null ? s_items[i].GetComponentInParent<ItemDrop>() : null;
                    // seen.Add returns false for a drop already handled.
                    if (d == null || !seen.Add(d)) continue;
                    var view = d.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    var zdo = view.GetZDO();
                    if (zdo.GetBool(ZDOVars.s_piece, false)) continue;   // построенное — не лежащая вещь
                    string prefab = Utils.GetPrefabName(d.gameObject);
                    // Only objects whose prefab name resolves to an item prefab count as items.
                    if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null) continue;
                    var p = d.transform.position;
                    float skipTo;
                    // Skip is true while a skip deadline from SkipGather is still in the future
                    // for this drop's ZDO.
                    var info = new Renegades.Core.GatherDrop
                    {
                        Id = result.Count, X = p.x, Y = p.y, Z = p.z, Item = prefab,
                        SpawnTicks = zdo.GetLong(ZDOVars.s_spawnTime, 0L), Plain = Plain(d.m_itemData),
                        Skip = _gatherSkip.TryGetValue(zdo.m_uid, out skipTo) && skipTo > now
                    };
                    // A drop in range is ignored unless its position and spawn time match a
                    // recorded throw.
                    if (!_spots.Own(info.X, info.Y, info.Z, info.SpawnTicks)) continue; // нет доказанного броска
                    info.ChestHasIt = ChestHas(d.m_itemData.m_shared.m_name, p, chestNear);
                    // RoomInStock is handed over as a function, so the rules ask for room per
                    // prefab only when they need it.
                    if (!Renegades.Core.ResidentGather.Wanted(info, _spots, RoomInStock))
                    {
                        // Logged only when a nearby chest with the same item may explain the
                        // refusal and the drop is not just in its skip window.
                        if (info.ChestHasIt && !info.Skip) DiagGatherLeft(prefab);
                        continue;
                    }
                    infos.Add(info);
                    result.Add(d);
                }
            }
            return result;
        }

        private void DiagGatherLeft(string prefab)
        {
            // Logs once per run of the same prefab: a repeat is silent, a different prefab is
            // logged and becomes the new remembered one.
            if (!Dbg || _gatherLeftLogged == prefab) return;
            _gatherLeftLogged = prefab;
            Diag($"подбор: {prefab} — рядом сундук с таким предметом, оставляю автосбору ServersideQoL");
        }

        // Подбор — добавка к обычному ходу: как патруль, вне сна.
        private bool StartGather(string why)
        {
            if (!CollectOn || (_spots.Count == 0 && !HerdGatherOn)) return false;
            // Refreshes _stockBeds before the candidate pass, because RoomInStock reads them.
            CollectStockBeds();
            var infos = new List<Renegades.Core.GatherDrop>();
            var items = GatherCandidates(infos);
            Vector3 me = transform.position;
            // Picks an index into infos from the current carry and his XZ position; a negative
            // value means nothing suitable.
            int pick = Renegades.Core.ResidentGather.Next(infos, _carryItem, _carry, me.x, me.z);
            if (pick < 0)
            {
                // While recent throws may still be falling, he starts a Gather leg with no target.
                // StepGather keeps him waiting until settling ends and then asks for a new pick.
                if (_spots.Settling(Time.time))
                {
                    // Ещё нет: брошенное могло не долететь — стоим на месте и ждём.
                    _gatherTarget = null;
                    StartLeg(Job.Gather);
                    // Set after StartLeg, so the leg's destination is the spot where he already
                    // stands.
                    _point = me;
                    return true;
                }
                // Опись пустая, но метки ещё есть: сверить с землёй и снять метки.
                if (items.Count == 0 && _spots.Count > 0) { LeftOnGround(); _spots.Clear(); }
                return false;
            }
            _gatherTarget = items[pick];
            _gatherItem = infos[pick].Item;
            // Sets the walking deadline: 40 s for loose items, otherwise DropSeconds.
            // StepGather only checks it while he is still not near the item.
            _gatherUntil = Time.time + (infos[pick].Loose ? 40f : Renegades.Core.ResidentGather.DropSeconds);
            // A negative value means ownership of the item has not been requested yet.
            _gatherAsked = -1f;
            _gathered = 0;
            Diag($"подбор ({why}): своих предметов на земле {items.Count}, беру {_gatherItem}, мест {_spots.Count}");
            StartLeg(Job.Gather);
            return true;
        }

        // Свой предмет остался на земле, потому что в лежанках оберега нет места, —
        // сказать об этом один раз.
        private void LeftOnGround()
        {
            // With no stock beds there is no lack of room to report.
            if (_stockBeds.Count == 0) return;
            foreach (var spot in _spots.Spots)
            {
                int n = Physics.OverlapSphereNonAlloc(new Vector3(spot.X, spot.Y, spot.Z), 6.5f,
                                                      s_items, s_itemMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var d = s_items[i] != null ? s_items[i].GetComponentInParent<ItemDrop>() : null;
                    var view = d != null ? d.GetComponent<ZNetView>() : null;
                    if (view == null || !view.IsValid()) continue;
                    var p = d.transform.position;
                    string prefab = Utils.GetPrefabName(d.gameObject);
                    if (!_spots.Own(p.x, p.y, p.z, view.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L))) continue;
                    // The first own drop whose prefab has no room raises a single remark and ends
                    // the scan, so each call raises at most one remark; shared stock changes which
                    // remark is given.
                    if (RoomInStock(prefab) <= 0) { Diag($"подбор: {prefab} — в лежанках оберега нет места, остаётся на земле"); EventNote("dropsleft"); RaiseRemark(StockShared ? Renegades.Core.ResidentRemark.BedsFull : Renegades.Core.ResidentRemark.BedFull, prefab); return; }
                }
            }
        }

        private void SkipGather(ItemDrop d, string why)
        {
            // The skip lasts SkipSeconds and is keyed by the item's ZDO id, so
            // GatherCandidates marks that drop Skip until then.
            var view = d != null ? d.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid())
                _gatherSkip[view.GetZDO().m_uid] = Time.time + Renegades.Core.ResidentGather.SkipSeconds;
            Diag($"подбор: {_gatherItem} пропущен — {why}");
            _gatherTarget = null;
        }

        private void NextGather()
        {
            // The target is cleared first so StartGather makes a fresh pick instead of resuming
            // the old one.
            _gatherTarget = null;
            if (StartGather("следующий")) return;
            if (_gathered > 0)
                Diag($"подбор: поднято {_gathered}, несёт {_carry} {_carryItem}");
            // With nothing left to gather he takes the load home, or idles and checks again within
            // at most one second.
            if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + Mathf.Min(1f, CheckSeconds()); }
        }

        private void StepGather(float now)
        {
            // ForgetDrops runs before EndGather, so spots recorded while collecting was on are not
            // claimed after it is turned back on.
            if (!CollectOn)   // выключили посреди хода: чужие предметы ему не свои
            {
                ForgetDrops();
                EndGather();
                return;
            }
            var d = _gatherTarget;
            // A null target means either a wait in place for settling drops, or a target already
            // taken or skipped.
            if (d == null)
            {
                // Цели нет, но метки ещё оседают — ждём.
                if (!_spots.Settling(now)) NextGather();
                return;
            }
            var view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) { NextGather(); return; }   // исчез или уже взят

            // The destination follows the item on every step, in case it moves.
            _point = d.transform.position;
            // If the path gives up, the item is skipped for a while and the next one is chosen.
            if (_passage.Mode == Renegades.Core.PassageMode.GaveUp)
            {
                SkipGather(d, "не пройти");
                NextGather();
                return;
            }
            if (!Near(transform.position, _point))
            {
                // The deadline only ends the attempt while he is still away from the item; once
                // near, the ownership steps take over.
                if (now > _gatherUntil)
                {
                    SkipGather(d, $"не дошёл за {Renegades.Core.ResidentGather.DropSeconds:0} с");
                    NextGather();
                }
                return;
            }
            // Дошёл. Предмет нельзя забрать чужим: нужно владение объектом.
            ZDO zdo = view.GetZDO();
            // Ownership handshake: the first request stores the time, further requests repeat on
            // each step, and after more than 3 s the item is skipped. Example: asked at t=10 and
            // still not owner at 13.1, so he skips it and names the holder in the log.
            if (!view.IsOwner())
            {
                if (_gatherAsked < 0f)
                {
                    _gatherAsked = now;
                    d.RequestOwn();
                }
                else if (now - _gatherAsked > Renegades.Core.ResidentGather.OwnWaitSeconds)
                {
                    string holder = zdo.GetOwner().ToString();
                    SkipGather(d, "владелец предмета не отдал его (" + holder + ")");
                    NextGather();
                }
                else d.RequestOwn();
                return;
            }
            // NextGather runs whether or not Take moved anything.
            Take(d, view);
            NextGather();
        }

        // Подобрать предмет: снять с земли и нести, только тот же, что уже несёт.
        private void Take(ItemDrop d, ZNetView v)
        {
            string prefab = Utils.GetPrefabName(d.gameObject);
            // Carries one prefab at a time; a different item is left on the ground with no skip
            // set.
            if (_carry > 0 && prefab != _carryItem) return;        // тащит другое — это подождёт
            ZDO zdo = v.GetZDO();
            // The prefab's item data is cloned and loaded from the ZDO, so stack size and quality
            // reflect this drop rather than the prefab defaults.
            var data = d.m_itemData.Clone();
            ItemDrop.LoadFromZDO(data, zdo);
            if (!Plain(data) || data.m_stack <= 0) { SkipGather(d, "не простой предмет (качество, мастер или данные)"); return; }
            // The stack is read before the object is destroyed.
            int stack = data.m_stack;
            bool destroyed = false;
            if (v.IsOwner())
            {
                ZNetScene.instance.Destroy(d.gameObject);
                // Counts as destroyed only if the view no longer has a ZDO after the destroy.
                destroyed = v.GetZDO() == null;
            }
            // Taken turns the stack size and the destroy result into the count actually carried;
            // zero or less means nothing was moved and the drop gets skipped.
            int moved = Renegades.Core.ResidentGather.Taken(stack, destroyed);
            if (moved <= 0) { SkipGather(d, "не удалось убрать с земли"); return; }
            _carry += moved;
            _carryItem = prefab;
            // The carry is written after both count and prefab are updated, so the stored state is
            // consistent.
            WriteCarry();
            _gathered += moved;
            Diag($"подбор: поднял {prefab} ×{moved}, несёт {_carry}");
        }

        private void EndGather()
        {
            _gatherTarget = null;
            if (_carry > 0) StartLeg(Job.Returning);    // добычу — домой, в лежанки
            else SetJob(Job.Idle);
        }

        // Подбор в плане; в отладке — пояснение.
        private bool PlanGather(System.Text.StringBuilder why)
        {
            // Has a side effect: StartGather really starts the leg, so a true result means he is
            // already on his way.
            if (!CollectOn || (_spots.Count == 0 && !HerdGatherOn)) return false;
            bool going = StartGather("план");
            if (Dbg) why.Append("; подбор с земли: мест ").Append(_spots.Count)
                .Append(going ? ", иду подбирать" : ", подбирать нечего");
            return going;
        }

        /// <summary>
        /// A missing config entry counts as off; BeyondWard falls back to 10 m.
        /// </summary>
        private static bool GuardOn => ResidentConfig.Guard != null && ResidentConfig.Guard.Value;
        private static bool GuardAnimalsOn => ResidentConfig.GuardAnimals != null
                                               && ResidentConfig.GuardAnimals.Value;
        private static float BeyondWard => ResidentConfig.GuardLeashBeyondWard == null
                                            ? Renegades.Core.ResidentGuard.DefaultBeyondWard : ResidentConfig.GuardLeashBeyondWard.Value;
        private static bool PatrolOn => ResidentConfig.Patrol != null && ResidentConfig.Patrol.Value;

        private static void LookGuard()
        {
            // Runs once per process through a static flag, even if the lookups fail. s_setAlerted
            // is optional, while a missing SetTarget or HavePath leaves guarding off.
            if (s_guardLooked) return;
            s_guardLooked = true;
            var setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
            var setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
            if (setTarget != null) s_setTarget = AccessTools.MethodDelegate<System.Action<MonsterAI, Character>>(setTarget);
            if (setAlerted != null) s_setAlerted = AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(setAlerted);
            var havePath = AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) });
            if (havePath != null) s_havePath = AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(havePath);
            if (s_setTarget == null || s_havePath == null)
                Plugin.Log.LogWarning("Отступники: житель — MonsterAI.SetTarget/BaseAI.HavePath нет в игре: охрана и обход выключены.");
        }

        private Renegades.Core.KitchenStep CurrentStep()
        {
            // Maps the current job to the kitchen step that MayCall uses to decide whether a guard
            // call may interrupt it.
            switch (_job)
            {
                // On the way to bed, the step depends on the job that follows the bed visit.
                case Job.ToBed: return _afterBed == Job.ToCrop ? Renegades.Core.KitchenStep.Harvest
                                      : _afterBed == Job.ToStation ? Renegades.Core.KitchenStep.Cook
                                      : Renegades.Core.KitchenStep.Fire;
                case Job.ToFire: case Job.Feeding: case Job.Returning: return Renegades.Core.KitchenStep.Fire;
                case Job.ToCollect: return Renegades.Core.KitchenStep.TakeDone;
                case Job.ToCrop: case Job.Planting: case Job.Gather: return Renegades.Core.KitchenStep.Harvest;
                case Job.ToStation: return Renegades.Core.KitchenStep.Cook;
                case Job.ToHive: return Renegades.Core.KitchenStep.Hives;
                case Job.Watching: return Renegades.Core.KitchenStep.Watch;
                case Job.ToRepair: return Renegades.Core.KitchenStep.Repair;
                case Job.ToCauldron: case Job.Cauldron: return Renegades.Core.KitchenStep.Cauldron;
                case Job.ToCull: case Job.Culling: return Renegades.Core.KitchenStep.Herd;
                default: return Renegades.Core.KitchenStep.Patrol;
            }
        }

        private static bool Hostile(Character me, Character c)
        {
            // Players are never treated as hostile here, whatever IsEnemy says.
            return c != null && c != me && !c.IsDead() && !c.IsPlayer() && BaseAI.IsEnemy(me, c);
        }

        // Что это за существо — для правил охраны: травоядное ли, приручаемое,
        // уже приручено, сыто.
        internal static Renegades.Core.GuardAnimal AnimalOf(Character c)
        {
            // Friendly means taming has started: the stored time left is more than 0.01 below the
            // full taming time. Example: with 1800 s taming, a stored 1799.5 counts as friendly,
            // and a missing key reads as 1800, which does not. Fed is reported only when ZNet
            // exists.
            var tameable = c.GetComponent<Tameable>();
            bool friendly = false, fed = false;
            if (tameable != null)
            {
                var view = c.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null)
                {
                    friendly = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime) < tameable.m_tamingTime - .01f;
                    fed = ZNet.instance != null && !tameable.IsHungry();
                }
            }
            return Renegades.Core.ResidentGuard.Animal(c.GetFaction() == Character.Faction.AnimalsVeg, tameable != null,
                                                       friendly, fed);
        }

        // Существо, у которого уже есть цель.
        internal static bool Aggressive(Character c)
        {
            // A creature whose AI is not a MonsterAI never counts as aggressive.
            var ai = c.GetBaseAI() as MonsterAI;
            return ai != null && ai.HaveTarget();
        }

        // Обереги рядом с лежанкой, которые пускают создателя жителя.
        private List<Renegades.Core.PatrolWard> PermittingWards(Vector3 home, float work)
        {
            // Reuses the _wards list, so every call returns the same instance and overwrites the
            // last result. A ward is included when its circle reaches the work circle around the
            // bed (centre distance ≤ work + radius) and it admits the creator.
            _wards.Clear();
            foreach (var area in ResidentWards.Areas())
            {
                if (area == null || Utils.DistanceXZ(area.transform.position, home) > work + area.m_radius
                    || !ResidentWards.Permits(area, _creator)) continue;
                var p = area.transform.position;
                _wards.Add(new Renegades.Core.PatrolWard { X = p.x, Z = p.z, Radius = area.m_radius });
            }
            return _wards;
        }

        /// <summary>
        /// An empty ZDOID maps to key 0.
        /// </summary>
        private static long KeyOf(ZDOID id) => id.IsNone() ? 0L : Renegades.Core.ResidentGuard.Key(id.UserID, id.ID);

        private List<Character> FoesNear(Vector3 at, float range)
        {
            // Reuses _foes and measures distance in XZ only, so height differences are ignored.
            _foes.Clear();
            foreach (var ch in Character.GetAllCharacters())
                if (Hostile(_character, ch) && Utils.DistanceXZ(ch.transform.position, at) <= range)
                    _foes.Add(ch);
            return _foes;
        }

        private bool InWard(Vector3 at) => ResidentWards.Permitting(at, _creator) != null;

        private float WeaponReach(float work)
        {
            var rt = GetComponent<RenegadeTag>();
            // Archers reach to bow range and others to the weapon's AI attack range, both capped
            // at the work radius. Example: reach 2.5 with a work radius of 30 gives 2.5.
            if (rt != null && rt.Role == Renegades.Core.RenegadeRole.Archer)
                return Math.Min(RenegadeBowItems.Range, work);
            var weapon = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
            // Без оружия — кулаки (2 м).
            return Math.Min(weapon != null ? weapon.m_shared.m_aiAttackRange : 2f, work);
        }

        // Раз в секунду: ищет врага у лежанки в обереге и даёт его ИИ как цель.
        private void GuardTick(float now)
        {
            if (now < _nextGuard) return;
            _nextGuard = now + Renegades.Core.ResidentGuard.CheckSeconds;
            LookGuard();
            // Turning guarding off also ends any call in progress and restores the leash.
            if (!On || !GuardOn || s_setTarget == null)
            {
                EndCall("охрана выключена");
                return;
            }
            var bed = ResidentBed.Find(_bed);
            if (bed == null)
            {
                EndCall("лежанка не загружена");
                return;
            }
            Vector3 home = bed.transform.position;
            float work = ResidentConfig.WorkRadius.Value;
            Character inAi = _ai.GetTargetCreature();
            var wards = PermittingWards(home, work);
            // Вызов уже идёт — ведём его.
            if (_call != null || _leashed)
            {
                KeepCall(now, home, work, inAi, wards);
                return;
            }
            // Охоту ведёт сам — не вмешиваемся.
            if (inAi != null) return;
            // Лежанка вне разрешающего оберега — охраны нет.
            if (!InWard(home)) return;
            var foes = FoesNear(home, work);
            if (foes.Count == 0) return;
            // Если его самого не бьют, задачу прерывают только по правилам.
            var step = CurrentStep();
            // Being attacked himself bypasses the job-order rules in MayCall.
            bool iAmTarget = false;
            foreach (var f in foes)
            {
                var fai = f.GetBaseAI();
                if (fai != null && fai.GetTargetCreature() == _character) { iAmTarget = true; break; }
            }
            if (!iAmTarget && !Renegades.Core.ResidentGuard.MayCall(JobOrder(), step)) return;
            var hits = ResidentGuardHits.Recent(now);
            // The ward flag on each recent hit is recomputed every tick from its XZ position.
            foreach (var h in hits) h.InWard = InWard(new Vector3(h.X, 0f, h.Z));
            var candidates = new List<Renegades.Core.GuardFoe>();
            // Each candidate's Id is its index in foes, so pick.Id maps back to both foes and
            // candidates.
            for (int k = 0; k < foes.Count; k++)
            {
                var ch = foes[k];
                var p = ch.transform.position;
                var id = ch.GetZDOID();
                var chAi = ch.GetBaseAI();
                var chTarget = chAi != null ? chAi.GetTargetCreature() : null;
                var chMonster = chAi as MonsterAI;
                var chStatic = chMonster != null ? chMonster.GetStaticTarget() : null;
                float ignoredTo;
                candidates.Add(new Renegades.Core.GuardFoe
                {
                    Id = k, X = p.x, Z = p.z, InWard = InWard(p),
                    AttacksFriend = chTarget != null && chTarget != ch
                        && (chTarget.IsPlayer() || chTarget.IsTamed())
                        && InWard(chTarget.transform.position)
                        && Utils.DistanceXZ(chTarget.transform.position, home) <= work,
                    TargetsWardPiece = chStatic != null && InWard(chStatic.transform.position),
                    Ignored = _ignore.TryGetValue(id, out ignoredTo) && now < ignoredTo,
                    Key = KeyOf(id), Animal = AnimalOf(ch), Aggressive = Aggressive(ch),
                    // Оберегов может быть несколько: расстояние до ближайшего края.
                    BeyondWard = Renegades.Core.ResidentGuard.BeyondWards(p.x, p.z, wards)
                });
            }
            var me = transform.position;
            var pick = Renegades.Core.ResidentGuard.Pick(candidates, hits, now, me.x, me.z,
                                                        home.x, home.z, work, ResidentConfig.GuardRange.Value,
                                                        GuardAnimalsOn, BeyondWard);
            if (pick == null) return;
            var target = foes[pick.Id];
            // Поводок шире обычного — иначе MonsterAI вернёт назад.
            ApplyLeash(home, work, wards);
            s_setTarget(_ai, target);
            _ai.Alert();
            // ИИ мог выбрать другую цель — поводок вернуть.
            if (_ai.GetTargetCreature() != target) { RestoreLeash(); return; }
            _call = target;
            float start = Vector3.Distance(me, target.transform.position);
            // The chase tracker starts from the current distance; KeepCall later asks it whether
            // to give up.
            _chase.Start(now, start);
            // Текущую задачу прервать.
            if (_job == Job.ToRepair || _job == Job.Patrol || _job == Job.ToCull || _job == Job.Culling) { SetJob(Job.Idle); _nextWork = now + CheckSeconds(); }
            else if (_job == Job.ToCauldron || _job == Job.Cauldron) EndCauldron("тревога");
            else if (_job == Job.ToChest || _job == Job.ChestWait) { SetJob(Job.Idle); _nextWork = now + CheckSeconds(); }
            Diag($"охрана: вызов к {target.m_name} ({ReasonText(pick.Reason)}), до цели " +
                 $"{start:0.0} м, от лежанки {Utils.DistanceXZ(target.transform.position, home):0.0} м, " +
                 $"за оберегом {candidates[pick.Id].BeyondWard:0.0} м, поводок {_ai.m_maxChaseDistance:0} м, задача была {step}");
        }

        private static string ReasonText(Renegades.Core.GuardReason r)
        {
            switch (r)
            {
                case Renegades.Core.GuardReason.Piece: return "бьёт постройку оберега";
                case Renegades.Core.GuardReason.Friend: return "нападает на игрока или питомца в обереге";
                default: return "в обереге рядом";
            }
        }

        // Цель ушла из области работы или далеко за оберег.
        private bool OutOfLeash(Character target, Vector3 home, float work,
                                List<Renegades.Core.PatrolWard> wards, out string why)
        {
            // The target is out when it is farther than the work radius from the bed in XZ.
            // Example: work 40 and distance 42 gives out. With any ward listed, it is also out
            // when it is farther than BeyondWard past the nearest ward's edge; with no wards, only
            // the work radius counts.
            var p = target.transform.position;
            float d = Utils.DistanceXZ(p, home);
            if (d > work) { why = $"цель вне области работы ({d:0.0} м от лежанки)"; return true; }
            // Край — у ближайшего из оберегов.
            float bw = Renegades.Core.ResidentGuard.BeyondWards(p.x, p.z, wards);
            if (wards.Count > 0 && bw > BeyondWard)
            { why = $"цель за оберегом ({bw:0.0} м от его края, предел {BeyondWard:0} м)"; return true; }
            why = "";
            return false;
        }

        // Погоня продолжается, пока цель жива, враждебна, в пределах и достижима.
        private void KeepCall(float now, Vector3 home, float work, Character target,
                              List<Renegades.Core.PatrolWard> wards)
        {
            // Target is whatever the AI holds now, which may differ from _call.
            if (target == null || target.IsDead())
            {
                EndCall(target == null ? "цели нет (убита или потеряна)" : "цель убита");
                return;
            }
            // A new target chosen by the AI is adopted only if it is hostile and inside the leash.
            // The chase tracker then restarts from its distance.
            if (target != _call)
            {
                // ИИ выбрал другого: годится — ведём его, нет — вызов окончен.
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
            if (OutOfLeash(target, home, work, wards, out string why))
            { Drop(target, why); return; }
            float dist = Vector3.Distance(transform.position, target.transform.position);
            // When the chase gives up, the target is ignored for IgnoreSeconds so the next tick
            // does not pick it again at once.
            if (_chase.GiveUp(now, dist, WeaponReach(work)))
            {
                _ignore[target.GetZDOID()] = now + Renegades.Core.ResidentGuard.IgnoreSeconds;
                Drop(target, $"не подойти к цели за {Renegades.Core.ResidentGuard.GiveUpSeconds:0} с (до неё {dist:0.0} м)");
                return;
            }
            // Reapplied every tick, because the ward list and positions may change during the
            // chase.
            ApplyLeash(home, work, wards);
        }

        private void Drop(Character target, string why)
        {
            // Targets are cleared only if the AI still holds this one, so a newer target chosen by
            // the AI is kept.
            if (_ai.GetTargetCreature() == target)
            {
                AiTarget(_ai) = null;
                AiStatic(_ai) = null;       // и цель-постройку тоже, а то сразу найдётся снова
                s_setAlerted?.Invoke(_ai, false);
            }
            EndCall(why);
        }

        private void EndCall(string why)
        {
            // Does nothing when no call or leash is active, which makes repeated calls cheap.
            if (_call == null && !_leashed) return;
            Diag("охрана: вызов окончен — " + why);
            _call = null;
            RestoreLeash();
            PruneIgnore(Time.time);
        }

        // Отписки не вечны: срок истёк — снова можно выбрать.
        private void PruneIgnore(float now)
        {
            // Expired entries are collected first and removed afterwards, because the dictionary
            // cannot change while it is being enumerated.
            if (_ignore.Count == 0) return;
            var done = new List<ZDOID>();
            foreach (var kv in _ignore)
                if (kv.Value <= now) done.Add(kv.Key);
            foreach (var id in done) _ignore.Remove(id);
        }

        // Поводок на время вызова: дальность погони и тревоги по оберегам вокруг лежанки.
        private void ApplyLeash(Vector3 home, float work, List<Renegades.Core.PatrolWard> wards)
        {
            // The original alert range is captured only when the leash is first applied, so repeat
            // calls do not store an already widened value.
            if (!_leashed)
            {
                _leashed = true;
                _baseAlert = _ai.m_alertRange;
            }
            float leash = Renegades.Core.ResidentGuard.Leash(wards, home.x, home.z, BeyondWard, work);
            _ai.m_maxChaseDistance = leash;
            float alert = Renegades.Core.ResidentGuard.AlertRange(_baseAlert, leash);
            // The alert range only ever grows here, never shrinks.
            if (_ai.m_alertRange < alert) _ai.m_alertRange = alert;
            // The value set here is remembered so RestoreLeash can tell whether anything else
            // changed it since.
            _setAlert = _ai.m_alertRange;
        }

        private void RestoreLeash()
        {
            if (!_leashed || _ai == null) return;
            _leashed = false;
            // Chase distance goes back to ChaseLimit, not to any earlier value.
            _ai.m_maxChaseDistance = ChaseLimit;
            // The alert range is restored only if it still equals the value set by ApplyLeash; any
            // later change is kept.
            if (Mathf.Approximately(_ai.m_alertRange, _setAlert)) _ai.m_alertRange = _baseAlert;
        }

        private static float Ground(Vector3 p)
        {
            // Without a ZoneSystem the point's own height is used as ground.
            return ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
        }

        private static bool AboveWater(Vector3 p)
        {
            // Without a ZoneSystem every point counts as above water.
            return ZoneSystem.instance == null || p.y >= ZoneSystem.instance.m_waterLevel;
        }

        // Маска «то, на что можно встать»: крыша, платформа, стена, утёс, пол.
        private static int FloorMask
        {
            get
            {
                // The mask and the terrain layer index are looked up together on first use; zero
                // means not looked up yet.
                if (s_floorMask == 0)
                {
                    s_floorMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
                    s_terrainLayer = LayerMask.NameToLayer("terrain");
                }
                return s_floorMask;
            }
        }
    }
}
