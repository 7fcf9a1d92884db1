/*
 * Tests whether a target counts as in reach, using horizontal distance and the height difference.
 */
namespace Renegades.Core
{
    public static class ResidentReach
    {
        public const float ReachUp = 1.8f;
        public const float ReachDown = 1.8f;
        public const float HighReachUp = 3f;
        public const float EyeHeight = 1.5f;
        public const float LineBelowTarget = 0.25f;
        public const float ClimbSeconds = 20f;
        public const float RepathSeconds = 1f;
        public const float CornerReach = 0.6f;

        /// <summary>
        /// Reach covers up to 2.5 m horizontally and 1.8 m below. Up to 1.8 m above always counts;
        /// from 1.8 m to 3 m above counts only when the space above is clear.
        /// </summary>
        public static bool Reached(float dxz, float dy, bool clearAbove)
        {
            if (dxz > ResidentRules.ReachMeters || dy < -ReachDown) return false;
            if (dy <= ReachUp) return true;
            return clearAbove && dy <= HighReachUp;
        }

        public static bool NeedsLine(float dxz, float dy)
        {
            // This is exactly the high band in which Reached depends on clearAbove.
            return dxz <= ResidentRules.ReachMeters && dy > ReachUp && dy <= HighReachUp;
        }

        /// <summary>
        /// How long an unreachable target stays skipped. A trip that sleeps at the target
        /// (cauldron, chest, cook's station) is remembered as long as any other.
        /// </summary>
        public static float MemorySeconds(float seconds, bool sleeper)
        {
            return seconds;
        }

        public static bool Climb(float dxz, float dy, bool clearAbove, float stopDistance)
        {
            return dxz < stopDistance && !Reached(dxz, dy, clearAbove);
        }

        /// <summary>
        /// A path end is judged without the high band, so a target 2 m above the path end does not
        /// count as reached.
        /// </summary>
        public static bool PathEndReaches(float endToTargetXZ, float targetMinusEndY)
        {
            return Reached(endToTargetXZ, targetMinusEndY, false);
        }
    }
}
