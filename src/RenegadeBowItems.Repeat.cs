/*
 * Creates the archers' bow items through Jotunn once vanilla prefabs are available. Each
 * RenegadeBow clones its base bow, drops the draw, ammo, durability and attack costs, sets the AI
 * attack values, and fires the projectile of the tier's arrow item, or ArrowWood's if that arrow
 * has none. The SharedData of every bow Jotunn accepted is kept in Made. A change of
 * Plugin.ArcherRange is then written into all of those bows and into the loaded archers.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    // Луки лучников-отступников: клоны ванильных луков без натяжения, стрел и прочности, со снарядом стрелы тира.
    internal static class RenegadeBowItems
    {
        internal static void Register()
        {
            // Must run after Plugin.ArcherRange is bound, since both this subscription and Range
            // read that entry.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;

            Plugin.ArcherRange.SettingChanged += delegate { ApplyRange(); };
        }

        /// <summary>
        /// Passes the current config value through RenegadeBows.Range on every read, so it follows
        /// setting changes.
        /// </summary>
        internal static float Range { get { return RenegadeBows.Range(Plugin.ArcherRange.Value); } }

        internal static bool IsBow(ItemDrop.ItemData item)
        {
            // A bow is recognised by its drop prefab name, when RenegadeBows.TierOf returns a
            // positive tier for it.
            return item != null && item.m_dropPrefab != null && RenegadeBows.TierOf(item.m_dropPrefab.name) > 0;
        }

        /// <summary>
        /// Overwrites m_aiAttackRange on the kept SharedData objects, then on loaded archers
        /// through RenegadeTag. Errors are logged rather than thrown into the SettingChanged event.
        /// </summary>
        internal static void ApplyRange()
        {
            try
            {
                float range = Range;
                foreach (ItemDrop.ItemData.SharedData s in Made)
                {
                    s.m_aiAttackRange = range;
                }

                int live = RenegadeTag.ApplyArcherRangeToLive();
                Plugin.Log.LogInfo(string.Format("Отступники: дальность лучников {0:0.#} м (луков {1}, загруженных лучников {2}).",
                    range, Made.Count, live));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: дальность лучников не применена: " + e);
            }
        }

        private static readonly List<ItemDrop.ItemData.SharedData> Made = new List<ItemDrop.ItemData.SharedData>();

        private static void OnVanillaPrefabs()
        {
            // Unsubscribes first, so the bows are created only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;

            int made = 0;
            foreach (RenegadeBow bow in RenegadeBows.All)
            {
                if (Make(bow))
                {
                    made++;
                }
            }

            Plugin.Log.LogInfo(string.Format("Отступники: луки лучников зарегистрированы — {0} из {1}.",
                made, RenegadeBows.All.Length));
        }

        private static GameObject Projectile(string arrow)
        {
            GameObject arrowGo = PrefabManager.Instance.GetPrefab(arrow);
            ItemDrop ammo = arrowGo != null ? arrowGo.GetComponent<ItemDrop>() : null;
            // Each step is null-checked, so a missing arrow, item data, shared data or attack
            // yields null instead of throwing.
            return ammo?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        }

        private static bool Make(RenegadeBow bow)
        {
            GameObject projectile = Projectile(bow.Arrow);
            if (projectile == null)
            {
                Plugin.Log.LogWarning(string.Format(
                    "Отступники: у стрелы {0} нет снаряда — лук тира {1} стреляет снарядом {2}.",
                    bow.Arrow, bow.Tier, "ArrowWood"));
                projectile = Projectile("ArrowWood");
            }

            // Even the fallback must carry an IProjectile component; without one, no bow is made
            // for this tier.
            if (projectile == null || projectile.GetComponent<IProjectile>() == null)
            {
                Plugin.Log.LogError(string.Format(
                    "Отступники: снаряда для {0} нет — лук не создан (лучники тира {1} будут без оружия).",
                    bow.Prefab, bow.Tier));
                return false;
            }

            var custom = new CustomItem(bow.Prefab, bow.Base);
            if (custom.ItemDrop == null)
            {
                Plugin.Log.LogError("Отступники: не удалось создать " + bow.Prefab + " из " + bow.Base + ".");
                return false;
            }

            ItemDrop.ItemData.SharedData s = custom.ItemDrop.m_itemData.m_shared;
            s.m_name = "Лук отступника";
            s.m_description = "Лук лучника-отступника: бьёт без натяжения и без стрел. Игрокам не достаётся.";
            s.m_ammoType = "";
            s.m_value = 0;
            s.m_useDurability = false;
            s.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            s.m_aiAttackRange = Range;
            s.m_aiAttackRangeMin = 0f;
            s.m_aiAttackInterval = 3.5f;
            s.m_aiAttackMaxAngle = 15f;
            s.m_aiWhenWalking = true;
            s.m_aiWhenSwiming = false;
            s.m_aiPrioritized = false;

            Attack attack = s.m_attack;
            attack.m_bowDraw = false;
            attack.m_drawStaminaDrain = 0f;
            attack.m_attackStamina = 0f;
            attack.m_attackEitr = 0f;
            attack.m_attackHealth = 0f;
            attack.m_requiresReload = false;
            attack.m_attackProjectile = projectile;

            // The velocity is RenegadeBows.Velocity applied to the base bow's own value, and the
            // minimum is 90 % of it: for example, 60 gives 54. Accuracy is fixed at 2 at both
            // ends.
            float velocity = RenegadeBows.Velocity(attack.m_projectileVel);
            attack.m_projectileVel = velocity;
            attack.m_projectileVelMin = velocity * 0.9f;
            attack.m_projectileAccuracy = 2f;
            attack.m_projectileAccuracyMin = 2f;
            if (!ItemManager.Instance.AddItem(custom))
            {
                Plugin.Log.LogError("Отступники: Jotunn не принял предмет " + bow.Prefab + ".");
                return false;
            }

            // Only bows that Jotunn accepted are kept, so ApplyRange never edits a rejected item.
            Made.Add(s);

            // Flight details are logged only when the projectile has a Projectile component; other
            // IProjectile kinds are logged without them.
            Projectile pj = projectile.GetComponent<Projectile>();
            string flight = pj != null
                ? string.Format(", гравитация {0:0.##}, сопротивление {1:0.####}, ttl {2:0.#}, "
                    + "угол {3:0.#}, разброс скорости {4}", pj.m_gravity, pj.m_drag, pj.m_ttl,
                    attack.m_launchAngle, attack.m_randomVelocity)
                : "";
            Plugin.Log.LogInfo(string.Format(
                "Отступники: лук {0} (основа {1}, снаряд {2}, скорость {3:0}{4}, ",
                bow.Prefab, bow.Base, projectile.name, velocity, flight)
                + string.Format("урон {0:0}, дальность {1:0.#}) зарегистрирован.",
                s.m_damages.GetTotalDamage(), s.m_aiAttackRange));
            return true;
        }
    }
}
