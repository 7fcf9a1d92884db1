// Stand-in for the game engine's Component, Behaviour and MonoBehaviour, and the frame loop the host calls.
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
        public override string name
        {
            get => gameObject is null ? base.name : gameObject.name;
            set { if (gameObject is null) base.name = value; else gameObject.name = value; }
        }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && gameObject != null && gameObject.activeInHierarchy) m.Call(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedTime;
        internal bool awoken, started;

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            // A Start that returns IEnumerator only builds its enumerator here, and that
            // enumerator is never run; Unity runs such a Start as a coroutine.
            m?.Invoke(this, null);
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        // One engine frame: Time advances by dt; then Start (once), FixedUpdate (per fixed step), Update and
        // LateUpdate run on every live, enabled behaviour of an active GameObject.
        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            var all = GameObject.all.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in all) if (Live(b) && !b.started) { b.started = true; b.Call("Start"); }
            // Runs every fixed step that fits in the elapsed time, with no cap; Unity limits one
            // frame's catch-up by Time.maximumDeltaTime.
            for (; fixedTime + Time.fixedDeltaTime <= Time.time; fixedTime += Time.fixedDeltaTime)
                foreach (var b in all) if (Live(b)) b.Call("FixedUpdate");
            foreach (var b in all) if (Live(b)) b.Call("Update");
            foreach (var b in all) if (Live(b)) b.Call("LateUpdate");
        }
    }
}
