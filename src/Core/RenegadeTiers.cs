using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>One tier of renegade kit: health, biome, armour sets and weapons.

    ///
    /// An entry of <see cref="OneHanded"/> is held with every one of <see cref="Shields"/>
    /// in turn; <see cref="TwoHanded"/> weapons carry no shield, so they are alternatives
    /// to a held set.</summary>
    public sealed class RenegadeTier
    {
        public int Tier;
        public float Health;
        public string Biome = "";
        public string Prefab => RenegadeTiers.PrefabName(Tier);

        /// <summary>Each entry is one coherent set: chest, legs — and, where there is one, helmet and cape.</summary>
        public string[][] ArmorSets = Array.Empty<string[]>();

        public string[] OneHanded = Array.Empty<string>();
        public string[] TwoHanded = Array.Empty<string>();
        public string[] Shields = Array.Empty<string>();
    }

    /// <summary>
    /// The eight renegade tiers, one per biome.
    /// </summary>
    public static class RenegadeTiers
    {
        /// <summary>
        /// Must equal the length of All, since Get reads All[tier - 1].
        /// </summary>
        public const int Count = 8;

        /// <summary>Prefab names start with this.</summary>
        public const string PrefabPrefix = "Elralix_Renegade_T";

        public static string PrefabName(int tier) => PrefabPrefix + tier;

        /// <summary>The tier with this number, or null if there is none.</summary>
        public static RenegadeTier Get(int tier) => tier < 1 || tier > Count ? null : All[tier - 1];

        /// <summary>The tier a prefab was built from, or 0 if the name is not one of ours.</summary>
        public static int TierOf(string prefab)
        {
            if (prefab == null || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return 0;
            // int.TryParse also accepts forms such as "+3" or "03". The round trip on the next
            // line rejects them.
            if (!int.TryParse(prefab.Substring(PrefabPrefix.Length), out int tier)) return 0;
            // A name counts only if it rebuilds exactly. "Elralix_Renegade_T03" and
            // "Elralix_Renegade_T9" both give 0.
            return Get(tier) != null && PrefabName(tier) == prefab ? tier : 0;
        }

        /// <summary>The sets a (tier, role) may spawn in: the role's loadout alternatives,

        /// each over every armour set of the tier.</summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role = RenegadeRole.None) =>
            Sets(tier, role, MageSchool.None);

        /// <summary>The school-aware variant: a mage at a staff tier wears the tier's mage
        /// outfit and carries his school's staff loadout.</summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role, MageSchool school)
        {
            // For a mage at a staff tier this is his school's staff kit. Otherwise it is the
            // role's weapon alternatives.
            List<string[]> loadouts = RoleRules.Loadouts(tier, role, school);
            var sets = new List<string[]>();
            // A mage at a staff tier wears the mage outfit, not the tier's armour sets.
            IEnumerable<string[]> armour = role == RenegadeRole.Mage && RenegadeStaffs.TierHasMages(tier.Tier)
                ? new[] { RenegadeStaffs.Outfit(tier.Tier) }
                : tier.ArmorSets.Length > 0 ? tier.ArmorSets : new[] { Array.Empty<string>() };
            // A tier with no armour sets is walked once with an empty set, so its loadouts still
            // come out.
            foreach (string[] armourSet in armour)
            {
                // When the role has no weapon alternatives, the armour alone is still one
                // spawnable set.
                if (loadouts.Count == 0) { sets.Add(armourSet.ToArray()); continue; }
                foreach (string[] loadout in loadouts)
                    sets.Add(armourSet.Concat(loadout).ToArray());
            }
            return sets;
        }

        /// <summary>
        /// Lists only the tier's armour and hand weapons. Bows, staffs and mage outfits reached
        /// through Sets are not included. Items shared between sets, like tier 5's padded pieces,
        /// appear once.
        /// </summary>
        public static IEnumerable<string> Items(RenegadeTier tier) =>
            tier.ArmorSets.SelectMany(s => s)
                .Concat(tier.OneHanded).Concat(tier.TwoHanded).Concat(tier.Shields)
                .Distinct(StringComparer.Ordinal);

        public static readonly RenegadeTier[] All;

        /// <summary>
        /// All is filled here. Get, TierOf and Sets all read from it.
        /// </summary>
        static RenegadeTiers()
        {
            // Entries must run from tier 1 to 8 in order, each with a matching Tier, because Get
            // picks by position. Tier 6's second set is the same four items as
            // RenegadeStaffs.Outfit(6).
            All = new RenegadeTier[]
            {
            new RenegadeTier { Tier = 1, Biome = "Луга", Health = 80f,
                ArmorSets = new[] {
                    new[] { "ArmorRagsChest", "ArmorRagsLegs" },
                    new[] { "ArmorLeatherChest", "ArmorLeatherLegs",
                        "HelmetLeather", "CapeDeerHide" },
                },
                OneHanded = new[] { "AxeFlint", "Club", "AxeStone" },
                Shields = new[] { "ShieldWood", "ShieldWoodTower" } },

            new RenegadeTier { Tier = 2, Biome = "Чёрный лес", Health = 150f,
                ArmorSets = new[] {
                    new[] { "ArmorBronzeChest", "ArmorBronzeLegs",
                        "HelmetBronze", "CapeDeerHide" },
                    new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
                        "HelmetTrollLeather", "CapeTrollHide" },
                },
                OneHanded = new[] { "SwordBronze", "AxeBronze", "MaceBronze" },
                TwoHanded = new[] { "AtgeirBronze" },
                Shields = new[] { "ShieldBronzeBuckler", "ShieldBoneTower" } },

            new RenegadeTier { Tier = 3, Biome = "Болото", Health = 250f,
                ArmorSets = new[] {
                    new[] { "ArmorIronChest", "ArmorIronLegs",
                        "HelmetIron", "CapeTrollHide" },
                    new[] { "ArmorRootChest", "ArmorRootLegs", "HelmetRoot" },
                },
                OneHanded = new[] { "SwordIron", "AxeIron", "MaceIron" },
                TwoHanded = new[] { "AtgeirIron", "SledgeIron", "Battleaxe" },
                Shields = new[] { "ShieldBanded", "ShieldIronTower", "ShieldIronBuckler" } },

            new RenegadeTier { Tier = 4, Biome = "Горы", Health = 400f,
                ArmorSets = new[] {
                    new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" },
                    new[] { "ArmorFenringChest", "ArmorFenringLegs",
                        "HelmetFenring", "CapeWolf" },
                },
                OneHanded = new[] { "SwordSilver", "MaceSilver" },
                TwoHanded = new[] { "BattleaxeCrystal" },
                Shields = new[] { "ShieldSilver", "ShieldSerpentscale" } },

            new RenegadeTier { Tier = 5, Biome = "Равнины", Health = 550f,
                ArmorSets = new[] {
                    new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves",
                        "HelmetPadded", "CapeLox" },
                    new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves",
                        "HelmetPadded", "CapeLinen" },
                },
                OneHanded = new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle" },
                TwoHanded = new[] { "AtgeirBlackmetal", "BattleaxeBlackmetal" },
                Shields = new[] { "ShieldBlackmetal", "ShieldBlackmetalTower" } },

            new RenegadeTier { Tier = 6, Biome = "Туманные земли", Health = 800f,
                ArmorSets = new[] {
                    new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" },
                    new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" },
                },
                OneHanded = new[] { "SwordMistwalker", "AxeJotunBane" },
                TwoHanded = new[] { "THSwordKrom", "AtgeirHimminAfl", "SledgeDemolisher" },
                Shields = new[] { "ShieldCarapace", "ShieldCarapaceBuckler" } },

            new RenegadeTier { Tier = 7, Biome = "Пепельные земли", Health = 1100f,
                ArmorSets = new[] {
                    new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh" },
                    new[] { "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs",
                        "HelmetAshlandsMediumHood", "CapeAsksvin" },
                },
                OneHanded = new[] { "SwordNiedhogg", "MaceEldner" },
                TwoHanded = new[] { "THSwordSlayer" },
                Shields = new[] { "ShieldFlametal", "ShieldFlametalTower" } },

            new RenegadeTier { Tier = 8, Biome = "Дальний Север", Health = 1500f,
                ArmorSets = new[] {
                    new[] { "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs",
                        "HelmetDNHeavy", "CapeDeepNorth" },
                    new[] { "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs",
                        "HelmetDNMediumHood", "CapeDeepNorth" },
                },
                OneHanded = new[] { "SwordGold", "AxeGold", "MaceGold" },
                TwoHanded = new[] { "THSwordGold", "BattleaxeGold", "SledgeGold", "AtgeirGold" },
                Shields = new[] { "ShieldGold", "ShieldGoldTower" } },
            };
        }
    }
}
