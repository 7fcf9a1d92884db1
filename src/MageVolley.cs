/*
 * Two Harmony patches for renegade mages. A postfix on Attack.Update aborts a looping attack by
 * one of our characters once the full burst count has fired or the time cap has passed, but only
 * if the weapon's drop prefab is a known renegade staff. A prefix on BaseAI.HaveHurtFriendInRange
 * replaces the game's search for renegade-group characters with one limited to that group. Each
 * patch keeps its own _failed flag: after the first exception it logs and stops intervening, and
 * the hurt-friend patch then falls back to the original method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    // Циклическая атака посохом у отступника обрывается, как только выпущены
    // все заряды очереди.
    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    internal static class MageVolleyPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Attack, bool> Started = AccessTools.FieldRefAccess<Attack, bool>("m_projectileAttackStarted");
        private static readonly AccessTools.FieldRef<Attack, int> Fired = AccessTools.FieldRefAccess<Attack, int>("m_projectileBurstsFired");
        private static readonly AccessTools.FieldRef<Attack, float> TimeOf = AccessTools.FieldRefAccess<Attack, float>("m_time");

        private static bool _failed;

        private static void Postfix(Attack __instance)
        {
            // Checked before the try, so ordinary and already finished attacks return at once.
            if (_failed || !__instance.m_loopingAttack || __instance.IsDone()) return;
            try
            {
                if (!Prefabs.IsOurs(CharacterOf(__instance))) return;
                // A volley counts as unfinished if the projectile phase has not started or fewer
                // bursts than m_projectileBursts have fired. Example: with 3 bursts and 2 fired it
                // waits for the time cap; with 3 fired it goes straight to the staff check.
                if (!Started(__instance) || Fired(__instance) < __instance.m_projectileBursts)
                {
                    // Очередь ещё не выпущена целиком: ждём до шести секунд,
                    // дальше обрываем всё равно.
                    if (TimeOf(__instance) < Core.RenegadeStaffs.MaxVolleySeconds) return;
                }
                GameObject staff = WeaponOf(__instance)?.m_dropPrefab;
                // Only staffs that RenegadeStaffs.Of recognises are cut short; other looping
                // weapons keep the game's behaviour.
                if (staff != null && Core.RenegadeStaffs.Of(staff.name) != null) __instance.Abort();
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"Отступники: очередь посоха мага: {e}");
            }
        }
    }

    // Раненого для лечения отступник ищет только среди своей группы,
    // кто ему не враг и в пределах дальности.
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.HaveHurtFriendInRange), typeof(System.Collections.Generic.List<Character>), typeof(float))]
    internal static class MageHurtFriendPatch
    {
        // Приватное поле BaseAI.
        private static readonly AccessTools.FieldRef<BaseAI, Character> CharacterOf = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static bool _failed;

        /// <summary>
        /// Returning false skips the original method, so the __result set here is final. Returning
        /// true hands the call back to the game for non-renegades, a null list, or after a failure.
        /// </summary>
        private static bool Prefix(BaseAI __instance, System.Collections.Generic.List<Character> characters, float range, ref Character __result)
        {
            if (_failed) return true;
            try
            {
                Character me = CharacterOf(__instance);
                if (me == null || me.m_group != "elralix.Renegades" || characters == null) return true;
                Vector3 pos = __instance.transform.position;
                // Null is the answer when no one qualifies, so a mage whose allies in range are
                // all at full health finds no one to heal.
                __result = null;
                foreach (Character c in characters)
                {
                    if (c == null || c.m_group != "elralix.Renegades" || BaseAI.IsEnemy(me, c)) continue;
                    if (Vector3.Distance(c.transform.position, pos) > range) continue;
                    // The first hurt ally in list order wins, not the most hurt or the nearest.
                    if (c.GetHealth() >= c.GetMaxHealth()) continue;
                    __result = c;
                    break;
                }
                return false;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError($"Отступники: поиск раненого своего для мага поддержки: {e}");
                return true;
            }
        }
    }
}
