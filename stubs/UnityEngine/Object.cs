// Stand-in for the game engine's UnityEngine.Object (base of every engine object); no renderer or physics.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Destroy(c);
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                GameObject.all.Remove(go);
            }
            else if (o is Component c)
            {
                (c as MonoBehaviour)?.Call("OnDestroy");
                c.gameObject.components.Remove(c);
            }
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Copies a prefab: a new GameObject with the same component types, fields copied.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var src = original as GameObject ?? (original as Component).gameObject;
            var copy = new GameObject(src.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.layer = src.layer;
            var map = new Dictionary<Component, Component>();
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var n = (Component)System.Activator.CreateInstance(c.GetType());
                foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (f.DeclaringType != typeof(Component) && f.DeclaringType != typeof(Object)) f.SetValue(n, f.GetValue(c));
                copy.Attach(n);
                map[c] = n;
            }
            foreach (var n in map.Values) (n as MonoBehaviour)?.Call("Awake");
            if (original is GameObject) return copy as T;
            return map[(Component)(Object)original] as T;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in GameObject.all) foreach (var c in go.components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
    }
}
