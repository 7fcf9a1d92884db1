/*
 * Runs a settlement resident's work cycle: PlanJob picks one job per pass, and the Step methods
 * carry it out leg by leg. PlanJob needs a bed whose container has an inventory and a ward near it
 * that permits the creator. It then ranks refuel trips first, followed by gathering, returning
 * leftover carry, and the specialty-ordered kitchen and farm steps. The Step methods move the
 * resident to _point and then claim a chest through Claim. They take or put goods with PutInto,
 * feed fires one unit at a time, and drop whatever cannot be stored with DropOnGround. They share
 * _carry/_carryItem (saved with WriteCarry), _fires/_fireIndex, and
 * _takeItem/_takeCount/_afterBed, which PlanJob sets before a leg starts. On death, what was
 * carried and the _pot contents are dropped at the body.
 */
using System;
using System.Linq;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Decides the next job, returning early with a plan note when there is no usable bed
        /// inventory or no permitting ward. Otherwise it builds fire candidates and tries the
        /// priorities in order, stopping at the first that starts a leg. The debug reason text is
        /// collected in why and written with PlanReason on every path that gets past the ward
        /// check.
        /// </summary>
        private void PlanJob()
        {
            // The old flag is kept because _cooking is recomputed further down from PlanWatch,
            // while ResidentScans.Get still receives the value from the previous pass.
            bool wasCooking = _cooking;
            _cooking = false;
            ClearOrderHold();
            ClearPlanNotes();
            ResidentBed bedObj = ResidentBed.Find(_bed);
            // Debug only: when the bed id cannot be found, every known bed id is listed so the
            // mismatch can be seen in the reason text.
            if (Dbg && bedObj == null)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var x in ResidentBed.All) { sb.Append(x != null ? x.Id : "null").Append(' '); }
                PlanReason("лежанка не найдена: ищем " + _bed + ", ResidentBed.All=" + ResidentBed.All.Count.ToString() + " [" + sb + "]");
            }
            // Null when either the bed object or its Container is missing. Both cases end planning
            // with the "nobed" note, and only the second adds a reason.
            Inventory bed = bedObj != null && bedObj.Container != null ? bedObj.Container.GetInventory() : null;
            if (bed == null)
            {
                PlanNote("nobed", "");
                if (bedObj != null) { PlanReason("инвентарь лежанки null (Container=" + (bedObj.Container != null).ToString() + ")"); }
                return;
            }
            UpdateSpecialty(bed);
            Vector3 home = bedObj.transform.position;
            // The ward must permit the creator at the bed position itself. Without one, nothing
            // runs, not even returning carried goods.
            if (ResidentWards.Permitting(home, _creator) == null)
            {
                PlanNote("noward", "");
                if (Dbg) { PlanReason("нет оберега, пускающего создателя у лежанки; " + WardsText(home)); }
                return;
            }
            ReadQueue(home);
            CollectStockBeds(bedObj);
            SurveyHerd(home);
            float radius = ResidentConfig.WorkRadius.Value;

            _scan = ResidentScans.Get(home, radius, wasCooking);
            var named = new System.Collections.Generic.List<UnityEngine.Component>();
            var candidates = new System.Collections.Generic.List<Renegades.Core.FireInfo>();
            var trace = new System.Text.StringBuilder();
            // A fireplace inside the radius passes through the checks in order, and only the first
            // failing reason is kept in skip. Debug tracing lists every in-radius fireplace,
            // including skipped ones.
            foreach (Fireplace fp in _scan.Fires)
            {
                if (!ResidentScan.Within(fp, home, radius)) { continue; }
                string skip = null;
                if (fp.m_infiniteFuel) { skip = "infinite"; }
                else if (!fp.m_canRefill) { skip = "!canRefill"; }
                else if (fp.m_fuelItem == null) { skip = "fuelItem null"; }
                else if (fp.GetComponent<Smelter>() != null) { skip = "smelter"; }
                else if (fp.GetComponent<CookingStation>() != null) { skip = "cooking"; }
                ZNetView nv = fp.GetComponent<ZNetView>();
                // The view check comes after the component checks, so their reasons take priority.
                // Accepted fires must have a valid view because their fuel is read from its ZDO
                // when the candidate is built.
                if (skip == null && (nv == null || !nv.IsValid())) { skip = "ZNetView невалиден"; }
                if (skip == null && Taken(fp)) { skip = "занят другим жителем"; }
                if (Dbg)
                {
                    // In the debug trace, fuel shows -1 when the view is missing or invalid.
                    float f = nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : -1f;
                    trace.Append(" {").Append(fp.gameObject.name)
                         .Append(" d=").Append(Utils.DistanceXZ(fp.transform.position, home).ToString("0.0"))
                         .Append(" fuel=").Append(f.ToString("0.0")).Append('/').Append(fp.m_maxFuel.ToString("0"))
                         .Append(" item=").Append(fp.m_fuelItem != null ? fp.m_fuelItem.gameObject.name : "null")
                         .Append(" ward=").Append((ResidentWards.Permitting(fp.transform.position, _creator) != null))
                         .Append(skip != null ? " пропуск:" + skip : "").Append('}');
                }
                if (skip != null) { continue; }
                Vector3 pos = fp.transform.position;
                // Id is the index the component will have in named, so trip.Fires indices map
                // straight back to components later. For example, the third accepted fire gets Id
                // 2, and named[2] is that fire.
                candidates.Add(new Renegades.Core.FireInfo
                {
                    Id = named.Count,
                    X = pos.x,
                    Z = pos.z,
                    Fuel = nv.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                    MaxFuel = fp.m_maxFuel,
                    FuelItem = fp.m_fuelItem.gameObject.name,
                    InWard = (ResidentWards.Permitting(pos, _creator) != null)
                });
                named.Add(fp);
            }

            // Сколько чего лежит в сундуке уже сейчас + сколько несу с собой.
            Func<string, int> inStock = null;
            // Chest stock plus what is carried, counted only when the carried item is the one
            // asked about. For example, with 5 in the chest and 3 of the same item carried, the
            // result is 8; if the 3 carried are another item, it is 5.
            inStock = delegate (string it) { return InStock(it) + ((it == _carryItem) ? _carry : 0); };
            ScanKitchen();

            if (CookOn)
            {
                // Receives the same lists, so anything it appends goes into the pool that
                // PickFires and MissingFuel see.
                AddFuelStations(named, candidates, inStock, trace);
            }
            // Cooking counts as ongoing when PlanWatch returns a non-negative result. When it does
            // not, the watch target is cleared.
            _cooking = Renegades.Core.ResidentKitchen.PlanWatch(_cookInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value) >= 0;
            if (!_cooking) { _watch = null; }

            // PickFires selects candidates under the RefuelBelow threshold. PlanTrip then turns
            // them into one item, a take count bounded by CarryMax, and fire indices, or null when
            // no trip is possible.
            var under = Renegades.Core.ResidentRules.PickFires(
                candidates, home.x, home.z, ResidentConfig.WorkRadius.Value,
                ResidentConfig.RefuelBelow.Value, inStock);
            var trip = Renegades.Core.ResidentRules.PlanTrip(under, ResidentConfig.CarryMax.Value, inStock);

            var why = new System.Text.StringBuilder();
            if (Dbg)
            {
                var present = new System.Text.StringBuilder();
                // Each fuel item is reported only once, even when several fires burn it.
                var asked = new System.Collections.Generic.HashSet<string>();
                foreach (var c in candidates)
                {
                    if (!asked.Add(c.FuelItem)) { continue; }
                    present.Append(c.FuelItem).Append('=').Append(inStock(c.FuelItem)).Append(' ');
                }
                why.Append("лежанка ok, оберег ok (лежанок в запасе ").Append(_stockBeds.Count.ToString()).Append("; ")
                    .Append(WardsText(home)).Append("); в радиусе ")
                    .Append(ResidentScans.CountPieces(home, radius).ToString())
                    .Append(" построек, огней-кандидатов:").Append(trace)
                    .Append("; топливо в лежанке/с собой: ").Append(present)
                    .Append("; подходит под подкладку=").Append(under.Count.ToString())
                    .Append("; поход=").Append(trip == null ? "нет" : trip.Item + " взять " + trip.Take.ToString() + " огней " + trip.Fires.Count.ToString())
                    .Append("; RefuelBelow=")
                    .Append(ResidentConfig.RefuelBelow.Value.ToString())
                    .Append(" WorkRadius=").Append(ResidentConfig.WorkRadius.Value.ToString())
                    .Append("; очередь: жителей в обереге ").Append(_workers.ToString())
                    .Append(", занято другими ").Append((_taken.Count - _skippedNow).ToString())
                    .Append(", недостижимых (пропуск) ").Append(_skippedNow.ToString());
            }

            // A refuel trip takes priority over every other job. The fires are resolved from named
            // by index, claimed, and visited in list order starting at index 0.
            if (trip != null)
            {
                PlanReason(why.ToString());
                _trip = trip;
                _fires.Clear();
                foreach (int i in trip.Fires) { _fires.Add(named[i]); }
                _fireIndex = 0;
                ClaimTargets(KeysOf(_fires), "огни (" + _fires.Count.ToString() + ")");
                _takeItem = trip.Item;
                _takeCount = trip.Take;
                // This is set on both paths, so if the resident goes to the bed first, StepToBed
                // continues on to the fires.
                _afterBed = Job.ToFire;
                // When the resident already carries enough of the trip item, the chest stop is
                // skipped. For example, carrying 10 of the item when the trip takes 8 goes
                // straight to the fires.
                if (_carry >= trip.Take && _carryItem == trip.Item) { StartLeg(Job.ToFire); return; }
                StartLeg(Job.ToBed);
                return;
            }

            // В мире огонь требует топлива, а лежанка пуста.
            string missing = Renegades.Core.ResidentStatus.MissingFuel(candidates, home.x, home.z, radius, ResidentConfig.RefuelBelow.Value, inStock);
            if (missing != null)
            {
                PlanNote(StockShared ? "nofuelw" : "nofuel", missing);
                RaiseRemark(StockShared ? ResidentRemark.NoFuelWard : ResidentRemark.NoFuel, missing);
                if (Dbg) { why.Append("; огню нужно ").Append(missing).Append(", в лежанке нет"); }
            }

            if (PlanGather(why))
            {
                PlanReason(why.ToString());
                return;
            }
            // Leftover carry goes back to storage before any specialty job may start.
            if (_carry > 0)
            {
                PlanReason(why.Append("; несёт ").Append(_carry).Append(' ').Append(_carryItem).Append(" — сперва назад").ToString());
                StartLeg(Job.Returning);
                return;
            }

            // The first step in the specialty order whose planner reports success wins, and the
            // steps after it are not tried. While an order hold is active, the steps
            // CookHold.Skips names are passed over.
            var order = JobOrder();
            if (Dbg) { why.Append("; специальность ").Append(Renegades.Core.ResidentSpecialties.Name(_specialty)).Append(", порядок ").Append(string.Join(">", order)); if (_cooking) { why.Append("; на станциях готовится"); } }
            foreach (var st in order)
            {
                if (OrderHeld && Renegades.Core.CookHold.Skips(st))
                {
                    if (Dbg) { why.Append("; пропуск ").Append(st).Append(" (заказ держит у кухни)"); }
                    continue;
                }
                bool taken = false;
                switch (st)
                {
                case Renegades.Core.KitchenStep.TakeDone: taken = PlanTakeOff(home, why); break;
                case Renegades.Core.KitchenStep.Harvest: taken = PlanHarvest(home, why); break;
                case Renegades.Core.KitchenStep.Cook: taken = PlanCook(home, why); break;
                case Renegades.Core.KitchenStep.Brew: taken = PlanBrew(home, why); break;
                case Renegades.Core.KitchenStep.Hives: taken = PlanHives(home, why); break;
                case Renegades.Core.KitchenStep.Watch: taken = PlanWatch(home, why); break;
                case Renegades.Core.KitchenStep.Guard:
                    // Guard counts as taken whenever a call is pending, which blocks every step
                    // ordered after it.
                    taken = _call != null;
                    if (taken && Dbg) { why.Append("; охрана: идёт вызов"); }
                    break;
                case Renegades.Core.KitchenStep.Repair: taken = PlanRepair(home, why); break;
                case Renegades.Core.KitchenStep.Patrol: taken = PlanPatrol(home, why); break;
                case Renegades.Core.KitchenStep.Cauldron: taken = PlanCauldron(home, why); break;
                case Renegades.Core.KitchenStep.Herd: taken = PlanHerd(home, why); break;
                }
                if (taken) { break; }
            }
            PlanReason(why.ToString());
        }

        /// <summary>
        /// Returns the chest inventory only when the view is valid, the container exists, the ZDO
        /// in-use flag is not 1, this client owns the view, and the container is not in use;
        /// otherwise it returns null. The first non-owner attempt requests ownership. Further
        /// attempts within 3 seconds only mark the bed busy. For example, a request at t=10
        /// followed by a call at 11.5 marks the bed busy, while a call at 13.5 requests ownership
        /// again.
        /// </summary>
        private Inventory Claim(ResidentBed bed)
        {
            ZNetView view = bed != null ? bed.View : null;
            Container container = bed != null ? bed.Container : null;
            if (view == null || !view.IsValid() || container == null) { ClaimDiag("Claim: null (view/container недоступны)"); return null; }
            // The ZDO flag is read before ownership, so a chest that is open is neither taken over
            // nor asked for.
            if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) { ClaimDiag("Claim: null (s_inUse=1, сундук открыт)"); MarkBusy(bed, "сундук открыт"); return null; }
            if (!view.IsOwner())
            {
                float now = Time.time;
                float last;
                if (_bedAsked.TryGetValue(bed.Id, out last) && now - last < Renegades.Core.ResidentStock.ClaimGapSeconds)
                {
                    ClaimDiag("Claim: null (не владелец сундука, owner=" + view.GetZDO().GetOwner().ToString() + "; ClaimOwnership уже запрошено)");
                    MarkBusy(bed, "владение сундуком не получено");
                    return null;
                }
                ClaimDiag("Claim: null (не владелец сундука, owner=" + view.GetZDO().GetOwner().ToString() + "; запрошено ClaimOwnership)");
                _bedAsked[bed.Id] = now;
                view.ClaimOwnership();
                return null;
            }
            if (container.IsInUse()) { ClaimDiag("Claim: null (Container.IsInUse)"); MarkBusy(bed, "сундук в использовании"); return null; }
            return container.GetInventory();
        }

        /// <summary>
        /// Walks to the leg's chest, and goes idle if the follow-on job's plan object or the take
        /// item is gone. On arrival it stores any carry of another kind and takes what it can
        /// without touching reservations. It moves on to another shared bed if still short, then
        /// starts the follow-on leg named by _afterBed.
        /// </summary>
        private void StepToBed()
        {
            ResidentBed bed = LegBed();
            if (bed == null || _takeItem.Length == 0 ||
                (_afterBed == Job.ToFire && _trip == null) ||
                (_afterBed == Job.ToCrop && _harvest == null) ||
                (_afterBed == Job.ToStation && _kitchenTrip == null)) { SetJob(Job.Idle); return; }

            _point = bed.transform.position;
            // Each call before arrival only refreshes the destination and returns.
            if (!Near(transform.position, _point)) { return; }
            DiagLeg("StepToBed: дошёл до лежанки" + (bed.Id == _bed ? "" : " оберега " + bed.Id) + " (взять " + _takeCount.ToString() + " " + _takeItem + ", затем " + _afterBed + ")");
            if (bed.Id == _bed)
            {
                _homeFails = 0;
                if (_deliver) { SetJob(Job.Idle); return; }
            }
            Inventory chest = Claim(bed);
            // A null chest means it is busy or ownership is still pending, and Retarget decides
            // where the ToBed leg goes next.
            if (chest == null) { Retarget(bed, Job.ToBed); return; }
            if (_carry > 0 && _carryItem != _takeItem)
            {
                int unplaced = PutInto(chest, bed);       // ноша другого вида — сперва в сундук
                // A negative result means the carried prefab could not be resolved. PutInto has
                // already zeroed the carry in that case.
                if (unplaced < 0) { SetJob(Job.Idle); return; }
                if (unplaced > 0)
                {
                    // When shared stock has another bed that can hold the leftover, a return leg
                    // is started instead of dropping it, and the take is abandoned for this pass.
                    if (SharedStock && NextPutBed() != null) { StartLeg(Job.Returning); return; }
                    DropRest(bed);                        // хранить негде — на землю
                }
            }
            string shared = SharedName(_takeItem);
            int own = _carryItem == _takeItem ? _carry : 0;
            int takingFrom = shared == null ? 0 : chest.CountItems(shared);
            // Take combines the wanted count, the amount already carried of this item, and what
            // the chest holds beyond reservations. The Max keeps that available figure from going
            // negative when reservations exceed the count.
            int free = Renegades.Core.ResidentFarm.Take(_takeCount, own,
                Math.Max(0, takingFrom - Reserved(bed, chest, _takeItem)));  // чужие пометки не трогаю
            if (free > 0)
            {
                chest.RemoveItem(shared, free);
                // The count removed is measured by recounting rather than trusting the request.
                // For example, 12 before and 7 after gives 5.
                int removed = Math.Max(0, takingFrom - chest.CountItems(shared));  // сколько вынулось по факту
                NoteTake(bed, chest, _takeItem, removed);
                // When nothing came out, the bed is marked busy, but the step still continues with
                // what is carried.
                if (removed > 0) { _carry = own + removed; _carryItem = _takeItem; WriteCarry(); } else { MarkBusy(bed, "предмет не вынулся"); }
            }
            int heldHere = _carryItem == _takeItem ? _carry : 0;
            // When shared stock is on and the take is still short, the next bed in the stock order
            // is visited. The current bed is never chosen twice in a row.
            if (SharedStock && Renegades.Core.ResidentStock.StillWanted(_takeCount, heldHere) > 0)
            {
                string next = NextTakeBed();
                if (next != null && next != bed.Id)
                {
                    Diag("запас: в лежанке " + bed.Id + " не хватило " + _takeItem + " (есть " + heldHere.ToString() + " из " + _takeCount.ToString() + ") — к следующей");
                    Job after = _afterBed;
                    StartLeg(Job.ToBed);                 // _afterBed поход сбросил
                    _afterBed = after;
                    return;
                }
            }
            _legBed = "";
            if (_afterBed == Job.ToCrop)
            {
                // Семян хватило только на часть грядок — лишние не трогаю.
                if (_harvest.SeedsRequired)
                {
                    // Replantable limits how many queued crops the carried seeds cover. For
                    // example, a result of 3 with 5 crops queued drops the last 2. A result of 0
                    // abandons the harvest and waits for seeds.
                    int want = Renegades.Core.ResidentFarm.Replantable(_harvest, _carryItem, _carry);
                    if (want < _crops.Count)
                    {
                        Diag("урожай: семян " + _harvest.SeedItem + " хватает на " + want.ToString() + " из " + _crops.Count.ToString() + " — остальное не трогаю");
                        _crops.RemoveRange(want, _crops.Count - want);
                    }
                    if (want == 0) { PlanNote("seedwait", _harvest.SeedItem); RaiseRemark(ResidentRemark.WaitSeeds, _harvest.SeedItem); _harvest = null; EndTrip(CheckSeconds()); return; }
                }
                else if (_harvest.SeedAmount > 0 && (_carryItem != _harvest.SeedItem || _carry < _harvest.SeedAmount))
                {
                    // Crops that do not require seeds still go ahead. The missing seed item is
                    // only recorded in _noSeeds.
                    _noSeeds = _harvest.SeedItem;
                }
                _cropIndex = 0;
                StartLeg(Job.ToCrop);
                return;
            }
            // Every remaining follow-on job needs something carried, so an empty hand ends here.
            // Anything not returning or heading to a station goes to the fires from the first one.
            if (_carry <= 0) { SetJob(Job.Idle); return; }
            if (_afterBed == Job.Returning) { StartLeg(Job.Returning); return; }
            if (_afterBed == Job.ToStation) { _stationIndex = 0; StartLeg(Job.ToStation); return; }
            _fireIndex = 0;
            StartLeg(Job.ToFire);
        }

        /// <summary>
        /// Entries in _fires come from named, which may hold more than Fireplace components. Any
        /// other type gives no fuel item, so CurrentFire skips it.
        /// </summary>
        private static ItemDrop FuelItem(UnityEngine.Component c)
        {
            Fireplace fp = c as Fireplace;
            if (fp != null) { return fp.m_fuelItem; }
            CookingStation cs = c as CookingStation;
            return cs != null ? cs.m_fuelItem : null;
        }

        /// <summary>
        /// Components that are neither a Fireplace nor a CookingStation report 0.
        /// </summary>
        private static float MaxFuel(UnityEngine.Component c)
        {
            Fireplace fp = c as Fireplace;
            if (fp != null) { return fp.m_maxFuel; }
            CookingStation cs = c as CookingStation;
            return cs != null ? cs.m_maxFuel : 0f;
        }

        /// <summary>
        /// Advances _fireIndex past entries that are destroyed, burn a different fuel than the
        /// carried item, lack a valid view, or stand outside a permitting ward. It returns the
        /// first usable one, or null with the index left at the end of the list.
        /// </summary>
        private UnityEngine.Component CurrentFire()
        {
            while (_fireIndex < _fires.Count)
            {
                UnityEngine.Component c = _fires[_fireIndex];
                ItemDrop fuel = c != null ? FuelItem(c) : null;
                if (fuel != null && fuel.gameObject.name == _carryItem)
                {
                    ZNetView nv = c.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && ResidentWards.Permitting(c.transform.position, _creator) != null) { return c; }
                }
                _fireIndex++;
            }
            return null;
        }

        private void NextFire()
        {
            _fireIndex++;
            // Fuel left over goes to the next usable fire, or back to storage if none remain. The
            // empty-handed case waits CheckSeconds before planning again.
            if (_carry > 0 && CurrentFire() != null) { StartLeg(Job.ToFire); return; }
            if (_carry > 0) { StartLeg(Job.Returning); return; }
            SetJob(Job.Idle);
            _nextWork = Time.time + CheckSeconds();
        }

        private void StepToFire()
        {
            UnityEngine.Component fire = CurrentFire();
            // Moving the index to the end makes NextFire find no fire, so it falls straight
            // through to returning leftover fuel or idling.
            if (fire == null || _carry <= 0) { _fireIndex = _fires.Count; NextFire(); return; }

            _point = fire.transform.position;
            if (!Near(transform.position, _point)) { return; }
            DiagLeg("StepToFire: дошёл до огня " + fire.gameObject.name + ", несёт " + _carry.ToString() + " " + _carryItem);

            ZNetView v = fire.GetComponent<ZNetView>();
            // Feeds no more than is carried and no more than Need reports for the current fuel
            // level. For example, carrying 6 when Need gives 3 sets up 3 units.
            _toFeed = Math.Min(_carry, Renegades.Core.ResidentRules.Need(v.GetZDO().GetFloat(ZDOVars.s_fuel, 0f), MaxFuel(fire)));
            _nextFeed = 0f;
            SetJob(Job.Feeding);
        }

        /// <summary>
        /// Adds one unit per call at most every 0.3 seconds, and hands over to NextFire when the
        /// fire, the feed count or the carry runs out.
        /// </summary>
        private void StepFeed(float now)
        {
            UnityEngine.Component fire = CurrentFire();
            if (fire == null || _toFeed <= 0 || _carry <= 0) { NextFire(); return; }
            if (now < _nextFeed) { return; }
            _nextFeed = now + FeedSeconds;

            float fuel = fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel is rounded up before the comparison. For example, 9.2 of 10 rounds to 10 and
            // counts as full.
            if (Mathf.CeilToInt(fuel) >= MaxFuel(fire)) { Diag("StepFeed: огонь " + fire.gameObject.name + " уже полон (" + fuel.ToString("0.0") + ") — дальше"); _toFeed = 0; NextFire(); return; }
            if (Dbg) { Diag("StepFeed: RPC_AddFuel огню " + fire.gameObject.name + ", топлива до=" + fire.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f).ToString("0.0") + ", осталось кормить " + _toFeed.ToString() + ", несёт " + _carry.ToString()); }
            // The carry and the remaining feed count drop by one right after the call, without
            // rereading the fire's fuel, and the new carry is saved at once.
            fire.GetComponent<ZNetView>().InvokeRPC("RPC_AddFuel");
            _carry--;
            _toFeed--;
            WriteCarry();
        }

        /// <summary>
        /// Carries leftover goods to the leg's chest. It stores what fits, moves on to another
        /// shared bed if one is named, and drops the rest on the ground. Afterwards it waits
        /// CheckSeconds before the next plan.
        /// </summary>
        private void StepReturn()
        {
            if (_carry <= 0) { SetJob(Job.Idle); return; }
            ResidentBed bed = LegBed();
            if (bed == null) { SetJob(Job.Idle); return; }

            _point = bed.transform.position;
            if (!Near(transform.position, _point)) { return; }
            DiagLeg("StepReturn: дошёл до лежанки" + (bed.Id == _bed ? "" : " оберега " + bed.Id) + ", несёт " + _carry.ToString());
            if (bed.Id == _bed) { _homeFails = 0; }
            Inventory chest = Claim(bed);
            if (chest == null) { Retarget(bed, Job.Returning); return; }
            int was = _carry;
            int unplaced = PutInto(chest, bed);
            // When no single unit fit, the bed is marked busy so later choices can take that into
            // account.
            if (unplaced > 0 && unplaced == was) { MarkBusy(bed, "не влезло ничего"); }
            if (unplaced > 0)
            {
                if (SharedStock)
                {
                    string nb = NextPutBed();
                    if (nb != null && nb != bed.Id)
                    {
                        Diag("запас: лежанка " + bed.Id + " полна — " + _carryItem + " ×" + unplaced.ToString() + " несу в лежанку " + nb);
                        StartLeg(Job.Returning);
                        return;
                    }
                }
                DropRest(bed);   // лежанка забита — на землю
            }
            _legBed = "";
            SetJob(Job.Idle);
            _nextWork = Time.time + CheckSeconds();
        }

        /// <summary>Кладёт всё, что несу (этого вида), в выбранный сундук; сколько не влезло, — в _carry.</summary>
        private int PutInto(Inventory inventory, ResidentBed bed)
        {
            // Stores the carry in stack-sized passes and measures each pass by recounting the
            // item's shared name. It stops as soon as a pass adds nothing. For example, 120
            // carried with a stack size of 50 adds 50, then 30 when only 30 fit, then 0, and
            // returns 40. It returns -1, with the carry zeroed, when the prefab is unknown or
            // nothing is carried.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_carryItem) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || _carry <= 0) { _carry = 0; WriteCarry(); return -1; }
            string name = drop.m_itemData.m_shared.m_name;
            int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = _carry;
            int before = inventory.CountItems(name);
            while (left > 0)
            {
                int had = inventory.CountItems(name);
                inventory.AddItem(prefab, Math.Min(left, stack));
                int grew = inventory.CountItems(name) - had;
                if (grew <= 0) { break; }  // сундук полон
                left -= grew;
            }
            // The put is noted with the count before and the amount actually stored, which is 80
            // in the example above.
            NotePut(bed, inventory, _carryItem, before, _carry - left);
            if (left < _carry) { _carry = left; WriteCarry(); }
            return left;
        }

        /// <summary>
        /// Drops the whole carry 0.8 units above the bed and reports a full bed, or full beds when
        /// stock is shared. A failure is only logged. The carry is zeroed in every case, including
        /// when the prefab or bed is missing.
        /// </summary>
        private void DropRest(ResidentBed bed)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(_carryItem) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            int left = _carry;
            if (drop != null && left > 0 && bed != null)
            {
                try { DropOnGround(_carryItem, left, bed.transform.position + Vector3.up * 0.8f); bool wide = StockShared; Diag((wide ? "все лежанки оберега полны: " : "лежанка полна: ") + _carryItem + " ×" + left.ToString() + " положено на землю у лежанки"); EventNote(wide ? "bedsfull" : "bedfull", ""); RaiseRemark(wide ? ResidentRemark.BedsFull : ResidentRemark.BedFull, ""); }
                catch (Exception ex) { Plugin.Log.LogWarning("Отступники: житель — не удалось положить " + _carryItem + " ×" + left.ToString() + " у лежанки: " + ex.Message); }
            }
            _carry = 0;
            WriteCarry();
        }

        /// <summary>
        /// Splits the amount into stack-sized drops, each built from a clone of the prefab's item
        /// data with its drop prefab set. For example, 120 with a stack size of 50 drops 50, 50 and
        /// 20. It returns the requested amount, or 0 when the prefab is unknown or the amount is
        /// not positive.
        /// </summary>
        private static int DropOnGround(string prefabName, int amount, Vector3 at)
        {
            GameObject prefab = ObjectDB.instance != null && !string.IsNullOrEmpty(prefabName)
                ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || amount <= 0) { return 0; }
            int stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0)
            {
                int pass = Math.Min(left, stack);
                ItemDrop.ItemData data = item.m_itemData.Clone();
                data.m_dropPrefab = prefab;
                ItemDrop.DropItem(data, pass, at, Quaternion.identity);
                left -= pass;
            }
            return amount;
        }

        /// <summary>
        /// Only the owner of the resident's view acts, so one client makes the drops. The carry is
        /// read back from the ZDO keys rather than from fields, and counts below zero are treated
        /// as 0. Any exception is logged, so a failure here does not propagate out of the method.
        /// </summary>
        private void OnResidentDeath()
        {
            try
            {
                if (_view == null || !_view.IsValid() || !_view.IsOwner()) { return; }
                Vector3 at = transform.position + Vector3.up * 0.8f;
                ZDO zdo = _view.GetZDO();
                int carry = Math.Max(0, zdo.GetInt("elralix.Renegades.residentCarry", 0));
                string carried = zdo.GetString("elralix.Renegades.residentCarryItem", "") ?? "";
                if (carry > 0 && carried.Length > 0)
                {
                    int dropped = DropOnGround(carried, carry, at);
                    Plugin.Log.LogInfo("Отступники: житель " + (_character != null ? _character.GetHoverName() : "?") + " (" + _bed + ") погиб — ноша на земле: " + ResidentChests.Safe(carried) + " ×" + dropped.ToString());
                }
                // The carry is cleared even when nothing was dropped, and the pot flags are reset
                // before the pot contents are dropped and emptied.
                _carry = 0;
                WriteCarry();
                _potOpen = false;
                _potFailed = false;
                if (_pot.Count > 0)
                {
                    Plugin.Log.LogInfo("Отступники: житель (" + _bed + ") погиб — полученное из сундуков для замеса на земле: "
                        + string.Join(", ", _pot.Select(kv => ResidentChests.Safe(kv.Key) + " ×" + kv.Value.ToString()).ToArray()));
                    foreach (System.Collections.Generic.KeyValuePair<string, int> kv in _pot)
                    {
                        DropOnGround(kv.Key, kv.Value, at);
                    }
                    _pot.Clear();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Отступники: житель — ноша при гибели не выложена: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false without moving unless this client owns the resident, an AI exists and a
        /// MoveTo target is set.
        /// </summary>
        internal bool Move(float dt)
        {
            if (!_owner || _ai == null || MoveTo == null) { return false; }
            return MoveWithPassage(dt);
        }

        private bool OrderHeld { get { return Renegades.Core.CookHold.Holds(_orderHold); } }

        /// <summary>
        /// A config entry that is null counts as enabled.
        /// </summary>
        private static bool OrdersOn { get { return ResidentConfig.CookOrders == null || ResidentConfig.CookOrders.Value; } }

        private static bool FromChestsOn { get { return ResidentConfig.CookFromChests == null || ResidentConfig.CookFromChests.Value; } }

        /// <summary>
        /// When the config entries are null, these properties fall back to fixed defaults: a chain
        /// depth of 3, 4 seconds per cook, and 20 batches per trip.
        /// </summary>
        private static int ChainDepth { get { return ResidentConfig.CookChainDepth == null ? Renegades.Core.CookPlanner.DefaultDepth : ResidentConfig.CookChainDepth.Value; } }

        private static float CookSecondsNow { get { return ResidentConfig.CookSeconds == null ? Renegades.Core.ResidentCauldron.DefaultSeconds : ResidentConfig.CookSeconds.Value; } }

        private static int BatchesPerTrip { get { return ResidentConfig.CookBatchesPerTrip == null ? Renegades.Core.ResidentCauldron.DefaultBatches : ResidentConfig.CookBatchesPerTrip.Value; } }
    }
}
