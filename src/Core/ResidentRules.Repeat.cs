/*
 * Holds the resident's bed and fire rules as pure arithmetic over plain values: recipe and phrase
 * parsing from setting strings, fuel sums, placement checks and respawn timing. Fire work runs in
 * two steps: PickFires filters and sorts the fires near the bed, then PlanTrip takes that sorted
 * list and plans one load of the nearest fire's fuel kind. CheckPlace returns a verdict that
 * PlaceText turns into the player's message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core;

public static class ResidentRules
{
    public const string BedPrefab = "Elralix_ResidentBed";
    public const string DefaultRecipe = "ElralixClanToken:5,FineWood:10,LeatherScraps:10,LinenThread:5";
    public const string DefaultGreetings = "Здравствуй, {name}! Огонь не дам погасить.|С возвращением, {name}.|А, {name}! Дрова в лежанке — остальное моя забота.";
    public const string DefaultChatter = "Тихо сегодня.|Огонь — первое дело в доме.|Дров бы побольше припасти.|Хорошо тут, не то что в лагере.|Сплю я чутко, не беспокойся.";
    public const int MaxRecipeEntries = 4;
    public const float ReachMeters = 2.5f;

    public static string Name(string baseName)
    {
        // A blank base name gets a fixed label; any other name is trimmed before the suffix is
        // added.
        return string.IsNullOrWhiteSpace(baseName) ? "Житель (житель)" : baseName.Trim() + " (житель)";
    }

    /// <summary>Parses Prefab:Amount,Prefab:Amount. Bad entries land in errors; duplicates and the fifth entry too.</summary>
    public static List<ResidentCost> ParseRecipe(string text, List<string> errors)
    {
        var costs = new List<ResidentCost>();
        if (string.IsNullOrWhiteSpace(text))
        {
            errors?.Add("рецепт пуст");
            return costs;
        }

        // Item names are compared case-sensitively, so Wood and wood are two different items.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var option in text.Split(','))
        {
            string entry = option.Trim();
            if (entry.Length == 0) continue;

            // Exactly one colon is required: "Wood:5" parses, while "Wood", "Wood:5:1", "Wood:x"
            // and "Wood:0" are reported and skipped.
            string[] halves = entry.Split(':');
            string item = halves.Length == 2 ? halves[0].Trim() : "";
            if (halves.Length != 2 || item.Length == 0 || !int.TryParse(halves[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int amount) || amount <= 0)
            {
                errors?.Add($"запись «{entry}» не разобрана (нужно Предмет:количество, количество > 0)");
                continue;
            }

            // The duplicate check runs before the size limit, so in "A:1,B:1,C:1,D:1,A:2" the
            // fifth entry is reported as a duplicate; a null error list makes every problem
            // silent.
            if (!seen.Add(item)) { errors?.Add($"предмет {item} указан дважды, взято первое количество"); continue; }
            if (costs.Count >= MaxRecipeEntries) { errors?.Add($"больше {MaxRecipeEntries} предметов — {item} отброшен"); continue; }
            costs.Add(new ResidentCost { Item = item, Amount = amount });
        }
        return costs;
    }

    /// <summary>{name}-templates split on '|', keeps its order.</summary>
    public static List<string> ParsePhrases(string text)
    {
        return string.IsNullOrEmpty(text) ? new List<string>() : text.Split('|').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    }

    public static string Format(string phrase, string playerName)
    {
        // A null phrase becomes empty, and a blank player name is replaced by a fixed word before
        // each {name} is filled in.
        return (phrase ?? "").Replace("{name}", string.IsNullOrWhiteSpace(playerName) ? "друг" : playerName.Trim());
    }

    /// <summary>Whole units that would make the fuel bar full again (fuel lumps are whole units).</summary>
    public static int Need(float fuel, float maxFuel)
    {
        if (maxFuel <= 0f || float.IsNaN(fuel) || float.IsNaN(maxFuel)) return 0;

        // Both sides round up, so a partly burnt lump still counts as present: fuel 2.3 of max 10
        // gives 3 and 10, a need of 7. Negative fuel counts as zero.
        int have = (int)Math.Ceiling(Math.Max(0f, fuel));
        int max = (int)Math.Ceiling(maxFuel);
        return Math.Max(0, max - have);
    }

    public static bool NeedsRefuel(float fuel, float maxFuel, float refuelBelow)
    {
        // refuelBelow is a fraction of the maximum: with 0.5 and max 10, fuel 4 is under 5 and
        // Need gives 6, so it refuels; the Need check stops a refill when rounding leaves nothing
        // to add.
        return maxFuel > 0f && fuel < refuelBelow * maxFuel && Need(fuel, maxFuel) > 0;
    }

    /// <summary>
    /// Squared distance on the ground plane; callers compare it with a squared radius and skip the
    /// square root.
    /// </summary>
    static float Dist2(float ax, float az, float bx, float bz) => (ax - bx) * (ax - bx) + (az - bz) * (az - bz);

    /// <summary>Fires to fill up on a trip, nearest first: a fire whose fuel is not in stock is left alone.</summary>
    public static List<FireInfo> PickFires(IEnumerable<FireInfo> fires, float bedX, float bedZ, float workRadius, float refuelBelow, Func<string, int> stock)
    {
        float range2 = workRadius * workRadius;
        // A fire qualifies only inside a ward, within workRadius of the bed, under its refuel mark
        // and with its fuel in stock; distance ties fall to Id so the order is stable.
        return fires.Where(f => f != null && f.InWard && !string.IsNullOrEmpty(f.FuelItem) && Dist2(f.X, f.Z, bedX, bedZ) <= range2 && NeedsRefuel(f.Fuel, f.MaxFuel, refuelBelow) && stock(f.FuelItem) > 0)
                    .OrderBy(f => Dist2(f.X, f.Z, bedX, bedZ)).ThenBy(f => f.Id).ToList();
    }

    /// <summary>One load: the fuel the nearest fire needs, carried over the fires of that kind alone.</summary>
    public static ResidentTrip PlanTrip(IList<FireInfo> picked, int carryMax, Func<string, int> stock)
    {
        if (picked == null || picked.Count == 0 || carryMax <= 0) return null;

        // picked must be in PickFires order: the nearest fire fixes the fuel kind, and fires
        // burning anything else wait for a later trip.
        string item = picked[0].FuelItem;
        int take = Math.Min(carryMax, Math.Max(0, stock(item)));
        if (take <= 0) return null;

        var trip = new ResidentTrip { Item = item };
        int wanted = 0;
        // Fires are added until their summed need reaches the load, so the last one may get only
        // part: carry 20, stock 15, needs 7 and 10 list both, wanted is 17 and Take becomes 15.
        foreach (var f in picked)
        {
            if (f.FuelItem != item || wanted >= take) continue;
            trip.Fires.Add(f.Id);
            wanted += Need(f.Fuel, f.MaxFuel);
        }
        trip.Take = Math.Min(wanted, take);
        return trip.Take > 0 ? trip : null;
    }

    public static ResidentPlaceCheck CheckPlace(bool enabled, bool permittedWard, int wardBeds, int maxPerWard, int knownBeds, int maxPerPlayer)
    {
        // The first failing check is the one reported; a per-ward limit below one counts as one,
        // and a negative known count gives LimitUnknown.
        if (!enabled) return ResidentPlaceCheck.Disabled;
        if (!permittedWard) return ResidentPlaceCheck.NoWard;
        if (wardBeds >= Math.Max(1, maxPerWard)) return ResidentPlaceCheck.WardTaken;
        if (knownBeds < 0) return ResidentPlaceCheck.LimitUnknown;
        // A maxPerPlayer of zero or less gives LimitReached every time.
        return knownBeds < maxPerPlayer ? ResidentPlaceCheck.Ok : ResidentPlaceCheck.LimitReached;
    }

    public static string PlaceText(ResidentPlaceCheck check, int maxPerPlayer, int wardBeds = 0, int maxPerWard = 1)
    {
        switch (check)
        {
            case ResidentPlaceCheck.Disabled: return "Жители базы сейчас выключены.";
            case ResidentPlaceCheck.NoWard: return "Лежанку отступника ставят только внутри своего оберега (или где вы в списке разрешённых).";
            case ResidentPlaceCheck.WardTaken: return $"В этом обереге уже {Beds(wardBeds)} отступника (не больше {Math.Max(1, maxPerWard)}).";
            case ResidentPlaceCheck.LimitUnknown: return "Сервер ещё не ответил, сколько у вас лежанок, — попробуйте через секунду.";
            case ResidentPlaceCheck.LimitReached: return $"У вас уже {Beds(maxPerPlayer)} отступника — больше нельзя.";
            default: return "";
        }
    }

    public static string Beds(int n)
    {
        // Chooses the noun form from the last two digits: 1 and 21 take the first form, 2 to 4 and
        // 22 the second, and 11 to 14, 0 and 5 to 9 the third.
        int m = Math.Abs(n) % 100;
        int d = m % 10;
        string unit = m >= 11 && m <= 14 ? "лежанок" : d == 1 ? "лежанка" : d >= 2 && d <= 4 ? "лежанки" : "лежанок";
        return n.ToString(CultureInfo.InvariantCulture) + " " + unit;
    }

    public static double RespawnAt(double now, float hours)
    {
        // Negative hours are clamped, so the time never lands before now.
        return now + Math.Max(0f, hours) * 3600d;
    }

    public static string Hours(double seconds)
    {
        if (seconds <= 0d) return "сейчас";
        // Minutes round up, so 59 seconds shows as one minute and 3700 seconds as 62 minutes,
        // printed as 1 h 2 min.
        double minutes = Math.Ceiling(seconds / 60d);
        return minutes < 60d ? $"{minutes:0} мин" : $"{Math.Floor(minutes / 60d):0} ч {minutes % 60d:0} мин";
    }
}
