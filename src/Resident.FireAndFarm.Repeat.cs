/*
 * Runs a resident's supply and harvest errands, plus an archer's roll away from enemies.
 * PlanHarvest builds a trip from the Crops() table and ripe pickables near home. When seeds are
 * needed it sets _takeItem, _takeCount and _afterBed before StartLeg(Job.ToBed), so StepToBed
 * knows what to fetch and which leg comes next. Claim gates every chest access. StepToFire and
 * StepFeed hand fuel over one unit at a time; StepReturn, PutInto and DropRest put surplus back in
 * a chest or on the ground. The carried stack lives in _carry/_carryItem and is written out with
 * WriteCarry after each change; DodgeTick starts a roll that DodgeMotion then plays out and ends
 * with a shot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Returns the chest's inventory only when the bed has a valid view and a container, nobody
        /// has the chest open, this client owns the ZDO and the container reports no use. Every
        /// other case returns null, and callers react by retargeting.
        /// </summary>
        private Inventory Claim(ResidentBed bed)
        {
            var bedView = bed != null ? bed.View : null;
            var bedChest = bed != null ? bed.Container : null;
            if (bedView == null || !bedView.IsValid() || bedChest == null)
            {
                ClaimDiag("Claim: null (view/container недоступны)");
                return null;
            }
            if (bedView.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                ClaimDiag("Claim: null (s_inUse=1, сундук открыт)");
                MarkBusy(bed, "сундук открыт");
                return null; // резиденты не отнимают сундук у игрока
            }
            // Ownership is requested at most once per bed every 3 seconds, tracked in _bedAsked.
            // The request itself still returns null, so the chest can only be used on a later
            // call, after this client has become owner. Example: asked at 10.0 and called again at
            // 12.5, it only marks the bed busy; at 13.1 it asks again.
            if (!bedView.IsOwner())
            {
                float now = Time.time;
                if (_bedAsked.TryGetValue(bed.Id, out float asked) && now - asked < 3f)
                {
                    ClaimDiag("Claim: null (не владелец сундука, owner=" + bedView.GetZDO().GetOwner()
                        + "; ClaimOwnership уже запрошено)");
                    MarkBusy(bed, "владение сундуком не получено");
                    return null;
                }
                ClaimDiag("Claim: null (не владелец сундука, owner=" + bedView.GetZDO().GetOwner()
                    + "; запрошено ClaimOwnership)");
                _bedAsked[bed.Id] = now;
                bedView.ClaimOwnership();
                return null;
            }
            if (bedChest.IsInUse())
            {
                ClaimDiag("Claim: null (Container.IsInUse)");
                MarkBusy(bed, "сундук в использовании");
                return null;
            }
            return bedChest.GetInventory();
        }

        private void StepToBed()
        {
            var bed = LegBed();
            // The errand is dropped to Idle if the bed is gone or nothing is to be taken. It is
            // also dropped if the plan for the follow-up job has been cleared in the meantime:
            // _trip for fires, _harvest for crops, _kitchenTrip for stations.
            if (bed == null || _takeItem.Length == 0 || (_afterBed == Job.ToFire && _trip == null)
                || (_afterBed == Job.ToCrop && _harvest == null)
                || (_afterBed == Job.ToStation && _kitchenTrip == null))
            {
                SetJob(Job.Idle);
                return;
            }
            _point = bed.transform.position;
            // Until the resident is near the bed, each call only refreshes _point and returns.
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepToBed: дошёл до лежанки" + (bed.Id == _bed ? "" : " оберега " + bed.Id)
                + " (взять " + _takeCount + " " + _takeItem + ", затем " + _afterBed + ")");
            // Reaching its own bed resets _homeFails; beds of other wards leave the counter alone.
            if (bed.Id == _bed) _homeFails = 0;
            var chest = Claim(bed);
            // A chest that can't be claimed is handed to Retarget with the same ToBed job.
            if (chest == null) { Retarget(bed, Job.ToBed); return; }
            // несёт другой предмет — сначала сложить его в лежанку
            if (_carry > 0 && _carryItem != _takeItem)
            {
                // A different carried item has to leave the hands before _carryItem can switch to
                // the wanted one. PutInto returns -1 when the item has no prefab and the carry was
                // zeroed, which ends the errand. A positive result is the part that didn't fit: it
                // goes to the next shared bed with room, or is dropped here.
                int put = PutInto(chest);
                if (put < 0) { SetJob(Job.Idle); return; }
                if (put > 0)
                {
                    if (SharedStock && NextPutBed() != null)
                    {
                        StartLeg(Job.Returning); // к следующей лежанке с местом
                        return;
                    }
                    DropRest(bed); // все лежанки полны — на землю
                }
            }
            string name = SharedName(_takeItem);
            // Only a carry of the same item counts as already held, so a stack of something else
            // never offsets the request.
            int held = _carryItem == _takeItem ? _carry : 0;
            int have = name == null ? 0 : chest.CountItems(name);
            int want = ResidentFarm.Take(_takeCount, held, have);
            if (want > 0)
            {
                chest.RemoveItem(name, want);
                // считать то, что вынулось на самом деле
                int faken = Math.Max(0, have - chest.CountItems(name));
                if (faken > 0)
                {
                    _carry = held + faken;
                    _carryItem = _takeItem;
                    WriteCarry();
                }
                else
                {
                    MarkBusy(bed, "предмет не вынулся");
                }
            }
            int afterTake = _carryItem == _takeItem ? _carry : 0;
            // With a shared stock that is still short, the resident moves on to another bed.
            // _afterBed is saved before StartLeg and restored after it, so the follow-up job
            // survives the extra leg.
            if (SharedStock && ResidentStock.StillWanted(_takeCount, afterTake) > 0)
            {
                string next = NextTakeBed();
                if (next != null && next != bed.Id)
                {
                    Diag("запас: в лежанке " + bed.Id + " не хватило " + _takeItem
                        + " (есть " + afterTake + " из " + _takeCount + ") — к следующей");
                    var goal = _afterBed;
                    StartLeg(Job.ToBed);
                    _afterBed = goal;
                    return;
                }
            }
            // Clearing _legBed ends the bed leg before the resident heads to crops, a station or a
            // fire.
            _legBed = "";
            if (_afterBed == Job.ToCrop)
            {
                if (_harvest.SeedsRequired)
                {
                    // сколько грядок хватит засеять тем, что есть — остальные не трогать
                    int card = ResidentFarm.Replantable(_harvest, _carryItem, _carry);
                    if (card < _crops.Count)
                    {
                        Diag("урожай: семян " + _harvest.SeedItem + " хватает на " + card + " из "
                            + _crops.Count + " — остальное не трогаю");
                        _crops.RemoveRange(card, _crops.Count - card);
                    }
                    if (card == 0)
                    {
                        PlanNote("seedwait", _harvest.SeedItem);
                        RaiseRemark(ResidentRemark.WaitSeeds, _harvest.SeedItem);
                        _harvest = null;
                        EndTrip(CheckSeconds());
                        return;
                    }
                }
                else if (_harvest.SeedAmount > 0)
                {
                    // семян взято мало — отметить нехватку
                    if (_carryItem != _harvest.SeedItem || _carry < _harvest.SeedAmount)
                        _noSeeds = _harvest.SeedItem;
                }
                // The crop walk always restarts at the first remaining plot.
                _cropIndex = 0;
                StartLeg(Job.ToCrop);
                return;
            }
            // Fuel and station errands make no sense empty-handed, so a zero carry ends them here.
            if (_carry <= 0) { SetJob(Job.Idle); return; }
            if (_afterBed == Job.ToStation)
            {
                _stationIndex = 0;
                StartLeg(Job.ToStation);
                return;
            }
            _fireIndex = 0;
            StartLeg(Job.ToFire);
        }

        /// <summary>
        /// Only Fireplace and CookingStation expose a fuel item; any other component gives null,
        /// and CurrentFire skips it.
        /// </summary>
        private static ItemDrop FuelItem(Component c)
        {
            if (c is Fireplace fire) return fire.m_fuelItem;
            if (c is CookingStation cook) return cook.m_fuelItem;
            return null;
        }

        /// <summary>
        /// Any other component reports 0 capacity.
        /// </summary>
        private static float MaxFuel(Component c)
        {
            if (c is Fireplace fire) return fire.m_maxFuel;
            if (c is CookingStation cook) return cook.m_maxFuel;
            return 0f;
        }

        private UnityEngine.Component CurrentFire()
        {
            // Moves _fireIndex past fires that are destroyed, burn a different fuel than
            // _carryItem, lack a valid view, or stand where no ward permits _creator. Once the
            // list is exhausted it returns null and leaves the index at or past _fires.Count.
            while (_fireIndex < _fires.Count)
            {
                var fire = _fires[_fireIndex];
                var fuel = fire != null ? FuelItem(fire) : null;
                if (fuel != null && fuel.gameObject.name == _carryItem)
                {
                    var v = fire.GetComponent<ZNetView>();
                    if (v != null && v.IsValid() && ResidentWards.Permitting(fire.transform.position, _creator) != null)
                        return fire;
                }
                _fireIndex++;
            }
            return null;
        }

        private void NextFire()
        {
            // With fuel left and another usable fire, the resident walks on. Leftover fuel is
            // carried back to a bed. Empty hands go Idle and postpone the next work by
            // CheckSeconds.
            _fireIndex++;
            if (_carry > 0 && CurrentFire() != null) StartLeg(Job.ToFire);
            else if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + CheckSeconds(); }
        }

        private void StepToFire()
        {
            var fire = CurrentFire();
            // Pushing the index to the end makes NextFire's lookup fail. The resident then returns
            // any carry or goes idle instead of wandering to later fires.
            if (fire == null || _carry <= 0) { _fireIndex = _fires.Count; NextFire(); return; }
            _point = fire.transform.position;
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepToFire: дошёл до огня " + fire.gameObject.name + ", несёт " + _carry + " " + _carryItem);
            var view = fire.GetComponent<ZNetView>();
            // Feeding is capped by both the carry and what Need reports for the current fuel
            // against MaxFuel. Example: carrying 5 with a need of 3 feeds 3 and keeps 2 for the
            // next fire.
            _toFeed = Math.Min(_carry,
                ResidentRules.Need(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), MaxFuel(fire)));
            _nextFeed = 0f;
            SetJob(Job.Feeding);
        }

        private void StepFeed(float now)
        {
            var fire = CurrentFire();
            // The fire is re-checked on every tick, so a fire that goes away mid-feed moves the
            // resident on.
            if (fire == null || _toFeed <= 0 || _carry <= 0) { NextFire(); return; }
            if (now < _nextFeed) return;
            // One unit goes in every 0.3 seconds. A unit counts as delivered as soon as the RPC is
            // sent, and carry and remaining need both drop by one.
            _nextFeed = now + 0.3f;
            if (Dbg)
                Diag("StepFeed: RPC_AddFuel огню " + fire.gameObject.name
                    + ", топлива до=" + fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f).ToString("0.0")
                    + ", осталось кормить " + _toFeed + ", несёт " + _carry);
            fire.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            _carry--;
            _toFeed--;
            WriteCarry();
        }

        private void StepReturn()
        {
            // Nothing to put back means the return trip has no purpose.
            if (_carry <= 0) { SetJob(Job.Idle); return; }
            var bed = LegBed();
            if (bed == null) { SetJob(Job.Idle); return; }
            _point = bed.transform.position;
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepReturn: дошёл до лежанки" + (bed.Id == _bed ? "" : " оберега " + bed.Id) + ", несёт " + _carry);
            // As in StepToBed, reaching its own bed clears _homeFails, and an unclaimable chest
            // goes to Retarget.
            if (bed.Id == _bed) _homeFails = 0;
            var chest = Claim(bed);
            if (chest == null) { Retarget(bed, Job.Returning); return; }
            int before = _carry;
            int left = PutInto(chest);
            // ничего не влезло — ещё одна полная лежанка общего запаса: пометить и идти к следующей
            if (left > 0 && left == before) MarkBusy(bed, "не влезло ничего");
            if (left > 0)
            {
                if (SharedStock)
                {
                    string next = NextPutBed();
                    // Only a different bed counts; if NextPutBed names this same bed, the rest is
                    // dropped here rather than looping.
                    if (next != null && next != bed.Id)
                    {
                        Diag("запас: лежанка " + bed.Id + " полна — " + _carryItem + " ×" + left
                            + " несу в лежанку " + next);
                        StartLeg(Job.Returning);
                        return;
                    }
                }
                DropRest(bed);
            }
            _legBed = "";
            SetJob(Job.Idle);
            // Every finished return pauses new work for CheckSeconds.
            _nextWork = Time.time + CheckSeconds();
        }

        // положить запас в лежанку; -1 — предмета в префабах нет, запас сброшен
        // складывать пачками по стэку и считать, что легло на самом деле; возврат — сколько не влезло
        private int PutInto(Inventory inventory)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_carryItem) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || _carry <= 0) { _carry = 0; WriteCarry(); return -1; }
            string name = drop.m_itemData.m_shared.m_name;
            // The stack size is forced to at least 1 so each pass offers items.
            int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = _carry;
            while (left > 0)
            {
                int had = inventory.CountItems(name);
                // Each pass adds up to one stack and measures what actually landed. Example:
                // carrying 120 with a stack of 50 adds 50, 50 and then 20. If the chest fills
                // after 80, the next pass adds 0, the loop stops and 40 is returned.
                inventory.AddItem(prefab, Math.Min(left, max));
                int put = inventory.CountItems(name) - had;
                if (put <= 0) break;
                left -= put;
            }
            // The carry is rewritten only when something was stored.
            if (left < _carry) { _carry = left; WriteCarry(); }
            return left;
        }

        // не влезло в лежанку — кладём на землю у лежанки
        private void DropRest(ResidentBed bed)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_carryItem) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            int left = _carry;
            if (drop != null && left > 0 && bed != null)
            {
                // Clone gives a separate item instance for the world drop.
                var data = drop.m_itemData.Clone();
                data.m_dropPrefab = prefab; // Clone не несёт префаб: без него мир получил бы пустой предмет
                try
                {
                    // The item is dropped 0.8 above the bed's position, in one stack of the whole
                    // remainder.
                    ItemDrop.DropItem(data, left, bed.transform.position + Vector3.up * 0.8f, UnityEngine.Quaternion.identity);
                    // StockShared picks the message and remark type: all of a ward's beds full, or
                    // a single bed full.
                    bool stock = StockShared;
                    Diag((stock ? "все лежанки оберега полны: " : "лежанка полна: ") + _carryItem
                        + " ×" + left + " положено на землю у лежанки");
                    EventNote(stock ? "bedsfull" : "bedfull", "");
                    RaiseRemark(stock ? ResidentRemark.BedsFull : ResidentRemark.BedFull, "");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Отступники: житель — не удалось положить " + _carryItem
                        + " ×" + left + " у лежанки: " + ex.Message);
                }
            }
            // The carry is cleared in every case, even when nothing could be dropped or the drop
            // threw.
            _carry = 0;
            WriteCarry();
        }
        internal bool Move(float dt)
        {
            // Movement runs only on the owning client, with AI and a MoveTo target; otherwise
            // false tells the caller nothing moved.
            if (!_owner || _ai == null || MoveTo == null) return false;
            return MoveWithPassage(dt);
        }

        // неуязвим в начале переката
        internal bool DodgeInvincible => _dodging && Time.time < _dodgeInvincibleUntil;

        /// <summary>
        /// A missing config entry counts as dodging switched off.
        /// </summary>
        private static bool DodgeOn => ResidentConfig.Dodge != null && ResidentConfig.Dodge.Value;

        // перекат — только у лучника
        private bool IsArcher()
        {
            // The RenegadeTag lookup is cached in _tag after the first call.
            if (_tag == null) _tag = GetComponent<RenegadeTag>();
            return _tag != null && _tag.Role == RenegadeRole.Archer;
        }

        private bool BowInHand()
        {
            // A bow counts only when no tool is being held in its place.
            var w = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
            return w != null && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && !HoldsTool;
        }

        private void DodgeTick(float now)
        {
            // Only an archer that isn't already rolling, with dodging enabled, looks for threats.
            if (_dodging || !DodgeOn || !IsArcher()) return;
            if (_humanoid == null) _humanoid = GetComponent<Humanoid>();
            float range = ResidentConfig.DodgeRange.Value;
            var at = transform.position;
            Character foe = null;
            float foeDist = float.MaxValue;
            // The nearest foe is chosen by XZ distance among those FoesNear reports within
            // DodgeRange.
            foreach (var c in FoesNear(at, range))
            {
                float d = Utils.DistanceXZ(c.transform.position, at);
                if (d < foeDist) { foeDist = d; foe = c; }
            }
            // атака/земля/спотыкание — ворота (в Core); окно перезарядки — _dodgeReady
            bool midAction = _character.InAttack() || !_character.IsOnGround()
                || _character.IsStaggering() || _character.InDodge();
            if (foe == null || !ResidentDodge.Should(true, true, BowInHand(), midAction,
                    foeDist, range, now, _dodgeReady))
                return;
            var facing = transform.forward;
            var threat = foe.transform.position;
            // Pick gets the resident's position, the threat and the facing, and checks each
            // candidate direction through CanRoll.
            var roll = ResidentDodge.Pick(at.x, at.z, threat.x, threat.z,
                facing.x, facing.z,
                (x, z) => CanRoll(at, new Vector3(x, 0f, z)));
            // The full cooldown is set before the outcome is known. If no direction is clear, it
            // is cut to a 1-second retry.
            _dodgeReady = now + ResidentConfig.DodgeCooldown.Value;
            if (roll == null) { Diag("перекат: некуда (враг " + foe.m_name + " в " + foeDist.ToString("0.0") + " м)"); _dodgeReady = now + 1f; return; }
            var to = new Vector3(roll.X, 0f, roll.Z);
            var current = _ai.GetTargetCreature();
            // The shot afterwards goes at the AI's current live target when there is one,
            // otherwise at the foe that triggered the roll.
            _dodgeTarget = current != null && !current.IsDead() ? current : foe;
            _dodgeFrom = at;
            // The roll covers 4.5 along the picked direction, with 0.5 seconds of invincibility
            // from the start.
            _dodgeTo = at + to * 4.5f;
            _dodgeStart = now;
            _dodgeInvincibleUntil = now + 0.5f;
            _dodging = true;
            transform.rotation = Quaternion.LookRotation(to);
            Trigger("dodge");
            Diag("перекат от " + foe.m_name + " (" + foeDist.ToString("0.0") + " м) на " + 4.5f.ToString("0.0")
                + " м (" + (roll.Degrees == 0 ? "назад" : roll.Degrees + "°") + "), затем выстрел по "
                + _dodgeTarget.m_name);
        }

        private void DodgeMotion(float now)
        {
            if (!_dodging) return;
            // The roll is cancelled without moving the resident if this client no longer owns it
            // or the character is missing or dead.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _character == null || _character.IsDead())
            {
                _dodging = false; // не владелец или мёртв — перекат прерван
                return;
            }
            // t runs from 0 to 1 over RollMargin seconds, and SmoothStep eases it. Example: t 0.25
            // gives e 0.15625 and t 0.5 gives e 0.5, so the roll starts and ends slowly.
            float t = Mathf.Clamp01((now - _dodgeStart) / RollMargin);
            var step = _dodgeTo - _dodgeFrom;
            if (step.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.LookRotation(new Vector3(step.x, 0f, step.z));
            float e = Mathf.SmoothStep(0f, 1f, t);
            // позицию — через Rigidbody, если он есть, высоту не трогаем
            var r = _dodgeFrom + (_dodgeTo - _dodgeFrom) * e;
            var rb = _character.GetComponent<Rigidbody>();
            // Height comes from the Rigidbody when present, so only X and Z are interpolated, and
            // both body and transform get the same point.
            var h = rb != null ? rb.position : transform.position;
            var rolled = new Vector3(r.x, h.y, r.z);
            if (rb != null) rb.position = rolled;
            transform.position = rolled;
            if (t < 1f) return;
            _dodging = false;
            var foe = _dodgeTarget;
            _dodgeTarget = null;
            // The follow-up shot is skipped if the target died or the bow is no longer in hand.
            if (foe == null || foe.IsDead() || !BowInHand())
            {
                Diag("перекат: выстрела нет (" + (foe == null || foe.IsDead() ? "цели нет" : "лука в руках нет") + ")");
                return;
            }
            Vector3 to = foe.transform.position - transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f)
                transform.rotation = Quaternion.LookRotation(to);
            // StartAttack may refuse, and the result is only logged.
            bool started = _humanoid.StartAttack(foe, false);
            Diag("перекат окончен — выстрел по " + foe.m_name + (started ? "" : " не начат (игра отказала)"));
        }

        // проверка перед перекатом: по пути нет стены, под каждой точкой пути есть земля над водой
        private bool CanRoll(Vector3 from, Vector3 heading)
        {
            // The layer mask is built once and kept in s_dodgeMask.
            if (s_dodgeMask == 0)
                s_dodgeMask = UnityEngine.LayerMask.GetMask(
                    "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            const float Distance = 4.5f;
            // A chest-high ray 5.0 long, the roll plus 0.5, rejects any wall in the path.
            if (UnityEngine.Physics.Raycast(from + Vector3.up * 0.9f,
                heading, Distance + 0.5f, s_dodgeMask))
                return false;
            float ownGround = from.y; // грунт под каждым щупом, цепочкой
            // Three probes sit at 1.5, 3.0 and 4.5 along the heading. Each casts down from 1.8
            // above the previous probe's ground over 3.3, so each step's ground must lie between
            // 1.8 above and 1.5 below the one before. Every probe must be above water and pass
            // GroundSafe against the start height.
            for (int i = 1; i <= 3; i++)
            {
                Vector3 probe = from + heading * (Distance * i / 3f);
                if (!UnityEngine.Physics.Raycast(new Vector3(probe.x, ownGround + 1.5f + 0.3f, probe.z),
                    Vector3.down, out RaycastHit hit, 3.3f, s_dodgeMask))
                    return false;
                if (!AboveWater(hit.point)) return false;
                ownGround = hit.point.y;
                if (!GroundSafe(probe, from.y, out _)) return false;
            }
            // One more GroundSafe check runs at Distance + RollMargin ahead, beyond the landing
            // point.
            Vector3 end = from + heading * (Distance + RollMargin);
            return GroundSafe(end, from.y, out _);
        }

        // рецепты культиватора из ObjectDB, кэшируются на TableSeconds
        private static CropTable Crops()
        {
            float now = Time.time;
            // The cached table is reused within TableSeconds. The now >= s_tableAt test forces a
            // rebuild if the clock ever reads earlier than the cache time.
            if (s_table != null && now >= s_tableAt && now - s_tableAt < TableSeconds) return s_table;
            s_tableAt = now;
            var pieces = new List<CultivatorPiece>();
            // With no Cultivator in ObjectDB, the table is still built from an empty list.
            var cultivatorPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
            var cultivator = cultivatorPrefab != null ? cultivatorPrefab.GetComponent<ItemDrop>() : null;
            PieceTable table = cultivator != null ? cultivator.m_itemData.m_shared.m_buildPieces : null;
            if (table != null && table.m_pieces != null)
            {
                foreach (var go in table.m_pieces)
                {
                    if (go == null) continue;
                    var piece = go.GetComponent<Piece>();
                    var plant = go.GetComponent<Plant>();
                    // Each cultivator piece records its name, plus flags for pickable, plant,
                    // harvest, cultivated-ground requirement and attachment.
                    var p = new CultivatorPiece
                    {
                        Name = go.name,
                        IsPickable = go.GetComponent<Pickable>() != null,
                        IsPlant = plant != null,
                        Harvest = piece != null && piece.m_harvest,
                        NeedCultivated = (plant != null && plant.m_needCultivatedGround)
                            || (piece != null && piece.m_cultivatedGroundOnly),
                        Attached = plant != null && plant.m_attachDistance > 0f
                    };
                    // Only grown prefabs that are pickable are kept as harvest targets; every
                    // build resource with an item goes into Cost.
                    if (plant != null && plant.m_grownPrefabs != null)
                        foreach (var g in plant.m_grownPrefabs)
                            if (g != null && g.GetComponent<Pickable>() != null) p.Grown.Add(g.name);
                    if (piece != null && piece.m_resources != null)
                        foreach (var r in piece.m_resources)
                            if (r != null && r.m_resItem != null)
                                p.Cost.Add(new FarmCost { Item = r.m_resItem.gameObject.name, Amount = r.m_amount });
                    pieces.Add(p);
                }
            }
            s_table = ResidentFarm.Build(pieces);
            // The summary is logged only when the entry count changes, not on every rebuild. reb
            // counts grown crops that have a sapling to replant.
            if (s_table.Count != s_tableLogged)
            {
                s_tableLogged = s_table.Count;
                int reb = 0;
                foreach (var e in s_table.Grown.Values) if (e.Sapling.Length > 0) reb++;
                Plugin.Log.LogInfo("Отступники: житель — таблица культур из культиватора: выращиваемых "
                    + s_table.Grown.Count + " (перепосадка у " + reb + "), сажаемых напрямую "
                    + s_table.Placed.Count + (table == null ? " (культиватора нет в ObjectDB)" : ""));
            }
            return s_table;
        }

        // вспахана ли земля в этой точке
        private static bool Cultivated(Vector3 at)
        {
            // Points without a heightmap count as not cultivated.
            var map = Heightmap.FindHeightmap(at);
            return map != null && map.IsCultivated(at);
        }

        private bool PlanHarvest(Vector3 home, StringBuilder why)
        {
            // Returns true only when a harvest trip was set up and a leg started; why collects
            // reasons for diagnostics.
            if (!ResidentConfig.Harvest.Value) return false;
            // RPC_Pick у Pickable требует локального игрока
            if (Player.m_localPlayer == null)
            {
                why.Append("; урожай: нет локального игрока (RPC_Pick его требует)");
                return false;
            }
            var table = Crops();
            if (table.Count == 0)
            {
                why.Append("; урожай: таблица культур пуста");
                return false;
            }
            var radius = ResidentConfig.WorkRadius.Value;
            var scan = _scan?.Crops();
            // Candidates come from the _scan cache when present, otherwise from a physics overlap
            // around home. The overlap is capped by s_hits' length, which the diagnostics report
            // as a full buffer.
            int n = scan != null ? scan.Count : UnityEngine.Physics.OverlapSphereNonAlloc(home, radius, s_hits,
                s_cropMask != 0 ? s_cropMask : (s_cropMask = UnityEngine.LayerMask.GetMask(
                    "Default", "Default_small", "piece", "piece_nonsolid", "item")));
            var seen = new HashSet<Pickable>();
            var list = new List<Pickable>();
            var infos = new List<CropInfo>();
            for (int i = 0; i < n; i++)
            {
                var pickable = scan != null
                    ? (ResidentScan.Within(scan[i], home, radius) ? scan[i] : null)
                    : (s_hits[i] != null ? s_hits[i].GetComponentInParent<Pickable>() : null);
                // One plant can have several colliders; seen keeps each pickable once.
                if (pickable == null || !seen.Add(pickable)) continue;
                string prefab = Utils.GetPrefabName(pickable.gameObject);
                if (!table.Grown.ContainsKey(prefab) && !table.Placed.Contains(prefab)) continue;
                var zdo = pickable.GetComponent<ZNetView>();
                // Only entries of the crop table with a valid view that can be picked now go on,
                // so every CropInfo is marked ripe.
                if (zdo == null || !zdo.IsValid() || !pickable.CanBePicked()) continue;
                var at = pickable.transform.position;
                var plantedBy = pickable.GetComponent<Piece>();
                // Id is the index into list, which lets trip.Crops be mapped back to Pickables
                // after planning.
                infos.Add(new CropInfo
                {
                    Id = list.Count,
                    X = at.x,
                    Z = at.z,
                    Prefab = prefab,
                    Ripe = true,
                    InWard = ResidentWards.Permitting(at, _creator) != null,
                    Cultivated = Cultivated(at),
                    Creator = plantedBy != null ? plantedBy.GetCreator() : 0L
                });
                list.Add(pickable);
            }
            // With no config entry, harvesting requires seeds.
            bool needSeeds = ResidentConfig.HarvestNeedsSeeds == null || ResidentConfig.HarvestNeedsSeeds.Value;
            var trip = ResidentFarm.PlanHarvest(table, infos, home.x, home.z, ResidentConfig.WorkRadius.Value,
                ResidentConfig.HarvestPerTrip.Value, ResidentConfig.Replant.Value,
                item => InStock(item) + (item == _carryItem ? _carry : 0), _taken, _workers, needSeeds,
                out string missing);
            if (missing != null)
            {
                RaiseRemark(ResidentRemark.WaitSeeds, missing);
                if (trip == null) PlanNote("seedwait", missing);
                if (Dbg) why.Append("; урожай: семян ").Append(missing).Append(" нет в лежанках — грядку не трогаю");
            }
            if (Dbg)
            {
                why.Append(scan != null ? "; урожай: посадок в скане " : "; урожай: коллайдеров ").Append(n)
                    .Append(scan == null && n >= s_hits.Length ? " (буфер полон)" : "")
                    .Append(", спелых из таблицы культур ").Append(infos.Count).Append(':');
                int shown = 0;
                foreach (var info in infos)
                {
                    // At most 8 crops are listed in the diagnostics.
                    if (shown++ >= 8) { why.Append(" …"); break; }
                    var role = ResidentFarm.Classify(table, info.Prefab, info.Cultivated, info.Creator);
                    why.Append(" {").Append(info.Prefab).Append(" ward=").Append(info.InWard)
                        .Append(" вспахано=").Append(info.Cultivated)
                        .Append(" создатель=").Append(info.Creator).Append(" вид=").Append(role).Append('}');
                }
                why.Append("; поход за урожаем=").Append(trip == null ? "нет" :
                    (trip.Prefab + " ×" + trip.Crops.Count + " клеток " + trip.Cells.Count
                        + (trip.SeedTake > 0 ? ", росток " + trip.Sapling + ", семян " + trip.SeedItem
                            + " " + trip.SeedTake : ", без перепосадки")));
            }
            if (trip == null) return false;
            // ?? "" keeps _noSeeds non-null, so length checks elsewhere work.
            _noSeeds = ResidentStatus.MissingSeeds(table, trip, ResidentConfig.Replant.Value) ?? "";
            if (_noSeeds.Length > 0) RaiseRemark(ResidentRemark.NoSeeds, _noSeeds);
            _harvest = trip;
            _crops.Clear();
            // The planned indices are turned back into the actual pickables, in the trip's order.
            foreach (int i in trip.Crops) _crops.Add(list[i]);
            _cropIndex = 0;
            _picked = 0;
            _planted = 0;
            // The trip's cells go to ClaimTargets together with a descriptive label.
            ClaimTargets(trip.Cells, "урожай " + trip.Prefab + " ×" + trip.Crops.Count + ", клеток " + trip.Cells.Count);
            // семена сначала взять из лежанки
            if (trip.SeedTake > 0)
            {
                _takeItem = trip.SeedItem;
                _takeCount = trip.SeedTake;
                _afterBed = Job.ToCrop;
                StartLeg(Job.ToBed);
            }
            else
            {
                StartLeg(Job.ToCrop);
            }
            return true;
        }

        private Pickable CurrentCrop()
        {
            // Skips crops that are gone, already picked, lack a valid view, or stand where no ward
            // permits _creator. It returns null once the list runs out.
            while (_cropIndex < _crops.Count)
            {
                var pickable = _crops[_cropIndex];
                if (pickable != null && pickable.CanBePicked())
                {
                    var v = pickable.GetComponent<ZNetView>();
                    if (v != null && v.IsValid() && ResidentWards.Permitting(pickable.transform.position, _creator) != null)
                        return pickable;
                }
                _cropIndex++;
            }
            return null;
        }

        private void NextCrop()
        {
            _cropIndex++;
            // After the last usable crop, the pick and plant counts are logged and the trip ends
            // with a CheckSeconds pause.
            if (CurrentCrop() != null) StartLeg(Job.ToCrop);
            else
            {
                Diag("урожай: собрано " + _picked + ", посажено " + _planted
                    + (_harvest != null ? " (" + _harvest.Prefab + ")" : "")
                    + ", несёт " + _carry + " " + _carryItem);
                EndTrip(CheckSeconds());
            }
        }

        // несёт достаточно семян для перепосадки
        private bool Replanting => _harvest != null && _harvest.SeedAmount > 0 && _harvest.Sapling.Length > 0
            && _carryItem == _harvest.SeedItem && _carry >= _harvest.SeedAmount;
    }
}
