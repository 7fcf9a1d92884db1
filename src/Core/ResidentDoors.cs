/*
 * Pure rules for how residents use doors: whether a door may be opened, when the resident that
 * opened it should close it, whether to wait for a nearby player, and whether a detour through a
 * door is worth taking. Callers pass in all door state and geometry as numbers and flags, so the
 * class holds no state.
 */
using System;
using System.Linq;

namespace Renegades.Core
{
    public static class ResidentDoors
    {
        public const float Reach = 1.5f;
        public const float PauseSeconds = 3f;
        public const float CloseDistance = 2f;
        public const float LeaveDistance = 6f;

        public const float PlayerNear = 2.5f;
        public const float PlayerNearHeight = 2f;
        public const float PlayerWaitSeconds = 10f;

        public const float SearchRadius = 16f;
        public const float MaxDetour = 16f;
        public const float ApproachDistance = 1.2f;
        public const float ApproachReach = 1f;
        public const float PassDistance = 1f;
        public const float ViaSeconds = 20f;
        public const float ViaSearchSeconds = 2f;
        public static bool OpenForward(float doorForwardDotUserDir) { return doorForwardDotUserDir < 0f; }

        public static bool CanOpen(bool enabled, int state, bool hasKey, bool canNotBeClosed,
            bool inWard, float now, float lastUse)
        {
            // Only state 0 is opened from. The resident also waits at least 3 s since the last
            // use.
            return enabled && state == 0 && !hasKey && !canNotBeClosed && inWard && now - lastUse >= PauseSeconds;
        }

        public static bool ShouldClose(bool openedByMe, int state, float sideAtOpen, float sideNow, float dist)
        {
            if (!openedByMe || state == 0) return false;
            // `&&` binds tighter than `||`. So the door closes once the resident has crossed to
            // the other side and is at least 2 m away, or, on either side, once it is 6 m away.
            // For example, sides -0.5 then 0.3 at 2.1 m closes it.
            return sideAtOpen < 0f != sideNow < 0f && dist >= CloseDistance || dist >= LeaveDistance;
        }

        public static bool Forget(bool openedByMe, int state) { return !openedByMe || state == 0; }

        /// <summary>
        /// A negative waitingSince means waiting has not started, so the result is Wait; the caller
        /// records when waiting began. After 10 s with the player still near, the result is Leave.
        /// </summary>
        public static DoorClose CloseAction(bool playerNear, float waitingSince, float now)
        {
            if (!playerNear) return DoorClose.Close;
            if (waitingSince >= 0f && now - waitingSince >= PlayerWaitSeconds) return DoorClose.Leave;
            return DoorClose.Wait;
        }

        public static bool IsPassage(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            string p = prefabName.ToLowerInvariant();
            // The match ignores case. Names equal to the window piece, or containing "drawbridge",
            // are not treated as passages.
            return p != "wood_window" && !p.Contains("drawbridge");
        }

        public static bool WorthVia(float residentToDoor, float doorToPoint, float straight)
        {
            // The door must be nearer the point than the resident is, and the detour may add at
            // most 16 m. For example, with straight 10, resident-to-door 12 and door-to-point 6,
            // the check passes because 6 < 10 and 18 ≤ 26.
            return doorToPoint < straight && residentToDoor + doorToPoint <= straight + MaxDetour;
        }

        public static bool Usable(bool passage, bool hasKey, bool canNotBeClosed, bool inWard)
        {
            return passage && !hasKey && !canNotBeClosed && inWard;
        }

        public static bool PassedThrough(float sideAtStart, float sideNow)
        {
            // The sign must have flipped and the resident must stand at least 1 unit past the door
            // plane, so hovering on the threshold does not count.
            return sideAtStart < 0f != sideNow < 0f && Math.Abs(sideNow) >= PassDistance;
        }

    }
}
