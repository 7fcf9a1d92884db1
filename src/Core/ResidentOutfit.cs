/*
 * Builds the Resident's gear sets from fixed name catalogues. Outfits pairs each chest with the
 * leather legs and, on two chests in every three, a hat. Loadouts takes the loadouts for the tier
 * and role and swaps every tiered bow for the Resident bow. Sets then crosses every outfit with
 * every loadout, and NeedsChange uses Version to mark a stored outfit as outdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// The Resident look: one chest from the chest catalogue with leather
    /// legs, and on two of every three chests a hat from the hat catalogue,
    /// optionally joined with every loadout of the tier and role.
    /// </summary>
    public static class ResidentOutfit
    {
        /// <summary>
        /// The outfit version stored on a Resident; a different stored version
        /// means the outfit is replaced.
        /// </summary>
        public const int Version = 2;

        /// <summary>
        /// Item name put in place of any loadout item that RenegadeBows.TierOf rates above 0.
        /// </summary>
        public const string BowPrefab = "Elralix_ResidentBow";

        /// <summary>The bow the Resident bow is based on.</summary>
        public const string BowBase = "BowSpineSnap";
        public const string BowArrow = "ArrowBloodGold";

        /// <summary>The weapon the Resident bow takes its damage from.</summary>
        public const string BowDamageFrom = "BowGold";
        public const int BowQuality = 4;

        public const string Legs = "ArmorLeatherLegs";

        /// <summary>
        /// Catalogue: one look per chest; every third chest goes without a
        /// hat, the others get a hat chosen by stepping through the hats.
        /// </summary>
        public static List<string[]> Outfits()
        {
            var outfits = new List<string[]>();
            for (var i = 0; i < Chests.Length; i++)
            {
                // Indices 2, 5, 8 and so on go without a hat. Across the 22 chests that is 7 looks
                // without a hat and 15 with one.
                outfits.Add(i % 3 == 2
                    ? new[] { Chests[i], Legs }
                    : new[] { Chests[i], Legs, Hats[(i * 5) % Hats.Length] });
            }
            return outfits;
        }

        /// <summary>The loadouts of the tier and role, with any tiered bow
        /// replaced by the Resident bow.</summary>
        public static List<string[]> Loadouts(RenegadeTier tier, RenegadeRole role)
        {
            // MageSchool.None is always passed, so these loadouts never depend on a mage school.
            return RoleRules.Loadouts(tier, role, MageSchool.None)
                .Select(l => l.Select(item => RenegadeBows.TierOf(item) > 0 ? BowPrefab : item).ToArray())
                .ToList();
        }

        /// <summary>The catalogue as gear sets: every look with every loadout;
        /// no loadouts (or no tier) gives the looks alone.</summary>
        public static List<string[]> Sets(RenegadeTier tier, RenegadeRole role)
        {
            // A null tier skips the loadout lookup altogether.
            var loadouts = tier == null ? new List<string[]>() : Loadouts(tier, role);
            var sets = new List<string[]>();
            foreach (var outfit in Outfits())
            {
                // ToArray copies the look, so each set owns its own array.
                if (loadouts.Count == 0) { sets.Add(outfit.ToArray()); continue; }
                foreach (var loadout in loadouts)
                    sets.Add(outfit.Concat(loadout).ToArray());
            }
            return sets;
        }

        /// <summary>
        /// Order matters, because a chest's index decides both whether it gets a hat and which one.
        /// </summary>
        public static readonly string[] Chests =
        {
            "ArmorDress1", "ArmorTunic1", "ArmorDress2", "ArmorTunic2",
            "ArmorDress3", "ArmorTunic3", "ArmorDress4", "ArmorTunic4",
            "ArmorDress5", "ArmorTunic5", "ArmorDress6", "ArmorTunic6",
            "ArmorDress7", "ArmorTunic7", "ArmorDress8", "ArmorTunic8",
            "ArmorDress9", "ArmorTunic9", "ArmorDress10", "ArmorTunic10",
            "ArmorHarvester1", "ArmorHarvester2"
        };

        public static readonly string[] Hats =
        {
            "HelmetHat1", "HelmetHat2", "HelmetHat3", "HelmetHat4",
            "HelmetHat5", "HelmetHat6", "HelmetHat7", "HelmetHat8",
            "HelmetHat9", "HelmetHat10", "HelmetStrawHat", "HelmetSweatBand"
        };

        /// <summary>
        /// Whether a Resident's stored outfit needs replacing: only the
        /// version matters.
        /// </summary>
        public static bool NeedsChange(int zdoVersion)
        {
            // Any other stored number, higher or lower, counts as outdated.
            return zdoVersion != Version;
        }
    }
}
