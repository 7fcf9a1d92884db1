/*
 * Keeps networked effect objects created under a renegade from leaving stale ZNetScene entries
 * once the renegade is destroyed. Apply reads the private ZNetScene instance dictionary by
 * reflection, then patches StatusEffect.TriggerStartEffects with a depth counter, and only then
 * patches EffectList.Create with a postfix that unparents networked results sitting under a
 * RenegadeTag. Release covers what is still parented when a renegade goes away: it removes those
 * children from the dictionary and, where allowed, destroys their ZDOs. All state is static, and
 * each of the two paths turns itself off after its first exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Сетевые эффекты оружия на отступнике: дочерние сетевые объекты уничтожаются вместе с ним,
    // а их записи остаются в ZNetScene (ошибки ZNetScene.RemoveObjects у клиента).
    // Поэтому созданные сетевые эффекты отвязываются от отступника, а при его уничтожении
    // оставшиеся дочерние сетевые объекты снимаются из ZNetScene.
    internal static class NetEffectPatches
    {
        /// <summary>
        /// Gates the log lines below: FirstDetach decides whether a detach is reported, and
        /// WarningDue rate-limits the Release warning by real time.
        /// </summary>
        private static readonly NetEffectNotes Notes = new NetEffectNotes();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren; Release clears it after every run, including
        /// when it throws.
        /// </summary>
        private static readonly List<ZNetView> TempViews = new List<ZNetView>();
        /// <summary>
        /// Set by the first exception in CreatePostfix; detaching then stays off until restart.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Set by the first exception in Release; the cleanup then stays off until restart.
        /// </summary>
        private static bool _releaseFailed;
        /// <summary>
        /// Stays null when the field is missing or has the wrong type, and Release then does
        /// nothing.
        /// </summary>
        private static FieldInfo _instances;
        /// <summary>
        /// Nesting depth of running TriggerStartEffects calls; above zero, any Create call is
        /// treated as a status effect and left attached.
        /// </summary>
        private static int _statusDepth;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                var instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
                // The type check makes the later cast to Dictionary<ZDO, ZNetView> in Release
                // match the real field.
                if (instances != null && typeof(Dictionary<ZDO, ZNetView>).IsAssignableFrom(instances.FieldType))
                    _instances = instances;
                else
                    Plugin.Log.LogError("Отступники: поля ZNetScene.m_instances нет в игре — страховка от дочерних сетевых объектов на отступниках выключена.");

                // Looks up this exact overload by parameter types; a changed signature yields null
                // rather than a wrong method.
                var create = AccessTools.Method(typeof(EffectList), nameof(EffectList.Create), new[]
                {
                    typeof(Vector3), typeof(Quaternion), typeof(Transform), typeof(float), typeof(int), typeof(ZDOID)
                });
                if (create == null)
                {
                    Plugin.Log.LogError("Отступники: метода EffectList.Create нет в игре — сетевые эффекты оружия остаются на отступниках (ошибки ZNetScene.RemoveObjects у клиента).");
                    return;
                }

                // Сначала отключение отвязки на время эффектов статуса, потом отвязка эффектов оружия:
                // если первое не встало, вторая снимала бы и эффекты статусов.
                if (!ApplyStatus(harmony))
                    return;
                harmony.Patch(create, postfix: new HarmonyMethod(typeof(NetEffectPatches), nameof(CreatePostfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Отступники: патч EffectList.Create не применён: {e}");
            }
        }

        // Пока идёт StatusEffect.TriggerStartEffects, отвязка выключена: эффекты статусов не трогаются.
        // Не встал патч — отвязка эффектов оружия не включается,
        // остаётся только страховка при уничтожении отступника.
        private static bool ApplyStatus(Harmony harmony)
        {
            try
            {
                var run = AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.TriggerStartEffects), Type.EmptyTypes);
                if (run == null)
                {
                    Plugin.Log.LogError("Отступники: метода StatusEffect.TriggerStartEffects нет в игре — отвязка сетевых эффектов оружия от отступников не включена (она сняла бы и эффекты статусов); остаётся страховка при уничтожении отступника.");
                    return false;
                }
                // A finalizer is used instead of a postfix because Harmony runs it even when the
                // original throws, so the depth always drops back; with a postfix, one exception
                // would leave detaching off for good.
                harmony.Patch(run,
                    prefix: new HarmonyMethod(typeof(NetEffectPatches), nameof(StatusPrefix)),
                    finalizer: new HarmonyMethod(typeof(NetEffectPatches), nameof(StatusFinalizer)));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Отступники: патч StatusEffect.TriggerStartEffects не применён — отвязка сетевых эффектов оружия от отступников не включена: {e}");
                return false;
            }
        }

        private static void StatusPrefix()
        {
            _statusDepth++;
        }

        private static void StatusFinalizer()
        {
            // Keeps the counter from going negative.
            if (_statusDepth > 0)
                _statusDepth--;
        }

        // Сетевой эффект, созданный дочерним к отступнику, отвязывается от него с сохранением положения в мире.
        private static void CreatePostfix(Transform baseParent, GameObject[] __result)
        {
            if (_failed || baseParent == null || __result == null || _statusDepth > 0)
                return;
            try
            {
                for (var i = 0; i < __result.Length; i++)
                {
                    var go = __result[i];
                    if (go == null) continue;
                    // Create places the effect under a parent; with no parent there is nothing to
                    // detach from.
                    var creator = go.transform.parent;
                    if (creator == null || go.GetComponent<ZNetView>() == null) continue;
                    // GetComponentInParent also checks the creator itself, so an effect attached
                    // directly to the renegade or to any of its bones both count.
                    var tag = creator.GetComponentInParent<RenegadeTag>();
                    if (tag == null) continue;

                    // worldPositionStays true keeps the effect where it spawned; it simply no
                    // longer moves or dies with the renegade.
                    go.transform.SetParent(null, true);
                    var eff = NetEffectNotes.EffectName(go.name);
                    if (Notes.FirstDetach(eff))
                        Plugin.Log.LogInfo($"Отступники: сетевой эффект {eff} отвязан от {NetEffectNotes.EffectName(tag.gameObject.name)} (иначе его запись остаётся в ZNetScene после гибели отступника); дальше такие отвязываются молча.");
                }
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Отступники: отвязка сетевых эффектов (выключена до перезапуска): " + e);
            }
        }

        // Перед уничтожением отступника: его дочерние сетевые объекты снимаются из ZNetScene,
        // а их непостоянные записи, если они свои, уничтожаются.
        internal static void Release(RenegadeTag tag, ZNetView own)
        {
            if (_releaseFailed || _instances == null || tag == null)
                return;
            try
            {
                var scene = ZNetScene.instance;
                if (scene == null || ZDOMan.instance == null)
                    return;
                // Includes inactive children, since hidden objects can still hold a ZDO.
                tag.GetComponentsInChildren<ZNetView>(true, TempViews);
                var destroyed = 0;
                var firstEff = "";
                Dictionary<ZDO, ZNetView> instances = null;
                for (var i = 0; i < TempViews.Count; i++)
                {
                    var nv = TempViews[i];
                    // The renegade's own view and any view on the tagged object are left for the
                    // normal destroy path.
                    if (nv == null || nv == own || nv.gameObject == tag.gameObject)
                        continue;
                    var zdo = nv.GetZDO();
                    if (zdo == null)
                        continue;
                    // The dictionary is fetched only once a candidate with a ZDO turns up; if the
                    // cast fails, the loop stops.
                    if (instances == null)
                    {
                        instances = _instances.GetValue(scene) as Dictionary<ZDO, ZNetView>;
                        if (instances == null) break;
                    }
                    // Acts only when the scene maps this ZDO to this exact view, so an entry now
                    // held by another view is left alone.
                    if (!instances.TryGetValue(zdo, out var registered) || registered != nv)
                        continue;
                    // Cuts the view from its ZDO before dropping the scene entry, so no part of
                    // ZNetScene still points at the child when it is destroyed.
                    nv.ResetZDO();
                    instances.Remove(zdo);
                    // Only non-persistent ZDOs owned here are destroyed; persistent ones or ones
                    // owned by another peer are only unregistered.
                    if (!zdo.Persistent && zdo.IsOwner())
                        ZDOMan.instance.DestroyZDO(zdo);
                    // Reports only the first name plus a total, e.g. three children give the first
                    // child's name with a count of 3.
                    if (destroyed == 0)
                        firstEff = NetEffectNotes.EffectName(nv.gameObject.name);
                    destroyed++;
                }
                TempViews.Clear();
                if (destroyed > 0 && Notes.WarningDue(Time.realtimeSinceStartup))
                    Plugin.Log.LogWarning($"Отступники: вместе с {NetEffectNotes.EffectName(tag.gameObject.name)} уничтожен дочерний сетевой объект {firstEff} (всего {destroyed}) — запись убрана из ZNetScene; такое предупреждение не чаще раза в минуту.");
            }
            catch (Exception e)
            {
                _releaseFailed = true;
                TempViews.Clear();
                Plugin.Log.LogError("Отступники: страховка от дочерних сетевых объектов (выключена до перезапуска): " + e);
            }
        }
    }
}
