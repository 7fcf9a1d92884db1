/*
 * Harmony hooks that change how Residents behave in combat. The dodge postfix turns a Resident's
 * own flag into invincibility. The guard recorder keeps two pieces of shared static state: a
 * time-ordered list of recent strike positions, read through Recent, and a per-piece last-struck
 * map, read through AttackedLately. The enemy prefix overrides the faction check for training
 * dummies and animals. The friendly-fire prefix discards any hit dealt by a Resident.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    // A Resident counts as dodge-invincible while its own dodge flag is set.
    [HarmonyPatch(typeof(Character), "IsDodgeInvincible")]
    internal static class DodgeInvinciblePatch
    {
        private static void Postfix(Character __instance, ref bool __result)
        {
            // A result that is already true is kept, and players are skipped before the component
            // lookup.
            if (__result || __instance == null || __instance.IsPlayer()) return;
            Resident resident = __instance.GetComponent<Resident>();
            if (resident != null && resident.DodgeInvincible) __result = true;
        }
    }

    // Records strikes on building pieces by attackers that are neither players nor Residents, so
    // Residents can respond to them. The hit is read in the prefix, before the damage is applied.
    internal static class ResidentGuardHits
    {
        private const int Max = 128;

        internal static void Add(Vector3 at, float time, long attacker)
        {
            // Pruning comes first so expired hits are removed before the cap is checked; at 128
            // entries the oldest one, at index 0, is dropped.
            Prune(time);
            if (Hits.Count >= Max) Hits.RemoveAt(0);
            Hits.Add(new Core.GuardHit { X = at.x, Z = at.z, Time = time, Attacker = attacker });
        }

        // Drop the hits older than the guard window.
        private static void Prune(float now)
        {
            // Hits are appended with the current time, so the list is in ascending time order and
            // the scan can stop at the first hit within 10 seconds. Example: now=25 and times 10,
            // 14, 16 give ages 15, 11 and 9, so i=2 and the first two hits are removed.
            int i = 0;
            while (i < Hits.Count && now - Hits[i].Time > Core.ResidentGuard.HitWindowSeconds) i++;
            if (i > 0) Hits.RemoveRange(0, i);
        }

        // Remember when the piece was last struck; once many are tracked, stale entries are dropped.
        private static void AddPiece(WearNTear piece)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            float now = Time.time;
            // Only entries older than 30 seconds are removed, so the count can stay at 512 or
            // above.
            if (Pieces.Count >= 512)
            {
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var stale = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, float> kv in Pieces)
                    if (now - kv.Value > Core.ResidentSpecialties.AttackedSeconds) stale.Add(kv.Key);
                foreach (ZDOID id in stale) Pieces.Remove(id);
            }
            Pieces[view.GetZDO().m_uid] = now;
        }

        internal static bool AttackedLately(ZDOID piece, float now)
        {
            float at;
            // The piece must have been struck within the last 30 seconds, and a timestamp more
            // than 1 second in the future is rejected. Example: at now=100, at=75 gives true and
            // at=65 gives false.
            return Pieces.TryGetValue(piece, out at)
                && now - at <= Core.ResidentSpecialties.AttackedSeconds && at <= now + 1f;
        }

        // The strikes still within the guard window, as copies.
        internal static List<Core.GuardHit> Recent(float now)
        {
            Prune(now);
            // New GuardHit objects are built so callers cannot change the stored entries.
            var recent = new List<Core.GuardHit>(Hits.Count);
            foreach (Core.GuardHit hit in Hits)
                recent.Add(new Core.GuardHit { X = hit.X, Z = hit.Z, Time = hit.Time, Attacker = hit.Attacker });
            return recent;
        }

        internal static void Prefix(WearNTear __instance, HitData hit)
        {
            // Any exception is swallowed so the original damage method still runs.
            try
            {
                if (__instance == null || hit == null || hit.m_attacker.IsNone()) return;
                Character attacker = hit.GetAttacker();
                // Ignore hits by players and by Residents.
                if (attacker == null || attacker.IsPlayer() || attacker.GetComponent<Resident>() != null) return;
                ZDOID id = attacker.GetZDOID();
                // An attacker without a ZDOID is recorded under the key 0.
                Add(__instance.transform.position, Time.time, id.IsNone() ? 0 : Core.ResidentGuard.Key(id.UserID, id.ID));
                AddPiece(__instance);
            }
            catch (Exception) { }
        }

        private static readonly List<Core.GuardHit> Hits = new List<Core.GuardHit>();
        private static readonly Dictionary<ZDOID, float> Pieces = new Dictionary<ZDOID, float>();
    }

    // Decides whether a Resident and another character are enemies.
    internal static class ResidentEnemies
    {
        // Residents never treat a training dummy piece as an enemy. Animals are enemies only as
        // the guard rules decide; everything else falls through to the game's own check.
        internal static bool Prefix(Character a, Character b, ref bool __result)
        {
            // Returning true lets the game's own enemy check run.
            if (Resident.Characters.Count == 0 || a == null || b == null) return true;
            try
            {
                Character other;
                if (Resident.Characters.Contains(a)) other = b;
                else if (Resident.Characters.Contains(b)) other = a;
                else return true;

                if (other.GetFaction() == Character.Faction.TrainingDummy
                    && other.GetComponent<Piece>() != null)
                { __result = false; return false; }

                if (other.IsPlayer() || other.IsTamed() || Resident.Characters.Contains(other))
                    return true;
                Core.GuardAnimal animal = Resident.AnimalOf(other);
                if (animal == Core.GuardAnimal.None) return true;
                bool guard = Renegades.ResidentConfig.GuardAnimals != null
                             && Renegades.ResidentConfig.GuardAnimals.Value;
                // When AnimalFoe says yes, the game's check decides; otherwise the pair is forced
                // to be non-enemies.
                if (Core.ResidentGuard.AnimalFoe(animal, Resident.Aggressive(other), guard))
                    return true;
                __result = false;
                return false;
            }
            catch (Exception) { return true; }
        }
    }

    // No friendly fire: damage whose attacker is a Resident is discarded.
    internal static class ResidentFriendlyFire
    {
        /// <summary>
        /// Returning false skips the original damage method.
        /// </summary>
        internal static bool Prefix(HitData hit)
        {
            try
            {
                // A null hit or one with no attacker passes through unchanged.
                Character attacker = hit != null && !hit.m_attacker.IsNone() ? hit.GetAttacker() : null;
                return attacker == null || attacker.GetComponent<Resident>() == null;
            }
            catch (Exception) { return true; }
        }
    }
}
