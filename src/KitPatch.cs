/*
 * Hooks the game's character lifecycle for renegades, which are recognised by their RenegadeTag
 * component. Before a humanoid starts, its random item sets are swapped for kits built and cached
 * by Kits from tier, role and school; after start, the tag equips its own kit and finishes its
 * setup. Further patches scale maximum health and skill-based damage, cut frontal damage for
 * shield bearers, and replace the drop list. They also restore a ragdoll's looks and record chosen
 * ZDOs as dead when they are destroyed. Several patches catch and log their own exceptions and
 * then fall back to empty results.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        private static void Postfix(ZNetScene __instance)
        {
            Prefabs.Register(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Start")]
    internal static class KitPatch
    {
        /// <summary>
        /// Replaces m_randomSets before Start runs, so the humanoid takes its starting gear from
        /// these kits. A tag with a named kit gets no random sets at all, which leaves its gear to
        /// GiveKit in the postfix; residents get the resident kits, and everyone else gets the tier
        /// kits for their role and school.
        /// </summary>
        private static void Prefix(Humanoid __instance)
        {
            var tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                __instance.m_randomSets = tag.Kit != ""
                    ? Array.Empty<Humanoid.ItemSet>()
                    : tag.IsResident ? Kits.ForResident(tag.m_tier, tag.Role)
                    : Kits.For(tag.m_tier, tag.Role, tag.School);
            }
        }

        /// <summary>
        /// Order matters: GiveKit runs first, the resident bow is raised to quality 4 only once the
        /// inventory holds it, and OnHumanoidStarted runs last on the equipped character.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            var tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                tag.GiveKit();
                if (tag.IsResident)
                {
                    Kits.ResidentBowQuality(__instance);
                }

                tag.OnHumanoidStarted();
            }
        }
    }

    internal static class Kits
    {
        /// <summary>
        /// Kit arrays keyed by tier, role and school; they are valid only for the ObjectDB held in
        /// _db, because they reference that database's prefabs.
        /// </summary>
        private static readonly Dictionary<int, Humanoid.ItemSet[]> Cache =
            new Dictionary<int, Humanoid.ItemSet[]>();

        /// <summary>
        /// Item names already warned about, so each missing prefab is logged once rather than on
        /// every build.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);
        private static ObjectDB _db;

        /// <summary>
        /// Sets quality 4 on every inventory item whose drop prefab has the resident bow's name; a
        /// humanoid with no inventory is left alone.
        /// </summary>
        internal static void ResidentBowQuality(Humanoid humanoid)
        {
            var inventory = humanoid != null ? humanoid.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }

            foreach (var item in inventory.GetAllItems())
            {
                if (item?.m_dropPrefab != null && item.m_dropPrefab.name == "Elralix_ResidentBow")
                {
                    item.m_quality = ResidentOutfit.BowQuality;
                }
            }
        }

        /// <summary>
        /// Resident keys are offset by 100000 to keep them apart from ordinary keys; tier 2 with
        /// role 3 gives 100000 + 128 + 12 = 100140.
        /// </summary>
        internal static Humanoid.ItemSet[] ForResident(int tier, RenegadeRole role)
        {
            return Build(tier, 100000 + tier * 64 + (int)role * 4,
                t => ResidentOutfit.Sets(t, role));
        }

        /// <summary>
        /// The key packs tier in steps of 64, role in steps of 4 and school in the lowest bits:
        /// tier 2, role 3 and school 1 give 128 + 12 + 1 = 141.
        /// </summary>
        internal static Humanoid.ItemSet[] For(int tier, RenegadeRole role,
            MageSchool school = MageSchool.None)
        {
            return Build(tier, tier * 64 + (int)role * 4 + (int)school,
                t => RenegadeTiers.Sets(t, role, school));
        }

        /// <summary>
        /// Returns the cached array when there is one; otherwise it resolves each name list from
        /// source into prefabs. A null ObjectDB or an unknown tier gives an empty array that is not
        /// cached, so a later call tries again.
        /// </summary>
        private static Humanoid.ItemSet[] Build(int tier, int key,
            Func<RenegadeTier, List<string[]>> source)
        {
            try
            {
                var db = ObjectDB.instance;
                var def = RenegadeTiers.Get(tier);
                if (db == null || def == null)
                {
                    return Array.Empty<Humanoid.ItemSet>();
                }

                // A different ObjectDB instance invalidates every cached array, because those
                // arrays hold the old database's prefabs.
                if (_db != db)
                {
                    _db = db;
                    Cache.Clear();
                }

                if (Cache.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                var sets = new List<Humanoid.ItemSet>();
                foreach (var names in source(def))
                {
                    var prefabs = new List<GameObject>();
                    foreach (var name in names)
                    {
                        var prefab = db.GetItemPrefab(name);
                        // Names missing from ObjectDB, or prefabs without an ItemDrop, are skipped
                        // without failing the rest of the set.
                        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                        {
                            if (Warned.Add(name))
                            {
                                Plugin.Log.LogWarning(
                                    string.Format("Отступники: предмета {0} нет в ObjectDB — пропущен (тир {1}).", name, tier));
                            }

                            continue;
                        }

                        prefabs.Add(prefab);
                    }

                    // A set whose names all failed to resolve is dropped, so the result can be
                    // shorter than the source or even empty; an empty result is still cached.
                    if (prefabs.Count > 0)
                    {
                        sets.Add(new Humanoid.ItemSet { m_name = def.Prefab, m_items = prefabs.ToArray() });
                    }
                }

                var result = sets.ToArray();
                Cache[key] = result;
                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and return an empty array without caching it, so the next call
                // builds again.
                Plugin.Log.LogError("Отступники: снаряжение не собрано: " + ex);
                return Array.Empty<Humanoid.ItemSet>();
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
    internal static class HealthPatch
    {
        /// <summary>
        /// Multiplies the game's base maximum health by the global multiplier, by the role factor
        /// (outcast or ordinary rules) and, for residents, by the resident multiplier.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            var tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                __result *= Plugin.HealthMultiplier.Value
                             * Factor(tag.Role, tag.IsLeader, tag.IsOutcast)
                             * (tag.IsResident ? ResidentHealth : 1f);
            }
        }

        /// <summary>
        /// Falls back to 1 when the resident setting is not bound and never goes below 1, so a
        /// configured 0.5 still yields 1.
        /// </summary>
        internal static float ResidentHealth =>
            ResidentConfig.HealthMultiplier == null ? 1f : Math.Max(1f, ResidentConfig.HealthMultiplier.Value);

        private static float Factor(RenegadeRole role, bool leader, bool outcast)
        {
            return outcast
                ? OutcastPlanner.HealthFactor(role, Plugin.Numbers(), Plugin.OutcastHealth.Value)
                : RoleRules.HealthFactor(role, leader, Plugin.Numbers());
        }

        /// <summary>
        /// Computes maximum health without a live character. Tier health 100, multiplier 1.5,
        /// factor 2, world level 0 and level 2 give 100 × 1.5 × 2 × 2 = 600. Level is clamped to at
        /// least 1, and world-level scaling applies only when a world level is set and Game exists.
        /// </summary>
        internal static float MaxHealth(RenegadeTier tier, RenegadeRole role, bool leader, int level, bool outcast = false)
        {
            var max = tier.Health * Plugin.HealthMultiplier.Value * Factor(role, leader, outcast);
            if (Game.m_worldLevel > 0 && Game.instance != null)
            {
                max *= Game.m_worldLevel * Game.instance.m_worldLevelEnemyHPMultiplier;
            }

            return max * Math.Max(1, level);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
    internal static class DamagePatch
    {
        /// <summary>
        /// Scales the random skill factor by the global multiplier, the role factor and the tag's
        /// aura factor; outcasts also get the outcast multiplier and the quality correction.
        /// </summary>
        private static void Postfix(Character __instance, ref float __result)
        {
            var tag = __instance.GetComponent<RenegadeTag>();
            if (tag != null)
            {
                __result *= Plugin.DamageMultiplier.Value
                            * RoleRules.DamageFactor(tag.Role, Plugin.Numbers())
                            * tag.AuraFactor
                            * (tag.IsOutcast ? Plugin.OutcastDamage.Value * QualityOff(__instance as Humanoid) : 1f);
            }
        }

        /// <summary>
        /// Cancels the damage gained from weapon quality, so an outcast hits as if its weapon were
        /// quality 1: a baseline of 20 against an actual 32 gives 20 / 32 = 0.625. No weapon,
        /// quality 1 or lower, or no gain returns 1, so this factor never raises damage.
        /// </summary>
        private static float QualityOff(Humanoid humanoid)
        {
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (weapon == null || weapon.m_quality <= 1
                || (weapon.m_worldLevel > 0 && Game.instance == null))
            {
                return 1f;
            }

            var baseline = weapon.GetDamage(1, weapon.m_worldLevel).GetTotalDamage();
            var actual = weapon.GetDamage(weapon.m_quality, weapon.m_worldLevel).GetTotalDamage();
            return baseline > 0 && actual > baseline ? baseline / actual : 1f;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ShieldFrontPatch
    {
        /// <summary>
        /// Acts only on the owning client, and only for living shield-role renegades that still
        /// carry a shield; a missing hit, tag or valid network view leaves the hit untouched.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (hit == null)
                {
                    return;
                }

                var tag = __instance.GetComponent<RenegadeTag>();
                if (tag == null || tag.Role != RenegadeRole.Shield || !tag.HasShield() || __instance.IsDead())
                {
                    return;
                }

                var view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                // When the hit has no horizontal direction, the direction is rebuilt from the
                // attacker toward this character; with no attacker it stays zero and IsFrontHit
                // decides.
                var dir = hit.m_dir;
                if (dir.x * dir.x + dir.z * dir.z < 1e-6f)
                {
                    var attacker = hit.GetAttacker();
                    dir = attacker != null ? __instance.transform.position - attacker.transform.position : Vector3.zero;
                }

                var facing = __instance.transform.forward;
                var numbers = Plugin.Numbers();
                if (RoleRules.IsFrontHit(facing.x, facing.z, dir.x, dir.z, numbers.ShieldArc))
                {
                    // Only hits inside the configured frontal arc get the shield modifier; other
                    // hits pass through unchanged.
                    hit.ApplyModifier(numbers.ShieldFrontDamage);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Отступники: щит: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class DropsPatch
    {
        private static string _text;
        private static string _tokensText;
        private static TokenTable _tokens;

        private static string _outcastText;
        private static TokenTable _outcastTokens;

        /// <summary>
        /// Replaces m_drops before the game builds its drop list. Mercenaries, smuggler crews and
        /// residents drop nothing, and pirate-camp members get no loot. Outcasts always get the
        /// token entry for their tier, and leaders outside pirate camps get the leader token.
        /// </summary>
        private static void Prefix(CharacterDrop __instance)
        {
            try
            {
                var tag = __instance.GetComponent<RenegadeTag>();
                if (tag != null && (tag.IsMercenary || tag.IsSmugglerCrew || tag.IsResident))
                {
                    __instance.m_drops = new List<CharacterDrop.Drop>();
                    return;
                }

                if (tag != null)
                {
                    var pirate = !tag.IsOutcast
                        && (OutcastPlanner.IsLabel(tag.Camp) || PiratePlanner.IsLabel(tag.Camp));
                    var drops = pirate ? new List<CharacterDrop.Drop>() : Current();
                    CharacterDrop.Drop token = tag.IsOutcast ? OutcastTokens(tag.m_tier)
                        : tag.IsLeader && !pirate ? Tokens(tag.m_tier) : null;
                    if (token != null)
                    {
                        // The list is copied before the token is added, so the shared cached list
                        // from Current is never changed.
                        drops = new List<CharacterDrop.Drop>(drops) { token };
                    }

                    __instance.m_drops = drops;
                }
            }
            catch (Exception ex)
            {
                // On any failure the character drops nothing instead of its prefab's default loot.
                __instance.m_drops = new List<CharacterDrop.Drop>();
                Plugin.Log.LogError("Отступники: добыча не задана: " + ex);
            }
        }

        /// <summary>
        /// Parses the loot setting only when its text changes and otherwise returns the cached
        /// list. Each entry is looked up first as an item and then as any scene prefab; names that
        /// resolve to neither are warned about and left out.
        /// </summary>
        private static List<CharacterDrop.Drop> Current()
        {
            var text = Plugin.LootDrops.Value ?? "";
            if (text == _text)
            {
                return _drops;
            }

            var warnings = new List<string>();
            var drops = new List<CharacterDrop.Drop>();
            foreach (var entry in LootRules.Parse(text, warnings))
            {
                var prefab = ObjectDB.instance?.GetItemPrefab(entry.Prefab);
                if (prefab == null)
                {
                    prefab = ZNetScene.instance?.GetPrefab(entry.Prefab);
                }

                if (prefab == null)
                {
                    warnings.Add("«" + entry.Prefab + "»: такого префаба нет");
                    continue;
                }

                drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab,
                    m_amountMin = entry.Min,
                    m_amountMax = entry.Max,
                    m_chance = entry.Chance
                });
            }

            foreach (var warning in warnings)
            {
                Plugin.Log.LogWarning("Отступники: Loot.Drops: " + warning + " — пропущено.");
            }

            // Text and list are stored together after parsing, so unchanged text skips both the
            // parse and its warnings.
            _text = text;
            _drops = drops;
            return drops;
        }

        /// <summary>
        /// Cached result of Current, paired with _text; it stays empty until the first parse.
        /// </summary>
        private static List<CharacterDrop.Drop> _drops = new List<CharacterDrop.Drop>();

        /// <summary>
        /// Rebuilds the outcast token table when none exists yet or when the setting's text has
        /// changed, logging its warnings once per change.
        /// </summary>
        private static CharacterDrop.Drop OutcastTokens(int tier)
        {
            var text = Plugin.OutcastTokens.Value ?? "";
            if (_outcastTokens == null || text != _outcastText)
            {
                var warnings = new List<string>();
                _outcastTokens = OutcastPlanner.Tokens(text, warnings);
                _outcastText = text;
                foreach (var warning in warnings)
                {
                    Plugin.Log.LogWarning("Отступники: Outcast.Tokens: " + warning + ".");
                }
            }

            return TokenDrop(_outcastTokens.Min(tier), _outcastTokens.Max(tier));
        }

        private static CharacterDrop.Drop Tokens(int tier)
        {
            var text = Plugin.LeaderTokens.Value ?? "";
            if (_tokens == null || text != _tokensText)
            {
                var warnings = new List<string>();
                _tokens = TokenTable.Parse(text, warnings);
                _tokensText = text;
                foreach (var warning in warnings)
                {
                    Plugin.Log.LogWarning("Отступники: Leader.Tokens: " + warning + ".");
                }
            }

            return TokenDrop(_tokens.Min(tier), _tokens.Max(tier));
        }

        /// <summary>
        /// A max of zero or less means no token. The drop is certain and not scaled by level. Max +
        /// 1 is passed because the game draws the amount with an exclusive upper bound, so min 2
        /// and max 3 give 2 or 3 tokens.
        /// </summary>
        private static CharacterDrop.Drop TokenDrop(int min, int max)
        {
            if (max <= 0)
            {
                return null;
            }

            var prefab = ObjectDB.instance?.GetItemPrefab("ElralixClanToken");
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Отступники: предмета ElralixClanToken нет в ObjectDB — жетоны не выпали.");
                return null;
            }

            return new CharacterDrop.Drop
            {
                m_prefab = prefab,
                m_amountMin = min,
                m_amountMax = max + 1,
                m_chance = 1f,
                m_levelMultiplier = false,
                m_dontScale = true
            };
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    internal static class RagdollLookPatch
    {
        /// <summary>
        /// Acts only on ragdolls of tagged humanoids: it copies model, skin, hair and beard from
        /// the character's ZDO so the body looks as it did in life, with model 0 and white colours
        /// when values are missing.
        /// </summary>
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            try
            {
                if (!isRagdoll || visEq == null || __instance.GetComponent<RenegadeTag>() == null)
                {
                    return;
                }

                var view = __instance.GetComponent<ZNetView>();
                var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }

                visEq.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
                visEq.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                visEq.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                visEq.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem, 0));
                visEq.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem, 0));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Отступники: облик тела после смерти: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    internal static class ClearNoLootPatch
    {
        /// <summary>
        /// Ids whose destruction should be recorded as dead; each entry is used up the first time
        /// it matches.
        /// </summary>
        internal static readonly HashSet<ZDOID> Removing = new HashSet<ZDOID>();

        /// <summary>
        /// Runs first among prefixes. When a queued id is destroyed, it is taken out of the set and
        /// written into the manager's dead ZDOs with the current network time in ticks. The Count
        /// check skips the set lookup in the usual empty case.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs)
        {
            try
            {
                if (Removing.Count > 0 && Removing.Remove(uid) && ZNet.instance != null)
                {
                    ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Отступники: удаление: " + ex);
            }
        }
    }
}
