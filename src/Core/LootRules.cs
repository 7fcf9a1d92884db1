/*
 * Parses loot lists written as comma-separated Prefab:min:max:chance pieces into LootEntry
 * objects. Each bad piece adds a message to errors, when errors is given, and is skipped; the
 * valid pieces are still returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades.Core
{
    // «Префаб:мин:макс:шанс» через запятую.
    public sealed class LootEntry
    {
        public string Prefab = "";
        public int Min = 1, Max = 1;
        public float Chance = 1f;
        public LootEntry() { }
    }

    public static class LootRules
    {
        /// <summary>
        /// Upper bound for the max amount of any entry.
        /// </summary>
        public const int MaxAmount = 1000;

        public static List<LootEntry> Parse(string text, List<string> errors)
        {
            List<LootEntry> entries = new List<LootEntry>();
            foreach (string raw in (text ?? "").Split(','))
            {
                string piece = raw.Trim();
                // Empty pieces, such as those left by a trailing comma, are skipped without a
                // message.
                if (piece == "") continue;
                string[] parts = piece.Split(':');
                if (parts.Length != 4) { errors?.Add("«" + piece + "»: нужно Префаб:мин:макс:шанс"); continue; }
                string prefab = parts[0].Trim();
                if (prefab == "" || prefab.IndexOf(' ') >= 0) { errors?.Add("«" + piece + "»: нет имени префаба"); continue; }
                int min, max;
                // NumberStyles.None accepts digits only, with no sign: "5" passes, while "+5" and
                // "-1" fail. Min must be at least 1 and max must lie between min and 1000.
                if (!int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out min)
                    || !int.TryParse(parts[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out max)
                    || min < 1 || max < min || max > MaxAmount)
                { errors?.Add(string.Format("«{0}»: количество — целые 1 ≤ мин ≤ макс ≤ {1}", piece, MaxAmount)); continue; }
                float chance;
                // The chance uses a dot and must be above 0 and at most 1: "0.5" passes, while "0"
                // and "1.5" fail.
                if (!float.TryParse(parts[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chance)
                    || float.IsNaN(chance) || chance <= 0f || chance > 1f)
                { errors?.Add("«" + piece + "»: шанс — число больше 0 и не больше 1 (через точку)"); continue; }
                entries.Add(new LootEntry { Prefab = prefab, Min = min, Max = max, Chance = chance });
            }
            return entries;
        }
    }
}
