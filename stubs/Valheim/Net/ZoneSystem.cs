// Stand-in for the game's zone system: the zone grid, global keys and placed locations.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    public const int SectorRange = 160;
    public const int SectorWidth = SectorRange * 2 + 1;
    public const int SectorCount = SectorWidth * SectorWidth;

    public enum SpawnMode { Full, Client, Ghost }

    public struct SectorIndex { public uint Sector; }

    public struct AssetRef
    {
        public string Name;
        public bool IsValid => !string.IsNullOrEmpty(Name);
        public GameObject Asset;
    }

    public class ZoneLocation
    {
        public string m_prefabName;
        public AssetRef m_prefab;
        public float m_exteriorRadius;
        public float m_interiorRadius;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    public readonly List<string> m_globalKeys = new List<string>();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public readonly List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    private void Awake()
    {
        instance = this;
        Physics.TerrainHeight = GetGroundHeight;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int x = zone.x + SectorRange, y = zone.y + SectorRange;
        bool inside = x >= 0 && y >= 0 && x < SectorWidth && y < SectorWidth;
        return new SectorIndex { Sector = inside ? (uint)(y * SectorWidth + x) : uint.MaxValue };
    }

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    /// <summary>
    /// Returns the fixed m_groundHeight for every point; the game samples the terrain under p.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    // Creates each networked part of the location's prefab at its place around pos; in ghost mode the objects go to the list.
    public void SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool unused)
    {
        foreach (ZNetView view in location.m_prefab.Asset.GetComponentsInChildren<ZNetView>(true))
        {
            GameObject go = Instantiate(view.gameObject, pos + rot * view.transform.localPosition, rot * view.transform.localRotation);
            if (mode == SpawnMode.Ghost) spawnedGhostObjects.Add(go);
        }
    }

    private bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    /// <summary>
    /// Only marks the zone as generated; the game builds the zone's heightmap and spawns its
    /// contents here.
    /// </summary>
    private bool SpawnZone(Vector2s zone, SpawnMode mode, out GameObject root)
    {
        root = null;
        m_generatedZones.Add(zone);
        return true;
    }
}
