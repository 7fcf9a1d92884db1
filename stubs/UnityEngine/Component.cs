// Stand-in for the game engine's Component, Behaviour and MonoBehaviour; the host's frames call Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            m?.Invoke(this, null);
        }

        /// <summary>One engine frame: Time advances by dt, then Update runs on every live, enabled behaviour.</summary>
        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            foreach (var go in GameObject.all.ToArray())
                foreach (var b in go.components.OfType<MonoBehaviour>().ToArray())
                    if (!b.destroyed && b.enabled && go.activeSelf) b.Call("Update");
        }
    }
}
