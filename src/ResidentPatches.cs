/*
 * Installs the resident's Harmony hooks at startup, each group inside its own try so one failure
 * doesn't stop the others. The non-public `BaseAI.MoveTo` is bound to `Resident.MoveTo`, and a
 * prefix on `IdleMovement` lets walking residents replace the game's idle movement. Further
 * prefixes cover building damage, `IsEnemy` and self-damage to the base, and the remaining helpers
 * apply their own patches at the end. `IdlePrefix` switches itself off for the rest of the session
 * after its first exception.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Renegades
{
    internal static class ResidentPatches
    {
        /// <summary>
        /// Set by the first exception in `IdlePrefix`; afterwards the game's idle movement always
        /// runs.
        /// </summary>
        private static bool _failed;

        internal static void Apply(Harmony harmony)
        {
            try
            {
                // Looked up by exact parameter types; a different signature in the game gives null
                // rather than a wrong overload.
                MethodInfo target = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
                MethodInfo idle = AccessTools.Method(typeof(BaseAI), "IdleMovement", new[] { typeof(float) });
                // Both are needed: without `MoveTo` the residents' walking can't work, so neither
                // the delegate nor the prefix is installed.
                if (target == null || idle == null)
                {
                    Plugin.Log.LogError("Отступники: BaseAI.MoveTo/IdleMovement нет в игре — жители только бродят у лежанки.");
                    return;
                }

                // A typed delegate lets resident code call the non-public `MoveTo` directly.
                Resident.MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(target);
                harmony.Patch(idle, prefix: new HarmonyMethod(typeof(ResidentPatches), nameof(IdlePrefix)));
            }
            catch (Exception error) { Plugin.Log.LogError("Отступники: патч хода жителей не применён (жители только бродят): " + error); }

            // Удары по постройкам — житель о них узнаёт.
            MethodInfo[] hits = { AccessTools.Method(typeof(WearNTear), "Damage", new[] { typeof(HitData) }),
                AccessTools.Method(typeof(WearNTear), "RPC_Damage", new[] { typeof(long), typeof(HitData) }) };
            // Both the local `Damage` and the networked `RPC_Damage` get the same prefix, and a
            // missing one is skipped without blocking the other.
            foreach (MethodInfo hit in hits)
            {
                try
                {
                    if (hit == null) { Plugin.Log.LogWarning("Отступники: WearNTear.Damage/RPC_Damage нет в игре — житель не узнаёт об ударах по постройкам."); continue; }

                    harmony.Patch(hit, prefix: new HarmonyMethod(typeof(ResidentGuardHits), nameof(ResidentGuardHits.Prefix)));
                }
                catch (Exception error) { Plugin.Log.LogError("Отступники: патч ударов по постройкам не применён (охрана без них): " + error); }
            }

            // Мирные животные — не враги жителю.
            try
            {
                MethodInfo enemy = AccessTools.Method(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) });
                if (enemy == null)
                {
                    Plugin.Log.LogWarning("Отступники: BaseAI.IsEnemy(Character, Character) нет в игре — жители бьют и мирных животных.");
                }
                else
                {
                    harmony.Patch(enemy, prefix: new HarmonyMethod(typeof(ResidentEnemies), nameof(ResidentEnemies.Prefix)));
                }
            }
            catch (Exception error) { Plugin.Log.LogError("Отступники: патч «мирные животные не враги жителю» не применён: " + error); }

            // Житель не ломает постройки базы.
            Type[] sources = { typeof(WearNTear), typeof(Destructible) };
            // `WearNTear` and `Destructible` get the same prefix; each is looked up and patched on
            // its own.
            foreach (Type source in sources)
            {
                try
                {
                    MethodInfo hit = AccessTools.Method(source, "Damage", new[] { typeof(HitData) });
                    if (hit == null) { Plugin.Log.LogWarning("Отступники: " + source.Name + ".Damage нет в игре — житель может повредить постройки базы."); continue; }

                    harmony.Patch(hit, prefix: new HarmonyMethod(typeof(ResidentFriendlyFire), nameof(ResidentFriendlyFire.Prefix)));
                }
                catch (Exception error) { Plugin.Log.LogError("Отступники: патч «житель не ломает базу» (" + source.Name + ") не применён: " + error); }
            }

            ResidentPickables.Apply(harmony);

            ResidentHover.Apply(harmony);

            ServersideQoLExclusion.Apply(harmony);
        }

        private static bool IdlePrefix(BaseAI __instance, float dt)
        {
            // Fast exit when no resident is walking, so ordinary creatures pay almost nothing for
            // the hook.
            if (_failed || Resident.Walking.Count == 0) return true;

            try
            {
                // Returning false skips the game's idle movement; that happens only when this AI
                // belongs to a live resident and its `Move(dt)` returns true.
                return !(Resident.Walking.TryGetValue(__instance, out Resident living) && living != null && living.Move(dt));
            }
            catch (Exception error)
            {
                // After an exception, further calls return true straight away, so the error is
                // logged once and the game keeps its own movement.
                _failed = true;
                Plugin.Log.LogError("Отступники: ход жителя (выключен до перезапуска): " + error);
                return true;
            }
        }
    }
}
