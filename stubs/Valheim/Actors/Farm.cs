// Stand-in for the game's growing things: Pickable (picked state in its ZDO), Plant (grows into a grown prefab), Growup, EggGrow, Tameable.
using UnityEngine;

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable = true;
    public string m_overrideName = "";
    private ZNetView m_nview;
    private bool m_picked;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
    }

    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    /// <summary>Drops the item (plus bonus); a pickable that does not grow back is removed.</summary>
    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || !CanBePicked()) return;
        for (int i = 0; i < m_amount + bonus; i++)
            Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        if (m_respawnTimeMinutes > 0f)
        {
            m_picked = true;
            m_nview.GetZDO().Set(ZDOVars.s_picked, true);
            m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        }
        else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooHot, TooCold, NoAttachPiece }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 2000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public bool m_tolerateCold;
    public bool m_tolerateHeat;
    public Heightmap.Biome m_biome;
    public float m_attachDistance;
    private ZNetView m_nview;
    /// <summary>
    /// The status is never re-evaluated here, so it stays Healthy; the game checks sun, space,
    /// biome and ground while the plant grows.
    /// </summary>
    private Status m_status = Status.Healthy;
    private float m_age;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    public Status GetStatus() => m_status;

    /// <summary>Once grown, the sapling becomes one of its grown prefabs at the same spot.</summary>
    protected virtual void Update()
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        m_age += Time.deltaTime;
        if (m_status != Status.Healthy || m_age < m_growTime || m_grownPrefabs.Length == 0) return;
        Grow();
    }

    private void Grow()
    {
        GameObject prefab = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        Instantiate(prefab, transform.position, transform.rotation);
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>
/// Only holds settings here; the game replaces the young creature with its grown prefab after the
/// grow time.
/// </summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
}

/// <summary>
/// Only holds settings here; the game hatches the egg into its grown prefab after the grow time.
/// </summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
}

/// <summary>
/// There is no taming progress or feeding here, unlike the game; only hunger is read from the ZDO.
/// </summary>
public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public bool m_commandable;
    private ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Hungry once the last feeding (network time in its ZDO) is longer ago than the fed duration.</summary>
    public bool IsHungry()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return false;
        long fed = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L);
        return new System.TimeSpan(ZNet.instance.GetTime().Ticks - fed).TotalSeconds > m_fedDuration;
    }
}
