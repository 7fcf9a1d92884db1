/*
 * Runs a resident's herd-culling and kitchen steps and plans which kitchen job to do next. Culling
 * walks the `_culls` list with the `_cullIndex` cursor: the resident approaches each animal,
 * swings, and after a delay deals lethal damage. `ScanKitchen` fills the parallel lists
 * `_cookStations`/`_cookInfos` and `_fermenters`/`_fermInfos` with stations near the bed that no
 * one has claimed, and each info's `Id` is its list index. The planning methods rely on those
 * indices when they pass the lists to `Core.ResidentKitchen` and `Core.ResidentQueue` to choose a
 * collect, load, tap or watch trip. Each trip keeps targets in `_collect` or `_stations` with an
 * index cursor; the Current methods skip targets that no longer qualify, and the Next methods
 * choose the following leg or end the trip.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    // Житель: забой скота, кухня (станции готовки и ферментёры) и дорога к ним.
    internal sealed partial class Resident : MonoBehaviour
    {
        // Первый подходящий: ручной, не защищённый, не детёныш, в своей варде и не идёт за игроком.
        private Character CurrentCull()
        {
            // The loop moves `_cullIndex` itself past every entry that fails, so rejected animals
            // are not looked at again on later calls in the same trip. The method returns null
            // only when the cursor reaches the end of the list.
            while (_cullIndex < _culls.Count)
            {
                Character c = _culls[_cullIndex];
                // A destroyed Unity object compares equal to null here, so removed animals are
                // skipped like missing ones.
                ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
                if (v != null && v.IsValid() && !c.IsDead() && c.IsTamed() &&
                    !Protected(c, c.GetComponent<Tameable>()) &&
                    !c.GetComponent<Growup>() &&
                    InWard(c.transform.position) && !FollowsPlayer(c))
                    return c;
                _cullIndex++;
            }
            return null;
        }

        /// <summary>
        /// Steps past the current target first, then lets `CurrentCull` skip any further entries
        /// that no longer qualify. The trip ends when herding is off or the list is used up.
        /// </summary>
        private void NextCull()
        {
            _cullIndex++;
            if (HerdOn && CurrentCull() != null)
            {
                StartCullLeg();
                return;
            }
            // The total is the whole list, so animals that were skipped or never reached count in
            // the second number but not in `_culled`.
            Diag("забой: забито " + _culled + " из " + _culls.Count);
            EndTrip(CheckSeconds());
        }

        /// <summary>
        /// Called each step while walking to the animal; `CurrentCull` is re-checked every time
        /// because the target can die, move out of the ward or start following a player on the way.
        /// </summary>
        private void StepToCull(float now)
        {
            Character c = CurrentCull();
            if (c == null || !HerdOn)
            {
                // Setting the cursor to the last index makes `NextCull`'s increment move past the
                // end. With 5 entries the index goes to 4, then to 5, `CurrentCull` returns null
                // and the trip ends. With an empty list it goes from -1 to 0 and gives the same
                // result.
                _cullIndex = _culls.Count - 1;
                NextCull();
                return;
            }
            Vector3 p = c.transform.position;
            // `_point` is refreshed each step, so the walk target follows an animal that moves.
            _point = p;
            Vector3 me = transform.position;
            // Дошёл — замах; не дошёл и время вышло — отметка и дальше.
            if (Utils.DistanceXZ(me, p) > Core.ResidentHerd.CullReach || Mathf.Abs(p.y - me.y) > 2f)
            {
                // The resident gives up when the walk deadline has passed or passage handling
                // reports `GaveUp`. Otherwise it keeps walking.
                if (now > _cullUntil || _passage.Mode == Core.PassageMode.GaveUp)
                {
                    ZNetView v = c.GetComponent<ZNetView>();
                    // `v` is non-null and valid here because `CurrentCull` only returns animals
                    // whose view passed that check. The entry, keyed by the animal's ZDO id, holds
                    // `now` plus 300 s, the skip length the log reports.
                    _cullSkip[v.GetZDO().m_uid] = now + Core.ResidentHerd.SkipSeconds;
                    Diag("забой: не подошёл к " + c.m_name + " — пропуск на " +
                         Core.ResidentHerd.SkipSeconds.ToString("0") + " с");
                    NextCull();
                }
                return;
            }
            // The swing starts the visible attack. The damage itself lands in `StepCulling` once
            // `_cullDue` is reached.
            Swing(p);
            _cullDue = now + Core.ResidentHerd.BlowDelay;
            SetJob(Job.Culling);
        }

        /// <summary>
        /// Waits out the swing delay, then re-fetches the target because it may have died or
        /// stopped qualifying during the delay. The cursor advances whether or not a hit was dealt.
        /// </summary>
        private void StepCulling(float now)
        {
            if (now < _cullDue) return;
            Character c = CurrentCull();
            if (c != null && HerdOn)
            {
                Vector3 p = c.transform.position;
                HitData hit = new HitData();
                hit.m_damage.m_damage =
                    Core.ResidentHerd.KillDamage(Math.Max(c.GetHealth(), c.GetMaxHealth()));
                hit.m_point = p + Vector3.up * 0.5f;
                Vector3 dir = p - transform.position;
                dir.y = 0f;
                // The direction is flattened to the ground plane. When the animal is within about
                // 0.1 m horizontally (squared length at most 0.01), the resident's forward vector
                // is used instead of normalizing a near-zero vector.
                hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : transform.forward;
                hit.m_skill = Skills.SkillType.Knives;
                // The hit is attributed to the resident's own character as a knife hit.
                hit.SetAttacker(_character);
                // Выпадение помечается до удара.
                MarkDrops(p);
                c.Damage(hit);
                // Counts hits dealt, not confirmed deaths.
                _culled++;
                Diag("забой: " + c.m_name + " (" + Utils.GetPrefabName(c.gameObject) + ")");
            }
            NextCull();
        }

        /// <summary>
        /// A config entry that is still null reads as disabled, so these flags are safe to read
        /// before the config is bound.
        /// </summary>
        private static bool CookOn =>
            ResidentConfig.Cook != null && ResidentConfig.Cook.Value;

        private static bool BrewOn =>
            ResidentConfig.Brew != null && ResidentConfig.Brew.Value;

        /// <summary>
        /// The kitchen decides the wait from whether the resident is cooking, the work-check
        /// setting and the cook-watch setting. The cook-watch value falls back to 2 s when its
        /// entry is null.
        /// </summary>
        private float CheckSeconds() => Core.ResidentKitchen.CheckSeconds(
            _cooking, ResidentConfig.WorkCheckSeconds.Value,
            ResidentConfig.CookWatchSeconds == null ? 2f : ResidentConfig.CookWatchSeconds.Value);

        // CookingStation.IsFireLit — приватный метод игры: берётся через отражение один раз.
        private static bool IsFireLit(CookingStation cs)
        {
            // The flag is set before the lookup, so a failed lookup is not repeated and the
            // warning is logged only once.
            if (!s_isFireLitTried)
            {
                s_isFireLitTried = true;
                System.Reflection.MethodInfo fire =
                    AccessTools.Method(typeof(CookingStation), "IsFireLit", null, null);
                if (fire != null)
                    s_isFireLit =
                        AccessTools.MethodDelegate<Func<CookingStation, bool>>(fire);
                else
                    // Метода нет — станции с огнём не загружаются.
                    Plugin.Log.LogWarning("Отступники: житель — CookingStation.IsFireLit нет в " +
                        "игре, станции с огнём не загружаются.");
            }
            // Without a delegate this returns false, so in `CookInfo` a fire-requiring station can
            // only become `Ready` through fuel.
            return s_isFireLit != null && s_isFireLit(cs);
        }

        // Топливо станции из ZDO.
        private static float StationFuel(Component c)
        {
            // Returns 0 for a null component and for a missing or invalid network view. Otherwise
            // it reads the fuel float from the ZDO.
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() ? v.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        }

        // Снимок станции готовки для ядра.
        private Core.CookStationInfo CookInfo(CookingStation cs, int id)
        {
            // `id` should be the station's index in `_cookStations`. `CanTake` and `HasToCollect`
            // pass 0 because they only read a one-off snapshot. `z` is null without a valid view,
            // and then every slot is a default `CookSlot`.
            ZNetView v = cs.GetComponent<ZNetView>();
            ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
            Vector3 p = cs.transform.position;
            Core.CookStationInfo info = new Core.CookStationInfo {
                Id = id, X = p.x, Z = p.z,
                InWard = ResidentWards.Permitting(p, _creator) != null,
                OverCooked = cs.m_overCookedItem != null ? cs.m_overCookedItem.name : ""
            };
            // Only conversions with both an input and an output are listed, named by their game
            // object names.
            if (cs.m_conversion != null)
                foreach (CookingStation.ItemConversion cv in cs.m_conversion)
                    if (cv != null && cv.m_from != null && cv.m_to != null)
                        info.Conversions.Add(new Core.CookConversion {
                            From = cv.m_from.gameObject.name, To = cv.m_to.gameObject.name,
                            CookTime = cv.m_cookTime
                        });
            // Slot i is read under the key "slot"+i as a string (item name) and as a float (cooked
            // time). The `?? ""` keeps `Item` non-null for the `Length` checks made later.
            int n = cs.m_slots != null ? cs.m_slots.Length : 0;
            for (int i = 0; i < n; i++)
                info.Slots.Add(z != null
                    ? new Core.CookSlot {
                        Item = z.GetString("slot" + i, "") ?? "",
                        CookedTime = z.GetFloat("slot" + i, 0f)
                    }
                    : new Core.CookSlot());
            // A lit fire only counts for stations that require fire.
            bool fire = cs.m_requireFire && IsFireLit(cs);
            float fuel = cs.m_useFuel ? StationFuel(cs) : 0f;
            bool waste = false;
            // `waste` becomes true if any slot is classified as Raw or Unknown.
            foreach (Core.CookSlot s in info.Slots)
            {
                Core.SlotKind k = Core.ResidentKitchen.Classify(info, s);
                waste |= k == Core.SlotKind.Raw || k == Core.SlotKind.Unknown;
            }
            // `Ready` needs a lit fire or a fuel station with fuel above 0. Example: a fuel
            // station with 3 fuel, all slots empty and `m_useFueldWhileEmpty` false is `Ready` but
            // not `Heat`. Put raw food in one slot and `Heat` becomes true.
            info.Ready = fire || cs.m_useFuel && fuel > 0f;
            // Греет: огонь горит, или есть топливо и станция горит пустой либо на ней сырое.
            info.Heat = fire || cs.m_useFuel && fuel > 0f && (cs.m_useFueldWhileEmpty || waste);
            return info;
        }

        // Укрыт ли — по <c>Cover.GetCoverForPoint</c> в точке проверки крыши.
        private static bool Covered(Fermenter f)
        {
            // Samples cover at the roof check point, or 1 m above the fermenter when it has none,
            // with radius 0.5.
            Cover.GetCoverForPoint(f.m_roofCheckPoint != null ? f.m_roofCheckPoint.position :
                f.transform.position + Vector3.up, out float cover, out bool outside, 0.5f);
            // The kitchen turns the cover fraction and the outside flag into a single yes or no.
            return Core.ResidentKitchen.Covered(cover, outside);
        }

        // Состояние ферментёра по ZDO: содержимое, время старта и длительность брожения.
        private static Core.FermenterState FermState(Fermenter f)
        {
            ZNetView v = f.GetComponent<ZNetView>();
            // Without a valid view or a running ZNet the state falls back to `Fermenting`.
            if (v == null || !v.IsValid() || ZNet.instance == null) return Core.FermenterState.Fermenting;
            ZDO z = v.GetZDO();
            // Passes the content hash, the start time in ticks, the current network time in ticks
            // and the fermentation duration to the kitchen, which derives the state.
            return Core.ResidentKitchen.Fermenter(z.GetInt(ZDOVars.s_content, 0), z.GetLong(ZDOVars.s_startTime, 0L),
                ZNet.instance.GetTime().Ticks, f.m_fermentationDuration);
        }

        /// <summary>
        /// `id` should be the index in `_fermenters`. `Accepts` lists the input item names from the
        /// conversions. Both callers shown pass `cover` as true.
        /// </summary>
        private Core.FermenterInfo FermInfo(Fermenter f, int id, bool cover)
        {
            Vector3 p = f.transform.position;
            Core.FermenterInfo info = new Core.FermenterInfo {
                Id = id, X = p.x, Z = p.z,
                InWard = ResidentWards.Permitting(p, _creator) != null,
                State = FermState(f)
            };
            // Укрытие проверяется только у пустых и бродящих и по запросу.
            if (cover && info.State != Core.FermenterState.Ready) info.Covered = Covered(f);
            if (f.m_conversion != null)
                foreach (Fermenter.ItemConversion cv in f.m_conversion)
                    if (cv != null && cv.m_from != null) info.Accepts.Add(cv.m_from.gameObject.name);
            return info;
        }

        /// <summary>
        /// All four lists are cleared first, so a return with no scan or no bed leaves them empty,
        /// and the planners then return false.
        /// </summary>
        private void ScanKitchen()
        {
            _cookStations.Clear();
            _cookInfos.Clear();
            _fermenters.Clear();
            _fermInfos.Clear();
            bool cook = CookOn;
            bool brew = BrewOn;
            // Вся кухня — в рабочем радиусе от сундука жителя и не занята другими.
            ResidentBed bed = ResidentBed.Find(_bed);
            if (_scan == null || bed == null) return;
            Vector3 home = bed.transform.position;
            float radius = ResidentConfig.WorkRadius.Value;
            if (cook)
                foreach (CookingStation cs in _scan.Cooks)
                    if (ResidentScan.Within(cs, home, radius) && !cs.m_recordCrafter && cs.m_slots != null && cs.m_slots.Length != 0 && Free(cs))
                    {
                        // The info is added before the station, so its `Id` equals the station's
                        // index. For example, the third station accepted gets `Id` 2.
                        _cookInfos.Add(CookInfo(cs, _cookStations.Count));
                        _cookStations.Add(cs);
                    }
            if (brew)
                foreach (Fermenter f in _scan.Fermenters)
                    if (ResidentScan.Within(f, home, radius) && Free(f))
                    {
                        _fermInfos.Add(FermInfo(f, _fermenters.Count, true));
                        _fermenters.Add(f);
                    }
        }

        /// <summary>
        /// A station without a valid view is never free. `_taken` holds ZDO ids as strings.
        /// </summary>
        private bool Free(Component c)
        {
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() && !_taken.Contains(v.GetZDO().m_uid.ToString());
        }

        // Станции готовки на топливе, которым оно нужно, — в общий список костров.
        private void AddFuelStations(List<Component> fires,
            List<Core.FireInfo> infos, Func<string, int> stock, System.Text.StringBuilder text)
        {
            // Appends fuel-burning stations to a fire list shared with other sources. Each `Id` is
            // the current `fires.Count`, so ids stay equal to positions in `fires`. `text` is only
            // written when `Dbg` is on.
            for (int i = 0; i < _cookStations.Count; i++)
            {
                CookingStation cs = _cookStations[i];
                // Skipped: null stations, stations that take no fuel, and stations with no fuel
                // item.
                if (cs == null || !cs.m_useFuel || cs.m_fuelItem == null) continue;
                // `_cookInfos[i]` describes `_cookStations[i]` because `ScanKitchen` fills both
                // lists in step.
                Core.CookStationInfo info = _cookInfos[i];
                float fuel = StationFuel(cs);
                bool wanted = Core.ResidentKitchen.FuelWanted(info, stock);
                if (Dbg)
                    text.Append(" {").Append(cs.gameObject.name).Append(" fuel=").Append(fuel.ToString("0.0"))
                        .Append('/').Append(cs.m_maxFuel).Append(" item=").Append(cs.m_fuelItem.gameObject.name)
                        .Append(" ward=").Append(info.InWard).Append(wanted ? "" : " пропуск:нечего печь").Append('}');
                // A station is only added when the kitchen judges its fuel wanted against the
                // stock lookup. The debug text marks the others as having nothing to bake.
                if (wanted)
                {
                    infos.Add(new Core.FireInfo { Id = fires.Count, X = info.X, Z = info.Z,
                        Fuel = fuel, MaxFuel = cs.m_maxFuel, FuelItem = cs.m_fuelItem.gameObject.name,
                        InWard = info.InWard });
                    fires.Add(cs);
                }
            }
        }

        // Снять готовое и подгоревшее со станций, которые не заняты другими.
        private bool PlanTakeOff(Vector3 home, System.Text.StringBuilder why)
        {
            // Requires cooking on and at least one scanned station. Without a local player it
            // returns false and writes the reason into `why`.
            if (!CookOn || _cookInfos.Count == 0) return false;
            if (Player.m_localPlayer == null)
            {
                why.Append("; готовое: нет локального игрока (RPC_RemoveDoneItem на этом клиенте его требует)");
                return false;
            }
            // The kitchen's pick of station ids is narrowed by `Core.ResidentQueue.Share`, using
            // each station's key, `_taken` and `_workers`.
            List<int> pick = Core.ResidentQueue.Share(
                Core.ResidentKitchen.PlanTakeOff(_cookInfos, home.x, home.z, ResidentConfig.WorkRadius.Value),
                id => KeyOf(_cookStations[id]), _taken, _workers);
            if (Dbg)
            {
                why.Append("; станций готовки ").Append(_cookInfos.Count).Append(':');
                foreach (Core.CookStationInfo info in _cookInfos)
                {
                    why.Append(" {").Append(_cookStations[info.Id].gameObject.name).Append(" ward=").Append(info.InWard)
                        .Append(" ready=").Append(info.Ready).Append(" heat=").Append(info.Heat).Append(" слоты=");
                    foreach (Core.CookSlot s in info.Slots)
                        why.Append(s.Item.Length == 0 ? "-" : s.Item + "(" +
                            Core.ResidentKitchen.Classify(info, s) + ")").Append(',');
                    why.Append(Core.ResidentKitchen.Cooking(info) ? " готовится" : "").Append('}');
                }
                why.Append("; снять готовое: ").Append(pick.Count);
            }
            // The debug text above is written even when nothing is picked.
            if (pick.Count == 0) return false;
            // The collect trip reuses `_collect` and its cursor, claims every picked station, and
            // starts walking toward the first one.
            _collect.Clear();
            foreach (int id in pick) _collect.Add(_cookStations[id]);
            _collectIndex = 0;
            ClaimTargets(KeysOf(_collect), "снять готовое (" + _collect.Count + ")");
            StartLeg(Job.ToCollect);
            return true;
        }

        // Загрузить станции сырьём из запаса: выбор поездки — в ядре.
        private bool PlanCook(Vector3 home, System.Text.StringBuilder why)
        {
            if (!CookOn || _cookInfos.Count == 0) return false;
            // The method group becomes the stock lookup the kitchen uses to size the trip.
            Func<string, int> stock = InStock;
            Core.KitchenTrip trip = Core.ResidentKitchen.PlanCook(_cookInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value, ResidentConfig.CarryMax.Value, stock);
            if (Dbg) why.Append("; загрузить станции: ").Append(trip == null ? "нет" :
                trip.Item + " взять " + trip.Take + " станций " + trip.Stations.Count);
            if (trip == null) return false;
            // Trip station ids are indices into `_cookStations`.
            StartKitchenTrip(trip, id => _cookStations[id]);
            return true;
        }

        // Ферментёры: сначала разлить готовое — это освобождает их, потом заправить укрытые.
        private bool PlanBrew(Vector3 home, System.Text.StringBuilder why)
        {
            if (!BrewOn || _fermInfos.Count == 0) return false;
            // The tap plan is built first.
            List<int> pick = Core.ResidentQueue.Share(
                Core.ResidentKitchen.PlanTap(_fermInfos, home.x, home.z, ResidentConfig.WorkRadius.Value),
                id => KeyOf(_fermenters[id]), _taken, _workers);
            Func<string, int> stock = InStock;
            // The refill trip is planned only when there is nothing to tap.
            Core.KitchenTrip trip = pick.Count > 0 ? null : Core.ResidentKitchen.PlanBrew(_fermInfos, home.x,
                home.z, ResidentConfig.WorkRadius.Value, ResidentConfig.CarryMax.Value, stock);
            if (Dbg)
            {
                why.Append("; ферментёров ").Append(_fermInfos.Count).Append(':');
                foreach (Core.FermenterInfo info in _fermInfos)
                    why.Append(" {").Append(info.State).Append(" ward=").Append(info.InWard)
                        .Append(info.State == Core.FermenterState.Fermenting ? " укрыт=" + info.Covered : "")
                        .Append('}');
                why.Append("; разлить ").Append(pick.Count).Append(", заправить: ").Append(trip == null ? "нет" :
                    trip.Item + " ×" + trip.Take);
            }
            // Tapping reuses the same `_collect` trip as taking food off stations. `StepToCollect`
            // tells them apart by component type.
            if (pick.Count > 0)
            {
                _collect.Clear();
                foreach (int id in pick) _collect.Add(_fermenters[id]);
                _collectIndex = 0;
                ClaimTargets(KeysOf(_collect), "разлить (" + _collect.Count + ")");
                StartLeg(Job.ToCollect);
                return true;
            }
            if (trip == null) return false;
            StartKitchenTrip(trip, id => _fermenters[id]);
            return true;
        }

        // Нечего возить — житель ждёт у станции, где готовится еда, чтобы снять готовое.
        private bool PlanWatch(Vector3 home, System.Text.StringBuilder why)
        {
            // Returns an index into `_cookStations`, or a negative value when there is no station
            // to wait at.
            int id = Core.ResidentKitchen.PlanWatch(_cookInfos, home.x, home.z,
                ResidentConfig.WorkRadius.Value);
            if (id < 0) return false;
            CookingStation was = _watch;
            _watch = _cookStations[id];
            if (Dbg)
            {
                why.Append("; жду у ").Append(_watch.gameObject.name);
                // Logs only when the watched station changes, so repeated planning at the same
                // station does not flood the log.
                if (was != _watch) Diag("жду у " + _watch.gameObject.name + ", готово через " +
                    Core.ResidentKitchen.SecondsToDone(_cookInfos[id]).ToString("0") + " с");
            }
            // Станция занимается, чтобы её не взял другой житель.
            ClaimTargets(KeysOf(new CookingStation[] { _watch }), "ждать у " + _watch.gameObject.name);
            // From here `StepWatch` holds the resident at the station until `_nextWork`.
            StartLeg(Job.Watching);
            return true;
        }

        // Поездка: сначала к сундуку за сырьём, потом по станциям.
        private void StartKitchenTrip(Core.KitchenTrip trip, Func<int, Component> station)
        {
            // `_takeItem` and `_takeCount` are what to fetch at the bed. `_afterBed` makes the leg
            // after the bed go to the stations. The stations are claimed up front, before the walk
            // starts.
            _kitchenTrip = trip;
            _stations.Clear();
            foreach (int id in trip.Stations) _stations.Add(station(id));
            _stationIndex = 0;
            ClaimTargets(KeysOf(_stations), "загрузить " + trip.Item + " (" + _stations.Count + ")");
            _takeItem = trip.Item;
            _takeCount = trip.Take;
            _afterBed = Job.ToStation;
            StartLeg(Job.ToBed);
        }

        // Примет ли станция предмет: готовка — огонь или топливо, свободный слот и рецепт;
        // ферментёр — пустой, укрытый и с таким рецептом.
        private bool CanTake(Component c, string item)
        {
            // Evaluated from live state on every call, so a station that changed since planning is
            // re-judged. A station outside a ward that permits the creator never accepts.
            if (c == null || string.IsNullOrEmpty(item) || ResidentWards.Permitting(c.transform.position, _creator) == null) return false;
            ZNetView v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            CookingStation cs = c as CookingStation;
            if (cs != null)
            {
                Core.CookStationInfo info = CookInfo(cs, 0);
                // A cooking station needs to be `Ready`, have at least one free slot by the
                // kitchen's count, and have a recipe for the item.
                return CookOn && info.Ready && Core.ResidentKitchen.Free(info) > 0
                    && Core.ResidentKitchen.Accepts(info, item);
            }
            Fermenter f = c as Fermenter;
            if (f != null)
            {
                // Cover is re-sampled here, so a fermenter that lost its roof since the scan is
                // refused.
                Core.FermenterInfo info = FermInfo(f, 0, true);
                return BrewOn && info.State == Core.FermenterState.Empty && info.Covered
                       && info.Accepts.Contains(item);
            }
            return false;
        }

        // Первая станция поездки, которая ещё примет ношу.
        private Component CurrentStation()
        {
            // Checks against `_carryItem`, what the resident actually holds, and skips stations
            // that can no longer take it.
            while (_stationIndex < _stations.Count)
            {
                Component c = _stations[_stationIndex];
                if (CanTake(c, _carryItem)) return c;
                _stationIndex++;
            }
            return null;
        }

        /// <summary>
        /// There are three outcomes: go to the next accepting station while carrying something;
        /// walk back to the bed when items remain but no station accepts them; or go idle when
        /// empty-handed.
        /// </summary>
        private void NextStation()
        {
            _stationIndex++;
            if (_carry > 0 && CurrentStation() != null)
            {
                StartLeg(Job.ToStation);
                return;
            }
            // Станций больше нет, а ноша осталась — назад к сундуку.
            if (_carry > 0)
            {
                StartLeg(Job.Returning);
                return;
            }
            SetJob(Job.Idle);
            _nextWork = Time.time + CheckSeconds();
        }

        // Сколько слотов станции занято этим предметом.
        private static int CountItem(CookingStation cs, string item)
        {
            // Counts slots whose ZDO item string equals `item`. It returns 0 without a valid view
            // or slots.
            ZNetView v = cs.GetComponent<ZNetView>();
            if (v == null || !v.IsValid() || cs.m_slots == null) return 0;
            int n = 0;
            for (int i = 0; i < cs.m_slots.Length; i++)
                if (v.GetZDO().GetString("slot" + i, "") == item) n++;
            return n;
        }

        // Дошёл — кладёт по одному с проверкой после каждого; ферментёру — одну порцию.
        private void StepToStation()
        {
            // With no accepting station or nothing carried, the cursor jumps to the end so
            // `NextStation` picks returning or idle.
            Component c = CurrentStation();
            if (c == null || _carry <= 0)
            {
                _stationIndex = _stations.Count;
                NextStation();
                return;
            }
            _point = c.transform.position;
            // Until the resident is near the station, the step only updates the walk target.
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepToStation: дошёл до " + c.gameObject.name + ", несёт " + _carry + " " + _carryItem);
            ZNetView v = c.GetComponent<ZNetView>();
            // Changes are only made as owner of the station's ZDO. If ownership isn't obtained,
            // the station is skipped.
            v.ClaimOwnership();
            if (!v.IsOwner())
            {
                NextStation();
                return;
            }
            int put = 0;
            CookingStation cs = c as CookingStation;
            if (cs != null)
            {
                // Adds one item per RPC and checks after each. Carrying 3 to a station with 2 free
                // slots, two adds succeed, then `CanTake` fails and 1 item stays carried.
                while (_carry > 0 && CanTake(cs, _carryItem))
                {
                    int before = CountItem(cs, _carryItem);
                    v.InvokeRPC("RPC_AddItem", _carryItem, false);
                    // Success is judged by this item's slot count rising. If it doesn't rise, the
                    // loop stops without decrementing `_carry` for an item that was not placed.
                    if (CountItem(cs, _carryItem) <= before)
                    {
                        Diag("станция " + cs.gameObject.name + " не приняла " + _carryItem);
                        break;
                    }
                    _carry--;
                    put++;
                    WriteCarry();
                }
            }
            else
            {
                Fermenter f = c as Fermenter;
                if (f != null && CanTake(f, _carryItem))
                {
                    // The fermenter RPC takes the stable hash of the item name. Success is judged
                    // by the content becoming that hash, and at most one unit goes in per visit.
                    int hash = _carryItem.GetStableHashCode();
                    v.InvokeRPC("RPC_AddItem", hash, false);
                    if (v.GetZDO().GetInt(ZDOVars.s_content, 0) == hash)
                    {
                        _carry--;
                        put++;
                        WriteCarry();
                    }
                    else Diag("ферментёр не принял " + _carryItem);
                }
            }
            Diag("положил " + put + " " + _carryItem + " в " + c.gameObject.name + ", несёт " + _carry);
            // Moves on even after a partial load; leftover items go to later stations or back to
            // the bed.
            NextStation();
        }

        // Есть ли что снять: со станции — готовое или подгоревшее, с ферментёра — готовый напиток.
        private bool HasToCollect(Component c)
        {
            // Evaluated from live state. A cooking station needs something for the kitchen to take
            // off; a fermenter must be in the `Ready` state.
            if (c == null || ResidentWards.Permitting(c.transform.position, _creator) == null) return false;
            ZNetView v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return false;
            CookingStation cs = c as CookingStation;
            if (cs != null) return CookOn && Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0)) > 0;
            Fermenter f = c as Fermenter;
            return f != null && BrewOn && FermState(f) == Core.FermenterState.Ready;
        }

        /// <summary>
        /// Advances `_collectIndex` past targets with nothing left to collect, the same way
        /// `CurrentStation` does.
        /// </summary>
        private Component CurrentCollect()
        {
            while (_collectIndex < _collect.Count)
            {
                Component c = _collect[_collectIndex];
                if (HasToCollect(c)) return c;
                _collectIndex++;
            }
            return null;
        }

        private void StepToCollect()
        {
            Component c = CurrentCollect();
            if (c == null)
            {
                SetJob(Job.Idle);
                // The retry waits at most 1 s. With a check interval of 5 s, work resumes after 1
                // s.
                _nextWork = Time.time + Math.Min(1f, CheckSeconds());
                return;
            }
            _point = c.transform.position;
            if (!Near(transform.position, _point)) return;
            ZNetView v = c.GetComponent<ZNetView>();
            // If ownership isn't obtained, nothing is taken, but the cursor still advances.
            v.ClaimOwnership();
            if (v.IsOwner())
            {
                CookingStation cs = c as CookingStation;
                if (cs != null)
                {
                    TakeOff(cs, v);
                    MarkDrops(c.transform.position);
                }
                else
                {
                    Fermenter f = c as Fermenter;
                    if (f != null)
                    {
                        // The drink is resolved before tapping because `Drink` returns null for
                        // content 0, which is what the success check below expects after a tap.
                        GameObject drink = Drink(f, v.GetZDO().GetInt(ZDOVars.s_content, 0));
                        v.InvokeRPC("RPC_Tap");
                        // A bonus drink is spawned only when the tap emptied the fermenter, the
                        // drink is known and the cook-specialty roll succeeds.
                        if (v.GetZDO().GetInt(ZDOVars.s_content, 0) == 0 && drink != null &&
                            Bonus(Core.ResidentSpecialty.Cook, ResidentConfig.CookBonusChance))
                        {
                            Transform o = f.m_outputPoint;
                            SpawnBonus(drink, (o != null ? o.position : c.transform.position) +
                                Vector3.up * 0.3f, "ферментёр");
                        }
                        MarkDrops(c.transform.position);
                        Diag("разлил " + c.gameObject.name +
                             (v.GetZDO().GetInt(ZDOVars.s_content, 0) == 0 ? "" : " — ферментёр не отдал"));
                    }
                }
            }
            // The cursor advances after every visit, whether or not anything was collected.
            _collectIndex++;
            if (CurrentCollect() != null)
            {
                StartLeg(Job.ToCollect);
                return;
            }
            EndTrip(Math.Min(1f, CheckSeconds()));
        }

        /// <summary>
        /// Finds the conversion whose input name has the stable hash stored as content, and returns
        /// its output object. It returns null for content 0 or when no conversion matches.
        /// </summary>
        private static GameObject Drink(Fermenter f, int content)
        {
            if (f == null || f.m_conversion == null || content == 0) return null;
            foreach (Fermenter.ItemConversion cv in f.m_conversion)
                if (cv != null && cv.m_from != null && cv.m_to != null &&
                    cv.m_from.gameObject.name.GetStableHashCode() == content)
                    return cv.m_to.gameObject;
            return null;
        }

        // Снимать по одному, пока станция отдаёт; не отдала — стоп.
        private void TakeOff(CookingStation cs, ZNetView v)
        {
            // Repeats for at most the station's slot count. Each round re-reads how many items are
            // left to take. Example: 2 left, RPC, 1 left; RPC, 0 left; the third round breaks on
            // 0, so `took` is 2. If the count doesn't drop after an RPC, the loop stops.
            if (Player.m_localPlayer == null) return;
            int took = 0;
            int slots = cs.m_slots != null ? cs.m_slots.Length : 0;
            for (int i = 0; i < slots; i++)
            {
                int want = Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0));
                if (want <= 0) break;
                // Removes one done item per call, passing the resident's position.
                v.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
                if (Core.ResidentKitchen.ToTakeOff(CookInfo(cs, 0)) >= want)
                {
                    Diag("станция " + cs.gameObject.name + " не отдала готовое");
                    break;
                }
                took++;
            }
            Diag("снял с " + cs.gameObject.name + " готового/подгоревшего: " + took);
        }

        // Ждёт у станции; время вышло — снова планировать, не отпуская её.
        private void StepWatch(float now)
        {
            if (_watch == null || !CookOn) { SetJob(Job.Idle); return; }
            // The walk target stays on the watched station while waiting.
            _point = _watch.transform.position;
            if (now >= _nextWork) { _holdClaim = true; SetJob(Job.Idle); }
        }

        private static bool JumpOn =>
            ResidentConfig.Jump != null && ResidentConfig.Jump.Value;

        private static bool DoorsOn =>
            ResidentConfig.Doors != null && ResidentConfig.Doors.Value;

        /// <summary>
        /// Built once on first use; 0 marks the mask as not yet computed.
        /// </summary>
        private static int SolidMask
        {
            get
            {
                if (s_solidMask == 0)
                    s_solidMask = LayerMask.GetMask(
                        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_solidMask;
            }
        }

        /// <summary>
        /// Clears passage state, anchors `_passagePoint` at the current walk target, resets
        /// climbing, drops the via target and its skip list, and zeroes the next via-search time.
        /// </summary>
        private void ResetPassage()
        {
            _passage.Reset();
            _passagePoint = _point;
            ResetClimb();
            _via = null;
            _viaSkip.Clear();
            _nextViaSearch = 0f;
        }

        // Плоское направление: XZ, без высоты.
        private static Vector3 Flat(Vector3 v)
        {
            // A vector with a horizontal length below 0.001 (squared 1e-6) returns zero; straight
            // up (0,5,0) gives Vector3.zero.
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.zero;
        }
    }
}
