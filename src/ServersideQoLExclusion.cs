/*
 * Keeps the Elralix_ResidentBed prefab out of another mod's container processors by patching,
 * through Harmony, the method that decides whether a processor handles a prefab. Apply looks up
 * that method by name at startup, caches the Prefab property of its single parameter's type, and
 * only then installs Postfix. Postfix can therefore rely on the cached property. It turns a true
 * result into false for that bed when the processor's type name marks it as a container processor,
 * and logs once per processor type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    /// Исключение лежанки отступника (префаб Elralix_ResidentBed) из контейнерных процессоров
    /// ServersideQoL: постфикс Processor.InitializePrefabInfoInternal снимает результат для этого
    /// префаба. Нет мода или его метода — исключение не включается.
    internal static class ServersideQoLExclusion
    {
        /// <summary>
        /// Processor type names already reported, so each exclusion is logged once rather than on
        /// every prefab check.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
        private static PropertyInfo _prefab;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                var type = AccessTools.TypeByName("ServersideQoL.Processor");
                if (type == null) return; // мода нет — исключать нечего

                var method = AccessTools.Method(type, "InitializePrefabInfoInternal");
                var parameters = method?.GetParameters();
                // The method must take exactly one parameter whose type has a Prefab property; any
                // other shape leaves _prefab null, and the patch is skipped with a warning.
                _prefab = parameters != null && parameters.Length == 1
                    ? AccessTools.Property(parameters[0].ParameterType, "Prefab")
                    : null;
                if (_prefab == null)
                {
                    Plugin.Log.LogWarning("Отступники: ServersideQoL изменился (нет " +
                        "Processor.InitializePrefabInfoInternal или PrefabInfo.Prefab) — " +
                        "лежанка отступника не исключена из автосбора, автосортировки и подачи топлива.");
                    return;
                }
                harmony.Patch(method, postfix: new HarmonyMethod(
                    typeof(ServersideQoLExclusion), nameof(Postfix)));
                Plugin.Log.LogInfo("Отступники: лежанка Elralix_ResidentBed исключается из " +
                    "контейнерных процессоров ServersideQoL.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: исключение лежанки из ServersideQoL не применено: " + e);
            }
        }

        /// <summary>Процессор контейнеров ServersideQoL: тип из ServersideQoL с Container в имени.</summary>
        internal static bool IsContainerProcessor(string fullName)
        {
            // Ordinal, case-sensitive checks: a name like ServersideQoL.FooContainer passes, while
            // ServersideQoL.Processor fails because it lacks Container; null or empty fails at
            // once.
            return !string.IsNullOrEmpty(fullName)
                && fullName.StartsWith("ServersideQoL.", StringComparison.Ordinal)
                && fullName.IndexOf("Container", StringComparison.Ordinal) >= 0;
        }

        private static void Postfix(object __instance, object prefabInfo, ref bool __result)
        {
            // A false result is left alone, so the postfix only ever narrows what processors
            // accept; null arguments skip the check.
            if (!__result || __instance == null || prefabInfo == null) return;
            try
            {
                var go = _prefab.GetValue(prefabInfo, null) as GameObject;
                if (go == null || go.name != "Elralix_ResidentBed") return;
                var name = __instance.GetType().FullName;
                if (!IsContainerProcessor(name)) return;
                __result = false;
                if (Logged.Add(name)) Plugin.Log.LogInfo(
                    "Отступники: " + go.name + " исключена из " + name + ".");
            }
            catch (Exception e)
            {
                // A failure is logged and the original result stands.
                Plugin.Log.LogError("Отступники: проверка префаба для ServersideQoL: " + e);
            }
        }
    }
}
