// The example host: the game's part only. It builds the stand-in world as a dedicated server with one
// admin player, loads the plug-in as the mod loader does, runs frames and feeds it command lines.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

public static class Host
{
    public const long ServerId = 1, AdminId = 2;
    public const string AdminHost = "admin.local";

    public static Renegades.Plugin Plugin;
    public static ZNetPeer Admin, Server;

    sealed class Socket : ISocket
    {
        public string GetHostName() => AdminHost;
    }

    /// <summary>
    /// Mod loader first (plug-ins load before the world), then the world, then the admin. As a client
    /// (tests of the plug-in's client side) the admin is the local player, the world has his map and
    /// one server peer joins.
    /// </summary>
    public static void Start(bool client = false)
    {
        GUIManager.Headless = !client;
        Plugin = new GameObject("BepInEx").AddComponent<Renegades.Plugin>();

        new ZDOMan(client ? AdminId : ServerId);
        new ZRoutedRpc(client ? AdminId : ServerId) { m_serverPeerID = ServerId };
        var world = new GameObject("World");
        var net = world.AddComponent<ZNet>();
        net.m_isServer = net.m_isDedicated = !client;
        if (client) world.AddComponent<Minimap>();
        net.m_worldName = "Example";
        WorldGenerator.instance = new WorldGenerator { m_coastX = -1000f, m_seaSlope = 0.25f };
        world.AddComponent<ZoneSystem>();

        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        var items = Renegades.Core.RenegadeTiers.All.SelectMany(t => System.Enum.GetValues<Renegades.Core.RenegadeRole>()
                .SelectMany(r => Renegades.Core.RenegadeTiers.Sets(t, r, Renegades.Core.MageSchool.Fire).SelectMany(s => s)))
            .Where(n => !n.StartsWith("Elralix"))
            .Concat(Renegades.Core.RenegadeBows.All.SelectMany(b => new[] { b.Base, b.Arrow }))
            .Concat(Renegades.Core.RenegadeStaffs.All.Select(s => s.Base))
            .Concat(Renegades.Core.ResidentOutfit.Outfits().SelectMany(o => o))
            .Concat(new[] { "SilverNecklace", "Coins", "BowGold", "Wood", "FlametalOreNew", "GoldOre", "Cultivator", "Hammer", "Tankard", "KnifeButcher", "RawMeat", "CookedMeat", "Honey", "MeadBaseTasty", "MeadTasty" }).Distinct().Select(n => Item(n, prefabs)).ToList();
        foreach (var ore in items.Where(i => i.name.Contains("Ore"))) ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 50;
        var projectile = new GameObject("projectile");
        projectile.transform.SetParent(prefabs.transform);
        projectile.AddComponent<ZNetView>();
        projectile.AddComponent<Projectile>();
        foreach (var arrow in items.Where(i => i.name.StartsWith("Arrow") || i.name.StartsWith("Staff")))
            arrow.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        // Bows shoot: a projectile at 50 m/s, 20 pierce damage.
        foreach (var bow in items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared).Where(b => b.m_name.StartsWith("Bow")))
        {
            bow.m_itemType = ItemDrop.ItemData.ItemType.Bow;
            bow.m_attack.m_attackType = Attack.AttackType.Projectile;
            bow.m_attack.m_attackProjectile = projectile;
            bow.m_attack.m_projectileVel = 50f;
            bow.m_damages.m_pierce = 20f;
        }
        var db = Inactive<ObjectDB>("ObjectDB");
        db.m_items.AddRange(items);
        db.gameObject.SetActive(true);

        var scene = Inactive<ZNetScene>("ZNetScene");
        scene.m_prefabs.AddRange(items);
        scene.m_prefabs.Add(Character<Player>("Player", prefabs, typeof(PlayerController), typeof(Talker), typeof(Skills)));
        scene.m_prefabs.Add(Character<Humanoid>("Goblin", prefabs, typeof(MonsterAI)));
        scene.m_prefabs.Last().GetComponent<Humanoid>().m_faction = global::Character.Faction.PlainsMonsters;
        // A boar that a player can tame (`tame`); it drops raw meat.
        scene.m_prefabs.Add(Character<Character>("Boar", prefabs, typeof(MonsterAI), typeof(Tameable), typeof(CharacterDrop)));
        scene.m_prefabs.Last().GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = scene.GetPrefab("RawMeat"), m_amountMax = 2 });
        var bed = new GameObject("ashwood_bed");
        bed.transform.SetParent(prefabs.transform);
        bed.AddComponent<ZNetView>();
        bed.AddComponent<Piece>();
        bed.AddComponent<Bed>();
        scene.m_prefabs.Add(bed);
        var ship = new GameObject("VikingShip");
        ship.transform.SetParent(prefabs.transform);
        ship.AddComponent<ZNetView>();
        ship.AddComponent<Ship>().m_deckRadius = 10f;
        ship.AddComponent<ZSyncTransform>();
        var hold = new GameObject("piece_chest");
        hold.transform.SetParent(ship.transform);
        var chest = hold.AddComponent<Container>();
        chest.m_width = 6;
        chest.m_height = 3;
        scene.m_prefabs.Add(ship);
        // The tower's location: fortress generator, floors 8 m apart, spawners and a stock chest; the wall
        // block, the chest for rewards and a portal beside it.
        var fortress = new GameObject("Hildir_plainsfortress");
        fortress.transform.SetParent(prefabs.transform);
        foreach (var (part, x, y) in new[] { ("DG_Hildir_PlainsFortress", 0f, 0f), ("TreasureChest_plains_stone", 4f, 0f), ("stone_floor_2x2", 0f, 8f),
            ("stone_floor_2x2", 0f, 16f), ("Spawner_GoblinArcher", -4f, 0.5f), ("Spawner_GoblinArcher", 4f, 8.5f), ("Spawner_GoblinArcher", -4f, 8.5f), ("Spawner_GoblinArcher", 0f, 16.5f) })
        {
            var go = new GameObject(part);
            go.transform.SetParent(fortress.transform);
            go.transform.localPosition = new Vector3(x, y, 0f);
            go.AddComponent<ZNetView>();
            if (scene.m_prefabs.All(p => p.name != part)) scene.m_prefabs.Add(Piece(part, prefabs));
        }
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = fortress.name, m_prefab = new ZoneSystem.AssetRef { Name = fortress.name, Asset = fortress }, m_exteriorRadius = 32f });
        scene.m_prefabs.Add(Piece("blackmarble_2x2x2", prefabs, typeof(WearNTear)));
        scene.m_prefabs.Add(Piece("piece_chest", prefabs, typeof(Container), typeof(WearNTear)));
        scene.m_prefabs.Add(Piece("portal_wood", prefabs, typeof(TeleportWorld)));
        Piece("guard_stone", prefabs, typeof(PrivateArea)).GetComponent<PrivateArea>().m_radius = 32f;
        // The fire pit burns a log a minute.
        var pit = Piece("fire_pit", prefabs, typeof(Fireplace)).GetComponent<Fireplace>();
        pit.m_fuelItem = scene.GetPrefab("Wood").GetComponent<ItemDrop>();
        pit.m_secPerFuel = 60f;
        scene.m_prefabs.Add(pit.gameObject);
        scene.m_prefabs.Add(prefabs.transform.Find("guard_stone").gameObject);
        // A cooking station over a fire: raw meat on its two spits is done after 25 s.
        var station = Piece("piece_cookingstation", prefabs, typeof(CookingStation)).GetComponent<CookingStation>();
        station.m_slots = new[] { station.transform, station.transform };
        station.m_conversion.Add(new CookingStation.ItemConversion { m_from = scene.GetPrefab("RawMeat").GetComponent<ItemDrop>(), m_to = scene.GetPrefab("CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 25f });
        scene.m_prefabs.Add(station.gameObject);
        // A beehive: a jar of honey every 20 s, up to 4.
        var hive = Piece("piece_beehive", prefabs, typeof(Beehive)).GetComponent<Beehive>();
        hive.m_honeyItem = scene.GetPrefab("Honey").GetComponent<ItemDrop>();
        hive.m_secPerUnit = 20f;
        scene.m_prefabs.Add(hive.gameObject);
        // A fermenter that makes mead from its base under a roof (a wooden roof piece put over it).
        var fermenter = Piece("fermenter", prefabs, typeof(Fermenter)).GetComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = scene.GetPrefab("MeadBaseTasty").GetComponent<ItemDrop>(), m_to = scene.GetPrefab("MeadTasty").GetComponent<ItemDrop>() });
        scene.m_prefabs.Add(fermenter.gameObject);
        scene.m_prefabs.Add(Piece("wood_roof", prefabs, typeof(WearNTear)));
        var terrain = new GameObject("_TerrainCompiler");
        terrain.transform.SetParent(prefabs.transform);
        terrain.AddComponent<ZNetView>();
        terrain.AddComponent<TerrainComp>();
        scene.m_prefabs.Add(terrain);
        // A camp's pieces (the fire pit burns), and the wooden chest for its reward.
        foreach (var n in Renegades.Core.CampLayout.Prefabs().Where(n => scene.m_prefabs.All(p => p.name != n)))
            scene.m_prefabs.Add(Piece(n, prefabs, n == Renegades.Core.CampLayout.Fire ? typeof(Fireplace) : typeof(WearNTear)));
        scene.m_prefabs.Add(Piece("piece_chest_wood", prefabs, typeof(Container), typeof(WearNTear)));
        scene.gameObject.SetActive(true);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        // Event Rewards (a neighbouring mod) on the server: reward ids over game items, typed as the game has them.
        Reward("OutlawClub", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        Reward("OutlawShield", "ShieldWood", ItemDrop.ItemData.ItemType.Shield);
        Reward("OutlawChest", "ArmorLeatherChest", ItemDrop.ItemData.ItemType.Chest);
        Reward("OutlawStaff", "StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon).m_skillType = Skills.SkillType.ElementalMagic;

        net.AdminList.Add(AdminHost);
        var body = ZDOMan.instance.CreateNewZDO(new Vector3(0f, ZoneSystem.instance.m_groundHeight, 0f), "Player".GetStableHashCode());
        body.Set(ZDOVars.s_playerID, 1000L + AdminId);
        body.Set(ZDOVars.s_playerName, "Admin");
        // His character is his client's: the server does not apply hits to it.
        body.SetOwner(AdminId);
        Admin = new ZNetPeer { m_uid = AdminId, m_playerName = "Admin", m_socket = new Socket(), m_characterID = body.m_uid, m_refPos = body.GetPosition() };
        if (!client) net.AddPeer(Admin);
        else
        {
            Frames(1);
            Player.m_localPlayer = ZNetScene.instance.FindInstance(body.m_uid).GetComponent<Player>();
            Server = new ZNetPeer { m_uid = ServerId, m_playerName = "Server", m_server = true };
            net.AddPeer(Server);
        }
        // The admin's client shows the server's messages.
        ZRoutedRpc.instance.Register<int, string>("ShowMessage", (sender, type, text) => System.Console.WriteLine("message: " + text));
        Frames(1);
    }

    static T Inactive<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go.AddComponent<T>();
    }

    static ItemDrop.ItemData.SharedData Reward(string id, string prefab, ItemDrop.ItemData.ItemType type)
    {
        EventRewards.ServerCatalog.Current.Rewards[id] = new EventRewards.RewardDef { BasePrefab = prefab };
        var shared = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = type;
        return shared;
    }

    static GameObject Item(string name, GameObject parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
        go.AddComponent<Collider>();
        go.layer = LayerMask.NameToLayer("item");
        return go;
    }

    static GameObject Piece(string name, GameObject parent, params System.Type[] more)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        foreach (var t in more) go.AddComponent(t);
        return go;
    }

    static GameObject Character<T>(string name, GameObject parent, params System.Type[] more) where T : Character
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<T>().m_name = name;
        foreach (var t in more) go.AddComponent(t);
        return go;
    }

    /// <summary>Runs n frames of a tenth of a second.</summary>
    public static void Frames(int n)
    {
        for (int i = 0; i < n; i++) MonoBehaviour.RunFrame(0.1f);
    }

    /// <summary>
    /// One line of the host: `elralix …` as the admin's console command, `file …` into the server's
    /// command file, `wait <seconds>`, `kill` (every renegade near the admin dies), `drops` (items on the ground),
    /// `go <x> <z>` and `face <degrees>` (the admin walks and turns), `trade <kind> <arg>` (the admin's client asks the smuggler).
    /// </summary>
    public static void Line(string line)
    {
        var words = line.Trim().Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "elralix":
                ZRoutedRpc.instance.SenderID = AdminId;
                try { CommandManager.Instance.GetCommand("elralix").Run(rest.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)); }
                finally { ZRoutedRpc.instance.SenderID = ServerId; }
                break;
            case "file":
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.AppendAllText(Path.Combine(BepInEx.Paths.ConfigPath, Renegades.Plugin.Guid + ".command.txt"), rest + "\n");
                break;
            case "wait":
                Frames((int)(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) * 10f));
                break;
            case "kill":
                foreach (var c in global::Character.GetAllCharacters().Where(c => c.m_group == "elralix.Renegades").ToList())
                    c.Damage(new HitData { m_damage = new DamageTypes { m_damage = 1e6f }, m_attacker = Admin.m_characterID });
                break;
            case "drops":
                var near = new List<ZDO>();
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(Admin.m_refPos), ZNet.instance.GetSyncedSimulationDistance(), near);
                foreach (var z in near.Where(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<ItemDrop>() != null))
                    System.Console.WriteLine("drop: " + ZNetScene.instance.GetPrefab(z.GetPrefab()).name + " x" + z.GetInt(ZDOVars.s_stack, 1));
                break;
            case "go":
                var xz = rest.Split(' ').Select(w => float.Parse(w, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                var me = ZDOMan.instance.GetZDO(Admin.m_characterID);
                me.SetPosition(new Vector3(xz[0], Mathf.Max(WorldGenerator.instance.GetHeight(xz[0], xz[1]), ZoneSystem.instance.m_waterLevel), xz[1]));
                Admin.m_refPos = me.GetPosition();
                break;
            case "face":
                ZDOMan.instance.GetZDO(Admin.m_characterID).SetRotation(Quaternion.Euler(0f, float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture), 0f));
                break;
            case "place":
            case "tame":
                // As the game builds a piece for a player: the prefab stands where it is put (a fourth word
                // lifts it so many metres), made by the admin; `tame` brings an animal the admin has tamed.
                var at = rest.Split(' ');
                var here = ZDOMan.instance.GetZDO(Admin.m_characterID).GetPosition();
                var spot = at.Length < 3 ? here : new Vector3(float.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture), here.y, float.Parse(at[2], System.Globalization.CultureInfo.InvariantCulture));
                if (at.Length > 3) spot.y += float.Parse(at[3], System.Globalization.CultureInfo.InvariantCulture);
                var built = Object.Instantiate(ZNetScene.instance.GetPrefab(at[0]), spot, Quaternion.identity);
                built.GetComponent<Piece>()?.SetCreator(ZDOMan.instance.GetZDO(Admin.m_characterID).GetLong(ZDOVars.s_playerID, 0L));
                if (words[0] == "tame") built.GetComponent<global::Character>().SetTamed(true);
                System.Console.WriteLine("placed: " + at[0] + " at " + spot.x + " " + spot.z);
                break;
            case "put":
                // As a player puts items into the container nearest to him.
                var what = rest.Split(' ');
                var mine = ZDOMan.instance.GetZDO(Admin.m_characterID).GetPosition();
                var pieces = new List<Piece>();
                global::Piece.GetAllPiecesInRadius(mine, 30f, pieces);
                var box = pieces.Select(p => p.GetComponentInChildren<Container>()).Where(c => c != null)
                    .OrderBy(c => Vector3.Distance(c.transform.position, mine)).First();
                box.GetInventory().AddItem(ZNetScene.instance.GetPrefab(what[0]), int.Parse(what[1]));
                System.Console.WriteLine("put: " + what[1] + " " + what[0] + " into " + box.name);
                break;
            case "trade":
                var ask = rest.Split(' ').Select(int.Parse).ToArray();
                Admin.m_rpc.Register<int, int, int, string>("elralix.Renegades.SmugglerAnswer", (rpc, kind, arg, granted, text) => System.Console.WriteLine($"smuggler answer: {kind} {arg} granted {granted}: {text}"));
                Admin.m_rpc.Register<long>("elralix.Renegades.SmugglerState", (rpc, coins) => System.Console.WriteLine("smuggler balance: " + coins));
                Admin.m_rpc.Invoke("elralix.Renegades.SmugglerAsk", ask[0], ask[1]);
                break;
            default:
                System.Console.WriteLine("unknown host command: " + words[0]);
                return;
        }
        Frames(2);
    }
}
