// Stand-in for the game's network scene: the prefab registry and the live views by ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    /// <summary>
    /// Each frame: builds the object of every ZDO near a peer (on a client, near its own reference position)
    /// that has none, and drops objects whose ZDO is gone.
    /// </summary>
    private void Update()
    {
        var near = new List<ZDO>();
        var places = new List<Vector3>();
        if (ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) places.Add(peer.GetRefPos());
            if (!ZNet.instance.IsServer()) places.Add(ZNet.instance.GetReferencePosition());
        }
        foreach (Vector3 place in places)
            ZDOMan.instance?.FindSectorObjects(ZoneSystem.GetZone(place), ZNet.instance.GetSyncedSimulationDistance(), near);
        foreach (ZDO zdo in near)
        {
            if (m_instances.ContainsKey(zdo) || !zdo.IsValid()) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null) continue;
            ZNetView.s_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
        foreach (var pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
            if (!pair.Key.IsValid() && pair.Value != null) Object.Destroy(pair.Value.gameObject);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // A hash that is not in the dictionary is searched for in m_prefabs and then cached, so
        // prefabs added after Awake are still found; the game's lookup uses only its dictionary
        // and gives null.
        prefab = m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
        if (prefab != null) m_namedPrefabs[hash] = prefab;
        return prefab;
    }

    public int GetPrefabHash(GameObject prefab) => prefab.name.GetStableHashCode();

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s zone = ZoneSystem.GetZone(point), center = ZoneSystem.GetZone(refPoint);
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return System.Math.Abs(zone.x - center.x) <= area && System.Math.Abs(zone.y - center.y) <= area;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        bool owned = zdo != null && zdo.IsOwner();
        if (owned) ZDOMan.instance?.DestroyZDO(zdo);
        Object.Destroy(go);
        // The view of a destroyed ZDO lets it go.
        if (owned) view.ResetZDO();
    }
}
