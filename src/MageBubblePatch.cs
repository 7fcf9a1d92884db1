/*
 * Postfix on Aoe.ShouldHit that only narrows hits the game already allowed. When the area's owner
 * is a humanoid in the renegade group and the area object's name starts with the staff shield
 * prefix, the hit stands only for a collider whose hit object carries a RenegadeTag not marked as
 * mercenary. The first exception is logged and turns the patch off for the rest of the session.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Пузырь мага-отступника (staff_shield_aoe) ложится только на отступников:
    // чужих и наёмников он не задевает.
    [HarmonyPatch(typeof(Aoe), nameof(Aoe.ShouldHit))]
    internal static class MageBubblePatch
    {
        private static readonly AccessTools.FieldRef<Aoe, Character> OwnerOf = AccessTools.FieldRefAccess<Aoe, Character>("m_owner");

        private static bool _failed;

        private static void Postfix(Aoe __instance, Collider collider, ref bool __result)
        {
            // A false result is never turned into true, so this can only take targets away.
            if (!__result || _failed) return;
            try
            {
                if (!(OwnerOf(__instance) is Humanoid owner) || owner.m_group != "elralix.Renegades") return;

                if (!__instance.name.StartsWith("staff_shield_aoe", StringComparison.Ordinal)) return;

                GameObject hit = Projectile.FindHitObject(collider);
                RenegadeTag tag = hit != null ? hit.GetComponent<RenegadeTag>() : null;
                if (tag == null || tag.IsMercenary) __result = false;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"Отступники: пузырь мага: {e}");
            }
        }
    }
}
