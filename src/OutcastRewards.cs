/*
 * Reaches a separate rewards mod only through reflection, so this code still runs when that mod is
 * absent. Look resolves the catalog's static Current property and the static DropAt method once,
 * and the other methods use those cached handles. Candidates and ItemRewards pass a pool of reward
 * ids through the catalog's TryGet and filter them. Candidates also sorts each item into the slot
 * an outcast would wear it in. CreateItem, Floats and DropAt then act on single ids, and Missing
 * turns absent pieces into a readable reason.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    internal static class OutcastRewards
    {
        /// <summary>
        /// Set by the first Look call whether or not the types were found, and never reset, so a
        /// handle that came back null stays null.
        /// </summary>
        private static bool _checked;
        /// <summary>
        /// _current is the catalog's static Current property; _dropAt and _createItem are the
        /// external static methods, each null when its type or exact signature is absent.
        /// </summary>
        private static PropertyInfo _current;
        private static MethodInfo _dropAt;
        private static MethodInfo _createItem;
        /// <summary>
        /// Guards the lookup of CreateItem, which runs separately from Look.
        /// </summary>
        private static bool _createChecked;

        /// <summary>
        /// Resolves types by full name; the DropAt overload must take a position and then two
        /// strings, matching the call in DropAt below.
        /// </summary>
        private static void Look()
        {
            if (_checked)
            {
                return;
            }

            _checked = true;
            var catalog = AccessTools.TypeByName("EventRewards.ServerCatalog");
            _current = catalog == null ? null : AccessTools.Property(catalog, "Current");
            var external = AccessTools.TypeByName("EventRewards.ExternalRewards");
            _dropAt = external == null ? null :
                AccessTools.Method(external, "DropAt", new[] { typeof(Vector3), typeof(string), typeof(string) });
        }

        /// <summary>
        /// Returns null only when both the catalog property and DropAt were found; otherwise
        /// returns a message for the first missing piece, which DropAt hands back to its caller.
        /// </summary>
        internal static string Missing()
        {
            Look();
            if (_current == null)
            {
                return "нет Event Rewards (ServerCatalog)";
            }

            return _dropAt == null ? "Event Rewards без ExternalRewards.DropAt (нужна 0.5.31+)" : null;
        }

        /// <summary>
        /// Returns, in pool order, the entries an outcast can wear; for each id left out it appends
        /// a reason to skipped when skipped is not null.
        /// </summary>
        internal static List<OutcastCandidate> Candidates(string[] pool, List<string> skipped)
        {
            var result = new List<OutcastCandidate>();
            Look();
            var catalog = _current == null ? null : _current.GetValue(null, null);
            // TryGet is looked up on the catalog object's runtime type on every call; a missing
            // catalog or method skips the whole pool with a single message.
            var tryGet = catalog == null ? null : AccessTools.Method(catalog.GetType(), "TryGet");
            if (tryGet == null)
            {
                skipped?.Add("набор Event Rewards недоступен");
                return result;
            }

            foreach (var id in pool)
            {
                // TryGet follows the try pattern: the id goes in args[0], and after Invoke the out
                // value comes back in args[1].
                object[] args = { id, null };
                object reward = (bool)tryGet.Invoke(catalog, args) ? args[1] : null;
                if (reward == null)
                {
                    skipped?.Add(id + " — нет в наборе Event Rewards");
                    continue;
                }

                var type = reward.GetType();
                var prefab = AccessTools.Property(type, "BasePrefab")?.GetValue(reward) as string ?? "";
                // A reward flagged Plain is skipped here, so it never becomes a candidate.
                var plainValue = AccessTools.Property(type, "Plain")?.GetValue(reward) is bool bv && bv;
                if (plainValue)
                {
                    skipped?.Add(id + " — простая награда стопкой");
                    continue;
                }

                // Missing or non-int properties fall back to quality 1 and variant 0, and the
                // candidate clamps them later, so a quality of 0 becomes 1 and a variant of -2
                // becomes 0.
                var quality = AccessTools.Property(type, "Quality")?.GetValue(reward) is int q ? q : 1;
                var variant = AccessTools.Property(type, "Variant")?.GetValue(reward) is int variantValue
                    ? variantValue
                    : 0;

                // An empty or unknown base prefab, or an ObjectDB that is not yet loaded, leaves
                // itemDrop null, and the entry is then skipped as not wearable.
                var prefabObject = ObjectDB.instance?.GetItemPrefab(prefab);
                var itemDrop = prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
                var spell = SpellOf(reward);

                // Magic is tested first, so a weapon with a spell or a magic skill becomes Magic
                // instead of reaching SlotOf, which would reject it.
                var slot = itemDrop == null ? OutcastSlot.None
                    : IsMagic(itemDrop.m_itemData.m_shared, spell) ? OutcastSlot.Magic
                    : SlotOf(itemDrop.m_itemData.m_shared);

                if (slot == OutcastSlot.None)
                {
                    skipped?.Add(id + " (" + prefab + ") — не надевается изгоем");
                    continue;
                }

                // Prefab stores the ObjectDB object's name rather than the catalog string, and
                // School is filled in only for magic items.
                result.Add(new OutcastCandidate
                {
                    RewardId = id,
                    Prefab = prefabObject.name,
                    Slot = slot,
                    Quality = Math.Max(1, quality),
                    Variant = Math.Max(0, variant),
                    School = slot == OutcastSlot.Magic
                        ? MagePlanner.SchoolOfMagic(prefabObject.name, spell)
                        : MageSchool.None
                });
            }

            return result;
        }

        /// <summary>
        /// Stackable items and items other than weapons are never magic; any named spell makes a
        /// weapon magic whatever its skill, and otherwise the skill type decides.
        /// </summary>
        internal static bool IsMagic(ItemDrop.ItemData.SharedData s, string spell)
        {
            if (s == null || s.m_maxStackSize > 1)
            {
                return false;
            }

            if (s.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(spell))
            {
                return true;
            }

            return s.m_skillType == Skills.SkillType.ElementalMagic
                || s.m_skillType == Skills.SkillType.BloodMagic;
        }

        /// <summary>
        /// Reads an optional Spell property by name and normalises it: a missing value, an empty
        /// string or the text None give an empty string, and anything else is lower-cased, so
        /// Fireball becomes fireball.
        /// </summary>
        private static string SpellOf(object def)
        {
            var spell = AccessTools.Property(def.GetType(), "Spell")?.GetValue(def)?.ToString() ?? "";
            return spell == "" || spell == "None" ? "" : spell.ToLowerInvariant();
        }

        /// <summary>
        /// Maps a single, non-stackable item to the outfit slot it fills; every other item type
        /// gives None.
        /// </summary>
        internal static OutcastSlot SlotOf(ItemDrop.ItemData.SharedData s)
        {
            if (s == null || s.m_maxStackSize > 1)
            {
                return OutcastSlot.None;
            }

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    // Weapons with no attack, projectile weapons and magic-skill weapons are
                    // rejected, so only other weapons reach a weapon slot.
                    if (s.m_attack == null || s.m_attack.m_attackType == Attack.AttackType.Projectile
                        || s.m_skillType == Skills.SkillType.ElementalMagic
                        || s.m_skillType == Skills.SkillType.BloodMagic)
                    {
                        return OutcastSlot.None;
                    }

                    return s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        ? OutcastSlot.OneHanded
                        : OutcastSlot.TwoHanded;
                case ItemDrop.ItemData.ItemType.Shield:  return OutcastSlot.Shield;
                case ItemDrop.ItemData.ItemType.Helmet:  return OutcastSlot.Helmet;
                case ItemDrop.ItemData.ItemType.Chest:   return OutcastSlot.Chest;
                case ItemDrop.ItemData.ItemType.Legs:    return OutcastSlot.Legs;
                case ItemDrop.ItemData.ItemType.Shoulder: return OutcastSlot.Cape;
                default: return OutcastSlot.None;
            }
        }

        /// <summary>
        /// Walks the catalog the same way as Candidates but does no slot check; it keeps every id
        /// whose base prefab exists in ObjectDB with an ItemDrop.
        /// </summary>
        internal static List<string> ItemRewards(string[] pool, List<string> skipped)
        {
            var result = new List<string>();
            Look();
            var catalog = _current == null ? null : _current.GetValue(null, null);
            var tryGet = catalog == null ? null : AccessTools.Method(catalog.GetType(), "TryGet");
            if (tryGet == null)
            {
                skipped?.Add("набор Event Rewards недоступен");
                return result;
            }

            foreach (var id in pool)
            {
                object[] args = { id, null };
                object reward = (bool)tryGet.Invoke(catalog, args) ? args[1] : null;
                if (reward == null)
                {
                    skipped?.Add(id + " — нет в наборе Event Rewards");
                    continue;
                }

                var type = reward.GetType();
                var prefab = AccessTools.Property(type, "BasePrefab")?.GetValue(reward) as string ?? "";
                var plainValue = AccessTools.Property(type, "Plain")?.GetValue(reward) is bool bv && bv;
                if (plainValue)
                {
                    skipped?.Add(id + " — простая награда стопкой");
                    continue;
                }

                var resolves = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() != null;
                if (!resolves)
                {
                    skipped?.Add(id + " (" + prefab + ") — основы нет в ObjectDB");
                    continue;
                }

                result.Add(id);
            }

            return result;
        }

        /// <summary>
        /// Resolves ExternalRewards.CreateItem(string, out string) once and then invokes it as a
        /// static method; when the item is null, error takes the out message from args[1] or a
        /// fallback text, and on success error is null.
        /// </summary>
        internal static ItemDrop.ItemData CreateItem(string rewardId, out string error)
        {
            if (!_createChecked)
            {
                _createChecked = true;
                var external = AccessTools.TypeByName("EventRewards.ExternalRewards");
                _createItem = external == null ? null : AccessTools.Method(external, "CreateItem",
                    new[] { typeof(string), typeof(string).MakeByRefType() });
            }

            if (_createItem == null)
            {
                error = "Event Rewards без ExternalRewards.CreateItem (нужна 0.5.31+)";
                return null;
            }

            object[] args = { rewardId, null };
            var item = (ItemDrop.ItemData)_createItem.Invoke(null, args);
            error = item != null ? null : args[1] as string ?? "неизвестная ошибка";
            return item;
        }

        /// <summary>
        /// Returns true only when the reward exists and its base prefab carries a Floating
        /// component; an empty id, a missing catalog or an unknown prefab all give false.
        /// </summary>
        internal static bool Floats(string rewardId)
        {
            Look();
            var catalog = _current == null ? null : _current.GetValue(null, null);
            var tryGet = catalog == null ? null : AccessTools.Method(catalog.GetType(), "TryGet");
            if (tryGet == null || string.IsNullOrEmpty(rewardId))
            {
                return false;
            }

            object[] args = { rewardId, null };
            if (!(bool)tryGet.Invoke(catalog, args) || args[1] == null)
            {
                return false;
            }

            var type = args[1].GetType();
            var prefab = AccessTools.Property(type, "BasePrefab")?.GetValue(args[1]) as string ?? "";
            var obj = prefab == "" ? null : ObjectDB.instance?.GetItemPrefab(prefab);
            return obj != null && obj.GetComponent<Floating>() != null;
        }

        /// <summary>
        /// Returns the string result of the external method, or, when the catalog or DropAt is
        /// missing, the reason from Missing without invoking anything.
        /// </summary>
        internal static string DropAt(Vector3 position, string rewardId, string reason)
        {
            var missing = Missing();
            if (missing != null)
            {
                return missing;
            }

            return (string)_dropAt.Invoke(null, new object[] { position, rewardId, reason });
        }
    }
}
