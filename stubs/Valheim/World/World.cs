// Stand-in for the game's world types: a flat generated world, heightmaps, path finding on open ground, weather, cover, beds, terrain and dungeon hooks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_height = 32f;
    // West of m_coastX the ground slopes down into the sea (m_seaSlope per metre, no lower than m_seaFloor).
    public float m_coastX = float.MinValue, m_seaSlope = 0.5f, m_seaFloor = 0f;

    /// <summary>
    /// Gives the fixed m_biome for any point; the game works the biome out from the world's noise
    /// at x and z.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public float GetHeight(float x, float z) => x >= m_coastX ? m_height : Math.Max(m_seaFloor, m_height - (m_coastX - x) * m_seaSlope);

    public float GetBiomeHeight(Heightmap.Biome biome, float x, float z, out float mask, bool preGeneration = false, bool noSmooth = false)
    {
        mask = 0f;
        return GetHeight(x, z);
    }

    public static bool IsAshlands(float x, float z) => instance != null && instance.GetBiome(x, z) == Heightmap.Biome.AshLands;

    public static bool IsDeepnorth(float x, float z) => instance != null && instance.GetBiome(x, z) == Heightmap.Biome.DeepNorth;

    public static float GetAshlandsOceanGradient(float x, float z) => IsAshlands(x, z) ? 1f : -1f;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64, DeepNorth = 128 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public float m_size = 64f;
    public readonly List<Vector3> m_cultivated = new List<Vector3>();

    protected virtual void Awake() => s_heightmaps.Add(this);

    protected virtual void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in s_heightmaps)
        {
            var c = h.transform.position;
            if (Math.Abs(point.x - c.x) <= h.m_size / 2f && Math.Abs(point.z - c.z) <= h.m_size / 2f) return h;
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        var h = FindHeightmap(point);
        return h != null ? h.GetBiome(point) : WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.None;
    }

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
        => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z, oceanLevel, waterAlwaysOcean) : Biome.Meadows;

    public bool IsCultivated(Vector3 point) => m_cultivated.Exists(c => Utils.DistanceXZ(c, point) < 0.5f);
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, HumanoidAvoidWater }

    public static Pathfinding instance;

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always succeeds with a straight two-point path from from to to; the game searches its
    /// navigation mesh and can fail.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    /// <summary>
    /// Always true here; the game checks its navigation mesh for a path.
    /// </summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;

    /// <summary>
    /// Always returns center itself; the game searches for a reachable navmesh point within range.
    /// </summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_wet;

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsWet() => instance != null && instance.m_wet;
}

public static class Cover
{
    /// <summary>Open sky, unless a piece stands over the point (up to 2 m aside, 10 m up): then roofed and fully covered.</summary>
    public static void GetCoverForPoint(Vector3 point, out float coverPercentage, out bool underRoof, float radius = 0.5f)
    {
        // The game measures cover by casting rays toward the sky; this stub only looks for a piece
        // within 10 m that stands higher and within 2 m sideways.
        var pieces = new List<Piece>();
        Piece.GetAllPiecesInRadius(point, 10f, pieces);
        underRoof = pieces.Exists(p => p.transform.position.y > point.y && Utils.DistanceXZ(p.transform.position, point) <= 2f);
        coverPercentage = underRoof ? 1f : 0f;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelEnemyHPMultiplier = 1f;

    protected virtual void Awake() => instance = this;

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class TerrainComp : MonoBehaviour { }

public class TerrainModifier : MonoBehaviour
{
    public static bool s_triggerOnPlaced;
    public static void SetTriggerOnPlaced(bool value) => s_triggerOnPlaced = value;
}

public class DungeonGenerator : MonoBehaviour
{
    public static int m_forceSeed = int.MinValue;
}

public class Bed : MonoBehaviour { }
