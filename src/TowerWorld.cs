/*
 * Builds and finds a renegade tower in the live world through ZDOs. Place spawns a stock game
 * location in ghost mode through reflected ZoneSystem methods and collects the ZDOs it created by
 * scanning the uid range between two reads of ZDOMan's next uid. Strip then destroys stock
 * spawners and chests, keeping their points, and tags the remaining ZDOs with the tower id.
 * BuildWall and CreateRewardChest write raw ZDOs carrying the tower id and a part name, which
 * Tagged, Count, FindChest, Remove and PortalBan later find by scanning zones around the centre.
 * Broken and the cached reflection handles are static and live for the whole process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Башня отступников в мире: постановка родной локации, стена, сундук с наградой и поиск меченых ZDO.
    /// </summary>
    internal static class TowerWorld
    {
        /// <summary>
        /// Reflection handles, resolved on the first Place call and reused by every later one.
        /// </summary>
        private static MethodInfo _spawnLocation;
        private static MethodInfo _getLocation;
        /// <summary>
        /// Field handle for ZDOMan's private uid counter, resolved on the first read of NextUid.
        /// </summary>
        private static FieldInfo _nextUid;

        /// <summary>
        /// Prefab of the location's generator object; WritePortalBan and PortalBan find it among
        /// tower ZDOs by its stable hash.
        /// </summary>
        internal const string GeneratorPrefab = "DG_Hildir_PlainsFortress";
        internal const string ChestPrefab = "piece_chest";
        internal const string ChestPart = "chest";
        internal const float ChestLift = 0.05f;
        internal const string WallPrefab = "blackmarble_2x2x2";
        internal const string WallPart = "wall";
        /// <summary>
        /// Block edge length given to the wall planner; WallGround also uses it to count ring
        /// segments.
        /// </summary>
        internal const float WallBlock = 2f;
        /// <summary>
        /// Foundation rows for the flat wall that BuildWall makes when no ground heights are given.
        /// </summary>
        internal const int WallFoundation = 2;
        internal const float BaseReach = 10f;

        /// <summary>Расстановка дала сбой на полпути — мир мог остаться изменённым: этот запуск башню больше не ставит.</summary>
        internal static bool Broken { get; private set; }

        /// <summary>
        /// Next uid ZDOMan will hand out. Place reads it before and after spawning and treats every
        /// ZDO of this session with an id in between as made by the spawn.
        /// </summary>
        private static uint NextUid
        {
            get
            {
                if (_nextUid == null) _nextUid = AccessTools.Field(typeof(ZDOMan), "m_nextUid");
                return (uint)_nextUid.GetValue(ZDOMan.instance);
            }
        }

        private static string PrefabName(ZDO zdo)
        {
            // An unknown prefab hash gives an empty name; Strip then treats the ZDO as not stock,
            // and Describe groups such ZDOs under an empty key.
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            return prefab != null ? prefab.name : "";
        }

        /// <summary>
        /// Generates any missing zone in the site area first, so vegetation can be cleared on
        /// generated ground; returns whatever ClearVegetation returns.
        /// </summary>
        internal static int Prepare(Vector3 center, float clearRadius, float zonesRadius)
        {
            foreach (Vector2s zone in SiteZones(center, zonesRadius))
            {
                if (!CampWorld.IsZoneGenerated(zone)) CampWorld.GenerateZone(zone);
            }

            return CampWorld.ClearVegetation(center, clearRadius);
        }

        internal static List<ZDO> Place(Vector3 center, int seed, int forceSeed, out string error)
        {
            error = null;

            var zs = ZoneSystem.instance;
            // Resolved once; GetLocation is looked up by its single-string overload.
            if (_getLocation == null)
            {
                _getLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", parameters: new[] { typeof(string) });
                _spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
            }

            // If either method is missing nothing is spawned and the caller gets an error text.
            if (_getLocation == null || _spawnLocation == null)
            {
                error = "в этой версии игры нет ZoneSystem.GetLocation/SpawnLocation";
                return null;
            }

            // An entry whose prefab reference is not valid is treated the same as a missing
            // location.
            var location = (ZoneSystem.ZoneLocation)_getLocation.Invoke(zs, new object[] { "Hildir_plainsfortress" });
            if (location == null || !location.m_prefab.IsValid)
            {
                error = "локации Hildir_plainsfortress нет в игре";
                return null;
            }

            // Uid before the spawn; together with the one read after it, this bounds the ZDOs the
            // spawn produced.
            uint from = NextUid;
            var ghosts = new List<GameObject>();
            Exception failure = null;

            // Состояние UnityEngine.Random общее для процесса — после расстановки возвращаем прежнее.
            var rng = UnityEngine.Random.state;
            try
            {
                // Форс сида — только на время расстановки.
                if (forceSeed != int.MinValue) DungeonGenerator.m_forceSeed = forceSeed;

                // Ghost mode puts the temporary GameObjects into ghosts, which finally destroys;
                // the ZDOs are then gathered by uid range.
                CampWorld.WithEwpSkip(() => _spawnLocation.Invoke(zs, new object[] { location, seed, center, Quaternion.identity, ZoneSystem.SpawnMode.Ghost, ghosts, false }));
            }
            catch (Exception e)
            {
                // Reflection wraps the real exception in TargetInvocationException; the inner one
                // is kept so the log and error show the actual cause.
                failure = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            }
            finally
            {
                // Runs on success and failure alike: resets the forced seed, finishes ghost init,
                // sets random initial damage off, restores the shared random state and destroys
                // the ghost objects.
                DungeonGenerator.m_forceSeed = int.MinValue;
                ZNetView.FinishGhostInit();
                WearNTear.m_randomInitialDamage = false;
                UnityEngine.Random.state = rng;
                foreach (var ghost in ghosts) UnityEngine.Object.Destroy(ghost);
            }

            uint to = NextUid;
            // Only ids of this session are looked up; an id in the range with no ZDO is skipped.
            long session = ZDOMan.GetSessionID();
            var made = new List<ZDO>();
            for (uint id = from; id < to; id++)
            {
                var zdo = ZDOMan.instance.GetZDO(new ZDOID(session, id));
                if (zdo != null) made.Add(zdo);
            }

            // On failure every ZDO already made is destroyed and Broken is set; Broken has a
            // private setter and is never reset in this class, so the block lasts for the process.
            if (failure != null)
            {
                foreach (var zdo in made) CampWorld.Destroy(zdo);

                Plugin.Log.LogError($"Отступники: башня — ZoneSystem.SpawnLocation: {failure}");

                Broken = true;

                error = $"ошибка постановки локации ({failure.GetType().Name}: {failure.Message}); убрано объектов {made.Count}. " +
                    "Общий ассет локации мог остаться изменённым: до перезапуска сервера башню ставить не следует (tower start запрещён)";

                return null;
            }

            return made;
        }

        /// <summary>Снести родные спавнеры и сундуки локации, запомнив их точки; остальное пометить id башни.</summary>
        internal static List<ZDO> Strip(List<ZDO> made, string id, out int stripped, out float top, out List<TowerPoint> spawners, out List<TowerPoint> chests)
        {
            // top starts at float.MinValue and stays there if every ZDO was stock.
            stripped = 0;
            top = float.MinValue;
            spawners = new List<TowerPoint>();
            chests = new List<TowerPoint>();
            var kept = new List<ZDO>();

            foreach (var zdo in made)
            {
                string prefab = PrefabName(zdo);
                // Stock pieces are split by name: a "Spawner_" prefix goes to spawners, any other
                // stock piece to chests.
                if (TowerPlanner.IsStock(prefab))
                {
                    var at = zdo.GetPosition();
                    (prefab.StartsWith("Spawner_", StringComparison.Ordinal) ? spawners : chests)
                        .Add(new TowerPoint { X = at.x, Y = at.y, Z = at.z });
                    CampWorld.Destroy(zdo);
                    stripped++;
                    continue;
                }

                // The tag lets Tagged, Count and Remove find these pieces again; top tracks the
                // highest kept Y.
                zdo.Set("elralix.Renegades.tower", id);
                top = Mathf.Max(top, zdo.GetPosition().y);
                kept.Add(zdo);
            }

            return kept;
        }

        /// <summary>Все наличные ZDO башни с этим id в зонах вокруг центра.</summary>
        internal static List<ZDO> Tagged(Vector3 center, string id)
        {
            var tagged = new List<ZDO>();
            // An empty id returns nothing, because untagged ZDOs read the tag as empty and would
            // otherwise all match.
            if (string.IsNullOrEmpty(id)) return tagged;

            foreach (var zone in CampWorld.ZonesAround(center, 40f))
            foreach (var zdo in CampWorld.ZoneObjects(zone))
            {
                // ZDOs listed in RenegadeHost.OwnDestroyed are left out even while they are still
                // present in their zones.
                if (zdo.GetString("elralix.Renegades.tower", "") == id && !RenegadeHost.OwnDestroyed.Contains(zdo.m_uid)) tagged.Add(zdo);
            }

            return tagged;
        }

        /// <summary>Любые меченые ZDO башни рядом.</summary>
        internal static List<ZDO> Stray(Vector3 pos)
        {
            var strays = new List<ZDO>();
            foreach (var zone in CampWorld.ZonesAround(pos, 40f))
            foreach (var zdo in CampWorld.ZoneObjects(zone))
            {
                // Any non-empty tower tag matches, whatever its id.
                if (zdo.GetString("elralix.Renegades.tower", "") != "" && !RenegadeHost.OwnDestroyed.Contains(zdo.m_uid)) strays.Add(zdo);
            }

            return strays;
        }

        internal static int Remove(Vector3 center, string id)
        {
            // Returns how many tagged ZDOs were found and destroyed.
            var removed = Tagged(center, id);
            foreach (var zdo in removed) CampWorld.Destroy(zdo);
            return removed.Count;
        }

        internal static void Count(Vector3 center, string id, out int tower, out int wall)
        {
            tower = 0;
            wall = 0;
            foreach (var zdo in Tagged(center, id))
            {
                // Wall parts count as wall, the chest is skipped, and every other tagged ZDO,
                // including kept location pieces that Strip tagged without a part, counts as
                // tower.
                string part = zdo.GetString("elralix.Renegades.towerPart", "");
                if (part == WallPart) wall++;
                else if (part != ChestPart) tower++;
            }
        }

        /// <summary>Записать запрет порталов в ZDO генератора башни.</summary>
        internal static bool WritePortalBan(List<ZDO> kept, Vector3 center, float radius)
        {
            // The ban is packed into one Vector3: x and z hold the centre and y holds the radius.
            // Only the first generator ZDO gets it; false means no generator was kept.
            int prefab = GeneratorPrefab.GetStableHashCode();
            foreach (var zdo in kept)
            {
                if (zdo.GetPrefab() != prefab) continue;
                zdo.Set("elralix.Renegades.portalBan", new Vector3(center.x, radius, center.z));
                return true;
            }

            return false;
        }

        /// <summary>Радиус запрета порталов башни; 0 — генератор башни не найден.</summary>
        internal static float PortalBan(Vector3 center, string id)
        {
            int prefab = GeneratorPrefab.GetStableHashCode();
            foreach (var zdo in Tagged(center, id))
            {
                // Reads back y as the radius; a generator that lacks the key gives 0.
                if (zdo.GetPrefab() == prefab) return zdo.GetVec3("elralix.Renegades.portalBan", Vector3.zero).y;
            }

            return 0f;
        }

        /// <summary>
        /// Per prefab hash: whether the prefab has a TeleportWorld component anywhere in its
        /// children, inactive ones included. Filled lazily and never cleared.
        /// </summary>
        private static readonly Dictionary<int, bool> Portals = new Dictionary<int, bool>();

        /// <summary>Построенные игроками порталы на поверхности внутри запрета порталов башни.</summary>
        internal static List<ZDO> PlayerPortals(Vector3 center, float radius)
        {
            var found = new List<ZDO>();
            foreach (var zone in CampWorld.ZonesAround(center, radius))
            foreach (var zdo in CampWorld.ZoneObjects(zone))
            {
                int prefab = zdo.GetPrefab();
                if (!Portals.TryGetValue(prefab, out bool portal))
                {
                    var go = ZNetScene.instance.GetPrefab(prefab);
                    portal = go != null && go.GetComponentInChildren<TeleportWorld>(true) != null;
                    Portals[prefab] = portal;
                }

                // Skips non-portals, portals whose creator is 0 and ZDOs in OwnDestroyed; the rest
                // must be on the surface and inside the ban circle.
                if (!portal || zdo.GetLong(ZDOVars.s_creator, 0L) == 0L || RenegadeHost.OwnDestroyed.Contains(zdo.m_uid)) continue;
                var at = zdo.GetPosition();
                if (CampWorld.OnSurface(at) && TowerChest.InPortalBan(at.x, at.z, center.x, center.z, radius)) found.Add(zdo);
            }

            return found;
        }

        /// <summary>Сундук с наградой: рукописный ZDO с заранее собранным инвентарём и замком.</summary>
        internal static ZDO CreateRewardChest(Vector3 pos, Quaternion rot, string id, IList<string> rewardIds, int locked, int left, out List<string> put, out string error)
        {
            put = new List<string>();
            error = null;

            var prefab = ZNetScene.instance.GetPrefab(ChestPrefab);
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            var container = prefab != null ? prefab.GetComponent<Container>() : null;
            if (view == null || container == null)
            {
                error = $"детали {ChestPrefab} нет в игре";
                return null;
            }

            // Инвентарь ZDO собираем сами.
            var inventory = new Inventory("tower", null, container.m_width, container.m_height);
            foreach (string rewardId in rewardIds)
            {
                ItemDrop.ItemData item;
                string why;
                // A throwing item is handled like a null one: logged and skipped, so one bad
                // reward id does not stop the rest.
                try { item = OutcastRewards.CreateItem(rewardId, out why); }
                catch (Exception failed) { item = null; why = (failed.InnerException ?? failed).Message; }

                if (item == null)
                {
                    Plugin.Log.LogWarning($"Отступники: башня {id} — награда {rewardId} не создана: {why}.");
                    continue;
                }

                if (!inventory.AddItem(item))
                {
                    Plugin.Log.LogWarning($"Отступники: башня {id} — сундук полон, награда {rewardId} не положена.");
                    continue;
                }

                put.Add(rewardId);
            }

            // The chest is refused only when no reward was placed; a partial list is kept and
            // reported in put.
            if (put.Count == 0)
            {
                error = "ни одна награда не создана";
                return null;
            }

            // The saved inventory goes into the items key, and the default-items flag is set to
            // true.
            var zdo = CreatePiece(prefab, view, prefab.GetComponent<WearNTear>() != null, pos, rot, id, ChestPart);
            var package = new ZPackage();
            inventory.Save(package);
            zdo.Set(ZDOVars.s_items, package.GetArray());
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
            zdo.Set("elralix.Renegades.locked", locked);
            // left is stored only when locked is positive, the same rule WriteLock applies.
            zdo.Set("elralix.Renegades.lockedLeft", locked > 0 ? left : 0);
            return zdo;
        }

        /// <summary>Сундук башни в наличии: ищется по метке части среди ZDO башни.</summary>
        internal static ZDO FindChest(Vector3 center, string id)
        {
            // First tagged ZDO with the chest part; null when none is found in the scanned zones.
            foreach (var zdo in Tagged(center, id))
            {
                if (zdo.GetString("elralix.Renegades.towerPart", "") == ChestPart) return zdo;
            }

            return null;
        }

        /// <summary>Сколько предметов осталось в сундуке; -1 — не прочиталось, нельзя считать разбитым.</summary>
        internal static int ChestItems(ZDO chest)
        {
            try
            {
                byte[] raw = chest.GetByteArray(ZDOVars.s_items, null);
                // A missing items key counts as an empty chest (0), unlike a read failure (-1).
                if (raw == null) return 0;

                // Loaded into an 8×8 inventory whatever the size of the chest's own container.
                var inventory = new Inventory("tower", null, 8, 8);
                inventory.Load(new ZPackage(raw));
                return inventory.NrOfItems();
            }
            catch (Exception failed)
            {
                Plugin.Log.LogWarning($"Отступники: башня — содержимое сундука не прочитано: {failed.Message}");
                return -1;
            }
        }

        /// <summary>Записать замок сундука, если он изменился: на время записи владелец — хост, затем никто.</summary>
        internal static void WriteLock(ZDO chest, int locked, int left)
        {
            // Normalised first so an unlocked chest always stores 0 left; an unchanged pair then
            // skips both the write and the send.
            if (locked <= 0) left = 0;
            if (chest.GetInt("elralix.Renegades.locked", 0) == locked && chest.GetInt("elralix.Renegades.lockedLeft", 0) == left) return;

            // Takes ownership to write and force-send the ZDO, then sets the owner to 0.
            chest.SetOwner(ZDOMan.GetSessionID());
            chest.Set("elralix.Renegades.locked", locked);
            chest.Set("elralix.Renegades.lockedLeft", left);
            ZDOMan.instance.ForceSendZDO(chest.m_uid);
            chest.SetOwner(0L);
        }

        /// <summary>
        /// Родная локация, глубже всех заходящая в круг reach вокруг центра, — описание для ответа; null — таких нет.
        /// </summary>
        internal static string LocationNear(Vector3 center, float reach)
        {
            string hit = null;
            float deepest = 0f;
            foreach (var pair in ZoneSystem.instance.m_locationInstances.Values)
            {
                var location = pair.m_location;
                if (location == null) continue;
                // threshold is reach plus the larger of the location's exterior and interior
                // radius; overlap is threshold minus distance.
                float threshold = reach + Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius);
                float dist = Utils.DistanceXZ(pair.m_position, center);
                // Skips locations at or beyond threshold and any no deeper than the best so far;
                // since deepest starts at 0, a zero overlap never counts. Example: reach 10,
                // radius 32, distance 30 gives threshold 42 and overlap 12.
                if (dist >= threshold || threshold - dist <= deepest) continue;
                deepest = threshold - dist;
                // Falls back to the prefab reference's name when the location has no prefab name.
                string name = !string.IsNullOrEmpty(location.m_prefabName) ? location.m_prefabName : location.m_prefab.Name;
                hit = $"в {dist:0} м локация {name} (нужно {threshold:0}+ м)";
            }

            return hit;
        }

        /// <summary>
        /// Грунт под стенами круга относительно центра: минимум высоты по пяти опросам на блок.
        /// </summary>
        internal static float[] WallGround(Vector3 center, float radius)
        {
            // One ground value per ring segment, using the segment count the planner gives for
            // this radius and block size.
            int segments = TowerWallPlan.RingCount(radius, WallBlock);
            var ground = new float[segments];

            // Кэш высот по клетке: соседние опросы делят клетки.
            var cache = new Dictionary<long, float>();
            float step = 1f;
            for (int i = 0; i < segments; i++)
            {
                // Segment i lies at angle 2πi/segments, turning from +Z towards +X; (sin, cos) is
                // the outward direction.
                double angle = 2.0 * Math.PI * i / segments;
                float sin = (float)Math.Sin(angle);
                float cos = (float)Math.Cos(angle);
                float x = center.x + radius * sin;
                float z = center.z + radius * cos;

                float minimum = float.MaxValue;
                // Five samples per segment: the segment point itself, then four corners offset ±1
                // m outward and ±1 m along the ring.
                for (int ai = 0; ai < 5; ai++)
                {
                    float along = ai == 0 ? 0f : ai <= 2 ? step : -step;
                    float across = ai == 0 ? 0f : ai % 2 == 1 ? step : -step;
                    float qx = x + sin * along + cos * across;
                    float qz = z + cos * along - sin * across;

                    // Each sample reads the four integer grid vertices around it, and the lowest
                    // of all these heights is kept.
                    int cx = Mathf.FloorToInt(qx);
                    int cz = Mathf.FloorToInt(qz);
                    for (int dx = cx; dx <= cx + 1; dx++)
                    for (int dz = cz; dz <= cz + 1; dz++)
                    {
                        // Packs vertex x into the high 32 bits and z into the low 32; the uint
                        // cast keeps a negative z out of the high bits.
                        long key = (long)dx << 32 ^ (uint)dz;
                        if (!cache.TryGetValue(key, out float height))
                        {
                            float rx = dx - center.x;
                            float rz = dz - center.z;
                            // The raw vertex height is adjusted by TowerShape for its distance
                            // from the centre and then for bumps before it is cached.
                            height = TowerShape.LocationHeight(Mathf.Sqrt(rx * rx + rz * rz), center.y, TowerTerrain.VertexHeight(dx, dz));
                            height = TowerShape.BumpFloor(rx, rz, center.y, height);
                            cache[key] = height;
                        }

                        minimum = Mathf.Min(minimum, height);
                    }
                }

                // Stored relative to center.y, so a negative value means ground below the centre.
                ground[i] = minimum - center.y;
            }

            return ground;
        }

        /// <summary>
        /// Расчистка кольца между inner и outer; объекты лагерей и башни не трогаются.
        /// </summary>
        internal static int ClearRing(Vector3 center, float inner, float outer)
        {
            int cleared = 0;

            foreach (var zone in CampWorld.ZonesAround(center, outer))
            foreach (var zdo in CampWorld.ZoneObjects(zone))
            {
                float dist = Utils.DistanceXZ(zdo.GetPosition(), center);
                // Only objects inside the band from inner to outer, both ends included, that
                // CampWorld.Clearable accepts.
                if (dist < inner || dist > outer || !CampWorld.Clearable(zdo)) continue;
                // Anything carrying a camp or tower tag is kept.
                if (zdo.GetString("elralix.Renegades.camp", "") != "" || zdo.GetString("elralix.Renegades.tower", "") != "") continue;
                CampWorld.Destroy(zdo);
                cleared++;
            }

            return cleared;
        }

        /// <summary>Зоны вокруг места, не меньше чем на 40 м.</summary>
        internal static List<Vector2s> SiteZones(Vector3 center, float zonesRadius)
        {
            // A radius below 40 is raised to 40.
            return CampWorld.ZonesAround(center, Mathf.Max(40f, zonesRadius));
        }

        /// <summary>Рукописный ZDO детали башни: метки башни и части, неснимаемая постройка.</summary>
        internal static ZDO CreatePiece(GameObject prefab, ZNetView view, bool wears, Vector3 pos, Quaternion rot, string id, string part)
        {
            // The hash from the prefab name is used both to create the ZDO and in SetPrefab; the
            // persistent, type and distant settings are copied from the prefab's ZNetView.
            int hash = prefab.name.GetStableHashCode();
            var zdo = CampWorld.CreateRaw(pos, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rot);
            zdo.Set("elralix.Renegades.tower", id);
            zdo.Set("elralix.Renegades.towerPart", part);
            // Field override keys: the piece cannot be removed, and for pieces with WearNTear,
            // roof and support wear are on and health is set to -1.
            zdo.Set("HasFields", true);
            zdo.Set("HasFieldsPiece", true);
            zdo.Set("Piece.m_canBeRemoved", false);

            if (wears)
            {
                zdo.Set("HasFieldsWearNTear", true);
                zdo.Set("WearNTear.m_noRoofWear", false);
                zdo.Set("WearNTear.m_noSupportWear", false);
                zdo.Set("WearNTear.m_health", -1f);
            }
            return zdo;
        }

        /// <summary>Стена из блоков по кругу; ground — грунт под кругом, без него — ровная стена с фундаментом.</summary>
        internal static int BuildWall(Vector3 center, string id, float radius, float height, float[] ground, out WallOnGround plan, out float top, out string error)
        {
            error = null;
            plan = null;
            top = 0f;

            var prefab = ZNetScene.instance.GetPrefab(WallPrefab);
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                error = $"детали {WallPrefab} нет в игре";
                return 0;
            }

            bool wears = prefab.GetComponent<WearNTear>() != null;

            List<WallBlock> blocks;
            // With ground heights the planner fits blocks to the terrain and fills plan and top;
            // without them plan stays null and a flat wall on WallFoundation rows is used.
            if (ground != null)
            {
                plan = TowerWallPlan.BuildOnGround(radius, height, WallBlock, ground);
                blocks = plan.Blocks;
                top = plan.Top;
            }
            else
            {
                blocks = TowerWallPlan.Build(radius, height, WallBlock, WallFoundation);
                top = TowerWallPlan.Top(height, WallBlock);
            }

            foreach (var block in blocks)
            {
                // Block offsets are relative to the centre; Yaw turns each block about the
                // vertical axis.
                var pos = new Vector3(center.x + block.X, center.y + block.Y, center.z + block.Z);
                CreatePiece(prefab, view, wears, pos, Quaternion.Euler(0f, block.Yaw, 0f), id, WallPart);
            }

            return blocks.Count;
        }

        /// <summary>Что записано, сгруппированным: Tree_log ×7, StoneWall_4x2 ×24.</summary>
        internal static string Describe(List<ZDO> zdos)
        {
            // An ordinal sorted dictionary lists prefab names in a fixed character order, so the
            // same ZDOs always give the same text.
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var zdo in zdos)
            {
                string name = PrefabName(zdo);
                counts.TryGetValue(name, out int seen);
                counts[name] = seen + 1;
            }

            var parts = new List<string>();
            foreach (var pair in counts) parts.Add($"{pair.Key} ×{pair.Value}");
            return string.Join(", ", parts);
        }
    }
}
