// Stand-in for the game engine's Transform: world position and rotation, parent and children.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }

        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 local) => position + rotation * local;
        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);
    }
}
