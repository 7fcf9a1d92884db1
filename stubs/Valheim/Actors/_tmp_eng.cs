// Stand-in for engine physics types (THROWAWAY, the lead deletes this file at merge: wt-eng owns Collider, Rigidbody).
namespace UnityEngine
{
    public class Collider : Component { }
    public class Rigidbody : Component { }
}
