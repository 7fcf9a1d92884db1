/*
 * Hooks renegade humanoids at several points: prefab registration after the network scene wakes,
 * equipment around Humanoid.Start, health and damage scaling, and a damage cut for hits from the
 * front on shielded Shield-role renegades. Kits builds the random item sets for a tier, role and
 * school from ObjectDB and caches them per ObjectDB instance. Health and damage multiply the
 * game's own results by config multipliers and by role factors from RoleRules, or from
 * OutcastPlanner for outcast health.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetSceneAwakePatch
    {
        static void Postfix(ZNetScene __instance)
        {
            Prefabs.Register(__instance);
        }
    }

    // Наборы снаряжения задаются до Humanoid.Start().
    [HarmonyPatch(typeof(Humanoid), "Start")]
    static class KitPatch
    {
        /// <summary>
        /// Runs before Start so Start sees the replaced m_randomSets: a tag with a named Kit gets
        /// no random sets, which leaves equipment to GiveKit, and otherwise the sets come from
        /// Kits.For.
        /// </summary>
        static void Prefix(Humanoid __instance)
        {
            RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                __instance.m_randomSets = tag.Kit != ""
                    ? Array.Empty<Humanoid.ItemSet>()
                    : Kits.For(tag.m_tier, tag.Role, tag.School);
            }
        }

        static void Postfix(Humanoid __instance)
        {
            RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                tag.GiveKit();
                tag.OnHumanoidStarted();
            }
        }
    }

    static class Kits
    {
        /// <summary>
        /// Built arrays keyed by tier, role and school; the cache is cleared whenever
        /// ObjectDB.instance changes, so no set holds prefabs from an older database.
        /// </summary>
        static readonly Dictionary<int, Humanoid.ItemSet[]> Cache = new Dictionary<int, Humanoid.ItemSet[]>();
        /// <summary>
        /// Missing prefab names are warned about once per process, even across database changes.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        static ObjectDB _db;

        internal static Humanoid.ItemSet[] For(int tier, RenegadeRole role, MageSchool school = MageSchool.None)
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                RenegadeTier set = RenegadeTiers.Get(tier);
                // No database or an unknown tier yields an empty array, which is not cached.
                if (db == null || set == null) return Array.Empty<Humanoid.ItemSet>();

                if (_db != db) { _db = db; Cache.Clear(); }

                // Packs the three values into one int; keys stay distinct while school is below 4
                // and role below 16. Tier 2, role 1 and school 3 give 128 + 4 + 3 = 135.
                int key = tier * 64 + (int)role * 4 + (int)school;
                if (Cache.TryGetValue(key, out Humanoid.ItemSet[] built)) return built;

                var sets = new List<Humanoid.ItemSet>();
                // Each entry is one list of alternative prefabs; missing or non-item prefabs are
                // dropped from it, and a list left empty adds no set.
                foreach (string[] choices in RenegadeTiers.Sets(set, role, school))
                {
                    var items = new List<GameObject>();
                    foreach (string prefab in choices)
                    {
                        GameObject go = db.GetItemPrefab(prefab);
                        if (go == null || go.GetComponent<ItemDrop>() == null)
                        {
                            if (Warned.Add(prefab))
                                Plugin.Log.LogWarning($"Отступники: предмета {prefab} нет в ObjectDB — пропущен (тир {tier}).");
                            continue;
                        }
                        items.Add(go);
                    }
                    if (items.Count > 0) sets.Add(new Humanoid.ItemSet { m_name = set.Prefab, m_items = items.ToArray() });
                }

                built = sets.ToArray();
                Cache[key] = built;
                return built;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Отступники: снаряжение не собрано: " + ex);
                return Array.Empty<Humanoid.ItemSet>();
            }
        }
    }

    // Множитель здоровья отступников: общий и по роли.
    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    static class HealthPatch
    {
        static void Postfix(Character __instance, ref float __result)
        {
            RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null) __result *= Plugin.HealthMultiplier.Value * Factor(tag.Role, tag.IsLeader, tag.IsOutcast);
        }

        static float Factor(RenegadeRole role, bool leader, bool outcast)
        {
            return outcast
                ? OutcastPlanner.HealthFactor(role, Plugin.Numbers(), Plugin.OutcastHealth.Value)
                : RoleRules.HealthFactor(role, leader, Plugin.Numbers());
        }

        // Максимальное здоровье без тела: тир, множители, мировой уровень и уровень.
        internal static float MaxHealth(RenegadeTier tier, RenegadeRole role, bool leader, int level, bool outcast = false)
        {
            // Uses the same multipliers as the GetMaxHealthBase postfix, for a body that is not
            // spawned yet. Example: tier health 100, multiplier 1, factor 1.5, world level 0 and
            // level 3 give 450.
            float h = tier.Health * Plugin.HealthMultiplier.Value * Factor(role, leader, outcast);
            // World level scales the value only when it is above zero and a Game instance exists;
            // a level below 1 counts as 1.
            if (Game.m_worldLevel > 0 && Game.instance != null)
                h *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            return h * Math.Max(1, level);
        }
    }

    // Урон отступников: общий множитель, роль, аура; у изгоев ещё и поправка на качество оружия.
    [HarmonyPatch(typeof(Character), "GetRandomSkillFactor")]
    static class DamagePatch
    {
        static void Postfix(Character __instance, ref float __result)
        {
            RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
            // Multiplies the game's skill factor; outcasts also take their own damage setting and
            // lose the bonus that their weapon's quality adds.
            if (tag != null) __result *= Plugin.DamageMultiplier.Value
                                        * RoleRules.DamageFactor(tag.Role, Plugin.Numbers())
                                        * tag.AuraFactor
                                        * (tag.IsOutcast
                                            ? Plugin.OutcastDamage.Value * QualityOff(__instance as Humanoid)
                                            : 1f);
        }

        // Снимает прибавку урона от качества: доля урона при качестве 1 к урону при текущем.
        static float QualityOff(Humanoid humanoid)
        {
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            // Returns 1 with no humanoid or weapon, at quality 1 or below, or for a world-level
            // weapon when no Game instance exists.
            if (weapon == null || weapon.m_quality <= 1
                || (weapon.m_worldLevel > 0 && Game.instance == null)) return 1f;
            float noQ = weapon.GetDamage(1, weapon.m_worldLevel).GetTotalDamage();
            float withQ = weapon.GetDamage(weapon.m_quality, weapon.m_worldLevel).GetTotalDamage();
            // Example: total damage 40 at quality 1 and 60 at quality 3 gives 40 / 60 ≈ 0.67,
            // which cancels the quality gain; no gain or zero base damage gives 1.
            return noQ <= 0 || withQ <= noQ ? 1f : noQ / withQ;
        }
    }

    // Щитник со щитом получает меньше урона спереди.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class ShieldFrontPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null) return;
                RenegadeTag tag = __instance.GetComponent<RenegadeTag>();
                if (tag == null || tag.Role != RenegadeRole.Shield || !tag.HasShield() || __instance.IsDead()) return;

                ZNetView nview = __instance.GetComponent<ZNetView>();
                // Only the owner of the networked object changes the hit.
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

                Vector3 d = hit.m_dir;
                // A hit with almost no horizontal direction (squared length under 0.000001) takes
                // the direction from attacker to victim instead, or zero when there is no
                // attacker.
                if (d.x * d.x + d.z * d.z < 1e-6f)
                {
                    Character attacker = hit.GetAttacker();
                    d = attacker != null ? __instance.transform.position - attacker.transform.position : Vector3.zero;
                }

                Vector3 look = __instance.transform.forward;
                RoleNumbers n = Plugin.Numbers();
                // Only x and z are compared, so a height difference does not affect the front
                // test; ShieldArc and ShieldFrontDamage come from the current role numbers.
                if (RoleRules.IsFrontHit(look.x, look.z, d.x, d.z, n.ShieldArc))
                    hit.ApplyModifier(n.ShieldFrontDamage);
            }
            catch (Exception ex) { Plugin.Log.LogError("Отступники: щит: " + ex); }
        }
    }
}
