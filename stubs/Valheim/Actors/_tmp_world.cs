// Stand-in for world types (THROWAWAY, the lead deletes this file at merge: wt-world owns MessageHud, Heightmap, Pathfinding).
using System;
using UnityEngine;

public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center } }

public class Heightmap : MonoBehaviour { [Flags] public enum Biome { None = 0, Meadows = 1 } }

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1 }
    public static Pathfinding instance;
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) => true;
}
