using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// Decisions about how many of a renegade band may be mages and of which school.
    /// Pure, so every one of them is checkable without the game.
    /// </summary>
    public static class MagePlanner
    {
        /// <summary>The most mages a band may have.</summary>
        public const int MaxMages = 3;

        public const int DefaultMages = 1;

        public const float DefaultLeaderChance = 0.25f;

        public const float DefaultOutcastChance = 0.3f;

        /// <summary>
        /// A negative count becomes 0 and anything above MaxMages becomes 3; for example, 5 becomes
        /// 3.
        /// </summary>
        public static int Clamp(int count)
        {
            if (count < 0) return 0;
            return count > MaxMages ? MaxMages : count;
        }

        /// <summary>Whether a chance came up.

        /// A chance of 1 (or more) always comes up, a chance of 0 (or less) never does,
        /// and a NaN is a no rather than a crash.</summary>
        public static bool Roll(Random rng, double chance)
        {
            // A certain outcome, 0 or less, or 1 or more, takes no number from rng, so later draws
            // from the same generator do not shift.
            if (double.IsNaN(chance) || chance <= 0) return false;
            return chance >= 1 || rng.NextDouble() < chance;
        }

        /// <summary>Which school each of <paramref name="count"/> mages should be handed.

        /// Once a support mage is picked — or from the start, when
        /// <paramref name="allowSupport"/> is false — the rest are fire or ice, so a band
        /// has at most one support mage. Two or more mages are never all one school.</summary>
        public static List<MageSchool> Schools(int count, Random rng, bool allowSupport = true)
        {
            var schools = new List<MageSchool>();
            bool noMoreSupport = !allowSupport;
            for (int i = 0; i < count; i++)
            {
                // Each mage takes exactly one draw, whether it is an attack school or a three-way
                // pick.
                MageSchool school = noMoreSupport ? Attack(rng) : RenegadeStaffs.Pick(rng.Next());
                if (school == MageSchool.Support) noMoreSupport = true;
                schools.Add(school);
            }
            // Support can appear at most once, so two or more mages that are all one school are
            // all fire or all ice. For example, [Ice, Ice] becomes [Ice, Fire]. A count of 0 or 1
            // is returned as drawn.
            if (schools.Count >= 2 && schools.All(s => s == schools[0]))
                schools[schools.Count - 1] = schools[0] == MageSchool.Fire
                    ? MageSchool.Ice : MageSchool.Fire;
            return schools;
        }

        /// <summary>Fire or ice, evenly.</summary>
        public static MageSchool Attack(Random rng) => rng.Next(2) == 0 ? MageSchool.Fire : MageSchool.Ice;

        /// <summary>The school a spell belongs to, or, when the spell names none, the
        /// school its base prefab's name points to.</summary>
        public static MageSchool SchoolOfMagic(string basePrefab, string spell)
        {
            // A named spell wins over the prefab. Null or blank spells fall through to the prefab
            // check.
            string power = (spell ?? "").Trim().ToLowerInvariant();
            if (power == "fireball" || power == "firestorm") return MageSchool.Fire;
            if (power == "icebolt" || power == "nova") return MageSchool.Ice;

            string prefab = basePrefab ?? "";
            // Fire is tested first, so a prefab name holding both "Fire" and "Ice" reads as fire.
            // The matches are substrings: "StaffIceShards" is ice.
            if (prefab.IndexOf("Fire", StringComparison.OrdinalIgnoreCase) >= 0) return MageSchool.Fire;
            if (prefab.IndexOf("Ice", StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("Frost", StringComparison.OrdinalIgnoreCase) >= 0) return MageSchool.Ice;
            return MageSchool.None;
        }

        /// <summary>The word an articulation uses for a mage.</summary>
        public static bool IsMageWord(string word)
        {
            string w = (word ?? "").Trim().ToLowerInvariant();
            return w == "mage" || w == "mages" || w == "маг" || w == "маги";
        }
    }

    /// <summary>
    /// A band's mages: the leader's school and then each member's, written as ints
    /// separated by spaces.
    /// </summary>
    public sealed class MageRoster
    {
        public readonly List<MageSchool> Members = new List<MageSchool>();
        public MageSchool Leader;

        /// <summary>
        /// The leader counts only when he has a school. Members always have one, because Add and
        /// Parse never store None.
        /// </summary>
        public int Count => Members.Count + (Leader != MageSchool.None ? 1 : 0);
        public bool Any => Count > 0;

        public void Add(bool leader, RenegadeRole role, MageSchool school)
        {
            // Roles other than mage are ignored, so a whole band can be passed through.
            if (role != RenegadeRole.Mage) return;
            // A mage with no school counts as a fire mage.
            MageSchool kind = school == MageSchool.None ? MageSchool.Fire : school;
            if (leader) Leader = kind;
            else Members.Add(kind);
        }

        public string Format()
        {
            // The leader's slot is always written, even when it is None, so Parse can tell the
            // leader from members by position alone.
            var parts = new List<string> { Invariant(Leader) };
            parts.AddRange(Members.Select(Invariant));
            return string.Join(" ", parts);
        }

        public static MageRoster Parse(string text)
        {
            var roster = new MageRoster();
            string[] words = (text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < words.Length; i++)
            {
                // A word that fails to parse is skipped but still uses up its position. Only the
                // first word can be the leader, and if it does not parse, the roster has no
                // leader.
                if (!int.TryParse(words[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) continue;
                MageSchool school = RenegadeStaffs.SchoolFromInt(value);
                if (i == 0) roster.Leader = school;
                else if (school != MageSchool.None) roster.Members.Add(school);
            }
            return roster;
        }

        /// <summary>Phrased to sit after a role line, e.g. "Бьёрн — маг (огонь), магов 2 (лёд, поддержка)".</summary>
        public string Describe(string leaderWord)
        {
            var parts = new List<string>();
            if (Leader != MageSchool.None) parts.Add($"{leaderWord} — маг ({RenegadeStaffs.SchoolName(Leader)})");
            if (Members.Count > 0)
                parts.Add($"магов {Members.Count} ({string.Join(", ", Members.Select(RenegadeStaffs.SchoolName))})");
            return string.Join(", ", parts);
        }

        public static string Summary(IEnumerable<MageRoster> rosters)
        {
            var schools = new List<MageSchool>();
            foreach (MageRoster roster in rosters ?? Enumerable.Empty<MageRoster>())
            {
                if (roster == null) continue;
                if (roster.Leader != MageSchool.None) schools.Add(roster.Leader);
                schools.AddRange(roster.Members);
            }
            // Also returned for a null or empty sequence, and when every roster is null.
            if (schools.Count == 0) return "магов нет";
            return $"магов {schools.Count} (огонь {schools.Count(s => s == MageSchool.Fire)}, "
                + $"лёд {schools.Count(s => s == MageSchool.Ice)}, "
                + $"поддержка {schools.Count(s => s == MageSchool.Support)})";
        }

        /// <summary>
        /// Invariant culture, so Parse reads the text back the same on any locale.
        /// </summary>
        static string Invariant(MageSchool school) => ((int)school).ToString(CultureInfo.InvariantCulture);
    }
}
