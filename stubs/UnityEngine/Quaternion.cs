// Stand-in for the game engine's Quaternion rotation type (degrees, y-up, left-handed like the engine).
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            double h = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
        }

        // Rotation about z, then x, then y, as the engine applies Euler angles.
        public static Quaternion Euler(float x, float y, float z)
            => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            if (forward.sqrMagnitude < 1e-10f) return identity;
            var f = forward.normalized;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI);
            float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180 / Math.PI);
            // The up argument is ignored and roll is always zero, unlike Unity, which uses up to
            // set the roll.
            return Euler(pitch, yaw, 0f);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Vector3 eulerAngles
        {
            get
            {
                var f = this * Vector3.forward;
                float yaw = (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI);
                float pitch = (float)(-Math.Asin(Mathf.Clamp(f.y, -1f, 1f)) * 180 / Math.PI);
                // Roll is dropped, so z is always 0, unlike Unity, which returns the rotation's z
                // angle too.
                return new Vector3((pitch + 360f) % 360f, (yaw + 360f) % 360f, 0f);
            }
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
    }
}
