// Stand-in for the game's ItemDrop (an item lying in the world) with ItemData and SharedData; stack and quality kept in its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Ammo, Trinket, TwoHandedWeaponLeft }
        public enum AiTarget { Enemy, FriendHurt, Friends }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public DamageTypes m_damages;
            public DamageTypes m_damagesPerLevel;
            public string m_ammoType = "";
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_attackStatusEffect;
            public PieceTable m_buildPieces;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;
            public bool m_aiPrioritized;

            public SharedData Clone() => (SharedData)MemberwiseClone();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.Bow || t == ItemType.Torch;
        }

        public bool IsEquipable() => m_shared.m_itemType != ItemType.None && m_shared.m_itemType != ItemType.Material
            && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc
            && m_shared.m_itemType != ItemType.Ammo;

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored in this stub, so damage grows only with quality; the
        /// game also raises it with the item's world level.
        /// </summary>
        public DamageTypes GetDamage(int quality, float worldLevel)
        {
            DamageTypes d = m_shared.m_damages;
            if (quality > 1) d.Add(m_shared.m_damagesPerLevel, quality - 1);
            return d;
        }

        public float GetWeight() => m_shared.m_weight * m_stack;
        public override string ToString() => m_shared.m_name + " x" + m_stack;
    }

    protected virtual void Awake()
    {
        // A copied prefab shares the prefab's item; each drop in the world gets its own.
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name.Replace("(Clone)", "").Trim());
        if (m_nview == null || !m_nview.IsValid()) return;
        // A new drop records when it appeared, in network time.
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L && ZNet.instance != null)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        Load();
    }

    public void Load()
    {
        if (m_nview != null && m_nview.IsValid()) LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public void Save()
    {
        if (m_nview != null && m_nview.IsValid()) SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, itemData.m_variant);
        zdo.Set(ZDOVars.s_durability, itemData.m_durability);
        zdo.Set(ZDOVars.s_crafterID, itemData.m_crafterID);
        zdo.Set(ZDOVars.s_crafterName, itemData.m_crafterName);
        zdo.Set(ZDOVars.s_worldLevel, itemData.m_worldLevel);
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        if (zdo == null) return;
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, itemData.m_variant);
        itemData.m_durability = zdo.GetFloat(ZDOVars.s_durability, itemData.m_durability);
        itemData.m_crafterID = zdo.GetLong(ZDOVars.s_crafterID, itemData.m_crafterID);
        itemData.m_crafterName = zdo.GetString(ZDOVars.s_crafterName, itemData.m_crafterName);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
    }

    public static void OnCreateNew(ItemDrop item, bool setOwner = true) => item?.Save();

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    /// <summary>
    /// autoPickupDelay is ignored here, so a fresh drop can be picked up at once, while the game
    /// waits a short time after the spawn time before auto-pickup.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || m_nview.IsValid();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || !CanPickup()) return false;
        if (!character.GetInventory().AddItem(m_itemData.Clone())) return false;
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
    /// <summary>
    /// Hover text is only the item name in this stub; the game adds the stack size and the pick-up
    /// key hint.
    /// </summary>
    public string GetHoverText() => GetHoverName();
    public string GetHoverName() => m_itemData.m_shared.m_name;
}
