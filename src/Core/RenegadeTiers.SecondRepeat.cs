/*
 * Holds the data for eight renegade tiers: each has health, a biome label, armor sets, one-handed
 * and two-handed weapons, and shields. It also provides helpers that convert between tier numbers
 * and prefab names. PrefabName and TierOf are inverses: a name parses back to a tier only if
 * PrefabName would produce exactly that name for a tier from 1 to Count. Every other name gives 0.
 * Sets combines the chosen armor, or a mage outfit, with each weapon loadout from
 * RoleRules.Loadouts to list every full equipment combination. Items flattens a tier into its
 * distinct item names.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Renegades.Core
{
    /// <summary>
    /// Уровни отступников: здоровье, биом, комплекты доспехов и оружие.
    /// Префабов ровно по числу уровней (Elralix_Renegade_T1..T8); этот класс — только данные.
    /// </summary>
    public static class RenegadeTiers
    {
        /// <summary>
        /// Must equal the length of All, because Get and TierOf use it as the upper bound for valid
        /// tier numbers.
        /// </summary>
        public const int Count = 8;
        public const string PrefabPrefix = "Elralix_Renegade_T";

        /// <summary>
        /// Indexed by tier minus one, so entries must stay in ascending Tier order with no gaps.
        /// For example, Get(3) returns All[2].
        /// </summary>
        public static readonly RenegadeTier[] All =
        {
            new RenegadeTier
            {
                Tier = 1,
                Biome = "Луга",
                Health = 80,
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
                Health = 150,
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
                Health = 250,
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
                Health = 400,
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
                Health = 550,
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
                Health = 800,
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
                Health = 1100,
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
                Health = 1500,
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
        /// Builds names such as "Elralix_Renegade_T3" for 3. It does not check the range, so 0 or 9
        /// produce names that TierOf rejects.
        /// </summary>
        public static string PrefabName(int tier) => PrefabPrefix + tier;

        /// <summary>
        /// Returns null outside 1..Count instead of throwing, so callers must check for null.
        /// </summary>
        public static RenegadeTier Get(int tier) =>
            tier >= 1 && tier <= Count ? All[tier - 1] : null;

        /// <summary>
        /// Returns 0 for null, a foreign prefix, a non-number or an out-of-range number. The final
        /// comparison with PrefabName rejects suffixes that int.TryParse would still accept, such
        /// as "03", "+3" or " 3". Only the exact form maps back, so "Elralix_Renegade_T3" gives 3.
        /// </summary>
        public static int TierOf(string prefab) =>
            prefab != null && prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal) &&
            int.TryParse(prefab.Substring(PrefabPrefix.Length), out int t) &&
            Get(t) != null && PrefabName(t) == prefab
                ? t : 0;

        /// <summary>
        /// Комплекты доспехов с наборами оружия, но без щита.
        /// </summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role = RenegadeRole.None) =>
            Sets(tier, role, MageSchool.None);

        /// <summary>
        /// Produces one array per pair of armor set and weapon loadout, containing the armor items
        /// followed by the loadout items. Two armor sets and three loadouts give six arrays. With
        /// no loadouts, the result has one copy of each armor set. Nothing from tier.Shields is
        /// added here.
        /// </summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role, MageSchool school)
        {
            // The loadouts depend on role and mage school. An empty list means the result contains
            // armor only.
            var loadouts = RoleRules.Loadouts(tier, role, school);
            // Маг уровня с магами берёт свой комплект целиком; прочие роли — ArmorSets уровня.
            var armor = role == RenegadeRole.Mage && RenegadeStaffs.TierHasMages(tier.Tier)
                ? new[] { RenegadeStaffs.Outfit(tier.Tier) }
                : tier.ArmorSets.Length == 0 ? new[] { Array.Empty<string>() } : tier.ArmorSets;
            // When ArmorSets is empty, a single empty set stands in for it, so the loop still
            // emits the weapon-only loadouts instead of returning nothing.
            var sets = new List<string[]>();
            foreach (var armorSet in armor)
            {
                // ToArray and Concat().ToArray() create new arrays, so changing a returned set
                // does not alter the tier's shared arrays.
                if (loadouts.Count == 0)
                    sets.Add(armorSet.ToArray());
                else
                    foreach (var weapon in loadouts)
                        sets.Add(armorSet.Concat(weapon).ToArray());
            }
            return sets;
        }

        /// <summary>
        /// Returns every item name listed on the tier, in the order armor, one-handed, two-handed,
        /// shields, with duplicates removed by ordinal comparison. For example, tier 5 lists
        /// ArmorPaddedCuirass in both sets, but it appears once here. Mage outfits from
        /// RenegadeStaffs are not included.
        /// </summary>
        public static IEnumerable<string> Items(RenegadeTier tier) =>
            tier.ArmorSets.SelectMany(s => s)
                .Concat(tier.OneHanded)
                .Concat(tier.TwoHanded)
                .Concat(tier.Shields)
                .Distinct(StringComparer.Ordinal);
    }
}
