/*
 * Decides a Resident's scripted dodge in two pure steps. Should decides whether a dodge starts on
 * this check. Pick then chooses a unit direction away from the foe by trying the rotations in
 * Angles, in order, against a test the caller supplies. The caller owns the cooldown time passed
 * in as readyAt and whatever the test checks, and the constants give the distance and timings for
 * the engine side.
 */
using System;

namespace Renegades.Core
{
    /// <summary>
    /// A chosen dodge direction: the unit vector and which rung won.
    /// </summary>
    public sealed class DodgeDir
    {
        public float X;
        public float Z;
        /// <summary>
        /// Angle of the rung that passed, with 0 meaning straight away from the foe.
        /// </summary>
        public int Degrees;
    }

    /// <summary>
    /// The scripted dodge of Resident House Guard: whether a dodge should
    /// start right now, and which way away from the foe it should go. This is
    /// pure; the engine half lives elsewhere.
    /// </summary>
    public static class ResidentDodge
    {
        /// <summary>How far the dodge takes the resident.</summary>
        public const float Distance = 4.5f;

        /// <summary>
        /// How long behaviour stays held behind a roll, as a floor.
        /// </summary>
        public const float RollSeconds = 0.7f;

        /// <summary>
        /// How long the resident stays invincible behind the roll.
        /// </summary>
        public const float InvincibleSeconds = 0.5f;

        /// <summary>
        /// Ladder of angles off the away direction, degrees: straight away
        /// first, then ±30, ±60, and finally ±90.
        /// </summary>
        public static readonly int[] Angles = { 0, 30, -30, 60, -60, 90, -90 };

        /// <summary>
        /// Whether the chance should be taken this check: enabled, an archer
        /// that has a bow in hand, not busy, an enemy within range, and past
        /// the per-resident cooldown.
        /// </summary>
        public static bool Should(bool enabled, bool archer, bool bowInHand, bool busy,
                                  float enemyDistance, float range,
                                  float now, float readyAt)
        {
            // A negative enemy distance never qualifies. The range and cooldown bounds are both
            // inclusive.
            return enabled && archer && bowInHand && !busy &&
                   enemyDistance >= 0 && enemyDistance <= range && now >= readyAt;
        }

        /// <summary>
        /// The direction away from the foe — the horizontal push of (self −
        /// foe); when the foe is on top of the resident, backwards from the
        /// facing, then -Z. Each ladder angle rotates it by its own amount,
        /// and the first unit vector <c>ok</c> accepts wins. Null when no rung
        /// passes.
        /// </summary>
        public static DodgeDir Pick(float selfX, float selfZ, float foeX, float foeZ,
                                    float forwardX, float forwardZ,
                                    Func<float, float, bool> ok)
        {
            float ax = selfX - foeX;
            float az = selfZ - foeZ;
            float len = (float)Math.Sqrt(ax * ax + az * az);
            // When the foe is almost exactly on the Resident, the away direction is undefined. It
            // falls back to behind the facing, and to -Z when the facing is zero as well.
            if (len < 0.001f)
            {
                ax = -forwardX;
                az = -forwardZ;
                len = (float)Math.Sqrt(ax * ax + az * az);
                if (len < 0.001f) { ax = 0; az = -1; len = 1; }
            }
            // Normalising here makes every rotated rung a unit vector.
            ax /= len;
            az /= len;
            foreach (var deg in Angles)
            {
                var rad = deg * Math.PI / 180.0;
                var c = (float)Math.Cos(rad);
                var s = (float)Math.Sin(rad);
                // A standard 2D rotation by deg. For example, away (1,0) becomes (0,1) at 90 and
                // (0,-1) at -90.
                var dx = ax * c - az * s;
                var dz = ax * s + az * c;
                // A null test accepts the first rung, which is straight away.
                if (ok == null || ok(dx, dz)) return new DodgeDir { X = dx, Z = dz, Degrees = deg };
            }
            return null;
        }
    }
}
