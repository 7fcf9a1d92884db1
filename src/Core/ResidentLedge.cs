/*
 * Judges ground and water for a Resident from heights and hits the caller supplies. ProbeLength
 * sizes one downward probe, SafeGround judges the column that probe reads, and ShouldRescue times
 * how long a Resident has been wet. RescueSpot judges each candidate of a scan whose radii,
 * compass points and step fractions are the constants here. The remaining minimum and maximum
 * constants give the allowed span of the drop and the rescue time.
 */
using System;

namespace Renegades.Core
{
    /// <summary>
    /// What a Resident does about ground and water: whether the ground it
    /// steps onto is safe, when one in the water is rescued, and which spot
    /// a rescue may use.
    ///
    /// This is purely the decision, free of the game: the terrain and the
    /// water are read elsewhere and fed in.
    /// </summary>
    public static class ResidentLedge
    {
        /// <summary>
        /// What reads as a ground the Resident may step onto: hit, at most
        /// this far below the standing height.
        /// </summary>
        public const float DefaultMaxDrop = 2.5f;
        /// <summary>
        /// Smallest and largest values the constants give for maxDrop.
        /// </summary>
        public const float MinMaxDrop = 0.5f;
        public const float MaxMaxDrop = 10f;

        /// <summary>The default time in the water before a rescue.</summary>
        public const float DefaultRescueSeconds = 8f;

        /// <summary>The longest rescue time allowed.</summary>
        public const float MaxRescueSeconds = 120f;

        /// <summary>
        /// One probe reaches from this far above the Resident's feet through
        /// <c>MaxDrop</c> below them.
        /// </summary>
        public const float ProbeUp = 1.8f;

        /// <summary>
        /// The horizontal distance of a jump's landing sample.
        /// </summary>
        public const float JumpLanding = 1f;

        /// <summary>
        /// The inner radius of the rescue scan.
        /// </summary>
        public const float RescueRadiusNear = 1.5f;

        /// <summary>
        /// The outer radius of the rescue scan.
        /// </summary>
        public const float RescueRadiusFar = 2.5f;

        /// <summary>How many compass points the scan turns.</summary>
        public const int RescueAngles = 8;

        /// <summary>
        /// A rescue spot may differ only this far in height from the bed.
        /// </summary>
        public const float RescueMaxRise = 2f;

        /// <summary>
        /// The full length of one probe: from ProbeUp above the feet to
        /// maxDrop below them, with a small margin.
        /// </summary>
        public static float ProbeLength(float maxDrop)
        {
            // Example: the default drop of 2.5 gives 1.8 + 2.5 + 0.05 = 4.35. A negative drop
            // counts as 0.
            return ProbeUp + Math.Max(0f, maxDrop) + 0.05f;
        }

        /// <summary>
        /// Whether the ground along one probed column is safe: feet at or
        /// below the water level count as safe; with no hit, terrain must rise
        /// at least ProbeUp above the feet; with a hit, the drop must be
        /// within maxDrop and the ground above the water level.
        /// </summary>
        public static bool SafeGround(bool hit, float groundY, float feetY, float waterLevel,
                                      float maxDrop, float terrainY)
        {
            // A Resident whose feet are already at or below the water level has its ground treated
            // as safe.
            if (feetY <= waterLevel) return true;
            // With no hit, the column passes only when terrain stands at least ProbeUp (1.8) above
            // the feet.
            if (!hit) return terrainY >= feetY + ProbeUp;
            // Example with maxDrop 2.5 and feet at 10: ground at 7 drops 3 and fails, while ground
            // at 8 over water at 5 passes.
            if (feetY - groundY > maxDrop) return false;
            return groundY > waterLevel;
        }

        /// <summary>
        /// Whether a Resident that has been in the water this long is rescued.
        /// </summary>
        public static bool ShouldRescue(float wetFor, float rescueSeconds)
        {
            // A rescue time of 0 or less turns rescue off. Being wet for exactly the rescue time
            // counts.
            return rescueSeconds > 0 && wetFor >= rescueSeconds;
        }

        /// <summary>
        /// A scan result as a rescue spot: a hit, ground above the water level
        /// and close in height to the bed's own, and room to reach it.
        /// </summary>
        public static bool RescueSpot(bool hit, float groundY, float bedY,
                                      float waterLevel, bool room)
        {
            // Example: a bed at 12 allows ground from 10 to 14 inclusive, and the ground must also
            // be strictly above the water level.
            return hit && room && groundY > waterLevel && Math.Abs(groundY - bedY) <= RescueMaxRise;
        }

        /// <summary>
        /// The step fractions of the rescue scan.
        /// </summary>
        public static readonly float[] StepFractions =
            new[] { 0.5f, 1f };
    }
}
