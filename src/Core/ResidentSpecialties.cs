/*
 * Turns a tool on the resident's bed into a specialty, and the specialty into an ordered chore
 * list. ParseTools reads the rule string, FromItems matches the bed's items against those rules,
 * and Order starts from ResidentKitchen.Order, inserts the cook's cauldron and the herdsman's herd
 * steps, then filters and sorts through Allowed. Roll and Times apply specialty bonuses; Text
 * writes rules back in the form ParseTools reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Renegades.Core;

/// <summary>A rule's trigger on the bed: "Prefab:Specialty" or "@ItemType:Specialty".</summary>
public sealed class SpecialtyTool
{
    public string Prefab = "";
    public string ItemType = "";
    public ResidentSpecialty Specialty;
}

/// <summary>An item lying on the bed: its prefab and item type.</summary>
public sealed class BedItem
{
    public string Prefab = "";
    public string ItemType = "";
}

/// <summary>The tools that make a resident a specialist, and the chores each specialty takes.</summary>
public static class ResidentSpecialties
{
    public const string DefaultTools = "Cultivator:Farmer,Hammer:Master,@Bow:Guard,KnifeButcher:Herdsman,Tankard:Cook,TankardAnniversary:Cook,TankardOdin:Cook,TankardDvergr:Cook";
    public const bool DefaultExclusive = false;

    public const float DefaultFarmerBonusChance = 0.25f;
    public const float DefaultFarmerTripMultiplier = 2f;
    public const float DefaultCookBonusChance = 0.25f;
    public const float DefaultMasterReachMultiplier = 1.5f;
    public const float DefaultMasterTripMultiplier = 2f;
    public const bool DefaultMasterUnderAttackFirst = true;
    public const float DefaultGuardHealthMultiplier = 1.5f;
    public const float DefaultGuardDamageMultiplier = 1.5f;
    public const float DefaultGuardPatrolMultiplier = 0.5f;
    public const float AttackedSeconds = 30f;

    /// <summary>
    /// Every specialty TryParse can read; a value missing here cannot come from settings.
    /// </summary>
    public static readonly ResidentSpecialty[] All =
    {
        ResidentSpecialty.Worker, ResidentSpecialty.Farmer, ResidentSpecialty.Master,
        ResidentSpecialty.Guard, ResidentSpecialty.Herdsman, ResidentSpecialty.Cook,
    };

    /// <summary>The specialty of the first rule whose tool is on the bed; nothing on it is Worker.</summary>
    public static ResidentSpecialty FromItems(IEnumerable<BedItem> items, IList<SpecialtyTool> tools)
    {
        if (items == null || tools == null || tools.Count == 0) return ResidentSpecialty.Worker;
        // Bed items form the outer loop, so the first matching item decides; rule order counts
        // only among the rules that item matches. Worker rules never match.
        foreach (var item in items)
        {
            if (item == null) continue;
            foreach (var rule in tools)
            {
                if (rule == null || rule.Specialty == ResidentSpecialty.Worker) continue;
                // A rule with a prefab matches on the prefab alone, case-sensitively; an item-type
                // rule matches ignoring case, so "@Bow:Guard" takes any item whose type is bow in
                // any case.
                if (rule.Prefab.Length > 0 ? string.Equals(rule.Prefab, item.Prefab, StringComparison.Ordinal) : rule.ItemType.Length > 0 && string.Equals(rule.ItemType, item.ItemType, StringComparison.OrdinalIgnoreCase))
                    return rule.Specialty;
            }
        }
        return ResidentSpecialty.Worker;
    }

    /// <summary>"Cultivator:Farmer,@Hammer:Master"; entries it cannot read are added to errors as they were written.</summary>
    public static List<SpecialtyTool> ParseTools(string text, List<string> errors = null)
    {
        var rules = new List<SpecialtyTool>();
        if (string.IsNullOrWhiteSpace(text)) return rules;
        foreach (var part in text.Split(','))
        {
            string entry = part.Trim();
            if (entry.Length == 0) continue;
            // Only the first colon splits, so "A:B:Farmer" fails because "B:Farmer" is no
            // specialty.
            int colon = entry.IndexOf(':');
            string key = colon > 0 ? entry.Substring(0, colon).Trim() : "";
            string value = colon > 0 ? entry.Substring(colon + 1).Trim() : "";
            // Rejected: no key, a key that is only '@', an unknown specialty, and Worker, the
            // no-tool default. Duplicates are kept; FromItems reaches the earlier one first.
            if (key.Length == 0 || !TryParse(value, out ResidentSpecialty specialty) || specialty == ResidentSpecialty.Worker || key[0] == '@' && key.Length == 1)
                errors?.Add(entry);
            else
                rules.Add(key[0] != '@' ? new SpecialtyTool { Prefab = key, Specialty = specialty } : new SpecialtyTool { ItemType = key.Substring(1), Specialty = specialty });
        }
        return rules;
    }

    public static bool TryParse(string id, out ResidentSpecialty specialty)
    {
        specialty = ResidentSpecialty.Worker;
        if (string.IsNullOrWhiteSpace(id)) return false;
        // Matches enum names ignoring case and surrounding blanks, so " farmer " reads as Farmer;
        // on failure the out value stays Worker.
        foreach (var item in All) if (string.Equals(item.ToString(), id.Trim(), StringComparison.OrdinalIgnoreCase)) { specialty = item; return true; }
        return false;
    }

    public static string Id(ResidentSpecialty s)
    {
        return s.ToString();
    }

    public static ResidentSpecialty FromId(string id)
    {
        return TryParse(id, out ResidentSpecialty s) ? s : ResidentSpecialty.Worker;
    }

    public static string Name(ResidentSpecialty s)
    {
        switch (s)
        {
            case ResidentSpecialty.Farmer: return "земледелец";
            case ResidentSpecialty.Master: return "мастер";
            case ResidentSpecialty.Guard: return "страж";
            case ResidentSpecialty.Herdsman: return "скотник";
            case ResidentSpecialty.Cook: return "повар";
            default: return "работник";
        }
    }

    /// <summary>"Имя — специальность" on the bed's hover text; a worker gets the name alone.</summary>
    public static string HoverName(string name, ResidentSpecialty s)
    {
        // A null name gives an empty string.
        return s == ResidentSpecialty.Worker || string.IsNullOrEmpty(name) ? name ?? "" : $"{name} — {Name(s)}";
    }

    /// <summary>The specialty whose tool takes a step.</summary>
    public static ResidentSpecialty Owner(KitchenStep step)
    {
        switch (step)
        {
            case KitchenStep.Harvest:
            case KitchenStep.Hives: return ResidentSpecialty.Farmer;
            case KitchenStep.TakeDone:
            case KitchenStep.Cook:
            case KitchenStep.Brew:
            case KitchenStep.Watch:
            case KitchenStep.Cauldron: return ResidentSpecialty.Cook;
            case KitchenStep.Repair: return ResidentSpecialty.Master;
            case KitchenStep.Herd: return ResidentSpecialty.Herdsman;
            default: return ResidentSpecialty.Worker;
        }
    }

    /// <summary>The cauldron and the flock are the cook's and the herdsman's alone.</summary>
    public static bool SpecialistOnly(KitchenStep step)
    {
        return step == KitchenStep.Cauldron || step == KitchenStep.Herd;
    }

    /// <summary>Fire, guard and patrol are open to all; a guard does nothing else; with exclusive on, a step owned by another present specialist is left to him.</summary>
    public static bool Allowed(ResidentSpecialty s, KitchenStep step, bool exclusive, ICollection<ResidentSpecialty> others)
    {
        // Example: with exclusive on and others holding Farmer, a Worker is refused Harvest while
        // a Farmer keeps it; Cauldron and Herd go only to their owner whatever exclusive says.
        if (step == KitchenStep.Fire || step == KitchenStep.Guard || step == KitchenStep.Patrol) return true;
        if (s == ResidentSpecialty.Guard) return false;
        ResidentSpecialty owner = Owner(step);
        if (SpecialistOnly(step)) return owner == s;
        if (exclusive && owner != ResidentSpecialty.Worker && owner != s && others != null && others.Contains(owner)) return false;
        return true;
    }

    /// <summary>The allowed steps in the order he does them: fire, take-done and guard first, then his own tool's, then what is left.</summary>
    public static List<KitchenStep> Order(ResidentSpecialty s, bool cooking, bool exclusive, ICollection<ResidentSpecialty> others)
    {
        // Cooking chores enter the plan when cooking is on and he is the cook, or a worker still
        // allowed to cook under the exclusive rule.
        bool chores = cooking && (s == ResidentSpecialty.Cook || s == ResidentSpecialty.Worker && Allowed(s, KitchenStep.Cook, exclusive, others));
        var plan = ResidentKitchen.Order(chores);
        if (s == ResidentSpecialty.Cook)
        {
            // The cauldron goes just before Watch when chores are in the plan, otherwise right
            // after Brew; with chores and no Watch it is appended.
            int at = chores ? plan.IndexOf(KitchenStep.Watch) : plan.IndexOf(KitchenStep.Brew) + 1;
            plan.Insert(at < 0 ? plan.Count : at, KitchenStep.Cauldron);
        }
        if (s == ResidentSpecialty.Herdsman)
        {
            int at = plan.IndexOf(KitchenStep.Repair);
            // The herd step goes before Repair, or last when Repair is absent.
            plan.Insert(at < 0 ? plan.Count : at, KitchenStep.Herd);
        }
        // Three passes: the shared fire, take-done and guard steps lead, then steps his own tool
        // owns, then every other allowed step in plan order; a disallowed step is dropped, and
        // Patrol skips the second pass so it keeps its plan place.
        var order = new[] { KitchenStep.Fire, KitchenStep.TakeDone, KitchenStep.Guard }.Where(s2 => plan.Contains(s2) && Allowed(s, s2, exclusive, others)).ToList();
        if (s != ResidentSpecialty.Worker) foreach (var step in plan) if (!order.Contains(step) && step != KitchenStep.Patrol && Owner(step) == s && Allowed(s, step, exclusive, others)) order.Add(step);
        foreach (var step in plan) if (!order.Contains(step) && Allowed(s, step, exclusive, others)) order.Add(step);
        return order;
    }

    /// <summary>A chance roll; a chance at or past one always succeeds and is not rolled for.</summary>
    public static bool Roll(float chance, Func<double> next)
    {
        // A chance of zero or less never succeeds; below one it succeeds when next() returns less
        // than the chance.
        return chance > 0f && next != null && (chance >= 1f || next() < chance);
    }

    /// <summary>A whole count scaled by a multiplier, at least one.</summary>
    public static int Times(int value, float multiplier)
    {
        // Rounds half away from zero and never goes below one: 3 times 1.5 is 4.5, giving 5; a
        // zero count or negative multiplier still gives 1.
        return Math.Max(1, (int)Math.Round(Math.Max(0, value) * (double)Math.Max(0f, multiplier), MidpointRounding.AwayFromZero));
    }

    /// <summary>The rules read back into the form they were written in.</summary>
    public static string Text(IEnumerable<SpecialtyTool> tools)
    {
        // Item-type rules get their '@' back, so ParseTools can read the text again.
        return tools == null ? "" : string.Join(",", tools.Select(t => (t.Prefab.Length > 0 ? t.Prefab : "@" + t.ItemType) + ":" + t.Specialty.ToString()));
    }

    /// <summary>A multiplier as text: a dot, up to three decimals, no thousands.</summary>
    internal static string F(float v)
    {
        // 1.5f becomes "1.5" and 2f "2" under any culture.
        return v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
