/*
 * Chooses what the cook brews: Usable filters recipes, Wanted measures how far a product's stock
 * sits below the keep mark, Affordable caps batches by the materials in stock, and Pick combines
 * them into one plan. Every stock count comes through a lookup by item name that the caller
 * supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core;

/// <summary>One material put into the cauldron; how many of it one batch takes.</summary>
public sealed class CauldronIngredient
{
    public string Item = "";
    public int Amount;
}

/// <summary>One cauldron batch a resident can brew; the settings' shape, kept to what he can choose between.</summary>
public sealed class CauldronRecipe
{
    public int Id;
    public bool AtCauldron;
    public bool Edible;
    public bool MeadBase;
    public bool OnlyOneIngredient;
    public string Item = "";
    public int Amount = 1;
    public bool Enabled = true;
    public int MinLevel = 1;
    public List<CauldronIngredient> Ingredients = new();
}

/// <summary>One batch the resident should put on: which recipe, and how many.</summary>
public sealed class CauldronPlan
{
    public int Recipe;
    public string Item = "";
    public int Batches;
}

/// <summary>What the cook brews for the ward in the ward's own cauldron when the shelves run low.</summary>
public static class ResidentCauldron
{
    /// <summary>The cauldron piece's name token.</summary>
    public const string StationName = "$piece_cauldron";

    public const int DefaultKeep = 10;
    public const int MaxKeep = 500;
    public const float DefaultSeconds = 4f;
    public const float MinSeconds = 0.5f;
    public const float MaxSeconds = 60f;
    public const int DefaultBatches = 20;
    public const int MaxBatches = 50;

    public static bool Usable(CauldronRecipe r, int stationLevel)
    {
        // A recipe counts only when enabled, made at the cauldron at or below the station's level,
        // edible or a mead base, not single-ingredient, and with its product and every ingredient
        // line filled in.
        return r != null && r.Enabled && r.AtCauldron && r.MinLevel <= stationLevel
            && (r.Edible || r.MeadBase) && !r.OnlyOneIngredient && !string.IsNullOrEmpty(r.Item) && r.Amount > 0
            && r.Ingredients is { Count: > 0 } && r.Ingredients.All(i => i != null && !string.IsNullOrEmpty(i.Item) && i.Amount > 0);
    }

    /// <summary>The materials one batch takes, summed over the ingredient lines.</summary>
    public static Dictionary<string, int> Needs(CauldronRecipe r)
    {
        var needs = new Dictionary<string, int>(StringComparer.Ordinal);
        if (r?.Ingredients == null) return needs;
        foreach (var i in r.Ingredients)
        {
            if (i == null || string.IsNullOrEmpty(i.Item) || i.Amount <= 0) continue;
            // Repeated lines for one item are summed: Honey 2 and Honey 3 make a need of 5.
            needs.TryGetValue(i.Item, out int n);
            needs[i.Item] = n + i.Amount;
        }
        return needs;
    }

    /// <summary>Whole batches the stocked materials go into.</summary>
    public static int Affordable(CauldronRecipe r, Func<string, int> stock)
    {
        var needs = Needs(r);
        if (needs.Count == 0 || stock == null) return 0;
        int batches = int.MaxValue;
        // The scarcest material decides: Honey 12 at 5 a batch and Blueberries 30 at 10 give
        // min(2, 3) = 2; negative stock counts as none.
        foreach (var n in needs) batches = Math.Min(batches, Math.Max(0, stock(n.Key)) / n.Value);
        return batches == int.MaxValue ? 0 : batches;
    }

    /// <summary>The whole batches the shelf is below its mark; 0 at or above it.</summary>
    public static int Wanted(int have, int keep, int amount)
    {
        // Nothing is wanted while the product is absent from stock; otherwise the gap is divided
        // rounding up: have 3, keep 10, amount 4 gives (7 + 3) / 4 = 2 batches.
        if (have <= 0 || keep <= have || amount <= 0) return 0;
        return (keep - have + amount - 1) / amount;
    }

    /// <summary>The batches to put on now: the shelf that is furthest below its mark, the lowest recipe id on a tie, as many as it asks for up to the limit, and no more than the materials will do. Null when every shelf is at its mark, or none of the materials is in the chests.</summary>
    public static CauldronPlan Pick(IEnumerable<CauldronRecipe> recipes, int stationLevel, Func<string, int> stock, int keep, int maxBatches)
    {
        if (recipes == null || stock == null || keep <= 0 || maxBatches <= 0) return null;
        CauldronRecipe best = null;
        int bestHave = int.MaxValue, bestWanted = 0, bestId = int.MaxValue;
        foreach (var r in recipes)
        {
            if (!Usable(r, stationLevel)) continue;
            int have = stock(r.Item);
            int wanted = Wanted(have, keep, r.Amount);
            if (wanted == 0) continue;
            int affordable = Affordable(r, stock);
            if (affordable <= 0) continue;
            // The lowest stock wins even over a recipe that could brew more, and the lowest Id
            // settles ties, so the pick does not depend on the order recipes arrive in.
            if (have < bestHave || have == bestHave && r.Id < bestId)
            {
                best = r;
                bestHave = have;
                bestId = r.Id;
                // Capped by the limit, the shelf gap and the affordable count: limit 20, wanted 2,
                // affordable 5 gives 2.
                bestWanted = Math.Min(maxBatches, Math.Min(wanted, affordable));
            }
        }
        return best == null ? null : new CauldronPlan { Recipe = best.Id, Item = best.Item, Batches = bestWanted };
    }
}
