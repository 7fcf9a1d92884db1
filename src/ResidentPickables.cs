/*
 * Keeps a set of every Pickable that has run Awake, using a postfix on Pickable.Awake, so crop
 * searches walk the set instead of querying physics. Active is true only after the patch applies;
 * ResidentScan.Crops checks it and returns null otherwise.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Renegades;

/// <summary>
/// Реестр посадок — чтобы житель не вел физику по радиусу на всё спросить, что посажено.
/// </summary>
/// <remarks>
/// Pickable.Awake каждой посадки добавляет её в HashSet; уничтоженные выбрасываются при поиске.
/// </remarks>
internal static class ResidentPickables
{
    /// <summary>
    /// Entries are not removed on destroy; destroyed ones are swept out on each search.
    /// </summary>
    private static readonly HashSet<Pickable> s_all = new();

    /// <summary>Патч встал — реестр посадок ведётся.</summary>
    internal static bool Active { get; private set; }

    internal static void Apply(Harmony harmony)
    {
        try
        {
            var awake = AccessTools.Method(typeof(Pickable), "Awake");
            if (awake == null)
            {
                Plugin.Log.LogWarning("Отступники: Pickable.Awake нет в игре — житель ищет урожай физикой, как до 0.15.0.");
                return;
            }
            harmony.Patch(awake,
                postfix: new HarmonyMethod(typeof(ResidentPickables), nameof(AwakePostfix)));
            Active = true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Отступники: реестр посадок для жителей не включён (урожай ищется физикой): " + ex);
        }
    }

    private static void AwakePostfix(Pickable __instance)
    {
        if (__instance != null) s_all.Add(__instance);
    }

    /// <summary>Посадки радиуса — из HashSet, без обхода объектов игры.</summary>
    internal static void InRadius(Vector3 center, float radius, List<Pickable> into)
    {
        // Destroyed Unity objects compare equal to null, so this sweep removes them.
        s_all.RemoveWhere(p => p == null);
        // Uses 3D distance and a strict comparison, and appends to the given list without clearing
        // it.
        foreach (var pickable in s_all)
            if (Vector3.Distance(center, pickable.transform.position) < radius)
                into.Add(pickable);
    }
}
