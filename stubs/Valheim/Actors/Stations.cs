// Stand-in for the game's fire and food pieces: Fireplace, CookingStation, Fermenter, Smelter, Beehive, SapCollector, CraftingStation; state in their ZDOs, driven by host frames.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_disableCoverCheck;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;
    internal static readonly List<Fireplace> s_all = new List<Fireplace>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_all.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    protected virtual void OnDestroy() => s_all.Remove(this);

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner() || !m_canRefill) return;
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(GetFuel() + 1f, 0f, m_maxFuel));
    }

    protected virtual void Update()
    {
        // Burns fuel per frame from Time.deltaTime; the game's fireplace uses elapsed world time
        // and also puts out fires left uncovered, so m_disableCoverCheck is not read here.
        if (m_infiniteFuel || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_secPerFuel <= 0f) return;
        float fuel = GetFuel();
        if (fuel > 0f) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
    }
}

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public bool m_requireFire = true;
    public float m_fireCheckRadius = 0.5f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public float m_secPerFuel = 5000f;
    public bool m_useFueldWhileEmpty;
    public bool m_recordCrafter;
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    /// <summary>A fire counts when a burning Fireplace stands within the check radius (no physics).</summary>
    private bool IsFireLit()
    {
        foreach (var fire in Fireplace.s_all)
            if (fire != null && fire.IsBurning() && Vector3.Distance(fire.transform.position, transform.position) <= m_fireCheckRadius + 1f) return true;
        return false;
    }

    private ZDO Zdo => m_nview.GetZDO();
    private string SlotItem(int i) => Zdo.GetString("slot" + i, "");
    private float SlotTime(int i) => Zdo.GetFloat("slot" + i, 0f);
    private void SetSlot(int i, string item, float time) { Zdo.Set("slot" + i, item); Zdo.Set("slot" + i, time); }
    private ItemConversion GetConversion(string from) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name == from);
    private float GetFuel() => Zdo.GetFloat(ZDOVars.s_fuel, 0f);

    private void RPC_AddItem(long sender, string itemName, bool fromInventory)
    {
        if (!m_nview.IsOwner() || GetConversion(itemName) == null) return;
        for (int i = 0; i < m_slots.Length; i++)
            if (SlotItem(i) == "") { SetSlot(i, itemName, 0f); return; }
    }

    /// <summary>Takes the first finished (or burnt) item off and drops it beside the station.</summary>
    private void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        if (!m_nview.IsOwner()) return;
        for (int i = 0; i < m_slots.Length && amount > 0; i++)
        {
            string item = SlotItem(i);
            if (item == "" || GetConversion(item) != null) continue;
            SetSlot(i, "", 0f);
            amount--;
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab == null) continue;
            Vector3 at = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
            var drop = Instantiate(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(1);
        }
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner()) Zdo.Set(ZDOVars.s_fuel, Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    protected virtual void Update()
    {
        // Cooking time advances by frame time while owned; the game's station measures the
        // world-time gap since its last update.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.deltaTime;
        bool heat = m_requireFire ? IsFireLit() : !m_useFuel || GetFuel() > 0f;
        if (!heat) return;
        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = SlotItem(i);
            if (item == "") continue;
            cooking = true;
            float time = SlotTime(i) + dt;
            ItemConversion raw = GetConversion(item);
            ItemConversion done = m_conversion.Find(c => c.m_to != null && c.m_to.gameObject.name == item);
            if (raw != null && time > raw.m_cookTime) SetSlot(i, raw.m_to.gameObject.name, time);
            else if (raw == null && done != null && m_overCookedItem != null && time > done.m_cookTime * 2f) SetSlot(i, m_overCookedItem.gameObject.name, time);
            else Zdo.Set("slot" + i, time);
        }
        if (m_useFuel && (cooking || m_useFueldWhileEmpty)) Zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - dt / m_secPerFuel));
    }
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    /// <summary>
    /// m_roofCheckPoint is not read: unlike the game's fermenter, this one ferments without a roof
    /// over it.
    /// </summary>
    public Transform m_roofCheckPoint;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_Tap", RPC_Tap);
    }

    private ItemConversion GetConversion(int hash) => m_conversion.Find(c => c.m_from != null && c.m_from.gameObject.name.GetStableHashCode() == hash);

    private void RPC_AddItem(long sender, int itemHash, bool fromInventory)
    {
        if (!m_nview.IsOwner() || m_nview.GetZDO().GetInt(ZDOVars.s_content, 0) != 0 || GetConversion(itemHash) == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_content, itemHash);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
    }

    /// <summary>When fermentation is over, the produced items fall out at the output point and the barrel empties.</summary>
    private void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        ItemConversion conversion = GetConversion(zdo.GetInt(ZDOVars.s_content, 0));
        if (conversion == null) return;
        double seconds = new TimeSpan(ZNet.instance.GetTime().Ticks - zdo.GetLong(ZDOVars.s_startTime, 0L)).TotalSeconds;
        if (seconds < m_fermentationDuration) return;
        zdo.Set(ZDOVars.s_content, 0);
        zdo.Set(ZDOVars.s_startTime, 0L);
        Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < conversion.m_producedItems; i++)
            if (conversion.m_to != null) Instantiate(conversion.m_to.gameObject, at, Quaternion.identity);
    }
}

/// <summary>
/// Holds only settings here: no fuel or ore is taken and nothing is smelted, unlike the game's
/// smelter.
/// </summary>
public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 20;
    public int m_maxOre = 10;
}

/// <summary>Honey level in the ZDO (s_level) grows with time; RPC_Extract drops it all.</summary>
public class Beehive : MonoBehaviour
{
    public string m_name = "Beehive";
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 1200f;
    private ZNetView m_nview;
    private float m_timer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetHoneyLevel() => HiveLevel.Get(m_nview);
    private void RPC_Extract(long caller) => HiveLevel.Extract(m_nview, m_honeyItem, m_spawnPoint, transform);
    /// <summary>
    /// Counts with a frame timer that lives only in this instance and is lost on reload, while the
    /// game's hive works from world time kept in its ZDO and needs a suitable biome and little
    /// cover.
    /// </summary>
    protected virtual void Update() => HiveLevel.Grow(m_nview, ref m_timer, m_secPerUnit, m_maxHoney);
}

/// <summary>Like the beehive: sap level in the ZDO grows with time; RPC_Extract drops it all.</summary>
public class SapCollector : MonoBehaviour
{
    public string m_name = "Sap collector";
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public int m_maxLevel = 10;
    public float m_secPerUnit = 60f;
    private ZNetView m_nview;
    private float m_timer;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register("RPC_Extract", RPC_Extract);
    }

    public int GetLevel() => HiveLevel.Get(m_nview);
    private void RPC_Extract(long caller) => HiveLevel.Extract(m_nview, m_spawnItem, m_spawnPoint, transform);
    /// <summary>
    /// The game's sap collector only fills when attached to a sap source; here the level grows
    /// anywhere.
    /// </summary>
    protected virtual void Update() => HiveLevel.Grow(m_nview, ref m_timer, m_secPerUnit, m_maxLevel);
}

internal static class HiveLevel
{
    internal static int Get(ZNetView view) => view != null && view.IsValid() ? view.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;

    internal static void Extract(ZNetView view, ItemDrop item, Transform spawn, Transform at)
    {
        int level = Get(view);
        if (!view.IsOwner() || level <= 0 || item == null) return;
        view.GetZDO().Set(ZDOVars.s_level, 0);
        for (int i = 0; i < level; i++)
            UnityEngine.Object.Instantiate(item.gameObject, spawn != null ? spawn.position : at.position + Vector3.up, Quaternion.identity);
    }

    internal static void Grow(ZNetView view, ref float timer, float secPerUnit, int max)
    {
        if (view == null || !view.IsValid() || !view.IsOwner() || secPerUnit <= 0f) return;
        timer += Time.deltaTime;
        if (timer < secPerUnit) return;
        timer = 0f;
        if (Get(view) < max) view.GetZDO().Set(ZDOVars.s_level, Get(view) + 1);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public int m_useAnimation;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();
    private readonly List<GameObject> m_attachedExtensions = new List<GameObject>();

    /// <summary>
    /// Always 1 here, as m_attachedExtensions is never filled; the game's station adds one level
    /// per nearby extension.
    /// </summary>
    public int GetLevel() => 1 + m_attachedExtensions.Count;
}
