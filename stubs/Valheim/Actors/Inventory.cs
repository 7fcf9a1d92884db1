// Stand-in for the game's Inventory: a grid of item stacks that really holds items, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Inventory
{
    private readonly string m_name;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The bkg argument is dropped in this stub, while the game's Inventory keeps it as the grid's
    /// background sprite.
    /// </summary>
    public Inventory(string name, object bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = GetEmptySlots() * Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (var i in m_inventory)
            if (Same(i, item)) room += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return room >= stack;
    }

    /// <summary>Tops up matching stacks first, then fills empty slots; nothing is added when it does not all fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory)
        {
            if (left <= 0) break;
            if (!Same(i, item) || i == item) continue;
            int put = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            if (put > 0) { i.m_stack += put; left -= put; }
        }
        bool first = true;
        while (left > 0 && FindEmptySlot(out Vector2i pos))
        {
            var stack = first ? item : item.Clone();
            first = false;
            stack.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            stack.m_gridPos = pos;
            left -= stack.m_stack;
            m_inventory.Add(stack);
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>
    /// worldLevelBased is ignored here, so stacks of every world level are taken, unlike the game,
    /// where it limits removal by world level.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var i in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (i.m_shared.m_name != name || (itemQuality >= 0 && i.m_quality != itemQuality)) continue;
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take;
            amount -= take;
            if (i.m_stack <= 0) m_inventory.Remove(i);
        }
        Changed();
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    /// <summary>
    /// matchWorldLevel is ignored in this stub, so items of every world level are counted; the game
    /// compares the item's world level when it is set.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var i in m_inventory)
            if ((name == null || i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality)) n += i.m_stack;
        return n;
    }

    /// <summary>
    /// Only the name is checked here, so any quality or world level counts, and matchWorldLevel is
    /// ignored, unlike the game.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Exists(i => i.m_shared.m_name == name);

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel) n += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return n;
    }

    public void Changed() => m_onChanged?.Invoke();

    /// <summary>
    /// No format version number is written ahead of the item count, unlike the game's
    /// Inventory.Save, so only packages this stub wrote load back here.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_variant);
            pkg.Write(i.m_crafterID);
            pkg.Write(i.m_crafterName ?? "");
            pkg.Write(i.m_worldLevel);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        }
    }

    /// <summary>Items whose prefab ObjectDB does not know are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            var pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            var data = new Dictionary<string, string>();
            for (int c = pkg.ReadInt(); c > 0; c--) data[pkg.ReadString()] = pkg.ReadString();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_worldLevel = worldLevel;
            item.m_customData = data;
            m_inventory.Add(item);
        }
        Changed();
    }
}
