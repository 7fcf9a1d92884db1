// Stand-in for the game's Container (a chest whose inventory is saved in its ZDO) and CharacterDrop (loot dropped on death).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public object m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private bool m_loading;

    protected virtual void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        var wnt = GetComponent<WearNTear>();
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
        if (m_nview != null && m_nview.IsValid())
            Load();
    }

    public Inventory GetInventory() => m_inventory;

    public void Load()
    {
        byte[] data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items) : null;
        if (data == null) return;
        m_loading = true;
        m_inventory.Load(new ZPackage(data));
        m_loading = false;
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckAccess(long playerID)
    {
        if (m_privacy == PrivacySetting.Private) return m_piece == null || m_piece.GetCreator() == playerID;
        return true;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        var player = character as Player;
        if (player != null && !CheckAccess(player.GetPlayerID())) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position)) return false;
        // Unlike the game, where a successful interaction opens the container's inventory window,
        // this only reports whether access is allowed.
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Moves every item that fits into the character's inventory.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (character == null || IsInUse()) return false;
        bool any = false;
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (character.GetInventory().AddItem(item.Clone())) { m_inventory.RemoveItem(item); any = true; }
        return any;
    }

    /// <summary>
    /// Empty here, whereas the game moves items from the player's inventory onto matching stacks in
    /// the chest.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void StackAll() { }

    /// <summary>The chest breaks: its items fall to the ground.</summary>
    private void OnDestroyed()
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        foreach (var item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => m_name + (IsInUse() ? " (in use)" : "");
    public string GetHoverName() => m_name;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;
    private Character m_character;
    private bool m_dropsEnabled = true;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;

    /// <summary>Each drop rolls its chance; the amount is between min and the (exclusive) max, times the level when asked.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (var drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || Random.value > drop.m_chance) continue;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled) return;
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var kv in drops)
        {
            int max = 1;
            var itemDrop = kv.Key.GetComponent<ItemDrop>();
            if (itemDrop != null) max = Mathf.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            for (int left = kv.Value; left > 0; left -= max)
            {
                Vector2 r = Random.insideUnitCircle * dropArea;
                var go = Object.Instantiate(kv.Key, centerPos + new Vector3(r.x, 0f, r.y), Quaternion.identity);
                var drop = go.GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(Mathf.Min(left, max));
            }
        }
    }
}
