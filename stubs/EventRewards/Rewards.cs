// Stand-in for the Event Rewards mod (EventRewards.ServerCatalog, ExternalRewards), which the plug-in finds by reflection: reward ids over game items.
using System.Collections.Generic;
using UnityEngine;

namespace EventRewards
{
    public class RewardDef
    {
        public string BasePrefab { get; set; } = "";
        public bool Plain { get; set; }
        public int Quality { get; set; } = 1;
        public int Variant { get; set; }
        public string Spell { get; set; } = "None";
    }

    public class ServerCatalog
    {
        public static ServerCatalog Current { get; set; } = new ServerCatalog();

        public readonly Dictionary<string, RewardDef> Rewards = new Dictionary<string, RewardDef>();

        public bool TryGet(string id, out RewardDef def) => Rewards.TryGetValue(id ?? "", out def);
    }

    public static class ExternalRewards
    {
        public static readonly List<(long Player, string Id, string Reason)> Queued = new List<(long, string, string)>();

        public static ItemDrop.ItemData CreateItem(string id, out string error)
        {
            error = null;
            if (ServerCatalog.Current == null || !ServerCatalog.Current.TryGet(id, out var def)) { error = "unknown reward " + id; return null; }
            var prefab = ObjectDB.instance?.GetItemPrefab(def.BasePrefab);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { error = "no item " + def.BasePrefab; return null; }
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = def.Quality;
            item.m_variant = def.Variant;
            item.m_customData["EventRewards.Id"] = id;
            return item;
        }

        public static string DropAt(Vector3 position, string id, string reason)
        {
            var item = CreateItem(id, out var error);
            if (item == null) return error;
            return ItemDrop.DropItem(item, 1, position, Quaternion.identity) != null ? null : "not dropped";
        }

        public static string Enqueue(long playerID, string itemID, string reason)
        {
            if (ServerCatalog.Current == null || !ServerCatalog.Current.TryGet(itemID, out _)) return "unknown reward " + itemID;
            Queued.Add((playerID, itemID, reason));
            return null;
        }
    }
}
