// Stand-in for the game's building pieces and world objects: Piece, WearNTear (health in its ZDO), Door, PrivateArea (ward), Destructible and marker components.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : StaticTarget
{
    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public Heightmap.Biome m_onlyInBiome;
    public bool m_cultivatedGroundOnly;
    public bool m_harvest;
    public bool m_canBeRemoved = true;
    public int m_comfort;
    public ComfortGroup m_comfortGroup;
    public GameObject m_comfortObject;

    private ZNetView m_nview;
    private long m_creator;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    protected virtual void OnDestroy() => s_allPieces.Remove(this);

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (var piece in s_allPieces)
            if (piece != null && Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    [MethodImpl(MethodImplOptions.NoInlining)] public bool CanBeRemoved() => m_canBeRemoved;

    /// <summary>Gives back the recoverable build cost at the piece.</summary>
    public void DropResources(HitData hitData = null)
    {
        var drops = new List<KeyValuePair<GameObject, int>>();
        foreach (var r in m_resources)
            if (r != null && r.m_resItem != null && r.m_recover && r.m_amount > 0)
                drops.Add(new KeyValuePair<GameObject, int>(r.m_resItem.gameObject, r.m_amount));
        CharacterDrop.DropItems(drops, transform.position + Vector3.up, 0.5f);
    }

    /// <summary>
    /// Empty in this stub; the game tints the piece's renderers to show an invalid placement.
    /// </summary>
    public void SetInvalidPlacementHeightlight(bool enabled) { }
}

public class StaticTarget : MonoBehaviour
{
    public bool m_primaryTarget;
    public bool m_randomTarget = true;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public static bool m_randomInitialDamage;
    public Action m_onDestroyed;
    public Action m_onDamaged;

    private ZNetView m_nview;
    private Piece m_piece;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
    }

    /// <summary>A newly placed piece starts at full health, or somewhat worn while random initial damage is on.</summary>
    public void OnPlaced()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_randomInitialDamage ? m_health * UnityEngine.Random.Range(0.1f, 0.6f) : m_health);
    }

    public float GetHealth()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    public void Damage(HitData hit)
    {
        // The handler is called directly with sender 0 instead of through an RPC to the owner as
        // in the game, so on a client that does not own the piece the hit is dropped by the owner
        // check.
        if (m_nview == null || m_nview.IsValid()) RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || (m_nview != null && !m_nview.IsOwner())) return;
        float health = GetHealth() - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        if (m_nview != null) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        m_onDamaged?.Invoke();
        if (health <= 0f) Destroy(hit);
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    public void Remove(bool blockDrop = false)
    {
        if (!blockDrop && m_piece != null) m_piece.DropResources();
        Destroy(null, false);
    }

    private void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        m_onDestroyed?.Invoke();
        if (!blockDrop && hitData != null && m_piece != null) m_piece.DropResources(hitData);
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public void Damage(HitData hit)
    {
        if (hit == null) return;
        float health = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health) - hit.GetTotalDamage();
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_health = health;
        if (health > 0f) return;
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class TreeBase : MonoBehaviour { public float m_health = 100f; }
public class TreeLog : MonoBehaviour { public float m_health = 60f; }
public class MineRock : MonoBehaviour { public float m_health = 100f; }
public class MineRock5 : MonoBehaviour { public float m_health = 100f; }
public class ItemStand : MonoBehaviour { public string m_name = ""; }
public class Vagon : MonoBehaviour { public string m_name = ""; }
public class TeleportWorld : MonoBehaviour { public float m_activationRange = 5f; }
public class TombStone : MonoBehaviour { public string m_text = ""; }
public class PickableItem : MonoBehaviour { public ItemDrop m_itemPrefab; }
public class Floating : MonoBehaviour { public float m_waterLevelOffset; }
public interface IPlaced { void OnPlaced(); }
public class Talker : MonoBehaviour { public float m_visperDistance = 4f, m_normalDistance = 15f, m_shoutDistance = 70f; }

public class Door : MonoBehaviour, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    /// <summary>State in the ZDO: 0 closed, 1 opened forward, -1 opened backward.</summary>
    public int GetState() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        int state = GetState();
        if (state != 0 && m_canNotBeClosed) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? (forward ? 1 : -1) : 0);
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        // m_checkGuardStone is never read in this stub, so a ward does not block the door, unlike
        // the game, where Interact checks PrivateArea.CheckAccess first.
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (m_keyItem != null && (character == null || !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name))) return false;
        Vector3 to = character != null ? transform.position - character.transform.position : transform.forward;
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(to, transform.forward) >= 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "Guard stone";
    public float m_radius = 10f;
    private ZNetView m_nview;
    private Piece m_piece;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    protected virtual void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetBool(ZDOVars.s_enabled, true);

    /// <summary>The permitted list lives in the ZDO as permitted count, then "pu_id{n}" longs.</summary>
    private bool IsPermitted(long playerID)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i, 0L) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        if (m_nview == null || !m_nview.IsValid() || IsPermitted(playerID)) return;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted, 0);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("pu_name" + count, playerName ?? "");
        zdo.Set(ZDOVars.s_permitted, count + 1);
    }

    public bool HaveLocalAccess()
    {
        if (Player.m_localPlayer == null) return true;
        long id = Player.m_localPlayer.GetPlayerID();
        return (m_piece != null && m_piece.GetCreator() == id) || IsPermitted(id);
    }

    /// <summary>
    /// flash and wardCheck are ignored here; the game makes a denying ward flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
            if (area != null && area.IsEnabled() && Vector3.Distance(area.transform.position, point) < area.m_radius + radius && !area.HaveLocalAccess())
                return false;
        return true;
    }
}

public class ShieldGenerator : MonoBehaviour
{
    private static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();
    public float m_radius = 30f;

    protected virtual void Awake() => s_generators.Add(this);
    protected virtual void OnDestroy() => s_generators.Remove(this);

    public static bool IsInsideShield(Vector3 point)
    {
        foreach (var g in s_generators)
            if (g != null && Vector3.Distance(g.transform.position, point) < g.m_radius) return true;
        return false;
    }
}
