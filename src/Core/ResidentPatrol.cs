/*
 * Holds a Resident's free-time decisions, apart from the game. ResidentPatrol judges heights
 * around a bed: whether the bed is raised, which surfaces count as its floors, how hit heights
 * merge into separate floors, and which floor a hop reaches. It also draws random patrol points
 * inside wards and within the work radius. PatrolWard is the circle shape that these draws and the
 * guard leash share. ResidentHands keeps the time of the last alarm, turns calm, the sheathe
 * option and harvesting into a hands goal, and returns one action per call toward that goal until
 * it answers None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// A put-down point: a place and how large it is, read as a circle of that
    /// radius around the place.
    /// </summary>
    public sealed class PatrolWard
    {
        public float X;
        public float Z;
        /// <summary>
        /// A negative radius is read as 0 by the guard leash, and a radius of 0 or less makes a
        /// ward unusable for Point.
        /// </summary>
        public float Radius;
    }

    /// <summary>
    /// The put-down-line patrol: where a free Resident stops for a while, and
    /// what a patrol needs to know in advance — the points, the floor. This is
    /// purely the decision, free of the game so the tests can hold it.
    /// </summary>
    public static class ResidentPatrol
    {
        /// <summary>
        /// Patrol points keep to the inner part of a ward's radius: 0.85 of it
        /// around the centre.
        /// </summary>
        public const float Inner = 0.85f;

        /// <summary>The tries a patrol point gets.</summary>
        public const int Tries = 12;

        /// <summary>The shortest stay at a patrol point.</summary>
        public const float HopMinSeconds = 5f;

        /// <summary>The longest stay at a patrol point.</summary>
        public const float HopMaxSeconds = 10f;

        /// <summary>
        /// A bed this far or more above the terrain under it is a raised bed
        /// (a stilted platform).
        /// </summary>
        public const float RaisedBed = 3f;

        /// <summary>
        /// The floor tolerance below a bed: a floor within this of the bed's
        /// height counts as the bed's own.
        /// </summary>
        public const float FloorsBelow = 8f;

        /// <summary>The same tolerance above a bed.</summary>
        public const float FloorsAbove = 8f;

        /// <summary>
        /// The walking tolerance between two floors: a surface within this of
        /// the current floor is a hop between floors.
        /// </summary>
        public const float HopFloor = 1.5f;

        /// <summary>
        /// A hit surface whose normal is more vertical than this is a floor,
        /// one steeper is a wall or a roof edge.
        /// </summary>
        public const float FloorNormalY = 0.7f;

        /// <summary>
        /// The altitude leeway between two stood surfaces that are the same
        /// floor.
        /// </summary>
        public const float SameFloor = 1f;

        /// <summary>
        /// How far straight up a wake's spot is lifted off the ground it was
        /// found at.
        /// </summary>
        public const float SnapUp = 1f;

        /// <summary>
        /// How many tries the picker will spend checking ground before a
        /// point.
        /// </summary>
        public const int MaxPathChecks = 4;

        /// <summary>
        /// True for a bed over raised ground.
        /// </summary>
        public static bool Raised(float bedY, float terrainAtBed)
        {
            // Example: a bed at 14 over terrain at 10 rises 4 m and is raised, while one over
            // terrain at 12 rises 2 m and is not.
            return bedY - terrainAtBed >= RaisedBed;
        }

        /// <summary>
        /// Whether a candidate floor standing height keeps the work on the
        /// bed's floors, or on terrain for a bed that is not raised.
        /// </summary>
        public static bool FloorOk(float y, bool terrain, float bedY, bool raised)
        {
            // Terrain counts only under a bed that is not raised.
            if (terrain) return !raised;
            // A non-terrain surface must lie within the bed's band whether or not the bed is
            // raised. With the bed at 20, floors from 12 to 28 inclusive pass.
            return y >= bedY - FloorsBelow && y <= bedY + FloorsAbove;
        }

        /// <summary>
        /// The separate floors among stood-surface heights, each the highest
        /// of its group: heights closer than a meter are the same floor.
        /// Explicit sorting (hit order must not seep through).
        /// </summary>
        public static List<float> Distinct(IEnumerable<float> ys)
        {
            // Sorting from high to low first makes the grouping independent of the order in which
            // the heights arrived.
            var sorted = ys == null
                ? new List<float>()
                : ys.OrderByDescending(y => y).ToList();
            var floors = new List<float>();
            foreach (var y in sorted)
            {
                // Each height is compared only with the last kept floor, not with its neighbour,
                // and the kept value is the first, and so highest, of its group. Example: 5.0,
                // 4.6, 3.8 and 2.0 give 5.0, 3.8 and 2.0, because 4.6 is only 0.4 below 5.0.
                if (floors.Count == 0 || floors[floors.Count - 1] - y > SameFloor)
                {
                    floors.Add(y);
                }
            }
            return floors;
        }

        /// <summary>
        /// The floor nearest the centre height within the hop tolerance.
        /// False when there is none.
        /// </summary>
        public static bool HopLevel(IList<float> floors, float centerY, out float y)
        {
            // y defaults to the centre height, so callers get a usable value even when false is
            // returned.
            y = centerY;
            var found = false;
            var best = float.MaxValue;
            if (floors == null) return false;
            foreach (var f in floors)
            {
                var d = Math.Abs(f - centerY);
                // The strict < keeps the earlier floor on a tie. For example, floors 6 and 4
                // around centre 5 both lie 1 away, and the one listed first wins.
                if (d <= HopFloor && d < best)
                {
                    best = d;
                    y = f;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// A random patrol point: inside a ward around its centre, never
        /// outside the work radius.
        /// </summary>
        public static bool Point(IList<PatrolWard> wards,
                                 float bedX, float bedZ, float workRadius,
                                 Func<double> random, out float x, out float z)
        {
            x = bedX;
            z = bedZ;
            if (wards == null || wards.Count == 0 || random == null) return false;
            for (var i = 0; i < Tries; i++)
            {
                // Chooses a ward uniformly. Min keeps the index in range if random() returns
                // exactly 1.0.
                var ward = wards[Math.Min(wards.Count - 1, (int)(random() * wards.Count))];
                // A null or zero-radius ward uses up a try rather than ending the search.
                if (ward == null || ward.Radius <= 0) continue;
                var range = ward.Radius * Inner;
                // The square root spreads points evenly over the disc instead of bunching them at
                // the centre. With ward radius 10 the range is 8.5, and random() = 0.25 places the
                // point 4.25 from the centre.
                var distance = range * Math.Sqrt(random());
                var angle = random() * 2 * Math.PI;
                var px = ward.X + (float)(distance * Math.Cos(angle));
                var pz = ward.Z + (float)(distance * Math.Sin(angle));
                // A point outside the bed's work circle is discarded and counts as one of the
                // Tries. After 12 misses, the bed position comes back with false.
                if (!ResidentGuard.InArea(px, pz, bedX, bedZ, workRadius)) continue;
                x = px;
                z = pz;
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Free hands for Resident House Guard: when the yard has gone calm, the
    /// Resident lets go of whatever it is holding, and when the calm breaks
    /// or a job needs the hand, it takes it up again. This is purely the
    /// decision and the goal, free of the game so the tests can hold it.
    /// </summary>
    public sealed class ResidentHands
    {
        /// <summary>
        /// Seconds without an alarm before the yard counts as calm.
        /// </summary>
        public const float CalmSeconds = 4f;

        /// <summary>
        /// Time of the last alarm, or of the first observation.
        /// </summary>
        float _lastAlarm;
        /// <summary>
        /// False until the first Observe and again after Reset, so that the next call restarts the
        /// clock.
        /// </summary>
        bool _seen;

        /// <summary>
        /// Records this pass's alarm and reports whether the yard has stayed
        /// calm for CalmSeconds: the first observation starts the clock.
        /// </summary>
        public bool Observe(float now, bool alarm)
        {
            if (!_seen || alarm) { _seen = true; _lastAlarm = now; }
            // Example: after an alarm at t=10, a quiet call at 12 returns false (2 s) and one at
            // 14 returns true (4 s). A call that reports an alarm always returns false.
            return !alarm && now - _lastAlarm >= CalmSeconds;
        }

        /// <summary>Forget the calm.</summary>
        public void Reset()
        {
            // Only the flag is cleared; the old time is overwritten on the next Observe.
            _seen = false;
        }

        /// <summary>
        /// Where a Resident's hands should stand.
        /// </summary>
        public static HandsGoal Goal(bool calm, bool sheatheOn, bool harvesting, bool haveTool)
        {
            // Any alarm overrides everything else, so the Resident is armed.
            if (!calm) return HandsGoal.Armed;
            // Harvesting with a tool available takes precedence over the sheathe option.
            if (harvesting && haveTool) return HandsGoal.Tool;
            return sheatheOn ? HandsGoal.Sheathed : HandsGoal.Armed;
        }

        /// <summary>
        /// One step toward the goal: sheathing puts the tool away, then
        /// sheathes the gear; the tool goal sheathes the gear, then takes the
        /// tool; armed puts the tool away, then draws the gear from the back.
        /// </summary>
        public static HandsAction Next(HandsGoal goal, bool holdsTool, bool holdsGear, bool gearOnBack)
        {
            // Each call yields one action, which the caller applies before asking again. For
            // example, the Tool goal while holding gear gives Sheathe, then TakeTool, then None.
            switch (goal)
            {
                case HandsGoal.Sheathed:
                    if (holdsTool) return HandsAction.PutToolAway;
                    return holdsGear ? HandsAction.Sheathe : HandsAction.None;
                case HandsGoal.Tool:
                    if (holdsGear) return HandsAction.Sheathe;
                    return holdsTool ? HandsAction.None : HandsAction.TakeTool;
                // Armed and any other goal value fall here.
                default:
                    if (holdsTool) return HandsAction.PutToolAway;
                    return gearOnBack ? HandsAction.Draw : HandsAction.None;
            }
        }

        /// <summary>
        /// The work tool's item name, trimmed: empty for a house that keeps
        /// the hand free.
        /// </summary>
        public static string ToolName(string setting)
        {
            // A null setting becomes an empty name, so a missing setting also keeps the hand free.
            return (setting ?? "").Trim();
        }
    }
}
