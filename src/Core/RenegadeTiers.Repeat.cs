/*
 * Holds a fixed table of eight enemy tiers and maps tier numbers to prefab names and back. Each
 * tier carries a biome label, health, armour sets and pools of one-handed weapons, two-handed
 * weapons and shields. Get and TierOf check the 1..Count range, so callers get null or 0 instead
 * of an index error. Sets pairs every base outfit with every loadout that RoleRules returns for a
 * role. Items flattens a tier's own gear into one distinct list.
 */
namespace Renegades.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    // Карточки яруса врага (ТЗ §6.6.1).
    public static class RenegadeTiers
    {
        /// <summary>
        /// Must equal All.Length, because Get checks against Count and then indexes All[tier - 1].
        /// A tier added without raising Count is unreachable, and a Count above the array length
        /// makes Get throw.
        /// </summary>
        public const int Count = 8;

        /// <summary>
        /// PrefabName builds every name from this prefix and TierOf recognizes only names that
        /// start with it, so changing it renames all renegade prefabs at once.
        /// </summary>
        public const string PrefabPrefix = "Elralix_Renegade_T";

        // All[i] — ярус i+1.
        public static readonly RenegadeTier[] All = new[]
        {
            new RenegadeTier
            {
                // Get finds a tier by its position in All, not by this field, so entries must stay
                // in order with Tier equal to index + 1; Sets passes this value to RenegadeStaffs.
                Tier = 1,
                Biome = "Луга",
                Health = 80f,
                ArmorSets = new[]
                {
                    new[] { "ArmorRagsChest", "ArmorRagsLegs" },
                    new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide" },
                },
                OneHanded = new[] { "AxeFlint", "Club", "AxeStone" },
                Shields = new[] { "ShieldWood", "ShieldWoodTower" },
            },
            new RenegadeTier
            {
                Tier = 2,
                Biome = "Чёрный лес",
                Health = 150f,
                ArmorSets = new[]
                {
                    new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeDeerHide" },
                    new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide" },
                },
                OneHanded = new[] { "SwordBronze", "AxeBronze", "MaceBronze" },
                TwoHanded = new[] { "AtgeirBronze" },
                Shields = new[] { "ShieldBronzeBuckler", "ShieldBoneTower" },
            },
            new RenegadeTier
            {
                Tier = 3,
                Biome = "Болото",
                Health = 250f,
                ArmorSets = new[]
                {
                    new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide" },
                    new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" },
                },
                OneHanded = new[] { "SwordIron", "AxeIron", "MaceIron" },
                TwoHanded = new[] { "AtgeirIron", "SledgeIron", "Battleaxe" },
                Shields = new[] { "ShieldBanded", "ShieldIronTower", "ShieldIronBuckler" },
            },
            new RenegadeTier
            {
                Tier = 4,
                Biome = "Горы",
                Health = 400f,
                ArmorSets = new[]
                {
                    new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
                    new[] { "ArmorFenringChest", "ArmorFenringLegs", "HelmetFenring", "CapeWolf" },
                },
                OneHanded = new[] { "SwordSilver", "MaceSilver" },
                TwoHanded = new[] { "BattleaxeCrystal" },
                Shields = new[] { "ShieldSilver", "ShieldSerpentscale" },
            },
            new RenegadeTier
            {
                Tier = 5,
                Biome = "Равнины",
                Health = 550f,
                ArmorSets = new[]
                {
                    new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" },
                    new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLinen" },
                },
                OneHanded = new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle" },
                TwoHanded = new[] { "AtgeirBlackmetal", "BattleaxeBlackmetal" },
                Shields = new[] { "ShieldBlackmetal", "ShieldBlackmetalTower" },
            },
            new RenegadeTier
            {
                Tier = 6,
                Biome = "Туманные земли",
                Health = 800f,
                ArmorSets = new[]
                {
                    new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
                    new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" },
                },
                OneHanded = new[] { "SwordMistwalker", "AxeJotunBane" },
                TwoHanded = new[] { "THSwordKrom", "AtgeirHimminAfl", "SledgeDemolisher" },
                Shields = new[] { "ShieldCarapace", "ShieldCarapaceBuckler" },
            },
            new RenegadeTier
            {
                Tier = 7,
                Biome = "Пепельные земли",
                Health = 1100f,
                ArmorSets = new[]
                {
                    new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh" },
                    new[] { "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood", "CapeAsksvin" },
                },
                OneHanded = new[] { "SwordNiedhogg", "MaceEldner" },
                TwoHanded = new[] { "THSwordSlayer" },
                Shields = new[] { "ShieldFlametal", "ShieldFlametalTower" },
            },
            new RenegadeTier
            {
                Tier = 8,
                Biome = "Дальний Север",
                Health = 1500f,
                ArmorSets = new[]
                {
                    new[] { "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetDNHeavy", "CapeDeepNorth" },
                    new[] { "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs", "HelmetDNMediumHood", "CapeDeepNorth" },
                },
                OneHanded = new[] { "SwordGold", "AxeGold", "MaceGold" },
                TwoHanded = new[] { "THSwordGold", "BattleaxeGold", "SledgeGold", "AtgeirGold" },
                Shields = new[] { "ShieldGold", "ShieldGoldTower" },
            },
        };

        /// <summary>
        /// No range check. For example, PrefabName(3) gives "Elralix_Renegade_T3" and PrefabName(9)
        /// gives "Elralix_Renegade_T9" even though tier 9 does not exist.
        /// </summary>
        public static string PrefabName(int tier)
        {
            return PrefabPrefix + tier;
        }

        /// <summary>
        /// Gives null for 0, negative numbers or anything above Count. For example, Get(1) is
        /// All[0] and Get(9) is null.
        /// </summary>
        public static RenegadeTier Get(int tier)
        {
            if (tier < 1 || tier > Count)
            {
                return null;
            }

            return All[tier - 1];
        }

        // Ярус по имени префаба; 0 — не наш. "Elralix_Renegade_T2sshaman" не матчится.
        public static int TierOf(string prefab)
        {
            // The ordinal comparison makes the prefix case-sensitive, and null is rejected before
            // any parsing.
            if (prefab == null || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal))
            {
                return 0;
            }

            int tier;
            // The round trip through PrefabName rejects suffixes that parse but are not in
            // canonical form. "T02" and "T+2" both parse as 2 but rebuild as "T2", so they give 0.
            // "T9" parses but Get(9) is null, so it also gives 0.
            return int.TryParse(prefab.Substring(PrefabPrefix.Length), out tier)
                && Get(tier) != null && PrefabName(tier) == prefab
                    ? tier
                    : 0;
        }

        /// <summary>
        /// Mage role through this overload passes MageSchool.None to the loadout lookup.
        /// </summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role = RenegadeRole.None)
        {
            return Sets(tier, role, MageSchool.None);
        }

        // Комплекты яруса, каждый дополнен арсеналом роли (RoleRules).
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role, MageSchool school)
        {
            // Each entry in extra is appended to every base set; when the list is empty, the base
            // sets pass through unchanged.
            var extra = RoleRules.Loadouts(tier, role, school);

            // T6-8: в комплект Мейджа входит свой посох (RenegadeStaffs), ТЗ §6.6.5.
            var bases = role == RenegadeRole.Mage && RenegadeStaffs.TierHasMages(tier.Tier)
                ? new[] { RenegadeStaffs.Outfit(tier.Tier) }
                : tier.ArmorSets.Length == 0 ? new[] { Array.Empty<string>() } : tier.ArmorSets;

            // A Mage in a tier where RenegadeStaffs.TierHasMages holds gets one base, the staff
            // outfit, in place of the tier's armour sets. A tier with no armour sets still gets
            // one empty base, so its loadouts are not dropped.
            var result = new List<string[]>();
            foreach (var set in bases)
            {
                if (extra.Count == 0)
                {
                    // ToArray hands back a copy, so a caller that edits the result cannot change
                    // the shared tier table.
                    result.Add(set.ToArray());
                    continue;
                }

                foreach (var loadout in extra)
                {
                    // Armour items come first, then loadout items. For example, 2 armour sets and
                    // 3 loadouts give 6 arrays, and the same 2 sets with no loadouts give 2.
                    result.Add(set.Concat(loadout).ToArray());
                }
            }

            return result;
        }

        /// <summary>
        /// Covers only the tier's own armour, weapons and shields, not role loadouts or staff
        /// outfits. Distinct collapses repeats, so tier 5's "ArmorPaddedCuirass", which appears in
        /// both sets, is listed once.
        /// </summary>
        public static IEnumerable<string> Items(RenegadeTier tier)
        {
            return tier.ArmorSets.SelectMany(s => s)
                .Concat(tier.OneHanded)
                .Concat(tier.TwoHanded)
                .Concat(tier.Shields)
                .Distinct(StringComparer.Ordinal);
        }
    }
}
