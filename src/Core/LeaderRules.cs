/*
 * Holds the rules for leader renegades and the per-tier token table. Nicknames and full leader
 * names are drawn from a seed, so the same seed gives the same name each time. AuraFactor decides
 * whether a follower gets the leader's multiplier. TokenTable turns a comma-separated "min-max"
 * string into per-tier bounds. When the text has fewer pairs, the missing tiers are filled from a
 * defaults table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades.Core
{
    public static class LeaderRules
    {
        /// <summary>
        /// Pairs of minimum and maximum tokens for tiers 1–8.
        /// </summary>
        public const string DefaultTokens = "1-1,1-2,2-3,2-4,3-5,4-6,5-8,6-9";
        /// <summary>
        /// This is the upper bound for any max in a token pair; TryParse rejects a pair above it.
        /// </summary>
        public const int MaxTokens = 50;
        /// <summary>
        /// Both nickname lists hold twenty entries in the same order, so one index picks the male
        /// and the female form of the same nickname.
        /// </summary>
        public static readonly string[] MaleNicknames =
        {
            "Кривой", "Хромой", "Рыжий", "Лютый", "Седой", "Безухий", "Косой", "Злой", "Чёрный", "Кровавый",
            "Одноглазый", "Беспалый", "Бешеный", "Железный", "Тихий", "Меченый", "Волчий", "Беглый", "Немой", "Клеймёный",
        };
        public static readonly string[] FemaleNicknames =
        {
            "Кривая", "Хромая", "Рыжая", "Лютая", "Седая", "Безухая", "Косая", "Злая", "Чёрная", "Кровавая",
            "Одноглазая", "Беспалая", "Бешеная", "Железная", "Тихая", "Меченая", "Волчья", "Беглая", "Немая", "Клеймёная",
        };

        public static string Nickname(int seed, int model)
        {
            // The seed is mixed before it seeds Random, so a given seed always draws the same
            // index.
            Random random = new Random(seed * 31 + 7);
            int index = random.Next(MaleNicknames.Length);
            // Model 1 takes the female form; every other model value takes the male form at the
            // same index.
            return model == 1 ? FemaleNicknames[index] : MaleNicknames[index];
        }

        public static string LeaderName(int seed)
        {
            // The look and the nickname come from the same seed, so that one number fixes the
            // leader's whole name.
            RenegadeLook look = RenegadeLook.FromSeed(seed);
            return look.Name + " " + Nickname(seed, look.Model);
        }

        public static float AuraFactor(string camp, bool isLeader, string leaderCamp, bool leaderAlive, float distance, float range, float multiplier)
        {
            // Only followers get the aura. The leader itself, a renegade with no camp, a dead
            // leader or a different camp (compared ordinally) all give the neutral factor 1.
            if (isLeader || string.IsNullOrEmpty(camp) || !leaderAlive || !string.Equals(camp, leaderCamp, StringComparison.Ordinal)) return 1f;
            // The negated comparison also turns a NaN distance or range into 1. Example: distance
            // 8, range 10 and multiplier 1.25 return 1.25, while distance 12 returns 1.
            if (!(distance <= range)) return 1f;
            return multiplier;
        }
    }

    /// <summary>
    /// The per-tier minimum and maximum token counts, read from one comma-separated string of "min-max"
    /// pairs: pair i is tier i+1. A string of seven pairs is still read; the eighth tier then takes the
    /// defaults' pair, or the last given pair when there are no defaults.
    /// </summary>
    public sealed class TokenTable
    {
        /// <summary>
        /// Each read builds a fresh table with every min and max at 0, so no instance is shared.
        /// </summary>
        public static TokenTable None { get { return new TokenTable(); } }

        readonly int[] _min = new int[RenegadeTiers.Count];
        readonly int[] _max = new int[RenegadeTiers.Count];

        /// <summary>
        /// A tier outside 1..RenegadeTiers.Count reads as 0 instead of throwing.
        /// </summary>
        public int Min(int tier)
            => tier >= 1 && tier <= RenegadeTiers.Count ? _min[tier - 1] : 0;

        public int Max(int tier)
            => tier >= 1 && tier <= RenegadeTiers.Count ? _max[tier - 1] : 0;

        /// <summary>The pair count of the older, seven-tier format.</summary>
        public const int LegacyPairs = 7;

        /// <summary>
        /// The config reader's table: a string that does not parse keeps the defaults and says why.
        /// </summary>
        public static TokenTable Parse(string text, List<string> errors)
            => Parse(text, LeaderRules.DefaultTokens, errors);

        public static TokenTable Parse(string text, string defaults, List<string> errors)
        {
            // The passed defaults are parsed first; if they fail, the built-in string is used, and
            // the error from that step is dropped.
            TokenTable fallback = TryParse(defaults, null, out string defaultsError) ?? TryParse(LeaderRules.DefaultTokens, null, out defaultsError);
            // The fallback is passed in as fill, so a seven-pair text takes its eighth tier from
            // the defaults.
            TokenTable table = TryParse(text, fallback, out string error);
            if (table != null) return table;
            // errors may be null; the failure is then silent and only the fallback comes back.
            errors?.Add(error + "; взяты значения по умолчанию «" + (defaults ?? LeaderRules.DefaultTokens) + "»");
            return fallback;
        }

        public static TokenTable TryParse(string text, out string error)
            => TryParse(text, null, out error);

        public static TokenTable TryParse(string text, TokenTable fill, out string error)
        {
            error = null;
            // A null text becomes an empty string, which splits into one empty pair and so fails
            // the count check.
            string[] pairs = (text ?? "").Split(',');
            if (pairs.Length != RenegadeTiers.Count && pairs.Length != LegacyPairs)
            {
                error = "нужно " + RenegadeTiers.Count + " пар «мин-макс» через запятую (тиры 1–" + RenegadeTiers.Count + "; " +
                    "можно " + LegacyPairs + " — тиры 1–" + LegacyPairs + ", как до 0.8.0), а их " + pairs.Length;
                return null;
            }
            TokenTable table = new TokenTable();
            for (int i = 0; i < pairs.Length; i++)
            {
                string raw = pairs[i].Trim();
                // Each pair must split on '-' into exactly two parts. With NumberStyles.None each
                // part must be plain digits, so signs and a part like "3-" fail. Example: " 2 - 4
                // " trims to min 2, max 4.
                string[] parts = raw.Split('-');
                if (parts.Length != 2 ||
                    !int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int min) ||
                    !int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int max) ||
                    min < 0 || max < min || max > LeaderRules.MaxTokens)
                {
                    error = "тир " + (i + 1) + ": «" + raw + "» — нужно целые 0 ≤ мин ≤ макс ≤ " + LeaderRules.MaxTokens;
                    return null;
                }
                table._min[i] = min;
                table._max[i] = max;
            }
            // Fewer pairs: the missing tiers take the fill's numbers, or else the last pair's.
            for (int i = pairs.Length; i < RenegadeTiers.Count; i++)
            {
                // last is always set already, because this loop starts right after the parsed
                // pairs; it is read only when there is no fill.
                int last = i - 1;
                table._min[i] = fill != null ? fill.Min(i + 1) : table._min[last];
                table._max[i] = fill != null ? fill.Max(i + 1) : table._max[last];
            }
            return table;
        }
    }
}
