/*
 * Builds and recognises prefixed camp labels for smuggler stays and mercenary squads. Also holds
 * mercenary rules: which squad kinds a tier allows, the squad names, the member roles and the tier
 * prices read from settings text.
 */
using System;
using System.Globalization;

namespace Renegades.Core
{
    // Ярлык стоянки контрабандиста: «smuggler:<stayId>».
    public static class SmugglerLabels
    {
        public const string Prefix = "smuggler:";

        public static string Label(string stayId) { return Prefix + stayId; }
        /// <summary>
        /// The prefix check is ordinal and case-sensitive; null or empty is never a label.
        /// </summary>
        public static bool IsLabel(string camp) { return !string.IsNullOrEmpty(camp) && camp.StartsWith(Prefix, StringComparison.Ordinal); }
    }

    // Место бойца в отряде наёмников: роль и, для мага, школа.
    public sealed class MercSlot
    {
        public RenegadeRole Role;
        public MageSchool School;
        public MercSlot() { }
    }

    public static class MercRules
    {
        public const string Group = "elralix.Mercenaries";
        public const string LabelPrefix = "merc:";
        public const int Kinds = 3;

        public static string Label(string squadId) { return LabelPrefix + squadId; }
        public static bool IsLabel(string camp) { return !string.IsNullOrEmpty(camp) && camp.StartsWith(LabelPrefix, StringComparison.Ordinal); }

        public static bool Available(SquadKind kind, int tier)
        {
            // Only the mage trio depends on the tier, through RenegadeStaffs.TierHasMages.
            return kind != SquadKind.MageTrio || RenegadeStaffs.TierHasMages(tier);
        }

        public static string Name(SquadKind kind)
        {
            switch (kind)
            {
                case SquadKind.Trio: return "тройка";
                case SquadKind.Pair: return "пара";
                // Any kind other than Trio and Pair is named as the mage trio.
                default: return "тройка с магом";
            }
        }

        // Состав отряда: щитовик, берсерк (только в тройке), лучник и маг
        // (в тройке с магом); школу мага выбирает чётность зерна.
        public static System.Collections.Generic.List<MercSlot> Members(SquadKind kind, int tier, int seed)
        {
            // Trio gives shield, berserk and archer; Pair gives shield and archer; MageTrio gives
            // shield, archer and mage. An even seed gives a fire mage; an odd one, negative
            // included, gives an ice mage.
            System.Collections.Generic.List<MercSlot> members = new System.Collections.Generic.List<MercSlot>
            {
                new MercSlot { Role = RenegadeRole.Shield },
            };
            if (kind == SquadKind.Trio) members.Add(new MercSlot { Role = RenegadeRole.Berserk });
            members.Add(new MercSlot { Role = RenegadeRole.Archer });
            if (kind == SquadKind.MageTrio)
                members.Add(new MercSlot { Role = RenegadeRole.Mage, School = (seed & 1) == 0 ? MageSchool.Fire : MageSchool.Ice });
            return members;
        }

        public static readonly int[] DefaultPrices = { 60, 90, 120 };

        // Цены тирам: «60,90,120».
        public static int[] ParsePrices(string text, out bool ok)
        {
            ok = false;
            string[] parts = (text ?? "").Split(',');
            // Anything but exactly three parts returns a copy of the defaults with ok false; the
            // copy keeps callers from changing DefaultPrices.
            if (parts.Length != 3) return (int[])DefaultPrices.Clone();
            int[] prices = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // Digits only: one bad part discards all three and returns the defaults, while
                // "60,90,120" sets ok to true.
                if (!int.TryParse(parts[i].Trim(), NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out prices[i]))
                    return (int[])DefaultPrices.Clone();
            }
            ok = true;
            return prices;
        }
    }
}
