/*
 * Stops tamed characters that carry a RenegadeTag from raising skills by installing a Harmony
 * prefix on Character.RaiseSkill(SkillType, float). If the method is missing or patching throws,
 * it logs an error and the game runs unpatched.
 */
using HarmonyLib;

namespace Renegades
{
    internal static class MercPatches
    {
        /// <summary>
        /// Set after the first exception in the prefix, which then lets every call through.
        /// </summary>
        private static bool _failed;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                var target = AccessTools.Method(typeof(Character), "RaiseSkill",
                    new[] { typeof(Skills.SkillType), typeof(float) });
                if (target == null)
                {
                    Plugin.Log.LogError("Отступники: метода Character.RaiseSkill нет в игре — наёмники пишут в "
                                        + "журнал предупреждение игры на каждый удар.");
                    return;
                }

                harmony.Patch(target, prefix: new HarmonyMethod(typeof(MercPatches), nameof(RaiseSkillPrefix)));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"Отступники: патч {"Character.RaiseSkill"} не "
                                    + $"применён: {ex}");
            }
        }

        private static bool RaiseSkillPrefix(Character __instance)
        {
            if (_failed) return true;
            try
            {
                // Returning false skips the original RaiseSkill, and it does so only for tamed
                // characters that carry a RenegadeTag.
                return !(__instance.IsTamed() && __instance.GetComponent<RenegadeTag>() != null);
            }
            catch (System.Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError("Отступники: навык ручного отступника (защита выключена до перезапуска): " + ex);
                return true;
            }
        }
    }
}
