/*
 * Maps the role setting text to the role a resident should have, and tells whether the stored role
 * differs from it.
 */
using System;

namespace Renegades.Core
{
    public static class ResidentRole
    {
        public static readonly string[] Allowed = { "Archer", "None", "Shield", "Berserk" };
        public const RenegadeRole Default = RenegadeRole.Archer;

        public static RenegadeRole Parse(string setting)
        {
            // Blank or unrecognised text gives Archer, as does Mage. Three spellings of "none"
            // give None, and any other role RoleRules accepts is kept.
            string s = (setting ?? "").Trim().ToLowerInvariant();
            if (s == "none" || s == "нет" || s == "без роли") return RenegadeRole.None;
            return RoleRules.TryParse(s, out RenegadeRole r) && r != RenegadeRole.Mage
                ? r : RenegadeRole.Archer;
        }

        public static bool NeedsChange(int zdoRole, RenegadeRole wanted)
        {
            return RoleRules.FromInt(zdoRole) != wanted;
        }
    }
}
