/*
 * Server-side helpers for placing and maintaining renegade camps: they test candidate ground, look
 * for player objects, world locations and other plugins' busy markers near a spot, clear
 * vegetation, and write camp pieces and chests straight into new zone ZDOs without instantiating
 * prefabs. Each created ZDO is tagged with a camp name and a piece kind, and CampObjects finds
 * them again by those tags. Creation goes through CreateRaw, which raises an optional reflected
 * Skip flag only while the ZDO is made, so another plugin's created-object handling is bypassed.
 * Prefab classifications, the reflected sector array and the start temple position are cached in
 * static state that Reset clears, so Reset has to run whenever the world or ZDOMan changes. Player
 * messages and map pings go out through routed RPCs and the ping library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Elralix.Pings;
using UnityEngine;

namespace Renegades;

/// <summary>Лагерь: создание зонального ZDO и ванильных лагерных построек.</summary>
internal static class CampWorld
{
    /// <summary>Тег постройки лагеря.</summary>
    internal const string PieceKey = "elralix.Renegades.campPiece";

    /// <summary>Флаг <c>ExpandWorld.Prefab.HandleCreated.Skip</c>: пока он взведён, ExpandWorld не трогает
    /// создаваемые объекты. Взводим его вокруг создания и возвращаем прежнее значение после.</summary>
    private static FieldInfo _ewpSkip;
    /// <summary>
    /// Makes the reflection lookup run only once; when the type is missing, _ewpSkip stays null and
    /// every helper then leaves the flag alone.
    /// </summary>
    private static bool _ewpChecked;

    private static FieldInfo EwpSkip
    {
        get
        {
            if (!_ewpChecked)
            {
                _ewpChecked = true;
                // TypeByName gives null when that plugin is not loaded, so the getter yields null
                // rather than throwing.
                Type type = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                _ewpSkip = type == null ? null : AccessTools.Field(type, "Skip");
            }
            return _ewpSkip;
        }
    }

    /// <summary>Создание зонального ZDO в обход ExpandWorld.</summary>
    internal static ZDO CreateRaw(Vector3 pos, int hash)
    {
        // The previous value is read before setting true so the finally block can put it back;
        // nested calls therefore restore the outer state instead of clearing it, e.g. outer reads
        // false, inner reads true, inner restores true, outer restores false.
        object ewp = EwpSkip?.GetValue(null);
        try
        {
            EwpSkip?.SetValue(null, true);
            return ZDOMan.instance.CreateNewZDO(pos, hash);
        }
        finally
        {
            // ewp is null when the field is absent; otherwise the old value is restored even if
            // CreateNewZDO throws.
            if (ewp != null) { EwpSkip.SetValue(null, ewp); }
        }
    }

    /// <summary>То же для произвольного действия: на время его выполнения флаг ExpandWorld взведён.</summary>
    internal static void WithEwpSkip(Action action)
    {
        // Same save, set and restore sequence as CreateRaw, for work that creates several objects
        // in one go.
        object ewp = EwpSkip?.GetValue(null);
        try
        {
            EwpSkip?.SetValue(null, true);
            action();
        }
        finally
        {
            if (ewp != null) { EwpSkip.SetValue(null, ewp); }
        }
    }

    /// <summary>Имя мира без недопустимых в имени файла символов.</summary>
    internal static string WorldFileName()
        => string.Concat(ZNet.instance.GetWorldName().Split(Path.GetInvalidFileNameChars()));

    /// <summary>Все игроки сервера с позицией персонажа.</summary>
    internal struct PlayerInfo
    {
        public ZNetPeer Peer;
        /// <summary>
        /// PlayerId is the player id stored on the character ZDO, 0 when it is not set.
        /// </summary>
        public long PlayerId;
        public string Name;
        public Vector3 Pos;
    }

    /// <summary>
    /// Peers whose character id is none, or whose character ZDO is not known on this instance, are
    /// left out, so a peer that is still loading does not appear.
    /// </summary>
    internal static List<PlayerInfo> Players()
    {
        var result = new List<PlayerInfo>();
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            ZDO c = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (c == null) { continue; }
            result.Add(new PlayerInfo
            {
                Peer = peer,
                PlayerId = c.GetLong(ZDOVars.s_playerID, 0L),
                Name = peer.m_playerName ?? "",
                Pos = c.GetPosition(),
            });
        }
        return result;
    }

    /// <summary>Поверхность материка, а не подземелья.</summary>
    internal static bool OnSurface(Vector3 pos) => pos.y < 1000f;

    /// <summary>
    /// Both read the world generator rather than loaded objects, so they can be called for any
    /// position, including zones that are not loaded.
    /// </summary>
    internal static string BiomeAt(float x, float z) => WorldGenerator.instance.GetBiome(x, z, 0.02f, false).ToString();
    internal static float Height(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

    /// <summary>Уровень воды в текущем мире.</summary>
    internal static float WaterLevel => ZoneSystem.instance.m_waterLevel;

    /// <summary>Проверка зоны: круг радиусом <paramref name="radius"/>, шаг сетки 3 м. Лагерь не встаёт в
    /// воду, на край биома и на крутой склон. Возвращает причину отказа или null.</summary>
    internal static string Ground(Vector3 center, float radius, float maxRelief, bool sameBiome, out float height)
    {
        // height is the generated height at the center and is set even when a reason is returned.
        height = Height(center.x, center.z);
        // Every sample must be at least 1.5 m above water; e.g. with a water level of 30, any
        // sample below 31.5 rejects the spot as water.
        float above = WaterLevel + 1.5f;
        float min = float.MaxValue;
        float max = float.MinValue;
        var biome = WorldGenerator.instance.GetBiome(center.x, center.z, 0.02f, false);
        // The grid starts at -radius and steps by 3 m, skipping points outside the circle; for
        // radius 10 the offsets are -10, -7, -4, -1, 2, 5, 8, so +10 itself is never sampled.
        for (float dx = -radius; dx <= radius; dx += 3f)
        for (float dz = -radius; dz <= radius; dz += 3f)
        {
            if (dx * dx + dz * dz > radius * radius) { continue; }
            float x = center.x + dx, z = center.z + dz;
            float h = Height(x, z);
            // The loop stops at the first failing sample, and water is tested before biome.
            if (h < above) { return "вода"; }
            if (sameBiome && WorldGenerator.instance.GetBiome(x, z, 0.02f, false) != biome) { return "край биома"; }
            min = Mathf.Min(min, h);
            max = Mathf.Max(max, h);
        }
        // Relief is max minus min over all samples; e.g. heights from 40 to 46 with maxRelief 5
        // give 6 > 5, so the slope reason is returned.
        return max - min > maxRelief ? "крутой склон" : null;
    }

    /// <summary>Зоны, покрывающие квадрат вокруг центра.</summary>
    internal static List<Vector2s> ZonesAround(Vector3 center, float radius)
    {
        var result = new List<Vector2s>();
        // The range comes from the square's two corners, so every zone touching the square is
        // listed, with rows and columns inclusive at both ends.
        Vector2s a = ZoneSystem.GetZone(center - new Vector3(radius, 0f, radius));
        Vector2s b = ZoneSystem.GetZone(center + new Vector3(radius, 0f, radius));
        for (int x = a.x; x <= b.x; x++)
        for (int y = a.y; y <= b.y; y++) { result.Add(new Vector2s(x, y)); }
        return result;
    }

    /// <summary>Снимок объектов зоны прямо из секторного индекса ZDOMan.</summary>
    internal static List<ZDO> ZoneObjects(Vector2s zone)
    {
        // The live sector array is fetched by reflection once and cached until Reset, so a new
        // ZDOMan needs Reset before this is used again.
        if (_bySector == null)
        {
            _bySector = (List<ZDO>[])AccessTools.Field(typeof(ZDOMan), "m_objectsBySector").GetValue(ZDOMan.instance);
        }
        // An index beyond the array gives an empty list instead of an exception.
        uint index = ZoneSystem.SectorToIndex(zone).Sector;
        List<ZDO> sector = index < _bySector.Length ? _bySector[index] : null;
        // A copy is returned, so later changes to the sector list, such as ClearVegetation
        // destroying objects, do not disturb the caller's loop.
        return sector == null ? new List<ZDO>() : new List<ZDO>(sector);
    }

    /// <summary>Вид префаба для правил помех и для чисток.</summary>
    private enum Kind { Other, Player, Piece, Tombstone, ItemStand, Character }

    /// <summary>
    /// Classification cache by prefab hash, filled lazily by KindOf and cleared by Reset.
    /// </summary>
    private static readonly Dictionary<int, Kind> Kinds = new();
    private static List<ZDO>[] _bySector;

    /// <summary>
    /// The order of the checks settles overlaps: Player is tested before Character, Tombstone
    /// before ItemStand, and a stand that is also a Piece counts as Piece. A hash with no prefab is
    /// cached as Other.
    /// </summary>
    private static Kind KindOf(int hash)
    {
        if (!Kinds.TryGetValue(hash, out Kind kind))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null) { kind = Kind.Other; }
            else if (prefab.GetComponent<Player>() != null) { kind = Kind.Player; }
            else if (prefab.GetComponent<TombStone>() != null) { kind = Kind.Tombstone; }
            else if (prefab.GetComponent<ItemStand>() != null && prefab.GetComponent<Piece>() == null) { kind = Kind.ItemStand; }
            else if (prefab.GetComponent<Piece>() != null) { kind = Kind.Piece; }
            else if (prefab.GetComponent<Character>() != null) { kind = Kind.Character; }
            else { kind = Kind.Other; }
            Kinds[hash] = kind;
        }
        return kind;
    }

    /// <summary>Препятствия вокруг точки: постройка/надгробие/игрок/подставка с предметом, ручное существо.</summary>
    internal static string PlayerThings(Vector3 pos, float radius, Renegades.Core.PlaceMode mode)
    {
        // Stops the 3x3 neighbour widening from scanning a zone twice when the neighbours of
        // adjacent zones overlap.
        var seen = new HashSet<Vector2s>();
        double minDist = CampConfig.MinPlayerDistance.Value;
        // Each zone of the square is widened by one zone on every side, so objects beyond the
        // square still reach the rule; whether they count is left to CampObstacles.Reason from
        // kind, mode, horizontal distance, radius and the configured minimum distance.
        foreach (Vector2s zone in ZonesAround(pos, radius))
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        {
            var neighbor = new Vector2s(zone.x + dx, zone.y + dy);
            if (!seen.Add(neighbor)) { continue; }
            foreach (ZDO zdo in ZoneObjects(neighbor))
            {
                Renegades.Core.ObstacleKind kind;
                switch (KindOf(zdo.GetPrefab()))
                {
                    case Kind.Piece:
                        // постройка без создателя — не игрока
                        if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) { continue; }
                        kind = Renegades.Core.ObstacleKind.PlayerPiece;
                        break;
                    case Kind.Tombstone: kind = Renegades.Core.ObstacleKind.Tombstone; break;
                    case Kind.Player: kind = Renegades.Core.ObstacleKind.Player; break;
                    case Kind.ItemStand:
                        // пустая подставка не помеха
                        if (zdo.GetInt(ZDOVars.s_item, 0) == 0) { continue; }
                        kind = Renegades.Core.ObstacleKind.ItemStand;
                        break;
                    case Kind.Character:
                        // Tamed creatures are obstacles unless they carry this plugin's mercenary
                        // or smuggler label.
                        if (!zdo.GetBool(ZDOVars.s_tamed, false) || OwnFriendly(zdo)) { continue; }
                        kind = Renegades.Core.ObstacleKind.Tamed;
                        break;
                    default: continue;
                }
                string hit = Renegades.Core.CampObstacles.Reason(kind, mode,
                    Utils.DistanceXZ(zdo.GetPosition(), pos), radius, minDist);
                // The first reason found ends the scan, so the visiting order of zones decides
                // which one is reported.
                if (hit != null) { return hit; }
            }
        }
        return null;
    }

    /// <summary>Чужая база поблизости — для расположения самого лагеря.</summary>
    internal static string PlayerBaseNear(Vector3 pos, float radius)
    {
        // Unlike PlayerThings, only the square's own zones are scanned, players themselves do not
        // count, and the test is plain distance under radius.
        foreach (Vector2s zone in ZonesAround(pos, radius))
        foreach (ZDO zdo in ZoneObjects(zone))
        {
            string what;
            switch (KindOf(zdo.GetPrefab()))
            {
                case Kind.Piece:
                    // см. PlayerThings: постройка без создателя — не база
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L) { continue; }
                    what = "постройка игрока"; break;
                case Kind.Tombstone: what = "надгробие"; break;
                case Kind.ItemStand:
                    if (zdo.GetInt(ZDOVars.s_item, 0) == 0) { continue; }
                    what = "подставка с предметом"; break;
                case Kind.Character:
                    if (!zdo.GetBool(ZDOVars.s_tamed, false) || OwnFriendly(zdo)) { continue; }
                    what = "ручное существо"; break;
                default: continue;
            }
            float dist = Utils.DistanceXZ(zdo.GetPosition(), pos);
            // Distance is horizontal only; e.g. a tombstone 17.4 m away with radius 20 gives a
            // message with the distance rounded to 17.
            if (dist < radius) { return $"{what} в {dist:0} м"; }
        }
        return null;
    }

    /// <summary>Свой наёмник или контрабандист — не помеха.</summary>
    private static bool OwnFriendly(ZDO zdo)
    {
        // The label is the camp tag that Create writes; an absent tag is passed on as an empty
        // string.
        string label = zdo.GetString("elralix.Renegades.camp", "");
        return Renegades.Core.MercRules.IsLabel(label) || Renegades.Core.SmugglerLabels.IsLabel(label);
    }

    /// <summary>Перепад высот внутри диска.</summary>
    internal static float ReliefSpread(Vector3 center, float radius)
    {
        // Uses the same 3 m circular sampling as Ground, without the water and biome checks.
        float min = float.MaxValue, max = float.MinValue;
        for (float dx = -radius; dx <= radius; dx += 3f)
        for (float dz = -radius; dz <= radius; dz += 3f)
        {
            if (dx * dx + dz * dz > radius * radius) { continue; }
            float h = Height(center.x + dx, center.z + dz);
            min = Mathf.Min(min, h);
            max = Mathf.Max(max, h);
        }
        return max - min;
    }

    /// <summary>Локация мира ближе <paramref name="radius"/> + 40 м.</summary>
    internal static bool NearLocation(Vector3 pos, float radius)
    {
        // Zones are collected for a square 64 m wider than the distance test, and only location
        // instances keyed by those zones are checked, each by horizontal distance under radius +
        // 40.
        foreach (Vector2s zone in ZonesAround(pos, radius + 64f))
        {
            if (!ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li)) { continue; }
            if (Utils.DistanceXZ(li.m_position, pos) < radius + 40f) { return true; }
        }
        return false;
    }

    /// <summary>Испытание <c>elralix.MinePortal</c> из его файла слотов в пределах ±6 зон.</summary>
    internal static bool NearTrial(Vector3 pos)
    {
        // The slot file sits in another plugin's config folder under the sanitized world name;
        // when it is absent no trial counts as near.
        string file = Path.Combine(Paths.ConfigPath, "elralix.MinePortal", WorldFileName() + ".slots.txt");
        if (!File.Exists(file)) { return false; }
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (string line in File.ReadAllLines(file))
        {
            // Lines must split into exactly three fields whose second and third are integer zone
            // coordinates, other lines are ignored; e.g. a slot at zone (10, -4) matches a
            // position in zone (15, 2), since both differences are at most 6.
            string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 3) { continue; }
            if (!int.TryParse(p[1], out int tx) || !int.TryParse(p[2], out int ty)) { continue; }
            if (Math.Abs(zone.x - tx) <= 6 && Math.Abs(zone.y - ty) <= 6) { return true; }
        }
        return false;
    }

    /// <summary>Зоны, занятые BountyHunt.</summary>
    internal static List<Renegades.Core.CampZone> BountyHuntBusy()
    {
        string file = Path.Combine(Paths.ConfigPath, "elralix.BountyHunt", WorldFileName() + ".busy.txt");
        // A missing file gives an empty list; the content is parsed by CampPlanner, and read
        // errors are not caught here, unlike in OtherHunts.
        return File.Exists(file) ? Renegades.Core.CampPlanner.ParseZones(File.ReadAllText(file)) : new();
    }

    /// <summary>Активные охоты других модов (BountyHunt, Path).</summary>
    internal static string OtherHunts()
    {
        string world = WorldFileName();
        // Both hunt files go through SafeRead, so missing or unreadable files count as empty text.
        bool bounty = Renegades.Core.OutcastPlanner.BountyHuntActive(SafeRead(
            Path.Combine(Paths.ConfigPath, "elralix.BountyHunt", world + ".hunt")));
        bool path = Renegades.Core.OutcastPlanner.PathHuntActive(SafeRead(
            Path.Combine(Paths.ConfigPath, "elralix.Path", world + ".hunt.txt")));
        return Renegades.Core.OutcastPlanner.OtherHunts(bounty, path);
    }

    /// <summary>
    /// Any exception while checking or reading the file becomes an empty string.
    /// </summary>
    private static string SafeRead(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Позиция стартового храма; ищется один раз.</summary>
    internal static Vector3? StartTemple()
    {
        // The search runs once per Reset; if no StartTemple instance is found, null stays cached
        // and is not looked up again until Reset.
        if (!_templeChecked)
        {
            _templeChecked = true;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> location in ZoneSystem.instance.m_locationInstances)
            {
                ZoneSystem.ZoneLocation data = location.Value.m_location;
                // The name comes from m_prefabName, falling back to the prefab reference's Name
                // when that is empty.
                if ((string.IsNullOrEmpty(data?.m_prefabName) ? data?.m_prefab.Name : data.m_prefabName) == "StartTemple")
                {
                    _temple = location.Value.m_position;
                    break;
                }
            }
        }
        return _temple;
    }

    internal static bool IsZoneGenerated(Vector2s zone)
    {
        // Both reflected methods are cached on first use, and Reset leaves them in place.
        _isZoneGenerated ??= AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[] { typeof(Vector2s) });
        return (bool)_isZoneGenerated.Invoke(ZoneSystem.instance, new object[] { zone });
    }

    internal static void GenerateZone(Vector2s zone)
    {
        _spawnZone ??= AccessTools.Method(typeof(ZoneSystem), "SpawnZone",
            new[] { typeof(Vector2s), typeof(ZoneSystem.SpawnMode), typeof(GameObject).MakeByRefType() });
        // The zone is spawned in Ghost mode; the out GameObject slot is filled into args and not
        // used.
        object[] args = { zone, ZoneSystem.SpawnMode.Ghost, null };
        _spawnZone.Invoke(ZoneSystem.instance, args);
    }

    /// <summary>Снести растительность под лагерь: деревья/брёвна/камни/куртины/ягодники. Помеченное лагерем
    /// не трогается.</summary>
    internal static int ClearVegetation(Vector3 center, float radius)
    {
        // Counts the objects destroyed and returns that number.
        int n = 0;
        foreach (Vector2s zone in ZonesAround(center, radius))
        foreach (ZDO z in ZoneObjects(zone))
        {
            if (Utils.DistanceXZ(z.GetPosition(), center) > radius) { continue; }
            // Anything carrying a camp label is kept, so clearing again around an existing camp
            // does not remove its own objects.
            if (!Clearable(z) || z.GetString("elralix.Renegades.camp", "") != "") { continue; }
            Destroy(z);
            n++;
        }
        return n;
    }

    private static readonly Dictionary<int, bool> Clearables = new();

    internal static bool Clearable(ZDO zdo)
    {
        int hash = zdo.GetPrefab();
        if (!Clearables.TryGetValue(hash, out bool clearable))
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            // Clearable means at least one vegetation or rock style component and none of Piece,
            // Character, ItemDrop or TombStone; a hash with no prefab is not clearable.
            clearable = prefab != null
                && prefab.GetComponent<Piece>() == null && prefab.GetComponent<Character>() == null
                && prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<TombStone>() == null
                && (prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null
                    || prefab.GetComponent<Destructible>() != null || prefab.GetComponent<MineRock>() != null
                    || prefab.GetComponent<MineRock5>() != null || prefab.GetComponent<Pickable>() != null
                    || prefab.GetComponent<PickableItem>() != null);
            Clearables[hash] = clearable;
        }
        return clearable;
    }

    /// <summary>Сундук лагеря с добычей: инвентарь записывается в ZDO сразу при создании.</summary>
    internal static ZDO CreateChest(GameObject prefab, Vector3 pos, Quaternion rot, string camp, string item, int amount, out int added)
    {
        added = 0;
        Container container = prefab.GetComponent<Container>();
        // The inventory takes the container's own grid size, so the saved data matches the chest
        // it is written into.
        var inventory = new Inventory("camp", null, container.m_width, container.m_height);
        GameObject gear = amount > 0 ? ObjectDB.instance.GetItemPrefab(item) : null;
        // A positive amount of an unknown item only logs and leaves the chest empty; an amount of
        // 0 or less leaves it empty without a warning.
        if (amount > 0 && (gear == null || gear.GetComponent<ItemDrop>() == null))
        {
            Plugin.Log.LogWarning($"Отступники: предмета {item} нет в ObjectDB — сундук лагеря {camp} пуст.");
        }
        else if (gear != null)
        {
            int left = amount;
            // Items go in stacks of the item's max stack size, at least 1; e.g. 120 with a stack
            // of 50 adds 50, 50, 20. If the chest fills, the loop stops and added holds only what
            // fit.
            int stack = Mathf.Max(1, gear.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            while (left > 0)
            {
                int count = Mathf.Min(left, stack);
                if (!inventory.AddItem(gear, count))
                {
                    Plugin.Log.LogWarning($"Отступники: сундук лагеря {camp} полон — {item} ×{left} не поместились.");
                    break;
                }
                left -= count;
                added += count;
            }
        }
        // The inventory is serialized into the new ZDO, so the chest holds the loot before any
        // instance has loaded the object.
        ZDO zdo = CreatePiece(prefab, pos, rot, camp, "chest");
        var bytes = new ZPackage();
        inventory.Save(bytes);
        zdo.Set(ZDOVars.s_items, bytes.GetArray());
        zdo.Set(ZDOVars.s_addedDefaultItems, true); // InitializeInventory не добавит стартовые предметы
        return zdo;
    }

    internal static ZDO CreatePiece(GameObject prefab, Vector3 pos, Quaternion rot, string camp, string kind)
    {
        ZDO zdo = Create(prefab, pos, rot, camp, kind);
        // The HasFields keys and component.field keys store per-object values for Piece, WearNTear
        // and Fireplace fields; here the piece is marked as not removable by players.
        zdo.Set("HasFields", true);
        zdo.Set("HasFieldsPiece", true);
        zdo.Set("Piece.m_canBeRemoved", false);
        if (prefab.GetComponent<WearNTear>() != null)
        {
            zdo.Set("HasFieldsWearNTear", true);
            zdo.Set("WearNTear.m_noRoofWear", false);
            zdo.Set("WearNTear.m_noSupportWear", false);
            zdo.Set("WearNTear.m_health", -1f);
        }
        if (prefab.GetComponent<Fireplace>() != null)
        {
            zdo.Set("HasFieldsFireplace", true);
            // Only Fireplace prefabs get these keys, giving them endless fuel.
            zdo.Set("Fireplace.m_infiniteFuel", true);
            // крыша и дождь не гасят костёр
            zdo.Set("Fireplace.m_disableCoverCheck", true);
        }
        return zdo;
    }

    private static ZDO Create(GameObject prefab, Vector3 pos, Quaternion rot, string camp, string kind)
    {
        var view = prefab.GetComponent<ZNetView>();
        // The stable hash of the prefab name is the value the ZDO stores and the one used to find
        // the prefab again.
        int prefabHash = StringExtensionMethods.GetStableHashCode(prefab.name);
        ZDO zdo = CreateRaw(pos, prefabHash);
        // Persistence, object type and distant flags are copied from the prefab's ZNetView,
        // because the prefab is never instantiated here.
        zdo.Persistent = view.m_persistent;
        zdo.Type = view.m_type;
        zdo.Distant = view.m_distant;
        zdo.SetPrefab(prefabHash);
        zdo.SetRotation(rot);
        // Every created object carries both the camp name and its kind; CampObjects,
        // ClearVegetation and OwnFriendly depend on these tags.
        zdo.Set("elralix.Renegades.camp", camp);
        zdo.Set(PieceKey, kind);
        return zdo;
    }

    /// <summary>
    /// Shared buffer reused by every call; ToList copies the result, so callers get their own list.
    /// </summary>
    private static readonly List<ZDO> Found = new();

    internal static List<ZDO> CampObjects(Vector3 center, string camp)
    {
        Found.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(1, 0, true), Found);
        // Only objects with a non-empty piece kind and a matching camp name are returned, so
        // objects with just the camp label are not.
        return Found.Where(z => z.GetString(PieceKey, "") != "" && z.GetString("elralix.Renegades.camp", "") == camp).ToList();
    }

    internal static void Destroy(ZDO zdo)
    {
        // The uid is recorded in both sets before destruction, so the patch and the host can tell
        // these removals from any others.
        ClearNoLootPatch.Removing.Add(zdo.m_uid);
        RenegadeHost.OwnDestroyed.Add(zdo.m_uid);
        // удалить ZDO может только его владелец — забираем владение себе
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Routed to one peer's uid; MessageAll sends the same RPC with target 0L, which reaches every
    /// peer.
    /// </summary>
    internal static void Message(ZNetPeer peer, string text)
        => ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "ShowMessage", 2, text);

    /// <summary>Сообщение всем игрокам.</summary>
    internal static void MessageAll(string text)
        => ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage", 2, text);

    /// <summary>Канал пинг-маркера для фракции отступников.</summary>
    internal static string PingChannel(string kind, string id)
        => PingChannels.Key("renegades", kind, id);

    internal static void PingAll(string channel, Vector3 pos, string name, string detail)
        => PingSender.SendAll(channel, name, pos, detail);

    internal static void Ping(string channel, ZNetPeer peer, Vector3 pos, string name, string detail)
        => PingSender.Send(channel, name, pos, peer, detail);

    private static MethodInfo _isZoneGenerated;
    private static MethodInfo _spawnZone;
    private static Vector3? _temple;
    private static bool _templeChecked;

    /// <summary>
    /// Clears the per-world caches; the reflected method handles and the Skip field lookup stay,
    /// since they do not depend on the world.
    /// </summary>
    internal static void Reset()
    {
        _bySector = null;
        _temple = null;
        _templeChecked = false;
        Kinds.Clear();
        Clearables.Clear();
    }
}
