// Stand-in for the game's Ship (moves by sail speed and rudder each frame, carries who stands on it) and ShipControlls (the helm); no water physics.
using System.Collections.Generic;
using UnityEngine;

public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public float m_waterLevelOffset;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_dampingSideway = 0.05f;
    public float m_dampingForward = 0.01f;
    public float m_angularDamping = 0.01f;
    public float m_sailForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public float m_backwardForce = 50f;
    public float m_deckRadius = 4f;

    private ZNetView m_nview;
    private Rigidbody m_body;
    private Speed m_speed = Speed.Stop;
    private float m_rudderValue;
    private float m_velocity;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        Instances.Add(this);
    }

    protected virtual void OnDestroy() => Instances.Remove(this);

    /// <summary>
    /// Driven once per rendered frame with Time.deltaTime, whereas the game's ship runs from the
    /// fixed physics step.
    /// </summary>
    protected virtual void Update() => CustomFixedUpdate(Time.deltaTime);

    public Speed GetSpeedSetting() => m_speed;
    public float GetSpeed() => m_velocity;

    /// <summary>Speeds toward the sail setting, turns by the rudder and takes whoever stands on deck along.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && (!m_nview.IsValid() || !m_nview.IsOwner())) return;
        // Fixed target speeds replace the game's sail and paddle forces; the force, damping and
        // steering fields above are not read here.
        float target = m_speed == Speed.Full ? 8f : m_speed == Speed.Half ? 5f : m_speed == Speed.Slow ? 2f : m_speed == Speed.Back ? -1.5f : 0f;
        m_velocity = Mathf.Lerp(m_velocity, target, Mathf.Clamp01(fixedDeltaTime * 0.5f));
        Vector3 before = transform.position;
        if (Mathf.Abs(m_velocity) > 0.01f)
            transform.rotation = Quaternion.Euler(0f, m_rudderValue * 20f * fixedDeltaTime * (m_velocity < 0f ? -1f : 1f), 0f) * transform.rotation;
        transform.position += transform.forward * (m_velocity * fixedDeltaTime);
        Vector3 moved = transform.position - before;
        foreach (Character c in Character.GetAllCharacters())
        {
            Vector3 d = c.transform.position - before;
            // Aboard means within m_deckRadius horizontally and between 1 below and 4 above the
            // old position, instead of the game's deck trigger collider.
            bool aboard = new Vector3(d.x, 0f, d.z).magnitude < m_deckRadius && d.y > -1f && d.y < 4f;
            if (aboard) { c.SetStandingOnShip(this); c.transform.position += moved; }
            else if (c.GetStandingOnShip() == this) c.SetStandingOnShip(null);
        }
    }

    public bool IsPlayerInBoat(Player player) => player != null && player.GetStandingOnShip() == this;
    public bool IsPlayerInBoat(long playerID) => Player.GetAllPlayers().Exists(p => p.GetPlayerID() == playerID && IsPlayerInBoat(p));
    public bool HasPlayerOnboard() => Player.GetAllPlayers().Exists(IsPlayerInBoat);

    public void ApplyControlls(Vector3 dir)
    {
        if (dir.z > 0.5f && m_speed < Speed.Full) m_speed++;
        else if (dir.z < -0.5f && m_speed > Speed.Stop) m_speed--;
        m_rudderValue = Mathf.Clamp(dir.x, -1f, 1f);
    }
}

public class ShipControlls : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "Helm";
    public Ship m_ship;
    private ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_ship == null) m_ship = GetComponentInParent<Ship>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<long>("RequestControl", RPC_RequestControl);
            m_nview.Register("ReleaseControl", RPC_ReleaseControl);
        }
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player player) || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>Grants the helm when nobody else holds it and answers the asker with RequestRespons.</summary>
    private void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        long user = GetUser();
        bool granted = user == 0L || user == playerID;
        if (granted) m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
        m_nview.InvokeRPC(sender, "RequestRespons", granted);
    }

    private void RPC_ReleaseControl(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
    }

    public string GetHoverText() => m_hoverText;
    public string GetHoverName() => m_hoverText;
}
