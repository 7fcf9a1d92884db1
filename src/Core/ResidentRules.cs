/*
 * Settings and fuel rules for residents. It parses the bed recipe and the phrase lists, picks
 * fires near the bed that need fuel, and plans one carry trip of a single fuel item. It also
 * decides whether a bed may be placed and builds the player-facing text for that. PickFires feeds
 * PlanTrip: the first picked fire fixes the item carried.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core
{
    public sealed class ResidentCost
    {
        public string Item = "";
        public int Amount;
    }

    public sealed class FireInfo
    {
        public int Id;
        public float X;
        public float Z;
        public float Fuel;
        public float MaxFuel;
        public bool InWard;
        public string FuelItem = "";
    }

    public sealed class ResidentTrip
    {
        public string Item = "";
        public List<int> Fires = new List<int>();
        public int Take;
    }

    public static class ResidentRules
    {
        public const string BedPrefab = "Elralix_ResidentBed";

        public const string DefaultRecipe =
            "ElralixClanToken:5,FineWood:10,LeatherScraps:10,LinenThread:5";

        public const string DefaultGreetings =
            "Здравствуй, {name}! Огонь не дам погасить.|"
            + "С возвращением, {name}.|"
            + "А, {name}! Дрова в лежанке — остальное моя забота.";

        public const string DefaultChatter =
            "Тихо сегодня.|Огонь — первое дело в доме.|"
            + "Дров бы побольше припасти.|Хорошо тут, не то что в лагере.|"
            + "Сплю я чутко, не беспокойся.";

        public const int MaxRecipeEntries = 4;
        public const float ReachMeters = 2.5f;

        public static string Name(string baseName)
        {
            return (string.IsNullOrWhiteSpace(baseName) ? "Житель" : baseName.Trim()) + " (житель)";
        }

        /// <summary>
        /// Reads "Item:amount" entries separated by commas. Bad entries, repeated items (the first
        /// amount wins) and anything past four items go into errors and are skipped. Blank pieces
        /// are ignored without a message, and errors may be null.
        /// </summary>
        public static List<ResidentCost> ParseRecipe(string text, List<string> errors)
        {
            var list = new List<ResidentCost>();
            if (string.IsNullOrWhiteSpace(text))
            {
                errors?.Add("рецепт пуст");
                return list;
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string raw in text.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                string[] parts = entry.Split(':');
                string item = parts.Length == 2 ? parts[0].Trim() : "";
                if (parts.Length != 2 || item.Length == 0
                    || !int.TryParse(parts[1].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int amount) || amount <= 0)
                {
                    errors?.Add($"запись «{entry}» не разобрана (нужно Предмет:количество, количество > 0)");
                    continue;
                }
                if (!seen.Add(item))
                {
                    errors?.Add($"предмет {item} указан дважды, взято первое количество");
                    continue;
                }
                if (list.Count >= MaxRecipeEntries)
                {
                    errors?.Add($"больше {MaxRecipeEntries} предметов — {item} отброшен");
                    continue;
                }
                list.Add(new ResidentCost { Item = item, Amount = amount });
            }
            return list;
        }

        public static List<string> ParsePhrases(string text)
        {
            if (string.IsNullOrEmpty(text)) return new List<string>();
            // Phrases are separated by '|'. Each is trimmed, and empty ones are dropped.
            return text.Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        public static string Format(string phrase, string playerName)
        {
            string who = string.IsNullOrWhiteSpace(playerName) ? "друг" : playerName.Trim();
            // Every {name} is replaced; a blank player name falls back to a fixed word.
            return (phrase ?? "").Replace("{name}", who);
        }

        public static int Need(float fuel, float maxFuel)
        {
            if (maxFuel <= 0f || float.IsNaN(fuel) || float.IsNaN(maxFuel)) return 0;
            // Both values are rounded up before subtracting. For example, fuel 2.4 and max 6 give
            // 6 - 3 = 3 units. Negative fuel counts as 0, and NaN or a non-positive max gives 0.
            int have = (int)Math.Ceiling((double)Math.Max(0f, fuel));
            int top = (int)Math.Ceiling((double)maxFuel);
            return Math.Max(0, top - have);
        }

        public static bool NeedsRefuel(float fuel, float maxFuel, float refuelBelow)
        {
            return maxFuel > 0f && fuel < refuelBelow * maxFuel && Need(fuel, maxFuel) > 0;
        }

        static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        public static List<FireInfo> PickFires(IEnumerable<FireInfo> fires,
            float bedX, float bedZ, float workRadius, float refuelBelow, Func<string, int> stock)
        {
            float r2 = workRadius * workRadius;
            // A fire must be in a ward, name a fuel item, lie within the work radius of the bed,
            // fall below the refuel fraction, and have that fuel in stock. Fires are ordered
            // nearest to the bed first, with ties broken by id.
            return fires.Where(f => f != null && f.InWard && !string.IsNullOrEmpty(f.FuelItem)
                    && Dist2(f.X, f.Z, bedX, bedZ) <= r2
                    && NeedsRefuel(f.Fuel, f.MaxFuel, refuelBelow)
                    && stock(f.FuelItem) > 0)
                .OrderBy(f => Dist2(f.X, f.Z, bedX, bedZ))
                .ThenBy(f => f.Id)
                .ToList();
        }

        public static ResidentTrip PlanTrip(IList<FireInfo> picked, int carryMax, Func<string, int> stock)
        {
            if (picked == null || picked.Count == 0 || carryMax <= 0) return null;
            string item = picked[0].FuelItem;
            int have = Math.Max(0, stock(item));
            // The load is capped by both carry capacity and stock.
            int room = Math.Min(carryMax, have);
            if (room <= 0) return null;
            var trip = new ResidentTrip { Item = item };
            int need = 0;
            foreach (FireInfo f in picked)
            {
                // Fires using other fuel are skipped, and adding stops once the summed need
                // reaches the load. For example, with room 5 and needs 3 then 4, both fires are
                // added (3 < 5 when the second is reached) and Take is 5.
                if (f.FuelItem != item || need >= room) continue;
                trip.Fires.Add(f.Id);
                need += Need(f.Fuel, f.MaxFuel);
            }
            trip.Take = Math.Min(need, room);
            return trip.Take > 0 ? trip : null;
        }

        public static ResidentPlaceCheck CheckPlace(bool enabled, bool permittedWard,
            int wardBeds, int maxPerWard, int knownBeds, int maxPerPlayer)
        {
            // Checks run in a fixed order: disabled, then no ward, then the ward already full,
            // then an unknown count, then the player's limit. A negative bed count means unknown,
            // and a per-ward limit below 1 is treated as 1.
            if (!enabled) return ResidentPlaceCheck.Disabled;
            if (!permittedWard) return ResidentPlaceCheck.NoWard;
            if (wardBeds >= Math.Max(1, maxPerWard)) return ResidentPlaceCheck.WardTaken;
            if (knownBeds < 0) return ResidentPlaceCheck.LimitUnknown;
            return knownBeds < maxPerPlayer ? ResidentPlaceCheck.Ok : ResidentPlaceCheck.LimitReached;
        }

        public static string PlaceText(ResidentPlaceCheck check, int maxPerPlayer, int wardBeds = 0, int maxPerWard = 1)
        {
            switch (check)
            {
                case ResidentPlaceCheck.Disabled:
                    return "Жители базы сейчас выключены.";
                case ResidentPlaceCheck.NoWard:
                    return "Лежанку отступника ставят только внутри своего оберега (или где вы в списке разрешённых).";
                case ResidentPlaceCheck.WardTaken:
                    return $"В этом обереге уже {Beds(wardBeds)} отступника (не больше {Math.Max(1, maxPerWard)}).";
                case ResidentPlaceCheck.LimitUnknown:
                    return "Сервер ещё не ответил, сколько у вас лежанок, — попробуйте через секунду.";
                case ResidentPlaceCheck.LimitReached:
                    return "У вас уже " + Beds(maxPerPlayer) + " отступника — больше нельзя.";
                default:
                    return "";
            }
        }

        public static string Beds(int n)
        {
            // Picks the noun form from the last two digits. For example, 1 and 21 take the first
            // form, 3 takes the second, and 12 and 5 take the third.
            int m = Math.Abs(n) % 100, t = m % 10;
            string word = m >= 11 && m <= 14 ? "лежанок"
                : t == 1 ? "лежанка" : (t >= 2 && t <= 4) ? "лежанки" : "лежанок";
            return n.ToString(CultureInfo.InvariantCulture) + " " + word;
        }

        public static double RespawnAt(double now, float hours)
        {
            // Negative hours are treated as zero, so the respawn time is then now.
            return now + Math.Max(0f, hours) * 3600d;
        }

        public static string Hours(double seconds)
        {
            if (seconds <= 0d) return "сейчас";
            // Rounds up to whole minutes first. For example, 3700 s becomes 62 min, shown as 1 h 2
            // min.
            double minutes = Math.Ceiling(seconds / 60d);
            if (minutes < 60d) return $"{minutes:0} мин";
            return $"{Math.Floor(minutes / 60d):0} ч {(minutes % 60d):0} мин";
        }
    }
}
