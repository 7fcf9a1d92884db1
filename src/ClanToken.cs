/*
 * Registers a stackable, teleportable material item cloned from a vanilla necklace once vanilla
 * prefabs are available, giving it its own name, description, weight and stack size. Register only
 * hooks the event, and the handler unhooks itself before building, so the item is created at most
 * once.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Renegades;

/// <summary>Жетон клана — предмет, за который платят клановым поставщикам. Основа — SilverNecklace.</summary>
internal static class ClanToken
{
    internal const string Prefab = "ElralixClanToken";
    private const string BasePrefab = "SilverNecklace";

    internal static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
    }

    private static void OnVanillaPrefabs()
    {
        // Unsubscribing first keeps a later firing of the event from building a duplicate item.
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        var item = new CustomItem(Prefab, BasePrefab);
        // A null ItemDrop means the clone could not be built, so nothing is registered.
        if (item.ItemDrop == null)
        {
            Plugin.Log.LogError("Отступники: не удалось создать ElralixClanToken из SilverNecklace.");
            return;
        }
        ItemDrop.ItemData.SharedData s = item.ItemDrop.m_itemData.m_shared;
        s.m_name = "Жетон клана";
        s.m_description = "Знак вольного клана отступников, снятый с вожака. Пригодится тем, кто ведёт счёт их головам.";
        s.m_maxStackSize = 50;
        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
        s.m_weight = 0.1f;
        s.m_value = 0;
        s.m_teleportable = true;
        if (ItemManager.Instance.AddItem(item)) { Plugin.Log.LogInfo("Отступники: предмет ElralixClanToken (основа SilverNecklace) зарегистрирован."); }
        else { Plugin.Log.LogError("Отступники: Jotunn не принял предмет ElralixClanToken."); }
    }
}
