// Stand-in for the game engine's Component, Behaviour and MonoBehaviour, and the frame loop the host calls.
using System;
using System.Collections;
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
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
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
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float wakeAt;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedTime;
        internal bool awoken, started;
        private readonly List<(string method, float at, float repeat)> invokes = new List<(string, float, float)>();
        private readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            var r = m.Invoke(this, null);
            if (r is IEnumerator e) StartCoroutine(e);
        }

        public void Invoke(string method, float time) => invokes.Add((method, Time.time + time, -1f));
        public void InvokeRepeating(string method, float time, float repeatRate) => invokes.Add((method, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string method) => invokes.RemoveAll(i => i.method == method);
        public bool IsInvoking(string method) => invokes.Any(i => i.method == method);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine();
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) => coroutines.Remove(c);
        public void StopAllCoroutines() => coroutines.Clear();

        private void Step(Coroutine c)
        {
            if (Time.time < c.wakeAt) return;
            while (c.stack.Count > 0)
            {
                var top = c.stack.Peek();
                if (!top.MoveNext()) { c.stack.Pop(); continue; }
                if (top.Current is IEnumerator inner) { c.stack.Push(inner); continue; }
                if (top.Current is WaitForSeconds w) c.wakeAt = Time.time + w.seconds;
                return;
            }
            coroutines.Remove(c);
        }

        private void Tick()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var (method, at, repeat) = invokes[i];
                if (Time.time < at) continue;
                if (repeat < 0f) invokes.RemoveAt(i--);
                else invokes[i] = (method, at + Math.Max(repeat, 1e-4f), repeat);
                Call(method);
                if (destroyed) return;
            }
            foreach (var c in coroutines.ToArray()) if (!destroyed) Step(c);
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        // One engine frame: Time advances by dt; Start (once), FixedUpdate (per fixed step), Update,
        // invokes and coroutines, then LateUpdate run on every live, enabled behaviour of an active GameObject.
        public static void RunFrame(float dt)
        {
            Time.Advance(dt);
            var all = GameObject.all.ToArray().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in all) if (Live(b) && !b.started) { b.started = true; b.Call("Start"); }
            for (; fixedTime + Time.fixedDeltaTime <= Time.time; fixedTime += Time.fixedDeltaTime)
                foreach (var b in all) if (Live(b)) b.Call("FixedUpdate");
            foreach (var b in all) if (Live(b)) b.Call("Update");
            foreach (var b in all) if (Live(b)) b.Tick();
            foreach (var b in all) if (Live(b)) b.Call("LateUpdate");
        }
    }
}
