// Stand-in for the game's Humanoid: a Character with an inventory, equipment slots and starting gear; attacks hit by distance and facing (no physics).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    protected Attack m_currentAttack;
    protected VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>Gives the starting gear once per ZDO, then shows what is equipped.</summary>
    protected virtual void Start()
    {
        var zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || (m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false)))
        {
            GiveDefaultItems();
            zdo?.Set(ZDOVars.s_addedDefaultItems, true);
        }
        SetupEquipment();
    }

    public void GiveDefaultItems()
    {
        foreach (var prefab in m_defaultItems) GiveDefaultItem(prefab);
        if (m_randomWeapon.Length > 0) GiveDefaultItem(m_randomWeapon[UnityEngine.Random.Range(0, m_randomWeapon.Length)]);
        if (m_randomArmor.Length > 0) GiveDefaultItem(m_randomArmor[UnityEngine.Random.Range(0, m_randomArmor.Length)]);
        if (m_randomShield.Length > 0) GiveDefaultItem(m_randomShield[UnityEngine.Random.Range(0, m_randomShield.Length)]);
        if (m_randomSets.Length > 0)
            foreach (var prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveDefaultItem(prefab);
        foreach (var r in m_randomItems)
            if (r != null && UnityEngine.Random.value <= r.m_chance) GiveDefaultItem(r.m_prefab);
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        var item = PickupPrefab(prefab, 0, false);
        if (item != null && !item.IsWeapon()) EquipItem(item, false);
    }

    public ItemDrop.ItemData PickupPrefab(GameObject prefab, int stackSize = 0, bool autoequip = true)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (stackSize > 0) item.m_stack = stackSize;
        if (!m_inventory.AddItem(item)) return null;
        if (autoequip && item.IsEquipable()) EquipItem(item);
        return item;
    }

    /// <summary>Refreshes what the body shows from the equipped slots.</summary>
    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>
    /// The shoulder and utility slots are not passed on to the visuals here, while the game shows
    /// them too.
    /// </summary>
    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem?.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetChestItem(m_chestItem?.m_dropPrefab != null ? m_chestItem.m_dropPrefab.name : "");
        visEq.SetLegItem(m_legItem?.m_dropPrefab != null ? m_legItem.m_dropPrefab.name : "");
        visEq.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name : "");
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: return false;
        }
        // triggerEquipEffects is ignored here; the game plays the item's equip effects when it is
        // true.
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item);

    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>Equips the inventory weapon with the most damage.</summary>
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // The target and friend arguments are ignored here, while the game weighs them when it
        // chooses a weapon.
        ItemDrop.ItemData best = null;
        foreach (var item in m_inventory.GetAllItems())
            if (item.IsWeapon() && (best == null || item.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage())) best = item;
        if (best != null && !IsItemEquiped(best)) EquipItem(best);
    }

    /// <summary>Starts the current weapon's attack (no stamina cost); the attack lands in Update.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        if (weapon == null || IsDead() || InAttack()) return false;
        var attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null || !attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    protected override void Update()
    {
        base.Update();
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }

    protected override void OnDeath()
    {
        UnequipAllItems();
        base.OnDeath();
    }
}
