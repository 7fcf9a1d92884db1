/*
 * Maps a role setting to the role a resident is given and checks a stored role field against it;
 * an unreadable setting, and Mage, fall back to Archer.
 */
using System;

namespace Renegades.Core;

/// <summary>The role a resident is given, out of the RenegadeRole values.</summary>
public static class ResidentRole
{
    public const RenegadeRole Default = RenegadeRole.Archer;

    /// <summary>Mage is left out: it is not a resident role.</summary>
    public static readonly string[] Allowed = { nameof(RenegadeRole.Archer), nameof(RenegadeRole.None), nameof(RenegadeRole.Shield), nameof(RenegadeRole.Berserk) };

    public static RenegadeRole Parse(string setting)
    {
        string text = (setting ?? "").Trim().ToLowerInvariant();
        // The no-role words are caught before RoleRules.TryParse, so they give None rather than
        // the Archer fallback.
        if (text == "none" || text == "нет" || text == "без роли") return RenegadeRole.None;
        return !RoleRules.TryParse(text, out RenegadeRole role) || role == RenegadeRole.Mage ? RenegadeRole.Archer : role;
    }

    /// <summary>zdoRole is the ZDO field; no change is needed when it already is the role.</summary>
    public static bool NeedsChange(int zdoRole, RenegadeRole wanted)
    {
        return RoleRules.FromInt(zdoRole) != wanted;
    }
}
