/*
 * When a renegade's ragdoll is set up, copies the living body's look from its network object onto
 * the ragdoll's visual equipment: model, skin and hair colours, hair and beard.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    // Труп отступника получает облик живого тела из его ZDO.
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    static class RagdollLookPatch
    {
        static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            try
            {
                // Runs only for ragdolls of tagged characters; without a valid network object
                // nothing changes.
                if (!isRagdoll || visEq == null || __instance.GetComponent<RenegadeTag>() == null) return;
                ZNetView nview = __instance.GetComponent<ZNetView>();
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null) return;

                visEq.SetModel(zdo.GetInt(ZDOVars.s_modelIndex));
                // Colours default to Vector3.one when the key is not set.
                visEq.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
                visEq.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
                visEq.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem));
                visEq.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem));
            }
            catch (Exception ex) { Plugin.Log.LogError("Отступники: облик тела после смерти: " + ex); }
        }
    }
}
