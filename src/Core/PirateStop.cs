using System;

namespace Renegades.Core
{
    /// <summary>
    /// Where a pirate ship stops: it measures the distance to its keel and anchors when close enough.
    /// </summary>
    public static class PirateStop
    {
        /// <summary>Half the keel length.</summary>
        public const float HalfKeel = 10f;

        /// <summary>Start when the deck is this much closer than the rail, so it never rocks at the line.</summary>
        public const float ResumeMargin = 5f;

        /// <summary>
        /// The distance from a point to a keel of half-length <paramref name="half"/> centred on
        /// (cx, cz) along the heading (fx, fz). Without a heading or a keel it is the plain distance.
        /// </summary>
        public static float KeelDistance(float px, float pz, float cx, float cz,
            float fx, float fz, float half)
        {
            // Project the point onto the heading, clamp to the keel segment, and measure to that
            // nearest keel point. With half 10, heading (1,0) and offset (15,3), along clamps to
            // 10 and the distance is √(5²+3²) ≈ 5.83.
            float dx = px - cx, dz = pz - cz;
            float flen = (float)Math.Sqrt(fx * fx + fz * fz);
            // A near-zero heading cannot be normalised, so the distance falls back to the centre.
            if (flen < 0.0001f || half <= 0f) return (float)Math.Sqrt(dx * dx + dz * dz);
            fx /= flen; fz /= flen;
            float along = dx * fx + dz * fz;
            if (along > half) along = half;
            if (along < -half) along = -half;
            float ox = dx - fx * along, oz = dz - fz * along;
            return (float)Math.Sqrt(ox * ox + oz * oz);
        }

        /// <summary>The distance a moving hull reads before it may drop anchor again.</summary>
        public static float Resume(float stop, float resume)
        {
            // A resume below stop would let the hull stop and start at the same reading, so
            // stop+margin is used instead. Stop 30 with resume 20 gives 35, while resume 30 stays
            // 30.
            return resume < stop ? stop + ResumeMargin : resume;
        }

        /// <summary>
        /// Hysteresis: under way until the rail gets closer than <paramref name="stop"/>, then it
        /// anchors until the distance grows past <paramref name="resume"/>.
        /// A non-positive <paramref name="stop"/> disables the stop entirely.
        /// </summary>
        public static bool Decide(bool stopped, float nearest, float stop, float resume)
        {
            // This returns under way even for a hull that is stopped now.
            if (stop <= 0f) return false;
            // Both thresholds are strict: a reading exactly at stop does not anchor.
            return stopped ? nearest < Resume(stop, resume) : nearest < stop;
        }
    }
}
