using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>The role multipliers in one place.

    ///
    /// A role is made by <i>what it carries</i> (<see cref="RoleRules.Loadouts(RenegadeTier, RenegadeRole)"/>),
    /// and these numbers only say how tough the man inside it is and how hard he hits.</summary>
    public sealed class RoleNumbers
    {
        /// <summary>
        /// The defaults below are the multipliers used unless a caller fills in other numbers.
        /// </summary>
        public float ShieldHealth = 1.3f;
        public float ShieldArc = 120f;
        public float ShieldFrontDamage = 0.5f;

        public float BerserkHealth = 0.8f;
        public float BerserkDamage = 1.3f;
        public float BerserkSpeed = 1.15f;

        /// <summary>Multiplies the role's health factor for a band's leader.</summary>
        public float LeaderHealth = 3f;

        public float ArcherHealth = 0.9f;
        public float ArcherDamage = 1f;

        public float MageHealth = 0.8f;
        public float MageDamage = 1f;
    }

    /// <summary>Role rules expressed as plain numbers and strings, so they are testable without the game.</summary>
    public static class RoleRules
    {
        /// <summary>Rebuild a role recorded on a renegade's ZDO. Unknown values come back as None.</summary>
        public static RenegadeRole FromInt(int value)
        {
            // Any value outside 1 to 4 comes back as None, and so does 0.
            switch (value)
            {
                case 1: return RenegadeRole.Shield;
                case 2: return RenegadeRole.Berserk;
                case 3: return RenegadeRole.Archer;
                case 4: return RenegadeRole.Mage;
                default: return RenegadeRole.None;
            }
        }

        /// <summary>Accepts the host's words for a role, Russian and English, any case.</summary>
        public static bool TryParse(string word, out RenegadeRole role)
        {
            // Null and blank words fall to the default branch. Unlike MagePlanner.IsMageWord, this
            // does not accept plurals.
            switch ((word ?? "").Trim().ToLowerInvariant())
            {
                case "shield": case "щит": case "щитоносец":
                    role = RenegadeRole.Shield; return true;
                case "berserk": case "берсерк":
                    role = RenegadeRole.Berserk; return true;
                case "archer": case "лучник":
                    role = RenegadeRole.Archer; return true;
                case "маг": case "mage":
                    role = RenegadeRole.Mage; return true;
                default:
                    role = RenegadeRole.None; return false;
            }
        }

        /// <summary>Whether a word names the band's leader rather than a role.</summary>
        public static bool IsLeaderWord(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            return w == "leader" || w == "вожак";
        }

        /// <summary>The Russian name of a role.</summary>
        public static string Name(RenegadeRole role)
        {
            switch (role)
            {
                case RenegadeRole.Shield: return "щитоносец";
                case RenegadeRole.Berserk: return "берсерк";
                case RenegadeRole.Archer: return "лучник";
                case RenegadeRole.Mage: return "маг";
                default: return "";
            }
        }

        /// <summary>How much health a role multiplies by: the role's factor, times
        /// <see cref="RoleNumbers.LeaderHealth"/> for the leader.</summary>
        public static float HealthFactor(RenegadeRole role, bool leader, RoleNumbers n)
        {
            // Roles without a factor, None included, keep full health. For example, a shield
            // leader gets 1.3 × 3 = 3.9.
            float factor = role == RenegadeRole.Shield ? n.ShieldHealth
                        : role == RenegadeRole.Berserk ? n.BerserkHealth
                        : role == RenegadeRole.Archer ? n.ArcherHealth
                        : role == RenegadeRole.Mage ? n.MageHealth
                        : 1f;
            return leader ? factor * n.LeaderHealth : factor;
        }

        /// <summary>
        /// Shield and None hit at 1. The shield's numbers are not used here.
        /// </summary>
        public static float DamageFactor(RenegadeRole role, RoleNumbers n)
            => role == RenegadeRole.Berserk ? n.BerserkDamage
             : role == RenegadeRole.Archer ? n.ArcherDamage
             : role == RenegadeRole.Mage ? n.MageDamage
             : 1f;

        public static float RunSpeedFactor(RenegadeRole role, RoleNumbers n)
            => role == RenegadeRole.Berserk ? n.BerserkSpeed : 1f;

        /// <summary>Whether a hit comes from within the wearer's forward arc.
        /// Takes only X and Z: the arc is horizontal.
        ///
        /// A degenerate vector — no facing, or no direction — or an arc of 0 or less is
        /// never a front hit; an arc of 360 or more always is.</summary>
        public static bool IsFrontHit(float forwardX, float forwardZ,
                                      float dirX, float dirZ, float arcDegrees)
        {
            double forwardLength = Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            double dirLength = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // A near-zero length would make the division below meaningless, so these cases are
            // settled without it.
            if (forwardLength < 1e-6 || dirLength < 1e-6 || arcDegrees <= 0f) return false;
            if (arcDegrees >= 360f) return true;

            // Cosine of the angle between the wearer's facing and where the hit comes
            // from — 1 when it comes from dead ahead, -1 when it comes from behind.
            double cos = -(forwardX * dirX + forwardZ * dirZ) / (forwardLength * dirLength);
            // Half the arc, in radians. An arc of 120 gives 60°, whose cosine is 0.5.
            double halfArc = arcDegrees / 2d * Math.PI / 180d;
            // The small tolerance keeps a hit exactly on the arc's edge inside despite rounding.
            // With an arc of 120, a hit at exactly 60° off centre counts.
            return cos >= Math.Cos(halfArc) - 1e-9;
        }

        /// <summary>The loadout alternatives a role fields at a tier — one entry per
        /// weapon and shield pair, or per weapon for roles that carry no shield.</summary>
        public static List<string[]> Loadouts(RenegadeTier tier, RenegadeRole role)
            => Loadouts(tier, role, MageSchool.None);

        /// <summary>
        /// The school-aware variant. For a mage at a tier with staffs this is his
        /// school's staff loadout.
        /// </summary>
        public static List<string[]> Loadouts(RenegadeTier tier, RenegadeRole role, MageSchool school)
        {
            // The staff is the mage's whole kit at every tier he carries one.
            if (role == RenegadeRole.Mage && RenegadeStaffs.TierHasMages(tier.Tier))
                return new List<string[]> { RenegadeStaffs.Loadout(tier.Tier, school) };

            var shielded = new List<string[]>();
            var armed = new List<string[]>();
            foreach (string hand in tier.OneHanded)
            {
                armed.Add(new[] { hand });
                // Every one-handed weapon is paired with every shield. Tier 3 gives 3 × 3 = 9
                // shielded pairs.
                foreach (string shield in tier.Shields) shielded.Add(new[] { hand, shield });
            }
            var twoHanded = new List<string[]>();
            foreach (string axe in tier.TwoHanded) twoHanded.Add(new[] { axe });

            switch (role)
            {
                // An archer carries no shield, only the bow of his tier.
                case RenegadeRole.Archer:
                    // The tier's own weapons are ignored, so an archer has exactly one alternative
                    // at every tier.
                    return new List<string[]> { new[] { RenegadeBows.PrefabName(tier.Tier) } };
                case RenegadeRole.Shield:
                    // A tier with no shields falls back to bare one-handed weapons. The list is
                    // empty when the tier has none of those either.
                    return shielded.Count > 0 ? shielded : armed;
                case RenegadeRole.Berserk:
                    return twoHanded.Count > 0 ? twoHanded : armed;
                default:
                    // This covers None, and a mage below the staff tiers. For example, tier 1
                    // gives 3 × 2 shielded pairs and no two-handed, so 6 alternatives.
                    return new List<string[]>(tier.Shields.Length > 0 ? shielded : armed)
                        .Concat(twoHanded).ToList();
            }
        }
    }
}
