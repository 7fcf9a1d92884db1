using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    /// Площадка башни: ровный круг, плавный переход к натуральной земле, высота локации
    /// и бугры под столбами стены.
    public static class TowerShape
    {
        public const float MaxDelta = 8f;
        public const float LocationPad = 8.75f;
        public const float LocationRim = 9f;
        public const float LocationLift = 4f;
        public const float LocationSmooth = 32f;

        /// <summary>
        /// Each entry is four floats and the loop steps by 4, so the length must stay a multiple of
        /// 4.
        /// </summary>
        private static readonly float[] Bumps = // x, z, radius, height above origin
        {
            8.98f, -22.11f, 3.76f, 1.27f,
            23.87f, 4.43f, 3.20f, 0.68f,
            8.61f, 18.04f, 3.76f, 1.52f,
            -13.92f, 15.19f, 3.20f, 0.65f,
            -11.54f, -13.25f, 3.76f, 1.14f,
            -15.83f, -8.28f, 3.20f, 0.43f,
        };

        /// высота на расстоянии distance: внутри radius — flat, за radius + skirt — natural,
        /// между ними — плавный переход.
        public static float Target(float distance, float radius, float skirt, float flat, float natural)
        {
            if (distance <= radius)
            {
                return flat;
            }
            // A skirt of zero or less gives a hard step at radius.
            if (skirt <= 0f || distance >= radius + skirt)
            {
                return natural;
            }
            float u = (distance - radius) / skirt;
            // Smoothstep has a flat slope at both ends. Radius 10, skirt 10, flat 10 and natural
            // 20 at distance 12.5 give u 0.156 and height 11.56.
            u = u * u * (3f - 2f * u);
            return flat + (natural - flat) * u;
        }

        /// высота под локацией: площадка, приподнятый край, затем линейный спуск к земле
        /// до LocationSmooth
        public static float LocationHeight(float distance, float origin, float ground)
        {
            if (distance <= LocationPad)
            {
                return origin;
            }
            if (distance <= LocationRim)
            {
                return origin + LocationLift;
            }
            if (distance >= LocationSmooth)
            {
                return ground;
            }
            // The weight counts from the centre, not the rim. At 9 m it is already 0.72, and it
            // reaches 0 at LocationSmooth.
            float u = 1f - distance / LocationSmooth;
            return ground + (origin + LocationLift - ground) * u;
        }

        /// пол бугра: внутри бугра высота не выше origin + его высота
        public static float BumpFloor(float dx, float dz, float origin, float ground)
        {
            float floor = ground;
            for (int i = 0; i < Bumps.Length; i += 4)
            {
                float ex = dx - Bumps[i];
                float ez = dz - Bumps[i + 1];
                if (ex * ex + ez * ez <= Bumps[i + 2] * Bumps[i + 2])
                {
                    // Min only lowers: overlapping bumps take the lowest cap, and outside every
                    // bump ground is returned.
                    floor = Math.Min(floor, origin + Bumps[i + 3]);
                }
            }
            return floor;
        }

        public static float ClampDelta(float delta) =>
            Math.Max(-MaxDelta, Math.Min(MaxDelta, delta));

        /// медиана выборки; пустая — 0
        public static float Median(IList<float> values)
        {
            if (values.Count == 0)
            {
                return 0f;
            }
            var sorted = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(values, v => v));
            int mid = sorted.Count / 2;
            // An even count averages the middle two, so 1, 2, 5, 9 gives 3.5.
            return sorted.Count % 2 == 1
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) / 2f;
        }
    }
}
