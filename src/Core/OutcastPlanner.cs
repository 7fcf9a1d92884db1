/*
 * Pure rules for the outcast hunt. ChooseKit and ChooseMageKit build the outfit from reward
 * candidates, and RewardIds and ChooseDrop decide what can drop. FormatKit and ParseKit turn a kit
 * into text and back, while InitialNext, ShouldStart and Step drive the schedule and the hunt's
 * lifetime. Each random choice builds its own Random from the caller's seed, mixed differently
 * each time, so one seed gives a repeatable kit, mage roll, drop and retinue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renegades.Core
{
    /// Rules of the outcast hunt: kit, mage, schedule and steps.
    public static class OutcastPlanner
    {
        public const string LabelPrefix = "outcast:";
        public const int MaxItems = 4;
        /// <summary>
        /// One hour in seconds. It is both the extra time an expired hunt waits for nearby players
        /// and the seconds-per-hour factor in InitialNext.
        /// </summary>
        public const double GraceSeconds = 3600d;
        public const string DefaultRetinue = "2,2";
        public const int MaxRetinue = 6;
        public const float LandRadius = 6f;
        public const float ThingsRadius = 12f;
        public const double DefaultRetryMinutes = 5d;
        public const float DefaultMaxRelief = 10f;

        public static string Label(string id) => LabelPrefix + id;

        public static bool IsLabel(string camp) =>
            camp != null && camp.StartsWith(LabelPrefix, StringComparison.Ordinal);

        public static string Reason(string id) => Label(id);

        public static bool IsWeapon(OutcastSlot slot) =>
            slot == OutcastSlot.OneHanded || slot == OutcastSlot.TwoHanded;

        /// One weapon, a shield with a one-handed one, then helmet, cape and
        /// chest and legs in random order, up to max items.
        public static List<OutcastCandidate> ChooseKit(IList<OutcastCandidate> candidates, int seed, int max = MaxItems)
        {
            var kit = new List<OutcastCandidate>();
            // Candidates without a slot or prefab are dropped first. Random draws happen in a
            // fixed order, so reordering the Take calls changes which kit a given seed produces.
            // Example with max 4: a one-handed weapon, shield, helmet and cape fill the kit; the
            // chest-or-legs coin is still drawn, but both later Take calls add nothing.
            var usable = (candidates ?? new List<OutcastCandidate>())
                .Where(c => c != null && c.Slot != OutcastSlot.None && !string.IsNullOrEmpty(c.Prefab))
                .ToList();
            var weapons = usable.Where(c => IsWeapon(c.Slot)).ToList();
            if (weapons.Count == 0 || max <= 0) return kit;

            var rng = new Random(seed);
            var weapon = weapons[rng.Next(weapons.Count)];
            kit.Add(weapon);
            if (weapon.Slot == OutcastSlot.OneHanded) Take(kit, usable, OutcastSlot.Shield, rng, max);
            Take(kit, usable, OutcastSlot.Helmet, rng, max);
            Take(kit, usable, OutcastSlot.Cape, rng, max);
            var first = rng.Next(2) == 0 ? OutcastSlot.Chest : OutcastSlot.Legs;
            Take(kit, usable, first, rng, max);
            Take(kit, usable, first == OutcastSlot.Chest ? OutcastSlot.Legs : OutcastSlot.Chest, rng, max);
            return kit;
        }

        private static void Take(List<OutcastCandidate> kit, List<OutcastCandidate> all, OutcastSlot slot, Random rng, int max)
        {
            // A full kit or an already filled slot returns without drawing from the Random.
            if (kit.Count >= max || kit.Any(k => k.Slot == slot)) return;
            var choices = all.Where(c => c.Slot == slot).ToList();
            if (choices.Count > 0) kit.Add(choices[rng.Next(choices.Count)]);
        }

        /// <summary>
        /// Even a forced mage needs this: a tier with mages and a candidate with the Magic slot, a
        /// prefab and a reward id.
        /// </summary>
        public static bool CanBeMage(int tier, IList<OutcastCandidate> candidates)
        {
            if (!RenegadeStaffs.TierHasMages(tier)) return false;
            return (candidates ?? new List<OutcastCandidate>()).Any(IsMagic);
        }

        public static bool IsMagic(OutcastCandidate c) =>
            c != null && c.Slot == OutcastSlot.Magic
            && !string.IsNullOrEmpty(c.Prefab) && !string.IsNullOrEmpty(c.RewardId);

        public static bool WantsMage(int tier, IList<OutcastCandidate> candidates, int seed, double chance, bool forced)
        {
            if (!CanBeMage(tier, candidates)) return false;
            // Forcing skips only the roll, not the CanBeMage check.
            return forced || MagePlanner.Roll(new Random(seed * 31 + 7), chance);
        }

        /// The mage's staff loadout, up to three pieces of the tier's gear,
        /// and the tier's outfit in the slots the gear left empty.
        public static List<OutcastCandidate> ChooseMageKit(IList<OutcastCandidate> candidates, int tier, int seed,
            out OutcastCandidate magic, out MageSchool school)
        {
            // On failure, magic stays null, school stays None and the kit is empty. A magic item
            // whose school is neither Fire nor Ice gets its school from MagePlanner.Attack.
            // Loadout entries have no slot and no reward id. The magic item itself is returned
            // only through the out parameter, not in the list.
            magic = null;
            school = MageSchool.None;
            var kit = new List<OutcastCandidate>();
            var usable = (candidates ?? new List<OutcastCandidate>())
                .Where(c => c != null && c.Slot != OutcastSlot.None && !string.IsNullOrEmpty(c.Prefab))
                .ToList();
            var magics = usable.Where(IsMagic).ToList();
            if (!RenegadeStaffs.TierHasMages(tier) || magics.Count == 0) return kit;

            var rng = new Random(seed * 13 + 5);
            magic = magics[rng.Next(magics.Count)];
            school = magic.School == MageSchool.Fire || magic.School == MageSchool.Ice
                ? magic.School
                : MagePlanner.Attack(rng);

            foreach (var prefab in RenegadeStaffs.Loadout(tier, school))
                kit.Add(new OutcastCandidate { Prefab = prefab, Slot = OutcastSlot.None });

            var gear = new List<OutcastCandidate>();
            const int maxGear = 3;
            var gearSlots = new[] { OutcastSlot.Helmet, OutcastSlot.Cape, OutcastSlot.Chest, OutcastSlot.Legs };
            // Gear slots are tried in this order, one piece each, so Legs is picked only when an
            // earlier slot had no candidate.
            foreach (var slot in gearSlots)
            {
                if (gear.Count >= maxGear) break;
                var choices = usable.Where(c => c.Slot == slot).ToList();
                if (choices.Count > 0) gear.Add(choices[rng.Next(choices.Count)]);
            }
            kit.AddRange(gear);

            var outfit = RenegadeStaffs.Outfit(tier);
            var outfitSlots = new[] { OutcastSlot.Chest, OutcastSlot.Legs, OutcastSlot.Helmet, OutcastSlot.Cape };
            // Outfit entries map to slots by position: chest, legs, helmet, cape. Example: if the
            // gear took helmet, cape and chest, only outfit[1] is added, as legs.
            for (int i = 0; i < outfit.Length && i < outfitSlots.Length; i++)
            {
                var slot = outfitSlots[i];
                if (!gear.Any(g => g.Slot == slot))
                    kit.Add(new OutcastCandidate { Prefab = outfit[i], Slot = slot });
            }
            return kit;
        }

        public static List<MageSchool> RetinueMages(int tier, int count, int seed)
        {
            if (!RenegadeStaffs.TierHasMages(tier)) return new List<MageSchool>();
            return MagePlanner.Schools(MagePlanner.Clamp(count), new Random(seed * 37 + 9), true);
        }

        public static List<string> RewardIds(IEnumerable<OutcastCandidate> kit, OutcastCandidate magic)
        {
            // Ids are unique and in kit order; empty ones are skipped. The magic item's id is
            // appended last if it is new.
            var ids = new List<string>();
            foreach (var c in kit ?? Enumerable.Empty<OutcastCandidate>())
            {
                if (c != null && !string.IsNullOrEmpty(c.RewardId) && !ids.Contains(c.RewardId))
                    ids.Add(c.RewardId);
            }
            if (magic != null && !string.IsNullOrEmpty(magic.RewardId) && !ids.Contains(magic.RewardId))
                ids.Add(magic.RewardId);
            return ids;
        }

        public static string ChooseDrop(IList<OutcastCandidate> kit, int seed)
        {
            // Each entry is equally likely. An entry without a RewardId gives an empty string, as
            // does a null or empty kit.
            if (kit == null || kit.Count == 0) return "";
            var rng = new Random(seed * 17 + 3);
            return kit[rng.Next(kit.Count)].RewardId ?? "";
        }

        /// «prefab[:quality[:variant]]», comma-separated.
        public static string FormatKit(IEnumerable<OutcastCandidate> kit)
        {
            // Quality is written when it differs from 1 or when a variant follows, which keeps
            // field positions fixed. Examples: quality 1 and variant 0 give "Sword"; quality 3
            // gives "Sword:3"; variant 2 gives "Sword:1:2". Clean strips commas and colons so a
            // prefab cannot split the list.
            var parts = new List<string>();
            foreach (var c in kit ?? Enumerable.Empty<OutcastCandidate>())
            {
                if (c == null || string.IsNullOrEmpty(c.Prefab)) continue;
                int quality = Math.Max(1, c.Quality);
                int variant = Math.Max(0, c.Variant);
                string part = Clean(c.Prefab);
                if (quality != 1 || variant != 0)
                    part = part + ":" + quality.ToString(CultureInfo.InvariantCulture);
                if (variant != 0)
                    part = part + ":" + variant.ToString(CultureInfo.InvariantCulture);
                parts.Add(part);
            }
            return string.Join(",", parts);
        }

        private static string Clean(string prefab) =>
            (prefab ?? "").Replace(",", "").Replace(":", "").Trim();

        public static List<OutcastKitItem> ParseKit(string text)
        {
            var items = new List<OutcastKitItem>();
            // Each comma part is read on its own. A part with more than three fields, an empty
            // prefab, or a quality or variant that is not plain digits (so "Sword:" and "Sword:-1"
            // fail) is skipped. Null text yields an empty list.
            foreach (var part in (text ?? "").Split(','))
            {
                var fields = part.Trim().Split(':');
                if (fields.Length > 3 || fields[0].Trim() == "") continue;
                int quality = 1;
                int variant = 0;
                if (fields.Length > 1
                    && !int.TryParse(fields[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out quality))
                    continue;
                if (fields.Length > 2
                    && !int.TryParse(fields[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out variant))
                    continue;
                items.Add(new OutcastKitItem
                {
                    Prefab = fields[0].Trim(),
                    Quality = Math.Max(1, Math.Min(quality, 65535)),
                    Variant = Math.Max(0, variant)
                });
            }
            return items;
        }

        /// The highest open tier, 8 at most, that has a kit; 0 if none has.
        public static int PickTier(int open, Func<int, List<OutcastCandidate>> kitOf, out List<OutcastCandidate> kit)
        {
            kit = new List<OutcastCandidate>();
            // Open values of zero or less return 0 with an empty kit. Example: with open 10, tier
            // 8 has no kit but tier 7 does, so 7 is returned.
            for (int tier = Math.Min(open, 8); tier >= 1; tier--)
            {
                var found = kitOf(tier);
                if (found != null && found.Count > 0)
                {
                    kit = found;
                    return tier;
                }
            }
            return 0;
        }

        public static CampSiteSettings SiteSettings(float min, float max, float widen, int open, int huntTier, float maxRelief = 0f)
        {
            // MaxDistance is at least min plus 50; for example, min 300 and max 200 give 350.
            // OpenTier is the higher of open and the hunt tier capped at 8, and never below 1.
            // Relief is checked only when maxRelief is positive.
            return new CampSiteSettings
            {
                MinDistance = min,
                MaxDistance = Math.Max(min + 50f, max),
                Widen = Math.Max(1f, widen),
                OpenTier = Math.Max(1, Math.Max(open, Math.Min(huntTier, 8))),
                MaxBiomeTier = 8,
                ForcedTier = 0,
                Radius = LandRadius,
                OneBiome = false,
                CheckRelief = maxRelief > 0f,
                MaxRelief = maxRelief,
                MaxReliefRelaxed = maxRelief
            };
        }

        /// <summary>
        /// NaN falls back to DefaultRetryMinutes, and anything under one minute becomes one. The
        /// result is in seconds, so 0.2 gives 60.
        /// </summary>
        public static double RetrySeconds(double minutes) =>
            Math.Max(1d, double.IsNaN(minutes) ? DefaultRetryMinutes : minutes) * 60d;

        /// A saved time that is unset or further off than one interval is
        /// replaced by now.
        public static double InitialNext(double nextAt, double now, OutcastNumbers n)
        {
            // Interval hours below 0.05 count as 0.05. A saved time already in the past is kept,
            // so the hunt is due at once. Example: with 24 hours and now at 1000, any positive
            // nextAt up to 87460 (1000 + 86400 + 60) is kept.
            double interval = Math.Max(0.05, n.IntervalHours) * GraceSeconds;
            if (nextAt > 0d && nextAt <= now + interval + 60d) return nextAt;
            return now;
        }

        public static bool ShouldStart(double now, OutcastState state, OutcastNumbers n, bool modEnabled,
            double serverStartedAt, string otherHunt, int playersOnSurface, out string reason)
        {
            // Checks run in a fixed order and the first failure sets the reason. A due time that
            // has not come yet is therefore reported before another running hunt or an empty
            // surface.
            reason = null;
            if (!modEnabled)
            {
                reason = "отступники выключены (General.Enabled = false)";
                return false;
            }
            if (!n.Enabled)
            {
                reason = "расписание выключено (Outcast.Enabled = false)";
                return false;
            }
            if (state.Hunt != null)
            {
                reason = "охота уже идёт";
                return false;
            }
            // Due is the later of the saved NextAt and the server start plus the first delay; a
            // negative delay counts as zero.
            double due = Math.Max(state.NextAt, serverStartedAt + Math.Max(0f, n.FirstDelayMinutes) * 60d);
            if (now < due)
            {
                reason = "следующая через " + CampPlanner.Minutes(due - now);
                return false;
            }
            if (!string.IsNullOrEmpty(otherHunt))
            {
                reason = "ждёт конца: " + otherHunt;
                return false;
            }
            if (playersOnSurface <= 0)
            {
                reason = "ждёт игрока на поверхности мира";
                return false;
            }
            return true;
        }

        public static OutcastStep Step(OutcastHunt h, double now, bool outcastAlive, int retinueAlive, bool playersNear)
        {
            // Order matters. An outcast that vanished without being killed gives Vanished, and a
            // kill with the whole retinue dead gives Done. A killed outcast with living retinue
            // keeps going until expiry. Example: with ExpiresAt 1000 and players near at 1500, the
            // result is WaitPlayers until 4600, then Remove.
            if (!h.Killed && !outcastAlive) return OutcastStep.Vanished;
            if (h.Killed && retinueAlive <= 0) return OutcastStep.Done;
            if (now < h.ExpiresAt) return OutcastStep.Keep;
            if (playersNear && now < h.ExpiresAt + GraceSeconds) return OutcastStep.WaitPlayers;
            return OutcastStep.Remove;
        }

        /// «shields,berserks»; a bad value falls back to the default.
        public static void ParseRetinue(string text, List<string> errors, out int shields, out int berserks)
        {
            // The error line is added only when errors is not null. The default is then parsed
            // through the same path.
            if (TryRetinue(text, out shields, out berserks)) return;
            errors?.Add($"Outcast.Retinue «{text}» — нужно «щитоносцев,берсерков», 0–{MaxRetinue} каждое; взято «{DefaultRetinue}»");
            TryRetinue(DefaultRetinue, out shields, out berserks);
        }

        private static bool TryRetinue(string text, out int shields, out int berserks)
        {
            // The text needs exactly two comma fields, each plain digits and at most MaxRetinue:
            // "2,3" passes, while "3", "1,2,3", "-1,2" and "7,0" fail. On failure the outputs may
            // hold partial values, which ParseRetinue overwrites.
            shields = berserks = 0;
            var parts = (text ?? "").Split(',');
            return parts.Length == 2
                && int.TryParse(parts[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out shields)
                && shields <= MaxRetinue
                && int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out berserks)
                && berserks <= MaxRetinue;
        }

        public static float HealthFactor(RenegadeRole role, RoleNumbers n, float outcastMultiplier) =>
            RoleRules.HealthFactor(role, false, n) * outcastMultiplier;

        public static TokenTable Tokens(string text, List<string> errors)
        {
            // Blank text means no tokens and adds no error; only text that fails to parse adds a
            // message.
            if (string.IsNullOrWhiteSpace(text)) return TokenTable.None;
            var table = TokenTable.TryParse(text, out string error);
            if (table != null) return table;
            errors?.Add(error + "; жетонов с изгоя нет");
            return TokenTable.None;
        }

        public static bool BountyHuntActive(string text)
        {
            // Any line starting with "name" and a tab means a Bounty Hunt is running. Carriage
            // returns are stripped so CRLF line ends still match.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                if (line.StartsWith("name\t", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        public static bool PathHuntActive(string text)
        {
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var cells = line.Split('\t');
                // The hunt is active when a line's first tab cell is exactly "active" and its
                // second cell, trimmed, is "1".
                if (cells.Length >= 2 && cells[0] == "active" && cells[1].Trim() == "1") return true;
            }
            return false;
        }

        public static string OtherHunts(bool bountyHunt, bool pathHunt)
        {
            // The result is empty when neither hunt runs, and ShouldStart reads that as no other
            // hunt.
            var sb = new StringBuilder();
            if (bountyHunt) sb.Append("охота или осада Bounty Hunt");
            if (pathHunt) sb.Append(sb.Length > 0 ? ", " : "").Append("Охота «Пути»");
            return sb.ToString();
        }
    }
}
