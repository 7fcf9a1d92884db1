/*
 * Reads equipment rewards from another mod's assembly only by reflection, and each member found
 * missing turns into a message or a skip instead of an error. Look resolves the catalog's Current
 * property and its DropAt method once, and Missing reports a failed lookup. Candidates and
 * ItemRewards pass a pool of reward ids through the catalog's TryGet and skip unusable ones with a
 * reason in skipped. Candidates also sorts each item into an outcast slot with IsMagic and SlotOf.
 * CreateItem, Floats and DropAt then act on single reward ids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Снаряжение изгоев из наград соседнего мода Event Rewards: его API читается через рефлексию.
    internal static class OutcastRewards
    {
        /// <summary>
        /// _checked and _createChecked make each reflection lookup run once per process; a member
        /// not found then stays null.
        /// </summary>
        static bool _checked;
        static PropertyInfo _current;
        static MethodInfo _dropAt;
        static MethodInfo _createItem;
        static bool _createChecked;

        static void Look()
        {
            if (_checked) return;
            _checked = true;
            Type catalog = AccessTools.TypeByName("EventRewards.ServerCatalog");
            // Each step tolerates an absent type and leaves the member null.
            _current = catalog == null ? null : AccessTools.Property(catalog, "Current");
            Type rewards = AccessTools.TypeByName("EventRewards.ExternalRewards");
            // DropAt must match exactly the parameter list Vector3, string, string.
            _dropAt = rewards == null ? null : AccessTools.Method(rewards, "DropAt",
                new[] { typeof(Vector3), typeof(string), typeof(string) });
        }

        // Что не так с интеграцией, в одном месте.
        internal static string Missing()
        {
            // Returns null when both members resolved, otherwise the first problem found, with the
            // catalog checked before DropAt.
            Look();
            if (_current == null) return "нет Event Rewards (ServerCatalog)";
            if (_dropAt == null) return "Event Rewards без ExternalRewards.DropAt (нужна 0.5.31+)";
            return null;
        }

        internal static List<OutcastCandidate> Candidates(string[] pool, List<string> skipped)
        {
            List<OutcastCandidate> found = new List<OutcastCandidate>();
            Look();
            // Current is static and read with a null target; the set's TryGet is looked up on its
            // runtime type at every call.
            object set = _current?.GetValue(null);
            MethodInfo tryGet = set == null ? null : AccessTools.Method(set.GetType(), "TryGet");
            if (tryGet == null)
            {
                skipped?.Add("набор Event Rewards недоступен");
                return found;
            }
            foreach (string id in pool)
            {
                // TryGet takes the id and an out parameter; reflection writes that out value back
                // into seen[1].
                object[] seen = { id, null };
                object def = (bool)tryGet.Invoke(set, seen) ? seen[1] : null;
                if (def == null)
                {
                    skipped?.Add(id + " — нет в наборе Event Rewards");
                    continue;
                }
                Type t = def.GetType();
                string basePrefab = AccessTools.Property(t, "BasePrefab")?.GetValue(def) as string ?? "";
                object plainValue = AccessTools.Property(t, "Plain")?.GetValue(def);
                object qualityValue = AccessTools.Property(t, "Quality")?.GetValue(def);
                object variantValue = AccessTools.Property(t, "Variant")?.GetValue(def);
                // Plain counts only when the property exists and holds true; a missing property
                // means the reward is not plain.
                bool plainReward = plainValue is bool b && b;
                if (plainReward) { skipped?.Add(id + " — простая награда стопкой"); continue; }

                GameObject prefab = ObjectDB.instance?.GetItemPrefab(basePrefab);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                string spell = SpellOf(def);
                // Magic is tested before SlotOf, because SlotOf rejects magic-skill weapons; a
                // missing base prefab or ItemDrop gives None.
                OutcastSlot slot = drop == null ? OutcastSlot.None
                    : IsMagic(drop.m_itemData.m_shared, spell) ? OutcastSlot.Magic
                    : SlotOf(drop.m_itemData.m_shared);
                if (slot == OutcastSlot.None) { skipped?.Add(id + " (" + basePrefab + ") — не надевается изгоем"); continue; }
                // Stores the ObjectDB prefab's own name, with quality at least 1 and variant at
                // least 0; non-int values fall back to 1 and 0, and only magic items get a school.
                found.Add(new OutcastCandidate
                {
                    RewardId = id,
                    Prefab = prefab.name,
                    Slot = slot,
                    Quality = qualityValue is int ql ? Math.Max(1, ql) : 1,
                    Variant = variantValue is int v ? Math.Max(0, v) : 0,
                    School = slot == OutcastSlot.Magic ? MagePlanner.SchoolOfMagic(prefab.name, spell) : MageSchool.None,
                });
            }
            return found;
        }

        // Магическое — оружие с заклинанием награды или с навыком магии.
        internal static bool IsMagic(ItemDrop.ItemData.SharedData s, string spell)
        {
            // Only non-stackable one-handed, two-handed or left two-handed weapons qualify; any
            // non-empty spell name is enough, and otherwise the skill must be elemental or blood
            // magic.
            if (s == null || s.m_maxStackSize > 1) return false;
            if (s.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return false;
            if (!string.IsNullOrEmpty(spell)) return true;
            return s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic;
        }

        static string SpellOf(object def)
        {
            object spell = AccessTools.Property(def.GetType(), "Spell")?.GetValue(def);
            string text = spell?.ToString() ?? "";
            // The property's text is lowered; an empty value and the text None both mean no spell.
            return text == "" || text == "None" ? "" : text.ToLowerInvariant();
        }

        internal static OutcastSlot SlotOf(ItemDrop.ItemData.SharedData s)
        {
            // Складывающееся стопкой — носить нечем.
            if (s == null || s.m_maxStackSize > 1) return OutcastSlot.None;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    // Weapons with no attack or a projectile attack, and magic-skill weapons, get
                    // no melee slot; left two-handed weapons fall to default and get None here.
                    if (s.m_attack == null || s.m_attack.m_attackType == Attack.AttackType.Projectile) return OutcastSlot.None;
                    if (s.m_skillType == Skills.SkillType.ElementalMagic || s.m_skillType == Skills.SkillType.BloodMagic) return OutcastSlot.None;
                    return s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? OutcastSlot.OneHanded : OutcastSlot.TwoHanded;
                case ItemDrop.ItemData.ItemType.Shield: return OutcastSlot.Shield;
                case ItemDrop.ItemData.ItemType.Helmet: return OutcastSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest: return OutcastSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs: return OutcastSlot.Legs;
                // Shoulder items are worn in the cape slot.
                case ItemDrop.ItemData.ItemType.Shoulder: return OutcastSlot.Cape;
                default: return OutcastSlot.None;
            }
        }

        /// <summary>
        /// Same catalog walk as Candidates but without slot checks: it keeps every id whose reward
        /// exists, is not plain and has an ItemDrop base prefab in ObjectDB.
        /// </summary>
        internal static List<string> ItemRewards(string[] pool, List<string> skipped)
        {
            List<string> ok = new List<string>();
            Look();
            object set = _current?.GetValue(null);
            MethodInfo tryGet = set == null ? null : AccessTools.Method(set.GetType(), "TryGet");
            if (tryGet == null)
            {
                skipped?.Add("набор Event Rewards недоступен");
                return ok;
            }
            foreach (string id in pool)
            {
                object[] seen = { id, null };
                object def = (bool)tryGet.Invoke(set, seen) ? seen[1] : null;
                if (def == null)
                {
                    skipped?.Add(id + " — нет в наборе Event Rewards");
                    continue;
                }
                Type t = def.GetType();
                string basePrefab = AccessTools.Property(t, "BasePrefab")?.GetValue(def) as string ?? "";
                object plain = AccessTools.Property(t, "Plain")?.GetValue(def);
                if (plain is bool b && b)
                {
                    skipped?.Add(id + " — простая награда стопкой");
                    continue;
                }
                if (ObjectDB.instance?.GetItemPrefab(basePrefab)?.GetComponent<ItemDrop>() == null)
                {
                    skipped?.Add(id + " (" + basePrefab + ") — основы нет в ObjectDB");
                    continue;
                }
                ok.Add(id);
            }
            return ok;
        }

        internal static ItemDrop.ItemData CreateItem(string rewardId, out string error)
        {
            // CreateItem is resolved apart from Look, once, with the signature string and out
            // string.
            if (!_createChecked)
            {
                _createChecked = true;
                Type rewards = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _createItem = rewards == null ? null : AccessTools.Method(rewards, "CreateItem",
                    new[] { typeof(string), typeof(string).MakeByRefType() });
            }
            if (_createItem == null) { error = "Event Rewards без ExternalRewards.CreateItem (нужна 0.5.31+)"; return null; }
            object[] args = { rewardId, null };
            ItemDrop.ItemData item = (ItemDrop.ItemData)_createItem.Invoke(null, args);
            // A null item means failure; the out argument in args[1] carries the message, with a
            // fallback when it is not a string.
            error = item != null ? null : (args[1] as string ?? "неизвестная ошибка");
            return item;
        }

        // Есть ли у префаба основы награды Floating.
        internal static bool Floats(string rewardId)
        {
            Look();
            object set = _current?.GetValue(null);
            MethodInfo tryGet = set == null ? null : AccessTools.Method(set.GetType(), "TryGet");
            // Any missing piece, whether catalog, TryGet, id, reward, base prefab name or prefab,
            // gives false.
            if (tryGet == null || string.IsNullOrEmpty(rewardId)) return false;
            object[] seen = { rewardId, null };
            object def = (bool)tryGet.Invoke(set, seen) ? seen[1] : null;
            string basePrefab = def == null ? "" : AccessTools.Property(def.GetType(), "BasePrefab")?.GetValue(def) as string ?? "";
            GameObject prefab = basePrefab == "" ? null : ObjectDB.instance?.GetItemPrefab(basePrefab);
            return prefab != null && prefab.GetComponent<Floating>() != null;
        }

        internal static string DropAt(Vector3 position, string rewardId, string reason)
        {
            string missing = Missing();
            // Missing ensures that _dropAt is resolved before the invoke; the method's string
            // result is returned unchanged.
            if (missing != null) return missing;
            return (string)_dropAt.Invoke(null, new object[] { position, rewardId, reason });
        }
    }
}
