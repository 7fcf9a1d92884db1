// Stand-in for the game engine's UnityEngine.Object (base of every engine object); no renderer or physics.
namespace UnityEngine
{
    public class Object
    {
        public string name;
    }
}
