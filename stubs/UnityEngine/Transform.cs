// Stand-in for the game engine's Transform: local position and rotation under a parent; world values follow.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Only a direct child's name matches here, unlike Unity, which also takes a
        /// slash-separated path to a deeper child.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Vector3 TransformPoint(Vector3 local) => position + rotation * local;
        public Vector3 InverseTransformPoint(Vector3 world) => Quaternion.Inverse(rotation) * (world - position);
    }
}
