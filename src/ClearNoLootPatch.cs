/*
 * Marks a destroyed ZDO dead at the current network time when its id was queued in Removing, and
 * runs before other prefixes on the game's destroy handler.
 */
using System.Collections.Generic;
using System;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    // Уничтожаемые ZDO из Removing сразу отмечаются мёртвыми.
    [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
    static class ClearNoLootPatch
    {
        internal static readonly HashSet<ZDOID> Removing = new HashSet<ZDOID>();

        [HarmonyPriority(Priority.First)]
        static void Prefix(ZDOID uid, Dictionary<ZDOID, long> ___m_deadZDOs)
        {
            try
            {
                // Remove consumes the id even when ZNet.instance is null, and then the id is not
                // marked.
                if (Removing.Count > 0 && Removing.Remove(uid)
                    && ZNet.instance != null) ___m_deadZDOs[uid] = ZNet.instance.GetTime().Ticks;
            }
            catch (Exception ex) { Plugin.Log.LogError("Отступники: удаление: " + ex); }
        }
    }

}
