// Stand-in for the game's network session: server flags, peers, admin list and network time.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    public static ZNet instance;

    public bool m_isServer = true;
    public bool m_isDedicated = true;
    public string m_worldName = "";
    public Vector3 m_referencePosition;
    public SimulationDistance m_simulationDistance = new SimulationDistance(2, 0, false);
    public readonly List<string> AdminList = new List<string>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
    public Vector3 GetReferencePosition() => m_referencePosition;
    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;
    public bool IsAdmin(string hostName) => AdminList.Contains(hostName);

    /// <summary>
    /// Unity's Time.time in this stub; the game returns its network time, which clients keep in
    /// sync with the server.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(GetTimeSeconds()).Ticks);

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        OnNewConnection(peer);
    }

    /// <summary>
    /// Empty in this stub; the game registers its connection handshake on the new peer here.
    /// </summary>
    private void OnNewConnection(ZNetPeer peer) { }

    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public ZRpc GetServerRPC() => GetServerPeer()?.m_rpc;

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        foreach (ZNetPeer p in m_peers)
        {
            list.Add(new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID });
        }
        return list;
    }
}
