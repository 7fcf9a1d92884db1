/*
 * Finds the cooking stations and fermenters within the work radius of the resident's bed, turns
 * each into a plain snapshot that Core.ResidentKitchen plans on, and then carries out the chosen
 * job through RPCs. ScanKitchen fills two pairs of parallel lists in which every info's Id equals
 * its index in the component list, so core plans hand back ids that index straight into those
 * lists. The Plan methods claim the picked targets and start a leg, and the Step methods, run each
 * tick, re-check every target live before acting and then move on to the next one. The second half
 * moves the resident: MoveWithPassage switches between the game's pathing, climbing, door use,
 * direct steering and jumps, while GroundSafe and its two callers refuse steps or landings onto
 * drops deeper than MaxDrop or into water.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Renegades {
    internal sealed partial class Resident : MonoBehaviour {
        /// <summary>
        /// Reads the synced fuel level from the station's ZDO. A null component, a missing view or
        /// a view that is not valid all give 0, so callers treat such a station as having no fuel.
        /// </summary>
        private static float StationFuel(Component c) {
            var v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        /// <summary>
        /// Builds the snapshot for one cooking station, with id being the index the caller will
        /// give it. Each slot is read from the ZDO key "slot" plus its index: the string stored
        /// there is the item name and the float is the time it has cooked. Without a valid view
        /// every slot is still added as an empty CookSlot, so Slots.Count always equals
        /// m_slots.Length.
        /// </summary>
        private Core.CookStationInfo CookInfo(CookingStation cs, int id) {
            var v = cs.GetComponent<ZNetView>(); var z = v != null && v.IsValid() ? v.GetZDO() : null;
            var p = cs.transform.position;
            var info = new Core.CookStationInfo {
                Id = id, X = p.x, Z = p.z,
                InWard = ResidentWards.Permitting(p, _creator) != null,
                OverCooked = cs.m_overCookedItem != null ? cs.m_overCookedItem.name : ""
            };
            if (cs.m_conversion != null)
                foreach (var c in cs.m_conversion)
                    if (c != null && c.m_from != null && c.m_to != null)
                        info.Conversions.Add(new Core.CookConversion {
                            From = c.m_from.gameObject.name, To = c.m_to.gameObject.name, CookTime = c.m_cookTime
                        });
            int n = cs.m_slots != null ? cs.m_slots.Length : 0;
            for (int i = 0; i < n; i++)
                info.Slots.Add(z != null
                    ? new Core.CookSlot { Item = z.GetString("slot" + i, "") ?? "", CookedTime = z.GetFloat("slot" + i, 0f) }
                    : new Core.CookSlot());
            // A lit fire only counts for stations that require fire, and fuel is only read for
            // stations that use it.
            bool lit = cs.m_requireFire && IsFireLit(cs);
            float fuel = cs.m_useFuel ? StationFuel(cs) : 0f;
            bool empty = false;
            // The flag is raised as soon as any slot classifies as Raw or Unknown. It feeds the
            // Heat test below for stations that only burn fuel in that case.
            foreach (var s in info.Slots) {
                var k = Core.ResidentKitchen.Classify(info, s);
                empty |= k == Core.SlotKind.Raw || k == Core.SlotKind.Unknown;
            }
            // Ready means the station can cook at all, and Heat means it is cooking right now. For
            // example, a fuel station with fuel 3 whose slots are all Done and which has
            // m_useFueldWhileEmpty false gets Ready true but Heat false.
            info.Ready = lit || (cs.m_useFuel && fuel > 0f);
            info.Heat = lit || (cs.m_useFuel && fuel > 0f && (cs.m_useFueldWhileEmpty || empty));
            return info;
        }

        /// <summary>
        /// Checks cover at the fermenter's roof check point, or 1 m above its pivot when it has
        /// none, and lets the core decide from the cover fraction and the roof flag.
        /// </summary>
        private static bool Covered(Fermenter f) {
            Cover.GetCoverForPoint(f.m_roofCheckPoint != null ? f.m_roofCheckPoint.position
                : f.transform.position + Vector3.up, out float c, out bool r, 0.5f);
            return Core.ResidentKitchen.Covered(c, r);
        }

        /// <summary>
        /// Without a valid view or a running ZNet the state is reported as Fermenting. Otherwise
        /// the core works out the state from the stored content hash, the start ticks, the current
        /// network ticks and the fermentation duration.
        /// </summary>
        private static Core.FermenterState FermState(Fermenter f) {
            var v = f.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || ZNet.instance == null) return Core.FermenterState.Fermenting;
            var z = v.GetZDO();
            return Core.ResidentKitchen.Fermenter(z.GetInt(ZDOVars.s_content, 0),
                z.GetLong(ZDOVars.s_startTime, 0), ZNet.instance.GetTime().Ticks, f.m_fermentationDuration);
        }

        /// <summary>
        /// The cover probe only runs when the caller asks for it and the fermenter is empty or
        /// Fermenting, so Covered keeps its default for a Ready one. Accepts holds the prefab names of the
        /// conversion inputs.
        /// </summary>
        private Core.FermenterInfo FermInfo(Fermenter f, int id, bool cover) {
            var p = f.transform.position;
            var info = new Core.FermenterInfo {
                Id = id, X = p.x, Z = p.z,
                InWard = ResidentWards.Permitting(p, _creator) != null,
                State = FermState(f)
            };
            if (cover && info.State != Core.FermenterState.Ready) info.Covered = Covered(f);
            if (f.m_conversion != null)
                foreach (var c in f.m_conversion)
                    if (c != null && c.m_from != null) info.Accepts.Add(c.m_from.gameObject.name);
            return info;
        }

        /// <summary>
        /// All four lists are cleared first, so a missing bed or scan leaves them empty and the
        /// Plan methods then return early on Count == 0.
        /// </summary>
        private void ScanKitchen() {
            _cookStations.Clear(); _cookInfos.Clear();
            _fermenters.Clear(); _fermInfos.Clear();
            bool cook = CookOn, brew = BrewOn;
            var b = ResidentBed.Find(_bed);
            if (_scan == null || b == null) return;
            var at = b.transform.position;
            float r = ResidentConfig.WorkRadius.Value;
            if (cook)
                foreach (var cs in _scan.Cooks)
                    if (ResidentScan.Within(cs, at, r) && !cs.m_recordCrafter && cs.m_slots != null && cs.m_slots.Length > 0 && Free(cs)) {
                        // The info is added before the station, with Id set to the current count,
                        // so each info's Id stays equal to the index of its station.
                        _cookInfos.Add(CookInfo(cs, _cookStations.Count));
                        _cookStations.Add(cs);
                    }
            if (brew)
                foreach (var f in _scan.Fermenters)
                    if (ResidentScan.Within(f, at, r) && Free(f)) {
                        _fermInfos.Add(FermInfo(f, _fermenters.Count, true));
                        _fermenters.Add(f);
                    }
        }

        /// <summary>
        /// A component counts as free only if it has a valid view and its ZDO uid string is not in
        /// _taken. Anything without a valid view is never free.
        /// </summary>
        private bool Free(Component c) {
            var v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() && !_taken.Contains(v.GetZDO().m_uid.ToString());
        }

        /// <summary>
        /// Appends the fuel-using cooking stations that still have something to cook, as judged by
        /// FuelWanted against stock, to shared fire lists that may already hold entries. Ids
        /// continue from fires.Count, so each info's Id keeps matching its index in fires. This
        /// relies on _cookInfos[i] describing _cookStations[i], which ScanKitchen guarantees.
        /// </summary>
        private void AddFuelStations(List<Component> fires, List<Core.FireInfo> infos,
            Func<string, int> stock, StringBuilder text) {
            for (int i = 0; i < _cookStations.Count; i++) {
                var cs = _cookStations[i];
                if (cs == null || !cs.m_useFuel || cs.m_fuelItem == null) continue;
                var info = _cookInfos[i];
                float f = StationFuel(cs);
                bool want = Core.ResidentKitchen.FuelWanted(info, stock);
                // The debug line is written for every fuel station, including the ones skipped
                // below.
                if (Dbg) text.Append(" {").Append(cs.gameObject.name).Append(" fuel=")
                    .Append(f.ToString("0.0")).Append('/').Append(cs.m_maxFuel)
                    .Append(" item=").Append(cs.m_fuelItem.gameObject.name).Append(" ward=")
                    .Append(info.InWard).Append(want ? "" : " пропуск:нечего печь").Append('}');
                if (!want) continue;
                infos.Add(new Core.FireInfo {
                    Id = fires.Count, X = info.X, Z = info.Z, Fuel = f, MaxFuel = cs.m_maxFuel,
                    FuelItem = cs.m_fuelItem.gameObject.name, InWard = info.InWard
                });
                fires.Add(cs);
            }
        }

        /// <summary>
        /// Plans which stations hold finished or overcooked food, passes that plan through
        /// Core.ResidentQueue.Share together with the claim set and the worker list, and only works
        /// on the ids Share returns.
        /// </summary>
        private bool PlanTakeOff(Vector3 home, StringBuilder why) {
            if (!CookOn || _cookInfos.Count == 0) return false;
            // RPC_RemoveDoneItem считает игрока по Player.m_localPlayer и делит всё на него:
            // без игрока рядом станция рассчитает что игрока нет и ничего не отдаст
            if (Player.m_localPlayer == null) {
                why.Append("; готовое: нет локального игрока (RPC_RemoveDoneItem на этом клиенте его требует)");
                return false;
            }
            float r = ResidentConfig.WorkRadius.Value;
            // Share maps each id to its claim key through KeyOf on the matching station, so the
            // ids must index _cookStations.
            var mine = Core.ResidentQueue.Share(
                Core.ResidentKitchen.PlanTakeOff(_cookInfos, home.x, home.z, r),
                id => KeyOf(_cookStations[id]), _taken, _workers);
            if (Dbg) {
                why.Append("; станций готовки ").Append(_cookInfos.Count).Append(':');
                foreach (var i in _cookInfos) {
                    why.Append(" {").Append(_cookStations[i.Id].gameObject.name).Append(" ward=")
                        .Append(i.InWard).Append(" ready=").Append(i.Ready).Append(" heat=")
                        .Append(i.Heat).Append(" слоты=");
                    foreach (var s in i.Slots)
                        why.Append(s.Item.Length == 0 ? "-" : s.Item + "("
                            + Core.ResidentKitchen.Classify(i, s) + ")").Append(',');
                    why.Append(Core.ResidentKitchen.Cooking(i) ? " готовится" : "").Append('}');
                }
                why.Append("; снять готовое: ").Append(mine.Count);
            }
            // Returning here leaves nothing claimed and no leg started.
            if (mine.Count == 0) return false;
            // The collect list is rebuilt and its index reset before claiming, because
            // StepToCollect walks it from index 0.
            _collect.Clear();
            foreach (int id in mine) _collect.Add(_cookStations[id]);
            _collectIndex = 0;
            ClaimTargets(KeysOf(_collect), "снять готовое (" + _collect.Count + ")");
            StartLeg(Job.ToCollect);
            return true;
        }

        /// <summary>
        /// The core returns at most one trip, made of an item, the number to take and the station
        /// ids to load, using CarryMax and InStock as limits. A null trip means there is nothing to
        /// load.
        /// </summary>
        private bool PlanCook(Vector3 home, StringBuilder why) {
            if (!CookOn || _cookInfos.Count == 0) return false;
            Func<string, int> stock = InStock;
            var trip = Core.ResidentKitchen.PlanCook(_cookInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value, ResidentConfig.CarryMax.Value, stock);
            if (Dbg) why.Append("; загрузить станции: ")
                .Append(trip == null ? "нет" : trip.Item + " взять " + trip.Take
                    + " станций " + trip.Stations.Count);
            if (trip == null) return false;
            StartKitchenTrip(trip, id => _cookStations[id]);
            return true;
        }

        /// <summary>
        /// Tapping ready fermenters comes first. When Share leaves this resident any fermenter to
        /// tap, the refill plan is never computed and trip stays null.
        /// </summary>
        private bool PlanBrew(Vector3 home, StringBuilder why) {
            if (!BrewOn || _fermInfos.Count == 0) return false;
            var mine = Core.ResidentQueue.Share(
                Core.ResidentKitchen.PlanTap(_fermInfos, home.x, home.z, ResidentConfig.WorkRadius.Value),
                id => KeyOf(_fermenters[id]), _taken, _workers);
            Func<string, int> stock = InStock;
            var trip = mine.Count > 0 ? null : Core.ResidentKitchen.PlanBrew(_fermInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value, ResidentConfig.CarryMax.Value, stock);
            if (Dbg) {
                why.Append("; ферментёров ").Append(_fermInfos.Count).Append(':');
                foreach (var f in _fermInfos)
                    why.Append(" {").Append(f.State).Append(" ward=").Append(f.InWard)
                        .Append(f.State == Core.FermenterState.Fermenting ? " укрыт=" + f.Covered : "")
                        .Append('}');
                why.Append("; разлить ").Append(mine.Count).Append(", заправить: ")
                    .Append(trip == null ? "нет" : trip.Item + " ×" + trip.Take);
            }
            if (mine.Count > 0) {
                _collect.Clear();
                foreach (int id in mine) _collect.Add(_fermenters[id]);
                _collectIndex = 0;
                ClaimTargets(KeysOf(_collect), "разлить (" + _collect.Count + ")");
                StartLeg(Job.ToCollect);
                return true;
            }
            if (trip == null) return false;
            StartKitchenTrip(trip, id => _fermenters[id]);
            return true;
        }

        /// <summary>
        /// The core returns the index of a cooking station to wait beside, or a negative number
        /// when there is none.
        /// </summary>
        private bool PlanWatch(Vector3 home, StringBuilder why) {
            int i = Core.ResidentKitchen.PlanWatch(_cookInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value);
            if (i < 0) return false;
            var prev = _watch;
            _watch = _cookStations[i];
            if (Dbg) {
                why.Append("; жду у ").Append(_watch.gameObject.name);
                // The message is logged only when the watched station changes, so repeated
                // planning near the same station does not repeat it.
                if (prev != _watch) Diag("жду у " + _watch.gameObject.name
                    + ", готово через " + Core.ResidentKitchen.SecondsToDone(_cookInfos[i]).ToString("0") + " с");
            }
            ClaimTargets(KeysOf(new[] { _watch }), "ждать у " + _watch.gameObject.name);
            StartLeg(Job.Watching);
            return true;
        }

        /// <summary>
        /// Turns trip ids into components through the callback, so the same routine serves both
        /// cooking stations and fermenters. The resident first walks to the bed with the trip's
        /// item and count stored in _takeItem and _takeCount, and _afterBed makes the station run
        /// the leg that follows.
        /// </summary>
        private void StartKitchenTrip(Core.KitchenTrip trip, Func<int, Component> station) {
            _kitchenTrip = trip;
            _stations.Clear();
            foreach (int id in trip.Stations) _stations.Add(station(id));
            _stationIndex = 0;
            ClaimTargets(KeysOf(_stations), "загрузить " + trip.Item + " (" + _stations.Count + ")");
            _takeItem = trip.Item; _takeCount = trip.Take;
            _afterBed = Job.ToStation;
            StartLeg(Job.ToBed);
        }

        /// <summary>
        /// Live check made at delivery time, since a station may have changed since planning. It
        /// requires a permitted ward and a valid view. A cooking station must be enabled, Ready,
        /// have a free slot and accept the item. A fermenter must be empty, covered and list
        /// the item among its inputs. The id 0 is only a placeholder because the snapshot is thrown
        /// away.
        /// </summary>
        private bool CanTake(Component c, string item) {
            if (c == null || string.IsNullOrEmpty(item)
                || ResidentWards.Permitting(c.transform.position, _creator) == null) return false;
            var v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            if (c is CookingStation cs) {
                var i = CookInfo(cs, 0);
                return CookOn && i.Ready && Core.ResidentKitchen.Free(i) > 0
                    && Core.ResidentKitchen.Accepts(i, item);
            }
            if (c is Fermenter f) {
                var i = FermInfo(f, 0, true);
                return BrewOn && v.GetZDO().GetInt(ZDOVars.s_content, 0) == 0 && Covered(f) && i.Accepts.Contains(item);
            }
            return false;
        }

        /// <summary>
        /// Moves _stationIndex past every station that can no longer take the carried item; those
        /// stations are never revisited during this trip. Returns null once the list is used up.
        /// </summary>
        private Component CurrentStation() {
            while (_stationIndex < _stations.Count) {
                var c = _stations[_stationIndex];
                if (CanTake(c, _carryItem)) return c;
                _stationIndex++;
            }
            return null;
        }

        /// <summary>
        /// Steps past the current station and then picks the next leg: another station if one can
        /// still take what is carried, a return leg if items are left over, or Idle with the next
        /// check CheckSeconds away once nothing is carried.
        /// </summary>
        private void NextStation() {
            _stationIndex++;
            if (_carry > 0 && CurrentStation() != null) StartLeg(Job.ToStation);
            else if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + CheckSeconds(); }
        }

        /// <summary>
        /// Counts the slots whose synced item name equals item. StepToStation reads this before and
        /// after each add to see whether the add actually happened.
        /// </summary>
        private static int CountItem(CookingStation cs, string item) {
            var v = cs.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || cs.m_slots == null) return 0;
            int n = 0;
            for (int i = 0; i < cs.m_slots.Length; i++)
                if (v.GetZDO().GetString("slot" + i, "") == item) n++;
            return n;
        }

        private void StepToStation() {
            var c = CurrentStation();
            // Pushing the index to the end makes NextStation find no station, so it either returns
            // the leftovers or goes idle.
            if (c == null || _carry <= 0) { _stationIndex = _stations.Count; NextStation(); return; }
            _point = c.transform.position;
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepToStation: дошёл до " + c.gameObject.name + ", несёт " + _carry + " " + _carryItem);
            var v = c.GetComponent<ZNetView>();
            // Only the owner may change the station's state. If ownership cannot be taken this
            // time, the station is skipped rather than waited on.
            v.ClaimOwnership();
            if (!v.IsOwner()) { NextStation(); return; }
            int done = 0;
            if (c is CookingStation cs) {
                // Adds one item per pass until the carry runs out or the station stops taking it.
                // Each pass compares the slot count before and after the RPC, and stops as soon as
                // the count does not rise, so a station that refuses items cannot keep the loop
                // going.
                while (_carry > 0 && CanTake(cs, _carryItem)) {
                    int n = CountItem(cs, _carryItem);
                    v.InvokeRPC("RPC_AddItem", _carryItem, false);
                    if (CountItem(cs, _carryItem) <= n) {
                        Diag("станция " + cs.gameObject.name + " не приняла " + _carryItem);
                        break;
                    }
                    _carry--; done++; WriteCarry();
                }
            } else if (c is Fermenter f && CanTake(f, _carryItem)) {
                int h = StringExtensionMethods.GetStableHashCode(_carryItem);
                v.InvokeRPC("RPC_AddItem", h, false);
                if (v.GetZDO().GetInt(ZDOVars.s_content, 0) == h) { _carry--; done++; WriteCarry(); }
                else Diag("ферментёр не принял " + _carryItem);
            }
            Diag("положил " + done + " " + _carryItem + " в " + c.gameObject.name + ", несёт " + _carry);
            NextStation();
        }

        /// <summary>
        /// Live check made before collecting: a permitted ward and a valid view, then either food
        /// to take off a cooking station or a fermenter in the Ready state.
        /// </summary>
        private bool HasToCollect(Component c) {
            if (c == null || ResidentWards.Permitting(c.transform.position, _creator) == null) return false;
            var v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            if (c is CookingStation cs) return CookOn && Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0)) > 0;
            if (c is Fermenter f) return BrewOn && FermState(f) == Core.FermenterState.Ready;
            return false;
        }

        /// <summary>
        /// Works like CurrentStation for the collect list: it advances past targets that have
        /// nothing left to collect and returns null when the list is used up.
        /// </summary>
        private Component CurrentCollect() {
            while (_collectIndex < _collect.Count) {
                var c = _collect[_collectIndex];
                if (HasToCollect(c)) return c;
                _collectIndex++;
            }
            return null;
        }

        private void StepToCollect() {
            var c = CurrentCollect();
            // With nothing left to collect the resident goes idle and checks again within at most
            // 1 second.
            if (c == null) { SetJob(Job.Idle); _nextWork = Time.time + Math.Min(1f, CheckSeconds()); return; }
            _point = c.transform.position;
            if (!Near(transform.position, _point)) return;
            var v = c.GetComponent<ZNetView>();
            v.ClaimOwnership();
            // If ownership is not gained the target is skipped, but the index still advances
            // below, so the leg never stalls on it.
            if (v.IsOwner()) {
                if (c is CookingStation cs) { TakeOff(cs, v); MarkDrops(c.transform.position); }
                else if (c is Fermenter) {
                    // Success is judged by the fermenter's stored content returning to 0; any
                    // other value is only logged.
                    v.InvokeRPC("RPC_Tap");
                    MarkDrops(c.transform.position);
                    Diag("разлил " + c.gameObject.name + (v.GetZDO().GetInt(ZDOVars.s_content, 0) == 0
                        ? "" : " — ферментёр не отдал"));
                }
            }
            _collectIndex++;
            if (CurrentCollect() != null) StartLeg(Job.ToCollect);
            else EndTrip(Math.Min(1f, CheckSeconds()));
        }

        /// <summary>
        /// Takes one item per RPC, at most one per slot, and rebuilds the snapshot after each call.
        /// It stops early if the count of items left to take does not fall. For example, 3 slots
        /// with 2 finished give left 2, RPC, 1, then left 1, RPC, 0, then the next pass finds 0 and
        /// breaks with took = 2.
        /// </summary>
        private void TakeOff(CookingStation cs, ZNetView v) {
            if (Player.m_localPlayer == null) return;
            int took = 0;
            int n = cs.m_slots != null ? cs.m_slots.Length : 0;
            for (int i = 0; i < n; i++) {
                int left = Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0));
                if (left <= 0) break;
                // Each call passes the resident's position and an amount of 1.
                v.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
                if (Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0)) >= left) {
                    Diag("станция " + cs.gameObject.name + " не отдала готовое");
                    break;
                }
                took++;
            }
            Diag("снял с " + cs.gameObject.name + " готового/подгоревшего: " + took);
        }

        /// <summary>
        /// Keeps the target point on the watched station while waiting. Once _nextWork has passed,
        /// _holdClaim is raised before switching to Idle, so the next round of planning starts with
        /// that flag set.
        /// </summary>
        private void StepWatch(float now) {
            if (_watch == null || !CookOn) { SetJob(Job.Idle); return; }
            _point = _watch.transform.position;
            if (now >= _nextWork) { _holdClaim = true; SetJob(Job.Idle); }
        }

        /// <summary>
        /// A config entry that is missing counts as off, for jumping and for doors alike.
        /// </summary>
        private static bool JumpOn => ResidentConfig.Jump != null && ResidentConfig.Jump.Value;
        private static bool DoorsOn => ResidentConfig.Doors != null && ResidentConfig.Doors.Value;

        /// <summary>
        /// The mask is built once and cached, and 0 is taken to mean it has not been built yet. The
        /// same mask is used for every obstacle and ground probe below.
        /// </summary>
        private static int SolidMask {
            get {
                if (s_solidMask == 0)
                    s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "terrain", "vehicle");
                return s_solidMask;
            }
        }

        /// <summary>
        /// Called whenever the target point has moved. It clears the stuck tracking, the climb
        /// state, the door in use and the doors skipped so far, and allows a new door search at
        /// once.
        /// </summary>
        private void ResetPassage() {
            _passage.Reset();
            _passagePoint = _point;
            ResetClimb();
            _via = null;
            _viaSkip.Clear();
            _nextViaSearch = 0f;
        }

        /// <summary>
        /// Returns the horizontal unit direction. Vectors that are near zero or point straight up
        /// or down give Vector3.zero instead of a normalization of a tiny vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v) {
            v.y = 0;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.zero;
        }

        // робкий ход и шаг вбок, дверь и перелезание стен
        private bool MoveWithPassage(float dt) {
            var pos = transform.position;
            // A target that has moved more than 1 m horizontally starts the passage logic again
            // from scratch.
            if (Utils.DistanceXZ(_point, _passagePoint) > 1f) ResetPassage();
            float remaining = Utils.DistanceXZ(_point, pos);
            float now = Time.time;
            // Close to the target on a job that climbs but not yet Near it, climbing takes over
            // unless passage has already given up.
            if (remaining < 1.5f && ClimbJob && _passage.Mode != Core.PassageMode.GaveUp && !Near(pos, _point)) {
                Climb(pos, now);
                return true;
            }
            // Close in, with both jumping and doors off, or after giving up, the resident just
            // uses the game's own movement and the stuck tracking is paused.
            if (remaining < 1.5f || (!JumpOn && !DoorsOn) || _passage.Mode == Core.PassageMode.GaveUp) {
                _passage.Pause();
                Resident.MoveTo(_ai, dt, _point, 1.5f, false);
                return true;
            }
            if (_passage.Mode == Core.PassageMode.Pathing) {
                bool reached = Resident.MoveTo(_ai, dt, _point, 1.5f, false);
                // While the game pathing is used, Observe watches progress. It returns true when
                // it decides the resident is stuck, either because no path was reached or because
                // there was no progress for 2.5 s, and it switches to direct movement.
                if (_passage.Observe(now, pos.x, pos.z, remaining, reached, Blocked(pos, now))) {
                    Diag("ход: застрял (" + (reached ? "пути нет" : "нет продвижения за " + 2.5f + " с")
                        + "), до точки " + remaining.ToString("0.0") + " м, задача " + _job + " — иду напрямую");
                }
                DiagWaiting();
                return true;
            }
            // While a committed jump is in progress the resident keeps moving in the stored jump
            // direction and skips every other check.
            if (_passage.Committed(now)) { _ai.MoveTowards(_jumpDir, true); return true; }

            // Door searches run at most once every 2 s, and only while no door is being used.
            if (DoorsOn && _via == null && now >= _nextViaSearch) {
                _nextViaSearch = now + 2f;
                FindVia(pos, remaining);
            }
            if (_via != null && MoveVia(pos, now, dt)) return true;

            // When Blocked reports an obstruction the resident stops, and the tick still counts as
            // blocked for the stuck tracking.
            if (Blocked(pos, now)) {
                _ai.StopMoving();
                _passage.Observe(now, pos.x, pos.z, remaining, false, true);
                DiagWaiting();
                return true;
            }

            Vector3 dir = Flat(_point - pos);
            Vector3 steer = dir;
            bool ray = false, over = false;
            RaycastHit hit = new RaycastHit();
            // Two rays are cast 1.5 m ahead, one at knee height (0.4 m) and one at head height
            // (1.8 m). A hit only at knee height marks an obstacle low enough to jump, and
            // steering then follows CrossDirection of the hit normal. Hits at both heights mark a
            // wall above the head.
            if (JumpOn) {
                ray = Physics.Raycast(pos + Vector3.up * 0.4f, dir, out hit, 1.5f, SolidMask);
                over = ray && Physics.Raycast(pos + Vector3.up * 1.8f, dir, 1.5f, SolidMask);
                if (ray && !over) {
                    Core.ResidentPassage.CrossDirection(dir.x, dir.z,
                        hit.normal.x, hit.normal.z, out float sx, out float sz);
                    steer = new Vector3(sx, 0, sz);
                }
            }

            // Ground safety is only checked while standing on the ground, so it does not stop the
            // resident in mid-air. An unsafe step ends the trip through GiveUp.
            if (_character.IsOnGround() && !StepSafe(pos, steer, out string why)) {
                _ai.StopMoving();
                if (_passage.GiveUp()) Diag("ход: впереди " + why + ", до точки "
                    + remaining.ToString("0.0") + " м — напрямую не иду, поход окончен");
                return true;
            }

            // A door found in a head-high obstacle is not treated as a wall, so the door logic
            // below gets a chance to open it.
            Door frontDoor = ray && over && hit.collider != null
                ? hit.collider.GetComponentInParent<Door>() : null;
            if (_passage.Wall(now, ray && over && frontDoor == null)) {
                Diag("ход: впереди стена выше головы (" + (hit.collider != null
                    ? hit.collider.transform.root.name : "?") + ") " + 1.5f
                    + " с, до точки " + remaining.ToString("0.0") + " м — поход окончен");
                _ai.StopMoving();
                return true;
            }

            _ai.MoveTowards(steer, true);
            DiagWaiting();
            // Observe returns true when the mode changes: GaveUp after 4 s without progress ends
            // the trip, while a return to Pathing hands movement back to the game.
            if (_passage.Observe(now, pos.x, pos.z, remaining, false, false)) {
                if (_passage.Mode == Core.PassageMode.GaveUp) {
                    Diag("ход: напрямую не продвинулся " + Core.ResidentPassage.MaxFails * Core.ResidentPassage.WindowSeconds + " с подряд"
                        + " (прыжков " + _passage.Jumps + "), до точки " + remaining.ToString("0.0") + " м — поход окончен");
                    _ai.StopMoving();
                    return true;
                }
                if (_passage.Mode == Core.PassageMode.Pathing) {
                    Diag("ход: напрямую продвигаюсь (прыжков " + _passage.Jumps + "), до точки "
                        + remaining.ToString("0.0") + " м — снова путём игры");
                    return true;
                }
            }

            // A door probe runs at once when the knee ray hits something, and otherwise at most
            // every ProbeSeconds.
            if (DoorsOn && _door == null && (ray || now >= _nextProbe)) {
                _nextProbe = now + ProbeSeconds;
                if (TryOpenDoor(pos, dir, now)) return true;
            }

            Door passDoor = ray && hit.collider != null
                ? hit.collider.GetComponentInParent<Door>() : null;
            // Jumping over a low obstacle is considered unless that obstacle is the door being
            // opened or walked through.
            if (ray && !over && (passDoor == null || (passDoor != _door && passDoor != _via))) {
                float facing = Vector3.Dot(Flat(transform.forward), steer);
                // The landing is only checked when the resident faces the obstacle within about 18
                // degrees (a dot product of at least 0.95) and is no more than 0.8 m from it. An
                // unsafe landing ends the trip instead of risking the jump.
                if (facing >= Core.ResidentPassage.FacingDot
                    && hit.distance <= Core.ResidentPassage.JumpDistance
                    && !LandingSafe(pos, steer, hit, out string vaultWhy)) {
                    _ai.StopMoving();
                    if (_passage.GiveUp())
                        Diag("ход: за препятствием " + (hit.collider != null
                            ? hit.collider.transform.root.name : "?")
                            + " " + vaultWhy + " — не прыгаю, поход окончен");
                    return true;
                }
                if (_passage.ShouldJump(now, ray, _character.IsOnGround(), facing, true, hit.distance, false)) {
                    Jump(steer, hit, facing);
                }
            }
            return true;
        }

        /// <summary>
        /// Without a config entry the allowed drop is 2.5 m.
        /// </summary>
        private static float MaxDrop => ResidentConfig.MaxDrop == null
            ? 2.5f : ResidentConfig.MaxDrop.Value;
        /// <summary>
        /// Without a ZoneSystem the water level is -1e4, so no ground is ever counted as water.
        /// </summary>
        private static float WaterLevel => ZoneSystem.instance != null
            ? ZoneSystem.instance.m_waterLevel : -1e4f;

        /// <summary>
        /// Casts a ray down from 1.8 m above the feet, as far as ProbeLength allows for the drop
        /// limit. On a miss it falls back to the terrain height from ZoneSystem, or float.MinValue
        /// when there is none, and SafeGround makes the decision. The reason text reports a miss as
        /// deeper than the limit, a hit at or below the water level as water, and otherwise the
        /// measured drop: feet at 10 with a hit at 6.5 give a drop of 3.5 m.
        /// </summary>
        private static bool GroundSafe(Vector3 at, float feetY, out string why) {
            float limit = MaxDrop, water = WaterLevel;
            bool hit = Physics.Raycast(new Vector3(at.x, feetY + 1.8f, at.z), Vector3.down,
                out RaycastHit ray, Core.ResidentLedge.ProbeLength(limit), SolidMask);
            float ground = !hit && ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(at) : float.MinValue;
            if (Core.ResidentLedge.SafeGround(hit, hit ? ray.point.y : 0, feetY, water, limit, ground)) {
                why = "";
                return true;
            }
            why = !hit ? "обрыв глубже " + limit.ToString("0.0") + " м"
                : ray.point.y <= water ? "вода" : "обрыв " + (feetY - ray.point.y).ToString("0.0") + " м";
            return false;
        }

        // сама точка могла быть безопасной, а шаг — уже наклоном
        private static bool StepSafe(Vector3 pos, Vector3 steer, out string why) {
            // Each fraction is checked at 1.5 m times that fraction along steer, always measured
            // against the current feet height. The first unsafe point rejects the step.
            foreach (float step in Core.ResidentLedge.StepFractions) {
                if (!GroundSafe(pos + steer * (1.5f * step), pos.y, out why)) return false;
            }
            why = "";
            return true;
        }

        /// <summary>
        /// Tests the ground 1 m beyond the obstacle's hit point in the steering direction, measured
        /// against the height the resident stands at now.
        /// </summary>
        private static bool LandingSafe(Vector3 pos, Vector3 steer, RaycastHit hit, out string why) {
            return GroundSafe(hit.point + steer * 1f, pos.y, out why);
        }
    }
}
