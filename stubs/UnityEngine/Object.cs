// Stand-in for the game engine's UnityEngine.Object (base of every engine object); no renderer or physics.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        public virtual string name { get; set; }
        internal bool destroyed;

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name ?? GetType().Name;

        // Removes at once (children and components first, OnDisable and OnDestroy called); a destroyed
        // object compares equal to null from then on.
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                if (!GameObject.all.Remove(go)) return;
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) Destroy(c);
                go.transform.parent = null;
                go.transform.destroyed = go.destroyed = true;
            }
            else if (o is Component c && !(c is Transform))
            {
                if (!c.gameObject.components.Remove(c)) return;
                if (c is MonoBehaviour m && m.awoken)
                {
                    if (m.enabled && c.gameObject.activeInHierarchy) m.Call("OnDisable");
                    m.Call("OnDestroy");
                }
                c.destroyed = true;
            }
            else if (!(o is Component)) o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, unlike Unity, which keeps the root object
        /// alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        // Copies a GameObject with its children: same component types, fields copied (shallow); references
        // to the original's own objects and components point at their copies.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            // Only a GameObject or a Component can be copied here: any other Object makes the cast
            // give null and fails on .gameObject, whereas Unity's Instantiate clones other objects
            // too.
            var src = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Copy(src, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    foreach (var f in Fields(c.GetType()))
                    {
                        // Every instance field, private and non-serialized ones included, is
                        // copied by plain assignment, so lists and arrays end up shared; Unity
                        // copies only serialized fields and gives the clone its own lists and
                        // arrays.
                        var v = f.GetValue(c);
                        f.SetValue(pair.Value, v is Object ov && map.TryGetValue(ov, out var nv) ? nv : v);
                    }
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var m in copy.GetComponentsInChildren<MonoBehaviour>(true)) m.gameObject.Wake(m);
            return (T)map[original];
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var t = (original as GameObject)?.transform ?? ((Component)(Object)original).transform;
            if (worldPositionStays || parent == null) return Instantiate(original, t.position, t.rotation, parent);
            return Instantiate(original, parent.TransformPoint(t.localPosition), parent.rotation * t.localRotation, parent);
        }

        private static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(map.Count == 0 ? src.name + "(Clone)" : src.name) { layer = src.layer };
            copy.SetActive(src.activeSelf);
            map[src] = copy;
            map[src.transform] = copy.transform;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var n = (Component)System.Activator.CreateInstance(c.GetType());
                copy.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children)
            {
                var cc = Copy(child.gameObject, map);
                cc.transform.SetParent(copy.transform, false);
                cc.transform.localPosition = child.transform.localPosition;
                cc.transform.localRotation = child.transform.localRotation;
            }
            return copy;
        }

        private static IEnumerable<FieldInfo> Fields(System.Type t)
        {
            for (; t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t != typeof(MonoBehaviour)) yield return f;
        }
    }
}
