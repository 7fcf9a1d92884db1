/*
 * Adds a resident's current activity as a second, grey line of its hover text. A postfix on
 * Character.GetHoverText skips characters not in Resident.Characters and reads the status string
 * from the character's ZDO. It decodes the string with ResidentStatus.Decode and turns it into
 * text with Describe. The first exception switches the postfix off until restart.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>Строка «чем занят» в подсказке жителя.</summary>
/// <remarks>
/// Статус читается из ZDO жителя, постфикс на Character.GetHoverText.
/// </remarks>
internal static class ResidentHover
{
    private static bool _failed;

    internal static void Apply(Harmony harmony)
    {
        if (GUIManager.IsHeadless()) return;
        try
        {
            var hover = AccessTools.Method(typeof(Character), "GetHoverText");
            if (hover == null)
            {
                Plugin.Log.LogWarning("Отступники: Character.GetHoverText нет в игре — у жителя нет строки «чем занят».");
                return;
            }
            harmony.Patch(hover, postfix: new HarmonyMethod(typeof(ResidentHover), "Postfix"));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Отступники: подсказка жителя («чем занят») не включена: " + ex);
        }
    }

    private static void Postfix(Character __instance, ref string __result)
    {
        // The Count check skips the Contains lookup when there are no residents.
        if (_failed || __instance == null || Resident.Characters.Count == 0
            || !Resident.Characters.Contains(__instance)) return;
        try
        {
            // A missing setting counts as on.
            if (ResidentConfig.Status != null && !ResidentConfig.Status.Value) return;
            var view = __instance.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A missing key reads as an empty string; when decoding fails, the hover text stays
            // unchanged.
            if (zdo == null || !ResidentStatus.Decode(zdo.GetString("elralix.Renegades.residentStatus", ""),
                    out var work, out var detail)) return;
            var text = ResidentStatus.Describe(work, detail, Resident.ItemName);
            // An empty description adds no line.
            if (text.Length == 0) return;
            // An empty hover result is replaced with the character's hover name, so the status
            // line always sits under a name.
            var name = string.IsNullOrEmpty(__result) ? __instance.GetHoverName() : __result;
            /// <remarks>
            /// светло-серый: вторая строка глуше имени, видна, но главное глаза не отбирает.
            /// </remarks>
            __result = name + "\n<color=#C8C8C8>" + text + "</color>";
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError("Отступники: подсказка жителя (выключена до перезапуска): " + ex);
        }
    }
}
