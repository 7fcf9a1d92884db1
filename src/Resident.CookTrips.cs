/*
 * Runs a resident's cooking work: picking a station for a plan step, fetching an ingredient from a
 * chest over the network, and cooking batches at a station. StartCookStep either sends the
 * resident to its own station for bake batches or hands a planned trip to StartChestToStation or
 * StartKitchenTrip. At the station, StartBatch splits the recipe between beds and kitchen chests,
 * AskChests sends the chest requests, and OnChestReply routes each reply either to the single
 * chest trip or, via OnPotReply, into the shared _pot. StepCauldron waits for the batch time and
 * for the replies, then Brew takes the bed part and puts the dish in the hands. EndCauldron and
 * ClosePot send any chest items that were not used back to the own bed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.APIs;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Renegades.Core;
using UnityEngine;

namespace Renegades {
    sealed partial class Resident : MonoBehaviour {
        /* ===== Поездка к сундуку за ингредиентами =====
         * ResidentChests.Request делает всё сам: свой сундук — взять, чужой — попросить
         * владельца; отказывают занятый/открытый/не-владелец/безответный. */
        /// <summary> Поездка к сундуку: взять предмет <paramref name="trip"/> (урезанный по месту
        /// и по стопке) из <paramref name="chest"/> и донести сразу до станций маршрута.
        /// Не вышло — <c>false</c>. </summary>
        bool StartChestToStation(KitchenTrip trip, Func<int, Component> station, Container chest,
                                 string what) {
            // Refuses when there is nothing to take or the hands already hold something, so a
            // chest trip never starts with a load in the hands.
            if (trip == null || chest == null || trip.Take <= 0 || _carry > 0) return false;
            _kitchenTrip = trip;
            _stations.Clear();
            // Station ids become components in the trip's route order, and the index restarts at
            // the first station.
            foreach (int id in trip.Stations) _stations.Add(station(id));
            _stationIndex = 0;
            _chest = chest;
            _chestItem = trip.Item;
            // урезка до выезда: сколько взять / сколько в одной руке
            _chestCount = Math.Min(Math.Min(trip.Take, ChestCount(chest, trip.Item)), StackOf(trip.Item));
            // Zero means no request is outstanding yet; StepToChest stores the real request id
            // when the resident reaches the chest.
            _chestRequest = 0;
            _chestThenStation = true;   // взял — сразу на станцию (в OnChestReply)
            // The route's stations and the chest's network view are claimed together, under one
            // label.
            ClaimTargets(KeysOf(_stations).Concat(KeysOf(new[] { chest.GetComponentInParent<ZNetView>() })),
                "сундук → " + trip.Item + " ×" + _chestCount + " (" + what +
                ", станций " + _stations.Count + ")");
            // StepToChest sends the actual request once the resident stands at the chest.
            StartLeg(Job.ToChest);
            Diag("повар: беру " + trip.Item + " ×" + _chestCount + " из сундука " + ChestKey(chest) +
                 " и несу сразу на станцию (" + what + ")");
            return true;
        }

        /// <summary> Шаг плана готовки: станция этой ходки и урезка до кванта шага
        /// и до доступного; без станции <see cref="CookStationMiss"/> различает
        /// «пропустить» и «занята». </summary>
        CookOutcome StartCookStep(CookStepPlan step, Vector3 home, out string detail) {
            CookProducer p = step.Producer;
            // The station name is the default detail; the outcomes below overwrite it with an
            // empty string or the input item when the station is not the reason.
            detail = p.Station;
            Component sta = CookStationFor(p, home);
            if (sta == null) {
                // CookStationMiss returns a code string, and any code other than the two listed
                // maps to NoStation.
                switch (CookStationMiss(p, home)) {
                    case "stationskip": return CookOutcome.StationSkip;
                    case "stationbusy": return CookOutcome.StationBusy;
                    default: return CookOutcome.NoStation;
                }
            }
            int carryMax = ResidentConfig.CarryMax.Value;
            // A bake step stays at the station for up to BatchesPerTrip batches. Other steps are
            // capped by the carry limit, with a floor of one. Example: 5 batches with CarryMax 0
            // give a quantum of 1.
            int quantum = p.Kind == CookKind.Bake ? Math.Min(step.Batches, BatchesPerTrip)
                                                  : Math.Min(step.Batches, Math.Max(1, carryMax));
            if (p.Kind == CookKind.Bake) {
                // Affordable counts the batches that bed and chest stock can cover. The
                // ingredients are only taken later, batch by batch, in StartBatch and Brew.
                int affordable = CookTake.Affordable(p, InStock, ChestStock);
                if (affordable <= 0) { detail = ""; return CookOutcome.StepWait; }
                _cauldron = (CraftingStation)sta;
                _dish = p;
                // Example: a quantum of 3 with only 2 affordable batches gives 2 batches.
                _batchesLeft = Math.Min(quantum, affordable);
                _batchesDone = 0;
                ClaimTargets(KeysOf(new[] { _cauldron }), "станция: " + p.Item + " ×" + _batchesLeft);
                StartLeg(Job.ToCauldron);
                return CookOutcome.Started;
            }
            // Only the first input is read, so convert and brew producers are treated as
            // single-input.
            string input = p.Inputs[0].Item;           // вход у такого блюда один
            int inBeds = InStock(input);
            Container ic = NearestChest(input);        // ближайший сундук с этим входом
            int inChest = ic != null ? ChestCount(ic, input) : 0;
            // Stock is reported only for this input and as zero for every other item, so the
            // planner sizes the trip by beds plus the nearest chest.
            Func<string, int> rest = item => item == input ? inBeds + inChest : 0;
            float near = ResidentConfig.WorkRadius.Value;
            KitchenTrip trip;
            Func<int, Component> stationOf;
            if (p.Kind == CookKind.Convert) {
                if (!CookOn) return CookOutcome.Off;
                trip = ResidentKitchen.PlanCook(
                    _cookInfos.Where(i => Utils.GetPrefabName(_cookStations[i.Id].gameObject) == p.Station),
                    home.x, home.z, near, carryMax, rest);
                stationOf = id => _cookStations[id];
            } else {
                if (!BrewOn) return CookOutcome.Off;
                trip = ResidentKitchen.PlanBrew(
                    _fermInfos.Where(i => Utils.GetPrefabName(_fermenters[i.Id].gameObject) == p.Station),
                    home.x, home.z, near, carryMax, rest);
                stationOf = id => _fermenters[id];
            }
            if (trip == null) return CookOutcome.NoSlot;      // станция из плана здесь не найдена
            // The chosen source decides where the input comes from. Its amount is already limited
            // by the quantum and by one stack, and it replaces the planned take.
            var src = CookTake.ConvertSource(                // лежанка или сундук именно этого входа
                Math.Min(trip.Take, quantum), inBeds, inChest, StackOf(input));
            if (src.Amount <= 0) { detail = input; return CookOutcome.SourceWait; }
            trip.Take = src.Amount;
            string why = "заказ " + (_order != null ? _order.Item : "?") + ", " + CookGraph.StationName(p.Station);
            if (src.FromChest) {
                detail = input;     // вход лежит в сундуке — просьба
                // A refused chest trip, for example because the hands are busy, is reported as a
                // wait for the source and not as a failure.
                if (!StartChestToStation(trip, stationOf, ic, why)) return CookOutcome.SourceWait;
            } else {
                StartKitchenTrip(trip, stationOf);
                Diag("повар: для заказа " + (_order != null ? _order.Item : "?") + " — " + input + " ×" + trip.Take + " на " + CookGraph.StationName(p.Station));
            }
            return CookOutcome.Started;
        }
        /// <summary> Стоит ли житель (ещё) работать у своей станции: она жива и на родной земле. </summary>
        bool CauldronValid() {
            // Work at the station needs a station, a dish and cooking switched on.
            if (_cauldron == null || _dish == null || !CookOn) return false;
            ZNetView v = _cauldron.GetComponent<ZNetView>();
            // The station counts only while its network view is valid and it stands inside the
            // ward.
            return v?.IsValid() == true && InWard(_cauldron.transform.position);
        }
        void StepToCauldron(float now) {
            if (!CauldronValid()) { EndCauldron("станции нет"); return; }
            // The target point is refreshed on every step, so walking follows the station's
            // current position.
            _point = _cauldron.transform.position;
            if (!NearStation(_cauldron)) return;
            DiagLeg("станция: дошёл, готовлю " + _dish.Item + " ×" + _batchesLeft);
            StartBatch(now);
        }
        /// <summary> Один замес: рецепт делится между лежанками (берутся при варке)
        /// и своими кухонными сундуками (запросом владельцу) → пауза варки.
        /// Владельца сундука нет или он недоступен — замес не начинается. </summary>
        void StartBatch(float now) {
            // Beds and chests are collected again before the split. Without an own bed, the chest
            // list is not collected again here.
            CollectStockBeds();
            ResidentBed own = ResidentBed.Find(_bed);
            if (own != null) CollectCookChests(own.transform.position);
            Dictionary<string, int> recipe = _dish != null ? CookGraph.Needs(_dish)
                                                           : new Dictionary<string, int>();
            var chests = new List<CookChest>();
            // The list index becomes the CookChest Id, and AskChests uses it to index _cookChests,
            // so the list must not change between Split and AskChests.
            for (int i = 0; i < _cookChests.Count; i++) {        // расстояние — для выбора ближнего сундука
                Container c = _cookChests[i];
                chests.Add(new CookChest {
                    Id = i,
                    Distance = Vector3.Distance(c.transform.position, transform.position),
                    Count = item => ChestCount(c, item)
                });
            }
            CookTakeSplit split = CookTake.Split(recipe, InStock, chests, StackOf);
            // && binds tighter than ||, so the last case is hands holding a different item. The
            // dish is added to the carry, so it cannot share the hands with anything else.
            if (_batchesLeft <= 0 || recipe.Count == 0 || !split.Complete
                || _carry > 0 && _carryItem != _dish.Item) {
                EndCauldron(_batchesLeft <= 0 ? "замесы сделаны" : "ингредиентов нет");
                return;
            }
            // Beds holding any bed-part item are claimed. The own bed is also claimed when chest
            // items are expected, because unused chest items and late replies are put back there.
            foreach (ResidentBed b in _stockBeds) {
                Inventory inv = b != null && b.Container != null ? b.Container.GetInventory() : null;
                // своя лежанка занимается и под полученное из сундуков
                if (split.FromBeds.Keys.Any(item => Avail(b, inv, item) > 0)
                    || (b == own && split.FromChests.Count > 0)) Claim(b);
            }
            // смотрит на станцию
            Vector3 face = _cauldron.transform.position - transform.position; face.y = 0f;
            // Turning is skipped when the station is within about 0.1 m horizontally, where the
            // direction would be meaningless.
            if (face.sqrMagnitude > 0.01f) _character.SetLookDir(face.normalized);
            SetJob(Job.Cauldron);
            _point = transform.position;
            // The leg deadline leaves LegSeconds past the batch time so the timeout does not fire
            // while the batch is still due.
            _batchDue = now + CookSecondsNow;
            _legUntil = _batchDue + LegSeconds;
            if (split.FromChests.Count > 0) {
                // If any chest cannot be asked, the whole station job ends before the animation
                // starts.
                if (!AskChests(split, now))
                    { EndCauldron("сундук недоступен"); return; }       // нет владельца или сундук недоступен
                // ждать и ответа сундуков
                _legUntil = Math.Max(_batchDue, _potDue) + LegSeconds;
            }
            SetCrafting(_cauldron.m_useAnimation);
            _cauldron.m_craftItemEffects.Create(_cauldron.transform.position,
                Quaternion.identity, null, 1f, -1, ZDOID.None);
        }
        /// <summary> Просит у владельцев своих кухонных сундуков по предмету рецепта
        /// (ResidentChests — общий мост). <c>false</c> — владельца нет или сундук недоступен. </summary>
        bool AskChests(CookTakeSplit split, float now) {
            // Requests need the routed RPC and a nonzero local player id as the sender.
            long me = LocalPlayerId;
            if (ZRoutedRpc.instance == null || me == 0) return false;
            // The first pass checks every chest before any request goes out, so the batch sends
            // either all of its requests or none.
            var owners = new Dictionary<int, long>();        // владелец на сундук: не спрашивать дважды
            foreach (var part in split.FromChests) {
                if (owners.ContainsKey(part.Chest)) continue;
                // The chest index comes from the split and is range-checked against the current
                // chest list.
                Container c = part.Chest >= 0 && part.Chest < _cookChests.Count ? _cookChests[part.Chest] : null;
                ZNetView v = c != null ? c.GetComponentInParent<ZNetView>() : null;
                long owner = v != null && v.IsValid() ? v.GetZDO().GetOwner() : 0L;
                if (owner == 0 || !ChestOk(c)) {
                    BusyChest(c, "у сундука нет владельца или он недоступен");
                    return false;
                }
                owners[part.Chest] = owner;
            }
            // A new batch number makes every reply still pending for an older batch count as late
            // in OnPotReply.
            _potBatch++;
            _pot.Clear();
            _potOpen = true;
            _potFailed = false;
            // StepCauldron gives up on replies that have not come by this deadline.
            _potDue = now + CookOrders.ChestReplySeconds;
            PrunePotAsks(now);
            foreach (var part in split.FromChests) {
                Container c = _cookChests[part.Chest];
                ZDO zdo = c.GetComponentInParent<ZNetView>().GetZDO();
                // Every part gets its own request id, even when one chest is asked for several
                // items.
                int askId = ResidentChests.NewId();
                _potAsks[askId] = new PotAsk { Batch = _potBatch, Chest = zdo.m_uid.ToString(),
                                               Item = part.Item, Amount = part.Amount, Sent = now };
                Diag("повар: для замеса " + _dish.Item + " прошу у владельца " + owners[part.Chest] +
                     " сундука " + zdo.m_uid + " " + part.Item + " ×" + part.Amount);
                ResidentChests.Request(this, askId, zdo.m_uid, c.transform.position,
                    part.Item, part.Amount, me, owners[part.Chest]);
            }
            return true;
        }
        /// <summary> Забывает просьбы сундукам, на которые не ответили за полчаса. </summary>
        void PrunePotAsks(float now) {
            // Requests older than 1800 s are dropped, so lost replies do not pile up in the
            // dictionary.
            foreach (int id in _potAsks.Where(kv => now - kv.Value.Sent > 1800f)
                                       .Select(kv => kv.Key).ToList()) _potAsks.Remove(id);
        }
        /// <summary> Ждёт ли открытый замес ещё ответа своих кухонных сундуков. </summary>
        bool PotWaiting {
            get {
                // OnChestReply removes an entry when its reply arrives, so this stays true only
                // while some request of the current batch is unanswered.
                return _potOpen && _potAsks.Values.Any(a => a.Batch == _potBatch);
            }
        }
        /// <summary> Ответ сундука на просьбу замеса. Не владелец — не наше. </summary>
        bool OnPotReply(PotAsk ask, string item, int got) {
            // Only the instance that owns the resident's network view counts itself as the owner
            // of the received items.
            bool own = _owner && _view != null && _view.IsValid() && _view.IsOwner();
            // A reply is fresh only for the current open batch while the resident is still working
            // at the station.
            bool fresh = own && _potOpen && ask.Batch == _potBatch && _job == Job.Cauldron;
            // A refusal is always reported as handled; it only fails the batch when it is fresh,
            // and StepCauldron then ends the job.
            if (got <= 0) {
                if (fresh) { _potFailed = true; BusyChest(ask.Chest,
                    "владелец отказал (занят, открыт или не владелец)"); }
                return true;        // отказ известен
            }
            // A non-owning instance reports the items as not handled by this resident.
            if (!own) return false;     // переход владения между миром владельца и копией
            if (fresh) {
                // Replies for the same item add up. Example: 3 and then 2 from two chests leave 5
                // in the pot.
                _pot.TryGetValue(item, out int m);
                _pot[item] = m + got;
                Diag("повар: из сундука " + ask.Chest + " для замеса получено " + item + " ×" + got);
                return true;
            }
            Diag("повар: поздний ответ сундука " + ask.Chest + ": " + item + " ×" + got + " — в лежанку");
            // A late reply for an older batch, or one that comes after leaving the station, goes
            // straight to the own bed.
            ToOwnBed(new Dictionary<string, int>(StringComparer.Ordinal) { { item, got } });
            return true;
        }
        /// <summary> Закрыть замес сундуков: что из них получено — в свою лежанку;
        /// поздние ответы тоже уйдут туда. </summary>
        void ClosePot(string why) {
            // Nothing is done when the pot is already closed and empty, so repeated calls from
            // EndCauldron do nothing.
            if (!_potOpen && _pot.Count == 0) return;
            _potOpen = false;
            _potFailed = false;
            if (_pot.Count > 0) {
                Diag("повар: замес не сделан (" + why + ") — полученное из сундуков в лежанку: " +
                     string.Join(", ", _pot.Select(kv => kv.Key + " ×" + kv.Value)));
                // A copy is passed so that _pot can be cleared before the items are given back.
                var items = new Dictionary<string, int>(_pot, StringComparer.Ordinal);
                _pot.Clear();
                ToOwnBed(items);
            }
        }
        /// <summary>
        /// If the own bed cannot be claimed, the items go on the ground at the bed; without a bed,
        /// they go at the resident.
        /// </summary>
        void ToOwnBed(Dictionary<string, int> items) {
            ResidentBed own = ResidentBed.Find(_bed);
            var targets = new List<KeyValuePair<ResidentBed, Inventory>>();
            Inventory oc = own != null ? Claim(own) : null;
            if (oc != null) targets.Add(new KeyValuePair<ResidentBed, Inventory>(own, oc));
            foreach (var kv in items) GiveBack(targets, kv.Key, kv.Value, transform.position);
        }
        /// <summary> Замес сундуков сброшен: полученное — на землю у лежанки
        /// (без неё — у жителя), тихая потеря не годится. </summary>
        void DropPot(string why) {
            _potOpen = false;
            _potFailed = false;
            if (_pot.Count == 0) return;
            Plugin.Log.LogInfo("Отступники: житель — повар: полученное из сундуков для замеса положено на землю (" +
                why + "): " + string.Join(", ", _pot.Select(kv => ResidentChests.Safe(kv.Key) + " ×" + kv.Value)));
            // An empty bed list makes GiveBack drop everything on the ground, at the own bed or at
            // the resident.
            foreach (var kv in _pot) GiveBack(new List<KeyValuePair<ResidentBed, Inventory>>(),
                kv.Key, kv.Value, transform.position);
            _pot.Clear();
        }
        /// <summary> Работа у станции: в срок замеса — проверка ответов сундуков, затем
        /// сам замес; замесы кончились — конец. </summary>
        void StepCauldron(float now) {
            if (!CauldronValid()) { EndCauldron("станции нет"); return; }
            if (now < _batchDue) return;
            // While a refusal has not come and requests of this batch are still open, the batch
            // waits until the reply deadline.
            if (_potOpen && !_potFailed && PotWaiting) {
                if (now < _potDue) return;
                // Distinct reports a chest only once, even when it was asked for several items.
                foreach (string chest in _potAsks.Values.Where(a => a.Batch == _potBatch)
                                                        .Select(a => a.Chest).Distinct().ToList())
                    BusyChest(chest, "владелец не ответил за 6 с");
                EndCauldron("сундук не ответил");
                return;
            }
            if (_potFailed) { EndCauldron("сундук отказал"); return; }
            // When Brew returns zero, it has already given the bed items back, and EndCauldron
            // then sends the chest items to the own bed.
            if (Brew() <= 0) { EndCauldron("ингредиенты не взялись"); return; }
            _batchesLeft--;
            _batchesDone++;
            _cauldron.m_craftItemDoneEffects.Create(_cauldron.transform.position,
                Quaternion.identity, null, 1f, -1, ZDOID.None);
            // The next batch runs StartBatch again, which splits the recipe anew and may send new
            // chest requests.
            if (_batchesLeft > 0) { StartBatch(now); return; }
            EndCauldron("готово");
        }
        /// <summary> Сам замес: недостающее сверх полученного из сундуков снимается с лежанок,
        /// блюдо — в руки. Возвращает число готового; 0 — не вышло, снятое возвращено. </summary>
        int Brew() {
            CollectStockBeds();
            // The bed part is what the recipe needs minus what the chests delivered. Example: a
            // recipe of 4 with 3 received in the pot leaves 1 to take from beds.
            Dictionary<string, int> need = CookTake.BedPart(CookGraph.Needs(_dish), _pot);
            var beds = new List<KeyValuePair<ResidentBed, Inventory>>();
            foreach (ResidentBed b in _stockBeds) {
                Inventory open = b != null && b.Container != null ? b.Container.GetInventory() : null;
                // Only beds holding a needed item are claimed, and a bed is used only if the claim
                // returns an inventory.
                if (open == null || !need.Keys.Any(item => Avail(b, open, item) > 0)) continue;
                Inventory claimed = Claim(b);
                if (claimed != null) beds.Add(new KeyValuePair<ResidentBed, Inventory>(b, claimed));
            }
            // Totals are checked before anything is removed, so a plain shortfall leaves every bed
            // untouched.
            foreach (var kv in need) {
                int have = beds.Sum(c => Avail(c.Key, c.Value, kv.Key));
                if (have < kv.Value) {
                    Diag("станция: " + kv.Key + " в доступных лежанках " + have + " из " + kv.Value);
                    return 0;
                }
            }
            var taken = new Dictionary<string, int>(StringComparer.Ordinal);
            bool complete = true;
            foreach (var kv in need) {
                // Without a shared name, nothing is removed, the amount left stays, and the batch
                // counts as incomplete.
                string shared = SharedName(kv.Key);
                int left = kv.Value;
                foreach (var bed in beds) {
                    if (left <= 0 || shared == null) break;
                    int take = Math.Min(left, Avail(bed.Key, bed.Value, kv.Key));
                    if (take <= 0) continue;
                    // The removed amount is measured from counts taken before and after, so only
                    // what actually left the bed is counted.
                    int before = bed.Value.CountItems(shared, -1, true);
                    bed.Value.RemoveItem(shared, take, -1, true);
                    int removed = Math.Max(0, before - bed.Value.CountItems(shared, -1, true));
                    left -= removed;
                    NoteTake(bed.Key, bed.Value, kv.Key, removed);
                }
                taken[kv.Key] = kv.Value - left;
                if (left > 0) { complete = false; break; }
            }
            if (!complete) {
                // The partial take is put back into the claimed beds, and _pot is kept so ClosePot
                // can return the chest items.
                foreach (var kv in taken) GiveBack(beds, kv.Key, kv.Value);
                return 0;
            }
            if (_pot.Count > 0)
                Diag("станция: из сундуков в замес ушло " +
                     string.Join(", ", _pot.Select(kv => kv.Key + " ×" + kv.Value)));
            _pot.Clear();
            _potOpen = false;
            // Each batch yields the dish amount, plus one item when the cook bonus roll succeeds.
            int made = _dish.Amount;
            if (Bonus(ResidentSpecialty.Cook, ResidentConfig.CookBonusChance)) {
                made++;
                Diag("бонус (станция): +1 " + _dish.Item);
            }
            // StartBatch ensured the hands are empty or hold this dish, so the new items add to
            // what is already carried.
            _carry = (_carryItem == _dish.Item ? _carry : 0) + made;
            _carryItem = _dish.Item;
            WriteCarry();
            Diag("станция: приготовлено " + _dish.Item + " ×" + made + ", в руках " + _carry);
            return made;
        }
        /// <summary> Возвращает предметы в лежанки стопками; что не влезло — на землю у своей
        /// лежанки, без неё — у <paramref name="fallback"/> (нет и его — не кладётся). </summary>
        void GiveBack(List<KeyValuePair<ResidentBed, Inventory>> beds, string prefab, int amount,
                      Vector3? fallback = null) {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            // Nothing happens for an unknown prefab or an amount that is not positive.
            if (drop == null || amount <= 0) return;
            string shared = drop.m_itemData.m_shared.m_name;
            // A stack size of at least one keeps the loops below moving forward.
            int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            foreach (var bed in beds) {
                while (left > 0) {
                    int before = bed.Value.CountItems(shared, -1, true);
                    bed.Value.AddItem(go, Math.Min(left, stack));
                    int added = bed.Value.CountItems(shared, -1, true) - before;
                    // A bed that accepts nothing more ends its loop, and the rest goes to the next
                    // bed.
                    if (added <= 0) break;
                    left -= added;
                    NotePut(bed.Key, bed.Value, prefab, before, added);
                }
            }
            ResidentBed own = ResidentBed.Find(_bed);
            // The ground spot is the own bed first, then the fallback; with neither, the remainder
            // is not placed anywhere. Example: 120 left with a stack of 50 drops 50, 50 and 20.
            Vector3? at = own != null ? own.transform.position : fallback;
            while (left > 0 && at.HasValue) {
                int n = Math.Min(left, stack);
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = go;
                ItemDrop.DropItem(item, n, at.Value + Vector3.up * 0.8f, Quaternion.identity);
                left -= n;
            }
        }
        void SetCrafting(int animation) {
            ZSyncAnimation zs = _character != null ? _character.GetZAnim() : null;
            // The "crafting" animation value is nonzero while crafting, and the same test sets the
            // local flag.
            if (zs != null) zs.SetInt("crafting", animation);
            _crafting = animation != 0;
        }
        void EndCauldron(string why) {
            Diag("станция: конец (" + why + "), замесов " + _batchesDone + ", несёт " + _carry + " " + _carryItem);
            // ClosePot runs before the dish is cleared, so chest items that were not used reach
            // the own bed.
            ClosePot(why);
            _dish = null;
            _batchesLeft = 0;
            // With a dish in hand, the resident goes back; otherwise it goes idle until the next
            // check.
            if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + CheckSeconds(); }
        }
        bool ChestOk(Container c) {     // сундук годится для кухни этого жителя
            ResidentBed own = ResidentBed.Find(_bed);
            // A chest is judged against the own bed's position and the work radius, so without an
            // own bed no chest is usable.
            return c != null && own != null
                && CookStores.Usable(StoreOf(c, own.transform.position,
                    ResidentConfig.WorkRadius.Value), _creator);
        }
        void StepToChest(float now) {
            // These checks repeat on every step of the walk, so a chest that becomes unusable on
            // the way ends the trip.
            if (!FromChestsOn || !ChestOk(_chest) || _chestCount <= 0) {
                EndChest("сундук недоступен");
                return;
            }
            _point = _chest.transform.position;
            float reach = ResidentConfig.CookChestReach != null ? ResidentConfig.CookChestReach.Value : TalkCull;
            // Arrival means being Near the chest or within the configured reach; TalkCull is used
            // when that setting is missing.
            if (!Near(transform.position, _point) && Vector3.Distance(transform.position, _point) > reach) return;
            if (_carry > 0 && _carryItem != _chestItem) { EndChest("руки заняты"); return; }
            /* Просьба по сети владельцу сундука, и своему тоже; ответ даёт клиент,
             * вынувший предметы (OnChestReply). */
            ZDO zdo = _chest.GetComponentInParent<ZNetView>().GetZDO();
            // The request goes to the client that owns the chest's data, even when that client is
            // this one.
            long owner = zdo.GetOwner();
            if (owner == 0 || ZRoutedRpc.instance == null || LocalPlayerId == 0) {
                BusyChest(_chest, "у сундука нет владельца");
                EndChest("у сундука нет владельца");
                return;
            }
            // The count is trimmed to one stack again, since the hands carry a single stack.
            _chestCount = Math.Min(_chestCount, StackOf(_chestItem));   // не больше стопки
            int askId = ResidentChests.NewId();
            // The stored id lets OnChestReply tell the reply to this request from late ones.
            _chestRequest = askId;
            _chestDue = now + CookOrders.ChestReplySeconds;
            SetJob(Job.ChestWait);
            _point = transform.position;
            _legUntil = _chestDue + LegSeconds;
            Diag("повар: прошу у владельца " + owner + " сундука " + zdo.m_uid + " " + _chestItem + " ×" + _chestCount);
            ResidentChests.Request(this, askId, zdo.m_uid, _chest.transform.position,
                _chestItem, _chestCount, LocalPlayerId, owner);
        }
        void StepChestWait(float now) {
            // After the timeout the request id is cleared, so a reply that comes later is handled
            // as late.
            if (now < _chestDue) return;
            BusyChest(_chest, "владелец не ответил за 6 с");
            _chestRequest = 0;
            EndChest("нет ответа");
        }
        /// <summary> Ответ владельца сундука: <c>got</c> предметов <c>item</c>.
        /// Просьбы замеса уходят в <see cref="OnPotReply"/>; поздний ответ на свою просьбу
        /// тоже берётся в руки. <c>false</c> — ответ не наш. </summary>
        internal bool OnChestReply(int id, string item, int got) {
            // просьбы своих кухонных сундуков для замеса
            if (_potAsks.TryGetValue(id, out PotAsk pot)) {
                // The entry is removed first, so PotWaiting no longer counts it whatever the reply
                // holds.
                _potAsks.Remove(id);
                return OnPotReply(pot, item, got);
            }
            bool own = _owner && _view != null && _view.IsValid() && _view.IsOwner();
            // A fresh reply clears the request id, so a duplicate reply with the same id counts as
            // late.
            bool fresh = own && id == _chestRequest && _job == Job.ChestWait;  // ответ на нашу текущую просьбу
            if (fresh) _chestRequest = 0;
            if (got <= 0) {
                if (fresh) { BusyChest(_chest, "владелец отказал (занят, открыт или не владелец)"); EndChest("отказ"); }
                return true;        // отказ известен
            }
            // Late items are still taken into the hands when they match the carried item or the
            // hands are empty.
            if (!own || _carry > 0 && _carryItem != item)    // руки заняты другим
                return false;      // или переход владения между миром владельца и копией
            _carry = _carryItem == item ? _carry + got : got;
            _carryItem = item;
            WriteCarry();
            Diag("повар: из сундука получено " + item + " ×" + got +
                 (fresh ? "" : " (поздний ответ)") + ", в руках " + _carry);
            if (fresh) {
                _chest = null;
                bool then = _chestThenStation;
                _chestThenStation = false;
                // поездка к сундуку с маршрутом — донести до станции
                if (then && _kitchenTrip != null && _carryItem == _kitchenTrip.Item) {
                    _stationIndex = 0;
                    if (CurrentStation() != null) {
                        Diag("повар: " + item + " из сундука несу сразу на станцию");
                        StartLeg(Job.ToStation);
                        return true;
                    }
                }
                SetJob(Job.Idle);
                _nextWork = Time.time;
            }
            return true;
        }
        void EndChest(string why) {
            Diag("повар: сундук — " + why);
            _chest = null;
            _chestThenStation = false;
            SetJob(Job.Idle);
            // The next work check comes within two seconds at most, so a failed chest trip is
            // retried soon.
            _nextWork = Time.time + Math.Min(FailReplanSeconds, CheckSeconds());
        }
        /// <summary> Неуязвим ли житель сейчас в начале уворота. </summary>
        internal bool DodgeInvincible => _dodging && Time.time < _dodgeInvincibleUntil;
        /// <summary>
        /// A missing Dodge setting counts as switched off.
        /// </summary>
        static bool DodgeOn => ResidentConfig.Dodge != null && ResidentConfig.Dodge.Value;
    }
}
