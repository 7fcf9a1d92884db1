/*
 * Drives one resident's work steps: it walks to ripe crops, picks them and may replant, extracts
 * from hives and sap collectors, then gathers its own fallen produce into carry for the trip home;
 * it also holds helpers for guarding. Each Step method runs once per tick for the current Job. It
 * points _point at its target and acts only once Near, then advances an index such as _cropIndex
 * or _hiveIndex, or switches job through SetJob or StartLeg. _carry and _carryItem hold one item
 * type at a time. Picking and extracting call MarkDrops, which records the spot in _spots so that
 * StartGather can later find those drops; EndTrip tries gathering before heading home or going
 * idle. Collider buffers, layer masks and reflection delegates are static, built lazily once and
 * shared by all residents.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Runs each tick while walking the crop list. Moving _cropIndex to the last entry and
        /// calling NextCrop abandons the rest of the list; this is done when there is no crop or no
        /// harvest plan, no local player, or no seeds left.
        /// </summary>
        private void StepToCrop()
        {
            Pickable grown = CurrentCrop();
            if (grown == null || _harvest == null)
            {
                _cropIndex = _crops.Count - 1;
                NextCrop();
                return;
            }
            _point = grown.transform.position;
            // _point is refreshed every tick so the walk follows the crop, and nothing happens
            // until the resident is Near it.
            if (!Near(transform.position, _point)) return;
            DiagLeg("StepToCrop: дошёл до " + grown.gameObject.name + ", несёт " + _carry + " " + _carryItem);
            if (Player.m_localPlayer == null)
            {
                _cropIndex = _crops.Count - 1;
                NextCrop();
                return;
            }
            // When the harvest needs seeds and Replantable finds none usable in the current carry,
            // the remaining crops are left growing rather than picked without being replanted.
            if (_harvest.SeedsRequired && ResidentFarm.Replantable(_harvest, _carryItem, _carry) <= 0)
            {
                // Семена кончились — остальное пусть растёт свободно: иначе житель снимал бы и не сажал.
                Diag("урожай: семена " + _harvest.SeedItem + " кончились — остальное не трогаю");
                _cropIndex = _crops.Count - 1;
                NextCrop();
                return;
            }
            ZNetView view = grown.GetComponent<ZNetView>();
            // Ownership is claimed before picking. If another peer keeps it, only this crop is
            // skipped and the list goes on.
            view.ClaimOwnership();
            if (!view.IsOwner())
            {
                NextCrop();
                return;
            }
            // Decided before the pick while the plant is still in place: only the harvest prefab
            // itself, classified as Grown at its spot's cultivated state, counts as something to
            // replant.
            bool sapling = Utils.GetPrefabName(grown.gameObject) == _harvest.Prefab
                && ResidentFarm.Classify(Crops(), _harvest.Prefab, Cultivated(grown.transform.position), 0) == CropKind.Grown;
            // The spot is kept in _plantAt because planting happens later in StepPlant, after the
            // picked object is gone.
            _plantAt = grown.transform.position;
            Swing(_plantAt);
            view.InvokeRPC("RPC_Pick", new object[] { 0 });
            // Recording the pick spot lets the produce that falls there be gathered back later.
            MarkDrops(_plantAt);
            _picked++;
            if (sapling && Replanting)
            {
                // Planting is deferred by PlantDelay; for example, a pick at time 100 with a delay
                // of 2 plants at 102 or later.
                _plantDue = Time.time + PlantDelay;
                SetJob(Job.Planting);
            }
            else
            {
                NextCrop();
            }
        }
        /// <summary>
        /// The finally block makes sure NextCrop runs even if TryPlant throws, so the resident can
        /// never stay stuck in Planting.
        /// </summary>
        private void StepPlant(float now)
        {
            if (now < _plantDue) return;
            try
            {
                if (Replanting) TryPlant();
            }
            finally
            {
                NextCrop();
            }
        }
        /// <summary>
        /// Returns null when a sapling may go at the spot, otherwise a short reason used only in
        /// diagnostics. The checks run in this order: cultivated ground, biome, heat, cold, roof,
        /// then crowding.
        /// </summary>
        private static string PlantBlocked(Plant plant, Piece piece, Vector3 at)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(at);
            if (plant.m_needCultivatedGround || piece.m_cultivatedGroundOnly)
            {
                if (heightmap == null || !heightmap.IsCultivated(at)) return "земля не вспахана";
            }
            // Without a heightmap at the spot, the biome falls back to the global lookup.
            Heightmap.Biome biome = heightmap != null ? heightmap.GetBiome(at, 0.02f) : Heightmap.FindBiome(at);
            // The spot's biome must share a flag with the plant's biomes, and also with the
            // piece's own biome limit when one is set.
            if ((biome & plant.m_biome) == 0
                || (piece.m_onlyInBiome != 0 && (biome & piece.m_onlyInBiome) == 0))
            {
                return "чужой биом " + biome;
            }
            // Heat blocks only in AshLands and cold only in DeepNorth or Mountain, and in both
            // cases only outside a shield generator.
            if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at))
            {
                return "жарко";
            }
            if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)
                && !ShieldGenerator.IsInsideShield(at))
            {
                return "холодно";
            }
            // A mask of 0 marks the masks as not yet built, so both are filled together once.
            if (s_roofMask == 0)
            {
                s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            }
            // Any solid hit up to 100 units straight above counts as a roof.
            if (Physics.Raycast(at, Vector3.up, 100f, s_roofMask)) return "крыша";
            // Only as many colliders as s_space holds are examined. Any non-plant collider or any
            // healthy plant within the grow radius blocks planting, while unhealthy neighbouring
            // plants do not.
            int near = Physics.OverlapSphereNonAlloc(at, plant.m_growRadius, s_space, s_spaceMask);
            for (int i = 0; i < near; i++)
            {
                Collider other = s_space[i];
                if (other == null) continue;
                Plant neighbour = other.GetComponent<Plant>();
                if (neighbour == null || neighbour.GetStatus() == Plant.Status.Healthy)
                    return "тесно (" + other.gameObject.name + ")";
            }
            return null;
        }
        /// <summary>
        /// Spawns the sapling at _plantAt, takes its seed cost from carry and stamps it as built by
        /// the resident's creator. Every early return leaves carry untouched.
        /// </summary>
        private void TryPlant()
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_harvest.Sapling) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
            if (piece == null || plant == null)
            {
                Diag("посадка: префаба ростка " + _harvest.Sapling + " нет");
                return;
            }
            // A null from Permitting means no ward there lets _creator build, so nothing is
            // planted outside it.
            if (ResidentWards.Permitting(_plantAt, _creator) == null)
            {
                Diag("посадка: место вне оберега");
                return;
            }
            string blocked = PlantBlocked(plant, piece, _plantAt);
            if (blocked != null)
            {
                Diag("посадка " + _harvest.Sapling + " не сделана: " + blocked);
                return;
            }
            Quaternion rotation = Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f);
            GameObject sapling;
            // The terrain-trigger flag is on only around Instantiate, and the finally block resets
            // it so later placements are not affected.
            TerrainModifier.SetTriggerOnPlaced(true);
            try
            {
                sapling = Object.Instantiate(prefab, _plantAt, rotation);
            }
            finally
            {
                TerrainModifier.SetTriggerOnPlaced(false);
            }
            // Seed cost comes off carry; for example, 10 seeds with SeedAmount 1 leaves 9.
            // WriteCarry then stores the new count.
            _carry -= _harvest.SeedAmount;
            WriteCarry();
            _planted++;
            Piece saplingPiece = sapling.GetComponent<Piece>();
            ZNetView view = sapling.GetComponent<ZNetView>();
            // Creator data is written only when this peer owns the new object's ZDO.
            if (saplingPiece != null && view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                zdo.Set(ZDOVars.s_creator, _creator);
                ResidentBed host = ResidentBed.Find(_bed);
                // The creator index is copied from the resident's bed ZDO, or set to -1 when the
                // bed is missing or its view is invalid.
                int hostIndex = host != null && host.View != null && host.View.IsValid()
                    ? host.View.GetZDO().GetInt(ZDOVars.s_creatorIndex, -1)
                    : -1;
                zdo.Set(ZDOVars.s_creatorIndex, hostIndex);
                // The private m_creator field accessor is built by reflection on first use and
                // cached.
                if (s_pieceCreator == null) s_pieceCreator = AccessTools.FieldRefAccess<Piece, long>("m_creator");
                s_pieceCreator(saplingPiece) = _creator;
            }
            sapling.GetComponent<WearNTear>()?.OnPlaced();
            // IPlaced hooks run only for pieces that are not marked as harvest.
            if (saplingPiece == null || !saplingPiece.m_harvest)
            {
                foreach (IPlaced hooks in sapling.GetComponents<IPlaced>()) hooks.OnPlaced();
            }
            piece.m_placeEffect.Create(_plantAt, rotation, sapling.transform, 1f);
            if (Dbg) Diag("посажен " + _harvest.Sapling + " (семя " + _harvest.SeedItem + " −" + _harvest.SeedAmount + ", осталось " + _carry + ")");
        }
        /// <summary>
        /// Reads the product level from the ZDO. A null component or an invalid view gives 0, which
        /// CurrentHive treats as empty.
        /// </summary>
        private static int Level(Component c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
        }
        /// <summary>
        /// Collects hives and sap collectors within WorkRadius of home, plans them, and keeps this
        /// resident's share. It returns true only after starting a ToHive trip. HiveInfo.Id is the
        /// index into found, so the ids returned by Share map back to components.
        /// </summary>
        private bool PlanHives(Vector3 home, System.Text.StringBuilder why)
        {
            bool bees = ResidentConfig.Bees.Value;
            bool sap = ResidentConfig.Sap.Value;
            if (!bees && !sap) return false;
            List<Component> found = new List<Component>();
            List<HiveInfo> infos = new List<HiveInfo>();
            float radius = ResidentConfig.WorkRadius.Value;
            // With no scan result, the loop runs over an empty list and the method ends with no
            // hives.
            foreach (Component com in _scan != null ? _scan.Hives : new List<Component>())
            {
                if (!ResidentScan.Within(com, home, radius)) continue;
                // A Beehive needs the bees setting, and any other component needs the sap setting.
                if (com is Beehive ? !bees : !sap) continue;
                // Targets already claimed by another resident are left out before planning.
                if (Taken(com)) continue;
                Vector3 p = com.transform.position;
                infos.Add(new HiveInfo { Id = found.Count, X = p.x, Z = p.z, Level = Level(com),
                    InWard = ResidentWards.Permitting(p, _creator) != null });
                found.Add(com);
            }
            // Share splits the planned ids among workers, using each target's key together with
            // _taken and _workers.
            List<int> share = ResidentQueue.Share(ResidentFarm.PlanHives(infos, home.x, home.z,
                ResidentConfig.WorkRadius.Value), id => KeyOf(found[id]), _taken, _workers);
            if (Dbg) why.Append("; ульи и сокосборники: ").Append(found.Count).Append(", с продуктом в обереге ").Append(share.Count);
            if (share.Count == 0) return false;
            _hives.Clear();
            foreach (int i in share) _hives.Add(found[i]);
            _hiveIndex = 0;
            // Claiming the chosen targets keeps other residents from planning the same ones.
            ClaimTargets(KeysOf(_hives), "ульи и сокосборники (" + _hives.Count + ")");
            StartLeg(Job.ToHive);
            return true;
        }
        /// <summary>
        /// Advances _hiveIndex past null, empty or unwarded entries and returns the first usable
        /// one, or null once the list is exhausted. Calling it therefore also moves the index.
        /// </summary>
        private Component CurrentHive()
        {
            while (_hiveIndex < _hives.Count)
            {
                Component hive = _hives[_hiveIndex];
                if (hive != null && Level(hive) > 0 && ResidentWards.Permitting(hive.transform.position, _creator) != null) return hive;
                _hiveIndex++;
            }
            return null;
        }
        private void StepToHive()
        {
            Component hive = CurrentHive();
            if (hive == null)
            {
                EndTrip(CheckSeconds());
                return;
            }
            _point = hive.transform.position;
            if (!Near(transform.position, _point)) return;
            if (Dbg) Diag("StepToHive: " + hive.gameObject.name + " уровень " + Level(hive) + " — RPC_Extract");
            ZNetView view = hive.GetComponent<ZNetView>();
            view.ClaimOwnership();
            // Extracts the product once the resident is near the hive, and marks the spot so the
            // output can be gathered.
            view.InvokeRPC("RPC_Extract");
            MarkDrops(hive.transform.position);
            _hiveIndex++;
            // After advancing, a remaining usable hive starts a new leg; otherwise the trip ends.
            if (CurrentHive() != null) StartLeg(Job.ToHive);
            else EndTrip(CheckSeconds());
        }
        /// <summary>
        /// Collection defaults to on, and the chest range defaults to 64, when the config entries
        /// are null.
        /// </summary>
        private static bool CollectOn { get { return ResidentConfig.CollectDrops == null || ResidentConfig.CollectDrops.Value; } }
        private static float ChestRange { get { return ResidentConfig.CollectChestRange != null ? ResidentConfig.CollectChestRange.Value : 64f; } }
        /// <summary>
        /// Returns 0 without ZNet, and MarkDrops records nothing for a non-positive time.
        /// </summary>
        private static long NetTicks() { return ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0; }
        private void MarkDrops(Vector3 at)
        {
            if (!CollectOn) return;
            long now = NetTicks();
            if (now <= 0) return;
            // Each spot stores both network ticks and local time; the ticks let Own compare a
            // drop's spawn time against when the spot was marked.
            _spots.Add(at.x, at.y, at.z, now, Time.time);
        }
        private void ForgetDrops() { _spots.Clear(); _gatherSkip.Clear(); _gatherTarget = null; }
        /// <summary>
        /// Gathering takes priority. Otherwise the resident carries its load home, or goes idle
        /// until checkSeconds have passed.
        /// </summary>
        private void EndTrip(float checkSeconds)
        {
            if (StartGather("поход окончен")) return;
            if (_carry > 0) StartLeg(Job.Returning);
            else { SetJob(Job.Idle); _nextWork = Time.time + checkSeconds; }
        }
        /// <summary>
        /// Sums free room for the prefab in stock beds that are not busy, then subtracts what is
        /// already carried of the same item. For example, 50 free room while carrying 20 of that
        /// item gives 30. The result can be negative.
        /// </summary>
        private int RoomInStock(string prefab)
        {
            float now = Time.time;
            int total = 0;
            foreach (ResidentBed bed in _stockBeds)
            {
                if (bed == null || bed.Container == null || BedBusy(bed, now)) continue;
                total += RoomFor(bed.Container.GetInventory(), prefab);
            }
            return total - (prefab == _carryItem ? _carry : 0);
        }
        /// <summary>
        /// The cache maps an item's shared name to chests that hold it, so the chest inventories
        /// are scanned once per gather pass; only the distance test is repeated per drop. A range
        /// of 0 or less turns this check off.
        /// </summary>
        private bool ChestHas(string sharedName, Vector3 at, Dictionary<string, List<Container>> cache)
        {
            float range = ChestRange;
            if (range <= 0f || _scan == null || string.IsNullOrEmpty(sharedName)) return false;
            List<Container> hit;
            if (!cache.TryGetValue(sharedName, out hit))
            {
                hit = new List<Container>();
                foreach (Container chest in _scan.Chests)
                {
                    Inventory inv = chest != null ? chest.GetInventory() : null;
                    if (inv != null && inv.HaveItem(sharedName)) hit.Add(chest);
                }
                cache[sharedName] = hit;
            }
            foreach (Container chest in hit)
            {
                if (chest != null && Vector3.Distance(chest.transform.position, at) <= range) return true;
            }
            return false;
        }
        /// <summary>
        /// Plain means quality 1 or lower, no variant, no crafter and no custom data.
        /// </summary>
        private static bool Plain(ItemDrop.ItemData d)
        {
            return d != null && d.m_quality <= 1 && d.m_variant == 0 && d.m_crafterID == 0 && (d.m_customData == null || d.m_customData.Count == 0);
        }
        /// <summary>
        /// Fills infos in step with the returned list: each GatherDrop.Id is its index in
        /// candidates.
        /// </summary>
        private List<ItemDrop> GatherCandidates(List<GatherDrop> infos)
        {
            List<ItemDrop> candidates = new List<ItemDrop>();
            infos.Clear();
            float now = Time.time;
            // Stale spots are pruned first, and with none left nothing is searched.
            _spots.Prune(now);
            if (_spots.Count == 0) return candidates;
            if (s_itemMask == 0) s_itemMask = LayerMask.GetMask("item");
            // Spots 6.5 units apart or closer overlap, so seen keeps a drop from being listed
            // twice.
            HashSet<ItemDrop> seen = new HashSet<ItemDrop>();
            Dictionary<string, List<Container>> chestByShared = new Dictionary<string, List<Container>>(System.StringComparer.Ordinal);
            foreach (GatherSpot spot in _spots.Spots)
            {
                Vector3 c = new Vector3(spot.X, spot.Y, spot.Z);
                int n = Physics.OverlapSphereNonAlloc(c, 6.5f, s_items, s_itemMask, QueryTriggerInteraction.Collide);
                for (int k = 0; k < n; k++)
                {
                    ItemDrop d = s_items[k] != null ? s_items[k].GetComponentInParent<ItemDrop>() : null;
                    if (d == null || !seen.Add(d)) continue;
                    ZNetView viewObj = d.GetComponent<ZNetView>();
                    if (viewObj == null || !viewObj.IsValid()) continue;
                    ZDO zdo = viewObj.GetZDO();
                    // Objects flagged as pieces are skipped, and so are prefabs ObjectDB does not
                    // know as items.
                    if (zdo.GetBool(ZDOVars.s_piece)) continue;
                    string prefab = Utils.GetPrefabName(d.gameObject);
                    if (ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(prefab) == null) continue;
                    Vector3 at = d.transform.position;
                    GatherDrop info = new GatherDrop { Id = candidates.Count, X = at.x, Y = at.y, Z = at.z,
                        Item = prefab, SpawnTicks = zdo.GetLong(ZDOVars.s_spawnTime, 0L), Plain = Plain(d.m_itemData),
                        Skip = _gatherSkip.TryGetValue(zdo.m_uid, out float until) && until > now };
                    // Only drops matching a recorded spot and its spawn time count as the
                    // resident's own.
                    if (!_spots.Own(info.X, info.Y, info.Z, info.SpawnTicks)) continue;
                    info.ChestHasIt = ChestHas(d.m_itemData.m_shared.m_name, at, chestByShared);
                    // Wanted decides using stock room. A drop left because a nearby chest already
                    // holds the item is logged once per prefab.
                    if (!ResidentGather.Wanted(info, _spots, RoomInStock))
                    {
                        if (info.ChestHasIt && !info.Skip) DiagGatherLeft(prefab);
                        continue;
                    }
                    infos.Add(info);
                    candidates.Add(d);
                }
            }
            return candidates;
        }
        private void DiagGatherLeft(string prefab)
        {
            // Logs only when the prefab differs from the last one logged, so repeated scans don't
            // repeat the line.
            if (Dbg && _gatherLeftLogged != prefab)
            {
                _gatherLeftLogged = prefab;
                Diag("подбор: " + prefab + " — рядом сундук с таким предметом, оставляю автосбору ServersideQoL");
            }
        }
        /// <summary>
        /// Returns true when a gather leg has started, either toward a chosen drop or to wait in
        /// place.
        /// </summary>
        private bool StartGather(string why)
        {
            if (!CollectOn || _spots.Count == 0) return false;
            CollectStockBeds();
            List<GatherDrop> infos = new List<GatherDrop>();
            List<ItemDrop> candidates = GatherCandidates(infos);
            Vector3 p = transform.position;
            // Next returns an index into infos that fits the current carry, or a negative value
            // when nothing fits.
            int pick = ResidentGather.Next(infos, _carryItem, _carry, p.x, p.z);
            if (pick < 0)
            {
                // While spots are still settling, the resident waits where it stands with no
                // target, and StepGather keeps returning until they settle.
                if (_spots.Settling(Time.time))
                {
                    // Свежее — ждём на месте, пока осядет.
                    _gatherTarget = null;
                    StartLeg(Job.Gather);
                    _point = p;
                    return true;
                }
                // The spots are reported and cleared only when no own drop is wanted at all; if
                // candidates exist but none fits the carry, the spots are kept.
                if (candidates.Count == 0)
                {
                    LeftOnGround();
                    _spots.Clear();
                }
                return false;
            }
            _gatherTarget = candidates[pick];
            _gatherItem = infos[pick].Item;
            // The walk deadline is ChatterRange seconds from now, and -1 in _gatherAsked means
            // ownership has not been requested yet.
            _gatherUntil = Time.time + ChatterRange;
            _gatherAsked = -1f;
            _gathered = 0;
            Diag("подбор (" + why + "): своих предметов на земле " + candidates.Count + ", беру " + _gatherItem + ", мест " + _spots.Count);
            StartLeg(Job.Gather);
            return true;
        }
        // На земле ещё лежит своё, а в лежанках его оберега мест не осталось — житель говорит об этом один раз.
        private void LeftOnGround()
        {
            // Stops at the first own drop with no room left, so at most one remark is raised per
            // call.
            if (_stockBeds.Count == 0) return;
            foreach (GatherSpot spot in _spots.Spots)
            {
                Vector3 c = new Vector3(spot.X, spot.Y, spot.Z);
                int n = Physics.OverlapSphereNonAlloc(c, 6.5f, s_items, s_itemMask, QueryTriggerInteraction.Collide);
                for (int k = 0; k < n; k++)
                {
                    ItemDrop d = s_items[k] != null ? s_items[k].GetComponentInParent<ItemDrop>() : null;
                    ZNetView viewObj = d != null ? d.GetComponent<ZNetView>() : null;
                    if (viewObj == null || !viewObj.IsValid()) continue;
                    Vector3 at = d.transform.position;
                    string prefab = Utils.GetPrefabName(d.gameObject);
                    if (!_spots.Own(at.x, at.y, at.z, viewObj.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L))) continue;
                    if (RoomInStock(prefab) > 0) continue;
                    Diag("подбор: " + prefab + " — в лежанках оберега нет места, остаётся на земле");
                    EventNote("dropsleft", "");
                    // The remark differs depending on whether stock is shared.
                    RaiseRemark(StockShared ? ResidentRemark.Unstock : ResidentRemark.StockFull, "");
                    return;
                }
            }
        }
        private void SkipGather(ItemDrop d, string why)
        {
            ZNetView view = d != null ? d.GetComponent<ZNetView>() : null;
            // Keyed by ZDO uid, the skip lasts ChatterMin seconds, after which GatherCandidates
            // may offer the drop again.
            if (view != null && view.IsValid()) _gatherSkip[view.GetZDO().m_uid] = Time.time + ChatterMin;
            Diag("подбор: " + _gatherItem + " пропущен — " + why);
            _gatherTarget = null;
        }
        /// <summary>
        /// Tries the next drop. Otherwise the resident carries its load home or goes idle.
        /// </summary>
        private void NextGather()
        {
            _gatherTarget = null;
            if (StartGather("следующий")) return;
            if (_gathered > 0) Diag("подбор: поднято " + _gathered + ", несёт " + _carry + " " + _carryItem);
            if (_carry > 0) StartLeg(Job.Returning);
            else
            {
                SetJob(Job.Idle);
                // The idle recheck is capped at 1 second; for example, a CheckSeconds of 5 gives
                // 1, so spots that are still settling are retried soon.
                _nextWork = Time.time + Mathf.Min(1f, CheckSeconds());
            }
        }
        private void StepGather(float now)
        {
            if (!CollectOn) { ForgetDrops(); EndGather(); return; }
            ItemDrop d = _gatherTarget;
            // A null target while spots are settling keeps the resident waiting instead of moving
            // on.
            if (d == null) { if (_spots.Settling(now)) return; NextGather(); return; }
            ZNetView dView = d.GetComponent<ZNetView>();
            if (dView == null || !dView.IsValid()) { NextGather(); return; }
            _point = d.transform.position;
            // Не пройти — пропустить предмет, а не ждать до конца срока.
            if (_passage.Mode == PassageMode.GaveUp)
            {
                SkipGather(d, "не пройти");
                NextGather();
                return;
            }
            if (!Near(transform.position, _point))
            {
                // The deadline applies only while the resident has not yet reached the drop.
                if (now > _gatherUntil) { SkipGather(d, "не дошёл за " + ChatterRange.ToString("0") + " с"); NextGather(); }
                return;
            }
            if (!dView.IsOwner())
            {
                // Владелец не отдаёт предмет: спросим и подождём, но недолго.
                const float ownWait = 3f;
                // The first tick records the request time, and later ticks re-request. For
                // example, a drop asked for at 10.0 and still not owned at 13.1 is skipped.
                if (_gatherAsked < 0f) { _gatherAsked = now; d.RequestOwn(); return; }
                if (now - _gatherAsked > ownWait) { SkipGather(d, "владелец предмета не отдал его (" + dView.GetZDO().GetOwner() + ")"); NextGather(); return; }
                d.RequestOwn();
                return;
            }
            Take(d, dView);
            NextGather();
        }
        /// <summary>
        /// Picks up a whole stack only if it matches the carried item type and is plain. The stack
        /// is read from a clone loaded with the ZDO data, so the check does not change the drop
        /// itself.
        /// </summary>
        private void Take(ItemDrop d, ZNetView v)
        {
            string prefab = Utils.GetPrefabName(d.gameObject);
            // A drop of another type is left without setting a skip, and the caller moves on to
            // the next gather.
            if (_carry > 0 && prefab != _carryItem) return;
            ZDO zdo = v.GetZDO();
            ItemDrop.ItemData copy = d.m_itemData.Clone();
            ItemDrop.LoadFromZDO(copy, zdo, -1);
            if (!Plain(copy) || copy.m_stack <= 0)
            {
                SkipGather(d, "не простой предмет (качество, мастер или данные)");
                return;
            }
            int take = copy.m_stack;
            bool destroyed = false;
            if (v.IsOwner())
            {
                ZNetScene.instance.Destroy(d.gameObject);
                // The pickup counts as removed when the view's ZDO is gone after Destroy; Taken
                // then decides how many items are added to carry.
                destroyed = v.GetZDO() == null;
            }
            int taken = ResidentGather.Taken(take, destroyed);
            if (taken <= 0) { SkipGather(d, "не удалось убрать с земли"); return; }
            _carry += taken;
            _carryItem = prefab;
            WriteCarry();
            _gathered += taken;
            Diag("подбор: поднял " + prefab + " ×" + taken + ", несёт " + _carry);
        }
        /// <summary>
        /// Ends gathering at once when collection is turned off: the resident goes home with its
        /// carry or goes idle.
        /// </summary>
        private void EndGather()
        {
            _gatherTarget = null;
            if (_carry > 0) StartLeg(Job.Returning);
            else SetJob(Job.Idle);
        }
        // Подбор с земли.
        private bool PlanGather(System.Text.StringBuilder why)
        {
            // Planning runs only when collection is on and spots exist; the outcome is appended to
            // why in debug mode.
            if (!CollectOn || _spots.Count == 0) return false;
            bool goGather = StartGather("план");
            if (Dbg) why.Append("; подбор с земли: мест ").Append(_spots.Count).Append(goGather ? ", иду подбирать" : ", подбирать нечего");
            return goGather;
        }
        //
        //  ОХРАНА.
        //
        private static bool GuardOn { get { return ResidentConfig.Guard != null && ResidentConfig.Guard.Value; } }
        /// <summary>
        /// Guarding animals defaults to off and the leash beyond the ward defaults to 10 when their
        /// config entries are null.
        /// </summary>
        private static bool GuardAnimalsOn { get { return ResidentConfig.GuardAnimals != null && ResidentConfig.GuardAnimals.Value; } }
        private static float BeyondWard { get { return ResidentConfig.GuardLeashBeyondWard != null ? ResidentConfig.GuardLeashBeyondWard.Value : 10f; } }
        private static bool PatrolOn { get { return ResidentConfig.Patrol != null && ResidentConfig.Patrol.Value; } }
        /// <summary>
        /// Resolves the AI methods once per process and caches them as delegates. SetAlerted is
        /// optional, while a missing SetTarget or HavePath logs a warning.
        /// </summary>
        private static void LookGuard()
        {
            if (s_guardLooked) return;
            s_guardLooked = true;
            System.Reflection.MethodInfo setTarget = AccessTools.Method(typeof(MonsterAI), "SetTarget",
                new System.Type[] { typeof(Character) });
            System.Reflection.MethodInfo setAlerted = AccessTools.Method(typeof(BaseAI), "SetAlerted",
                new System.Type[] { typeof(bool) });
            System.Reflection.MethodInfo havePath = AccessTools.Method(typeof(BaseAI), "HavePath", new System.Type[] { typeof(Vector3) });
            if (setTarget != null) s_setTarget = AccessTools.MethodDelegate<System.Action<MonsterAI, Character>>(setTarget);
            if (setAlerted != null) s_setAlerted = AccessTools.MethodDelegate<System.Action<BaseAI, bool>>(setAlerted);
            if (havePath != null) s_havePath = AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(havePath);
            if (s_setTarget == null || s_havePath == null)
                Plugin.Log.LogWarning("Отступники: житель — MonsterAI.SetTarget/BaseAI.HavePath нет в игре: охрана и обход выключены.");
        }
        /// <summary>
        /// Maps the current job to a KitchenStep. ToBed takes its step from the job that follows
        /// the bed, and any job not listed falls back to Patrol.
        /// </summary>
        private KitchenStep CurrentStep()
        {
            switch (_job)
            {
                case Job.ToBed: return _afterBed == Job.ToCrop ? KitchenStep.Harvest
                    : _afterBed == Job.ToStation ? KitchenStep.Cook
                    : KitchenStep.Fire;
                case Job.ToFire:
                case Job.Feeding:
                case Job.Returning: return KitchenStep.Fire;
                case Job.ToCollect: return KitchenStep.TakeDone;
                case Job.ToCrop:
                case Job.Planting:
                case Job.Gather: return KitchenStep.Harvest;
                case Job.ToStation: return KitchenStep.Cook;
                case Job.ToHive: return KitchenStep.Hives;
                case Job.Watching: return KitchenStep.Watch;
                case Job.ToRepair: return KitchenStep.Repair;
                default: return KitchenStep.Patrol;
            }
        }
        /// <summary>
        /// Counts as hostile only a living non-player character, other than the resident itself,
        /// that BaseAI treats as an enemy.
        /// </summary>
        private static bool Hostile(Character me, Character c)
        {
            return c != null && c != me && !c.IsDead() && !c.IsPlayer() && BaseAI.IsEnemy(me, c);
        }
        /// <summary>
        /// A tamed creature counts as a child while its remaining tame time is more than 0.01 below
        /// the full taming time. For example, 1200 left of 1800 is a child. Untamed creatures or
        /// ones with an invalid view are neither child nor fed.
        /// </summary>
        internal static GuardAnimal AnimalOf(Character c)
        {
            Tameable tame = c.GetComponent<Tameable>();
            bool child = false;
            bool fed = false;
            if (tame != null)
            {
                ZNetView pet = c.GetComponent<ZNetView>();
                ZDO zdo = pet != null && pet.IsValid() ? pet.GetZDO() : null;
                if (zdo != null)
                {
                    child = zdo.GetFloat(ZDOVars.s_tameTimeLeft, tame.m_tamingTime) < tame.m_tamingTime - 0.01f;
                    fed = ZNet.instance != null && !tame.IsHungry();
                }
            }
            return ResidentGuard.Animal(c.GetFaction() == Character.Faction.AnimalsVeg, tame != null, child, fed);
        }
        internal static bool Aggressive(Character c)
        {
            // Aggressive means a MonsterAI that currently has a target; other AI types never
            // count.
            MonsterAI mob = c.GetBaseAI() as MonsterAI;
            return mob != null && mob.HaveTarget();
        }
        /// <summary>
        /// A permitting ward is kept when its center lies within work plus its radius of home,
        /// measured flat; for example, work 30 and radius 32 reach 62. The returned list is reused
        /// on every call.
        /// </summary>
        private List<PatrolWard> PermittingWards(Vector3 home, float work)
        {
            _wards.Clear();
            foreach (PrivateArea area in ResidentWards.Areas())
            {
                if (area == null || Utils.DistanceXZ(area.transform.position, home) > work + area.m_radius) continue;
                if (!ResidentWards.Permits(area, _creator)) continue;
                Vector3 p = area.transform.position;
                _wards.Add(new PatrolWard { X = p.x, Z = p.z, Radius = area.m_radius });
            }
            return _wards;
        }
        /// <summary>
        /// An empty ZDOID maps to key 0.
        /// </summary>
        private static long KeyOf(ZDOID id) { return id.IsNone() ? 0L : ResidentGuard.Key(id.UserID, id.ID); }
        /// <summary>
        /// Returns the reused _foes list, filled with hostile characters within range measured
        /// flat. It is overwritten on the next call.
        /// </summary>
        private List<Character> FoesNear(Vector3 at, float range)
        {
            _foes.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (!Hostile(_character, c) || Utils.DistanceXZ(c.transform.position, at) > range) continue;
                _foes.Add(c);
            }
            return _foes;
        }
        private bool InWard(Vector3 at) { return ResidentWards.Permitting(at, _creator) != null; }
        //
        //  ДОСЯГАЕМОСТЬ
        //
        private float WeaponReach(float work)
        {
            RenegadeTag tag = GetComponent<RenegadeTag>();
            if (tag != null && tag.Role == RenegadeRole.Archer) return System.Math.Min(RenegadeBowItems.Range, work);
            ItemDrop.ItemData weapon = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
            return System.Math.Min(weapon != null ? weapon.m_shared.m_aiAttackRange : 2f, work);
        }
    }
}
