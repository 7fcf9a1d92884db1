/*
 * Harmony hooks that shape how Residents fight and what they see. One hook makes a dodging
 * Resident invincible. One keeps a short rolling log of hits that non-player, non-Resident
 * creatures land on buildings. One decides whether a Resident and a wild animal count as enemies,
 * and one cancels hits a Resident deals. Each hook exits early on null input and lets the game's
 * own logic stand on any exception. The hit log is one static list shared by every caller, filled
 * by Prefix and read through Recent.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    // A Resident flagged DodgeInvincible counts as invincible while dodging,
    // the same way a player does.
    [HarmonyPatch(typeof(Character), "IsDodgeInvincible")]
    internal static class DodgeInvinciblePatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // A result that is already true is never touched and players are skipped, so this can
            // only turn false into true.
            if (__result || __instance == null || __instance.IsPlayer())
            {
                return;
            }
            Resident resident = __instance.GetComponent<Resident>();
            if (resident != null && resident.DodgeInvincible)
            {
                __result = true;
            }
        }
    }
    /// <summary>
    /// Holds building hits oldest first, because each is appended with Time.time, which does not
    /// decrease. The list is capped at Max entries and trimmed to the last 10 seconds on every read
    /// and write.
    /// </summary>
    internal static class ResidentGuardHits
    {
        private const int Max = 128;
        private static readonly List<GuardHit> Hits = new List<GuardHit>();

        internal static void Add(Vector3 at, float time, long attacker)
        {
            Prune(time);
            // Pruning runs first, so only hits inside the 10-second window count toward the cap.
            // With 128 of them, a 129th hit evicts the oldest at index 0.
            if (Hits.Count >= Max)
            {
                Hits.RemoveAt(0);
            }
            Hits.Add(new GuardHit { X = at.x, Z = at.z, Time = time, Attacker = attacker });
        }

        private static void Prune(float now)
        {
            int cut = 0;
            // Because the list is ordered, only a leading run can be stale. With times 1 and 5 at
            // now = 13, the first is 12 s old and is cut, the second is 8 s old and stops the
            // loop, so cut = 1.
            while (cut < Hits.Count && now - Hits[cut].Time > 10f)
            {
                cut++;
            }
            if (cut > 0)
            {
                Hits.RemoveRange(0, cut);
            }
        }

        internal static List<GuardHit> Recent(float now)
        {
            Prune(now);
            // Each entry is rebuilt field by field into a new list, so the caller's copy and the
            // stored log stay separate.
            List<GuardHit> copy = new List<GuardHit>(Hits.Count);
            foreach (GuardHit h in Hits)
            {
                copy.Add(new GuardHit { X = h.X, Z = h.Z, Time = h.Time, Attacker = h.Attacker });
            }
            return copy;
        }

        internal static void Prefix(WearNTear __instance, HitData hit)
        {
            // It never changes the hit — it writes down where it landed, who
            // struck, and when.
            try
            {
                if (__instance == null || hit == null || hit.m_attacker.IsNone())
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                // Only creatures that are neither players nor Residents are recorded.
                if (attacker == null || attacker.IsPlayer() || attacker.GetComponent<Resident>() != null)
                {
                    return;
                }
                ZDOID id = attacker.GetZDOID();
                Add(__instance.transform.position, Time.time,
                    id.IsNone() ? 0L : ResidentGuard.Key(id.UserID, id.ID));
            }
            catch (Exception)
            {
                // Tracking is never worth losing a building's damage over.
            }
        }
    }
    // A wild animal facing a Resident is an enemy only when ResidentGuard.AnimalFoe
    // says so; otherwise the pair is reported as not enemies. Players, tamed
    // creatures and other Residents are left to the original check.
    static class ResidentEnemies
    {
        /// <summary>
        /// Harmony prefix: returning true runs the original check, and returning false with
        /// __result set replaces it.
        /// </summary>
        internal static bool Prefix(Character a, Character b, ref bool __result)
        {
            // With no Residents present, the original check runs without any set lookups.
            if (Resident.Characters.Count == 0 || a == null || b == null)
            {
                return true;
            }
            try
            {
                Character other;
                if (Resident.Characters.Contains(a))
                {
                    other = b;
                }
                else if (Resident.Characters.Contains(b))
                {
                    other = a;
                }
                else
                {
                    return true;
                }
                if (other.IsPlayer() || other.IsTamed() || Resident.Characters.Contains(other))
                {
                    return true;
                }
                // Creatures that AnimalOf maps to None fall back to the game's own answer.
                GuardAnimal animal = Resident.AnimalOf(other);
                if (animal == GuardAnimal.None)
                {
                    return true;
                }
                // A missing GuardAnimals setting counts as off.
                bool guard = ResidentConfig.GuardAnimals != null && ResidentConfig.GuardAnimals.Value;
                if (ResidentGuard.AnimalFoe(animal, Resident.Aggressive(other), guard))
                {
                    return true;
                }
                __result = false;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }

    // A hit dealt by a Resident is skipped.
    static class ResidentFriendlyFire
    {
        internal static bool Prefix(HitData hit)
        {
            try
            {
                Character attacker = (hit != null && !hit.m_attacker.IsNone())
                    ? hit.GetAttacker() : null;
                // Returning false skips the original method, so the hit never lands. Hits with no
                // attacker, or from anything without a Resident component, pass through.
                return attacker == null || attacker.GetComponent<Resident>() == null;
            }
            catch (Exception)
            {
                return true;
            }
        }
    }
}
