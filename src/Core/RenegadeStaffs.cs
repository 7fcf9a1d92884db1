using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// One staff a renegade mage carries.
    /// </summary>
    public sealed class RenegadeStaff
    {
        public int Tier;
        public MageSchool School;
        public bool Bubble;             // casts the shield ward
        public string Base = "";        // the game's staff prefab it is copied from

        /// <summary>
        /// Derived every time from school and tier, never stored, so it always matches PrefabName.
        /// </summary>
        public string Prefab => RenegadeStaffs.PrefabName(School, Tier);
    }

    public static class RenegadeStaffs
    {
        /// <summary>Staff prefab names start with this, like the tiers'.</summary>
        public const string PrefabPrefix = "Elralix_RenegadeStaff_";

        /// <summary>The lowest tier whose mages carry staffs.</summary>
        public const int MinTier = 6;

        /// <summary>How much harder a tier's staff hits than its base staff.</summary>
        public static float DamageScale(int tier) => tier >= 8 ? 1.3f : tier == 7 ? 1.15f : 1f;

        public const string FireBase = "StaffFireball";
        public const string IceBase = "StaffIceShards";
        public const string BubbleBase = "StaffShield";
        public const string BubbleAoe = "staff_shield_aoe";

        /// <summary>How close a renegade mage must be to use his staff.</summary>
        public const float AiAttackRange = 25f;

        public const float AiAttackRangeMin = 0f;

        public const float AiAttackMaxAngle = 10f;

        public const float DefaultInterval = 6f;

        public const float DefaultBubbleInterval = 25f;
        
        public const float BubbleRange = 20f;

        public const int IceShards = 8;
        public const float IceLaunchAngle = 0f;

        public const float MaxVolleySeconds = 6f;

        /// <summary>A fire, an ice and a support staff for each mage tier.</summary>
        static RenegadeStaff[] Build()
        {
            var list = new List<RenegadeStaff>();
            // The upper bound 8 and MinTier must match TierHasMages, or Get and Loadout would
            // disagree. This builds nine staffs, three per tier.
            for (int t = MinTier; t <= 8; t++)
            {
                list.Add(new RenegadeStaff { Tier = t, School = MageSchool.Fire, Base = FireBase });
                list.Add(new RenegadeStaff { Tier = t, School = MageSchool.Ice, Base = IceBase });
                list.Add(new RenegadeStaff { Tier = t, School = MageSchool.Support, Base = BubbleBase, Bubble = true });
            }
            return list.ToArray();
        }

        /// <summary>
        /// Pick indexes this array, so its order decides which number maps to which school.
        /// </summary>
        public static readonly MageSchool[] Schools =
        {
            MageSchool.Fire, MageSchool.Ice, MageSchool.Support
        };

        /// <summary>
        /// Tiers 6 to 8 only. Outfit, Loadout and Build cover exactly this range.
        /// </summary>
        public static bool TierHasMages(int tier) => tier >= MinTier && tier <= 8;

        public static string SchoolId(MageSchool school)
        {
            switch (school)
            {
                case MageSchool.Support: return "Support";
                case MageSchool.Ice: return "Ice";
                case MageSchool.Fire: return "Fire";
                default: return "";
            }
        }

        public static string PrefabName(MageSchool school, int tier)
            => PrefabPrefix + SchoolId(school) + "_T" + tier;

        /// <summary>
        /// A linear scan over nine staffs. It returns null for None or for a tier outside 6 to 8.
        /// </summary>
        public static RenegadeStaff Get(MageSchool school, int tier)
        {
            foreach (RenegadeStaff staff in All)
                if (staff.School == school && staff.Tier == tier) return staff;
            return null;
        }

        /// <summary>The staff with this prefab name, or null if there is none.</summary>
        public static RenegadeStaff Of(string prefab)
        {
            // Checking the prefix first turns away other items without a scan. The comparison is
            // ordinal, so case must match exactly.
            if (prefab == null || !prefab.StartsWith(PrefabPrefix, StringComparison.Ordinal)) return null;
            foreach (RenegadeStaff staff in All)
                if (staff.Prefab == prefab) return staff;
            return null;
        }

        /// <summary>What a mage of this school carries.

        /// A support mage carries the shield staff and an ice staff.</summary>
        public static string[] Loadout(int tier, MageSchool school)
        {
            // An empty kit for a tier without mages.
            if (!TierHasMages(tier)) return System.Array.Empty<string>();
            switch (school)
            {
                case MageSchool.Ice: return new[] { PrefabName(MageSchool.Ice, tier) };
                case MageSchool.Support:
                    // The shield staff comes first and the ice staff second.
                    return new[] { PrefabName(MageSchool.Support, tier), PrefabName(MageSchool.Ice, tier) };
                // None and any unknown school get the fire staff, as MageRoster.Add does.
                default: return new[] { PrefabName(MageSchool.Fire, tier) };
            }
        }

        /// <summary>
        /// A mage's own set: robes, legs, hood and cape of the tier's mage cloth.
        /// None below the mage tiers.
        /// </summary>
        public static string[] Outfit(int tier)
        {
            switch (tier)
            {
                case 6: return new[] { "ArmorMageChest", "ArmorMageLegs", "HelmetMage", "CapeFeather" };
                case 7: return new[] { "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands", "HelmetMage_Ashlands", "CapeAsksvin" };
                case 8: return new[] { "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs", "HelmetDNMage", "CapeDeepNorthMage" };
                default: return System.Array.Empty<string>();
            }
        }

        /// <summary>The integer a leader or a roster member uses for a kind of mage.</summary>
        public static MageSchool SchoolFromInt(int value)
        {
            // Values other than 1 to 3 come back as None. MageRoster.Parse drops such members.
            switch (value)
            {
                case 3: return MageSchool.Support;
                case 2: return MageSchool.Ice;
                case 1: return MageSchool.Fire;
                default: return MageSchool.None;
            }
        }

        /// <summary>Whether a word names a kind of mage, Russian or English, any case.</summary>
        public static bool TryParseSchool(string word, out MageSchool school)
        {
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case "fire": case "огня": case "огонь":
                    school = MageSchool.Fire; return true;
                case "ice": case "frost": case "льда": case "лёд": case "лед":
                    school = MageSchool.Ice; return true;
                case "support": case "поддержка": case "поддержки":
                    school = MageSchool.Support; return true;
                default:
                    school = MageSchool.None; return false;
            }
        }

        /// <summary>The Russian name of a kind of mage.</summary>
        public static string SchoolName(MageSchool school)
        {
            switch (school)
            {
                case MageSchool.Fire: return "огонь";
                case MageSchool.Ice: return "лёд";
                case MageSchool.Support: return "поддержка";
                default: return "";
            }
        }

        /// <summary>A school chosen the same way for the same number: fire, ice or support.</summary>
        public static MageSchool Pick(int random)
            => Schools[(random & 0x7fffffff) % Schools.Length];

        /// <summary>
        /// Static initialisers run in text order. Build reads only constants, so it can safely come
        /// after the other fields.
        /// </summary>
        public static readonly RenegadeStaff[] All = Build();
    }

}
