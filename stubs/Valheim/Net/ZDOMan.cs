// Stand-in for the game's network object manager: the store of ZDOs, indexed by id and by zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    public Action<ZDO> m_onZDODestroyed;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[ZoneSystem.SectorCount];
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_zdoMan = this };
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        Sector(zdo.GetSector(), true)?.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
    }

    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_onZDODestroyed?.Invoke(zdo);
        m_objectsByID.Remove(uid);
        Sector(zdo.GetSector(), false)?.Remove(zdo);
        m_deadZDOs[uid] = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;
        zdo.m_zdoMan = null;
    }

    /// <summary>
    /// Does nothing in this stub; in the game it queues the ZDO to be sent to peers at once.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }

    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sink)
    {
        int area = distance.TotalSimulationDistance;
        for (int y = sector.y - area; y <= sector.y + area; y++)
            for (int x = sector.x - area; x <= sector.x + area; x++)
            {
                List<ZDO> list = Sector(new Vector2s(x, y), false);
                if (list != null) sink.AddRange(list);
            }
    }

    /// <summary>
    /// Gathers every match in one call, sets index to 0 and returns true; the game's version scans
    /// a batch of sectors per call, advances index and returns true only once all sectors are done.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = 0;
        return true;
    }

    internal void Moved(ZDO zdo, Vector2s from)
    {
        Vector2s to = zdo.GetSector();
        if (to.Equals(from)) return;
        Sector(from, false)?.Remove(zdo);
        Sector(to, true)?.Add(zdo);
    }

    private List<ZDO> Sector(Vector2s zone, bool create)
    {
        uint i = ZoneSystem.SectorToIndex(zone).Sector;
        if (i >= m_objectsBySector.Length) return null;
        if (m_objectsBySector[i] == null && create) m_objectsBySector[i] = new List<ZDO>();
        return m_objectsBySector[i];
    }
}
