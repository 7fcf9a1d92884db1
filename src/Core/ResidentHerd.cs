/*
 * Decides which herd animals the herdsman kills: Count tallies unnamed animals inside the ward per
 * species, and PickCulls turns each species' excess over the limit into targets, ordered by
 * ResidentFarm.Route and cut to one trip. Species gives young and grown animals one key when the
 * grown prefab is passed, so both count toward the same herd.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core;

/// <summary>One herd animal, read in the world; a cull takes the unnamed grown ones beyond the head the ward keeps.</summary>
public sealed class HerdAnimal
{
    public int Id;
    public string Species = "";
    public float X;
    public float Z;
    public bool InWard;
    public bool Named;
    public bool Young;
    /// <summary>Already on the way for a kill; does not count again as a head over the limit.</summary>
    public bool Taken;
    /// <summary>Skipped for now; not picked for a cull.</summary>
    public bool Skipped;
    /// <summary>Following someone; not picked for a cull.</summary>
    public bool Follows;
}

/// <summary>What the herdkeeper keeps: judged over the ward's unnamed animals, culling grown ones beyond the limit.</summary>
public static class ResidentHerd
{
    public const bool DefaultHerd = true;
    public const int DefaultMax = 10;
    public const int MaxMax = 100;
    /// <summary>Animals culled on one trip.</summary>
    public const int DefaultCulls = 3;
    public const int MaxCulls = 20;
    /// <summary>Unnamed grown animals always kept; 0 keeps none.</summary>
    public const int DefaultKeepAdults = 2;
    public const int MaxKeepAdults = 10;
    public const string KnifeTool = "KnifeButcher";
    public const float CullReach = 2.5f;
    public const float CullSeconds = 20f;
    public const float SkipSeconds = 300f;
    /// <summary>Pause between cuts.</summary>
    public const float BlowDelay = 0.6f;

    /// <summary>The grown prefab when there is one, else the prefab itself.</summary>
    public static string Species(string prefab, string grownPrefab)
    {
        // A null prefab with no grown prefab gives an empty species, which Count skips.
        return string.IsNullOrEmpty(grownPrefab) ? prefab ?? "" : grownPrefab;
    }

    public static Dictionary<string, int> Count(IEnumerable<HerdAnimal> animals)
    {
        var count = new Dictionary<string, int>(StringComparer.Ordinal);
        if (animals == null) return count;
        foreach (var a in animals)
        {
            // Young animals count toward the herd size here, though only grown ones can be culled.
            if (a == null || !a.InWard || a.Named || string.IsNullOrEmpty(a.Species)) continue;
            count.TryGetValue(a.Species, out int n);
            count[a.Species] = n + 1;
        }
        return count;
    }

    /// <summary>Targets for one trip: per species the unnamed, grown, unclaimed heads beyond the limit, the nearest first, taken in the order that walks past them.</summary>
    public static List<int> PickCulls(IEnumerable<HerdAnimal> animals, int herdMax, int perTrip, float x, float z, int keepAdults)
    {
        var route = new List<int>();
        if (animals == null || perTrip <= 0 || herdMax < 0) return route;
        var list = animals.Where(a => a != null).ToList();
        var count = Count(list);
        var cull = new List<HerdAnimal>();
        // Species are walked in ordinal name order, so the target list is the same on every call.
        foreach (var kv in count.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            var grown = list.Where(a => a.Species == kv.Key && a.InWard && !a.Named && !a.Young).ToList();
            int taken = grown.Count(a => a.Taken);
            // Only past the limit, and never below the grown heads that are kept.
            int surplus = Math.Min(kv.Value - herdMax - taken, grown.Count - taken - Math.Max(0, keepAdults));
            // Example: 14 unnamed chickens, 11 grown, one taken, limit 10, keep 2: min(14 - 10 -
            // 1, 11 - 1 - 2) = 3. Skipped or following animals are not replaced, so fewer than the
            // surplus may be picked.
            if (surplus > 0) cull.AddRange(grown.Where(a => !a.Taken && !a.Skipped && !a.Follows).OrderBy(a => (a.X - x) * (a.X - x) + (a.Z - z) * (a.Z - z)).ThenBy(a => a.Id).Take(surplus));
        }
        // Only the first perTrip of the routed list are returned; the rest wait for later trips.
        return ResidentFarm.Route(cull, x, z, a => a.X, a => a.Z, a => a.Id).Take(perTrip).ToList();
    }

    /// <summary>Eggs are wanted once the flock is at or past its limit.</summary>
    public static bool EggsWanted(int count, int herdMax)
    {
        // A negative limit never asks for eggs.
        return herdMax >= 0 && count >= herdMax;
    }

    /// <summary>Damage well past the animal's health, so one blow kills.</summary>
    public static float KillDamage(float health)
    {
        // Health 50 gives 5100 damage; negative health counts as zero, giving 100.
        return (Math.Max(0f, health) + 1f) * 100f;
    }
}
