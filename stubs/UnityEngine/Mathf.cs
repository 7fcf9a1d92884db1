// Stand-in for the game engine's Mathf, Time, Random and Color helpers.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static int Abs(int a) => Math.Abs(a);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static int RoundToInt(float v) => (int)Math.Round(v, MidpointRounding.ToEven);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Sin(float a) => (float)Math.Sin(a);
        public static float Cos(float a) => (float)Math.Cos(a);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sqrt(float a) => (float)Math.Sqrt(a);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        /// <summary>
        /// Values less than 1e-5 apart count as equal here; Unity's floor is 8 * Mathf.Epsilon, so
        /// 0 and 0.000001 match only in this stub.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), 1e-5f);
    }

    // Game time: advanced by the host's frames.
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Equals game time here; in Unity it is real time since startup, separate from Time.time.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }
        public static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    // The engine's shared random stream; its state can be saved and restored.
    public static class Random
    {
        public struct State { public uint s; }
        private static State _state = new State { s = 2463534242u };
        public static State state { get => _state; set => _state = value; }
        public static float value
        {
            // Uses a 32-bit xorshift and yields values in [0, 1), since the largest is (2^24 - 1)
            // / 2^24; Unity's Random.value can also return 1.
            get { uint x = _state.s; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _state.s = x; return (x >> 8) / 16777216f; }
        }
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : min + (int)(value * (max - min));
        public static Vector2 insideUnitCircle
        {
            get { double a = value * 2 * Math.PI, r = Math.Sqrt(value); return new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a))); }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
    }
}
