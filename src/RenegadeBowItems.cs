/*
 * Builds the bows that renegade archers carry, improves how those archers aim, and runs the server
 * side of spawning, listing and removing renegades. Bow setup runs once, when vanilla prefabs
 * become available: each bow is cloned from a base bow and given a projectile, no arrow or stamina
 * cost, and AI tuning. The shared data of each bow is kept so a change to the archer range setting
 * reaches bows and archers that already exist. The aim patch runs after the game picks a
 * projectile spawn point and changes only the shot's elevation. RenegadeHost creates renegade ZDOs
 * directly, finds them by tier prefab, and records every ZDO it destroys in OwnDestroyed before
 * destroying it, so destroyed-event handlers can tell its own removals from kills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Bows of renegade archers: no drawing stamina, no arrows.
    /// Each bow is a clone of a vanilla bow, so it is a real item prefab the item manager accepts.
    /// A bow with a renegade tier in its prefab name is a renegade bow, and so is
    /// Elralix_ResidentBow for the residents.
    /// </summary>
    internal static class RenegadeBowItems
    {
        /// <summary>
        /// Call once at startup. The bows are built later, when the vanilla prefabs are available,
        /// and every later change to the archer range setting is pushed to bows and archers that
        /// already exist.
        /// </summary>
        internal static void Register()
        {
            // OnVanillaPrefabs unsubscribes itself, so the bows are built only the first time the
            // event fires.
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            Plugin.ArcherRange.SettingChanged += (object s, EventArgs e) => ApplyRange();
        }

        /// <summary>
        /// Computed from the current config value on every read. New bows take it once, at
        /// creation, and ApplyRange pushes later changes.
        /// </summary>
        internal static float Range => RenegadeBows.Range(Plugin.ArcherRange.Value);

        /// <summary>The tracked shared datas, so a range change reaches bows already made (a loaded world).</summary>
        private static readonly List<ItemDrop.ItemData.SharedData> Made = new List<ItemDrop.ItemData.SharedData>();

        /// <summary>
        /// False for a null item or one without a drop prefab. Any prefab name from which
        /// RenegadeBows.TierOf reads a tier above zero counts, as does the resident bow's fixed
        /// name.
        /// </summary>
        internal static bool IsBow(ItemDrop.ItemData item) => item?.m_dropPrefab != null
            && (RenegadeBows.TierOf(item.m_dropPrefab.name) > 0 || item.m_dropPrefab.name == "Elralix_ResidentBow");

        /// <summary>Applies the range to the live bows too — the list reads the config at creation only.</summary>
        internal static void ApplyRange()
        {
            // This runs from a config change event, so errors are logged and not thrown.
            try
            {
                float range = Range;
                // Writes into the shared data of every bow registered so far. Only bows that
                // ItemManager accepted are in Made, so this never touches a bow that failed to
                // register.
                foreach (var shared in Made) shared.m_aiAttackRange = range;
                // Returns how many loaded archers were updated; the number is used only in the log
                // line.
                int archers = RenegadeTag.ApplyArcherRangeToLive();
                Plugin.Log.LogInfo($"Отступники: дальность лучников {range:0.#} м (луков {Made.Count}, загруженных лучников {archers}).");
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: дальность лучников не применена: " + e); }
        }

        /// <summary>
        /// Builds one bow for each entry in RenegadeBows.All, then the resident bow. The log counts
        /// only the first group, so a failed resident bow does not change that count.
        /// </summary>
        private static void OnVanillaPrefabs()
        {
            // Unsubscribes before any work, so the bows are never built twice even if the event
            // fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            int made = 0;
            foreach (var bow in RenegadeBows.All)
                if (Make(bow)) made++;
            Plugin.Log.LogInfo($"Отступники: луки лучников зарегистрированы — {made} из {RenegadeBows.All.Length}.");

            // The residents keep a bow of their own, recognizable as a resident's.
            Make(new RenegadeBow { Tier = 8, Base = "BowSpineSnap", Arrow = "ArrowBloodGold" },
                prefabName: "Elralix_ResidentBow", damageFrom: "BowGold");
        }

        /// <summary>
        /// Returns the projectile prefab that the named arrow item's attack fires. A missing
        /// prefab, ItemDrop component or attack at any step gives null.
        /// </summary>
        private static GameObject Projectile(string arrow)
        {
            var prefab = PrefabManager.Instance.GetPrefab(arrow);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        }

        /// <summary>
        /// Returns true only after ItemManager accepts the item. Every failure is logged and
        /// returns false without adding the shared data to Made. With no prefabName, the bow's own
        /// prefab name is used and it gets the renegade display name; with prefabName set, it gets
        /// the resident display name.
        /// </summary>
        private static bool Make(RenegadeBow bow, string prefabName = null, string damageFrom = null)
        {
            string prefab = prefabName ?? bow.Prefab;
            var projectile = Projectile(bow.Arrow);
            // Falls back to the ArrowWood projectile when the configured arrow has none.
            if (projectile == null)
            {
                Plugin.Log.LogWarning("Отступники: у стрелы " + bow.Arrow + " нет снаряда — лук " + prefab + " стреляет снарядом ArrowWood.");
                projectile = Projectile("ArrowWood");
            }
            // A projectile without an IProjectile component is rejected as well as a missing one,
            // so the bow is never created with a projectile that cannot be launched.
            if (projectile == null || projectile.GetComponent<IProjectile>() == null)
            {
                Plugin.Log.LogError("Отступники: снаряда для " + prefab + " нет — лук не создан (лучники с ним будут без оружия).");
                return false;
            }
            // Clones bow.Base under the new prefab name. ItemDrop is null when the clone could not
            // be made.
            var item = new Jotunn.Entities.CustomItem(prefab, bow.Base);
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogError("Отступники: не удалось создать " + prefab + " из " + bow.Base + ".");
                return false;
            }
            // All later settings go into the clone's shared data, which every instance of this bow
            // reads.
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = prefabName == null ? "Лук отступника" : "Хребтолом жителя";
            shared.m_description = "Лук лучника-отступника: бьёт без натяжения и без стрел. Игрокам не достаётся.";
            // Only the resident bow passes damageFrom, so the renegade bows keep the damage of
            // their base bow.
            if (damageFrom != null)
            {
                var donor = PrefabManager.Instance.GetPrefab(damageFrom);
                var bowItem = donor != null ? donor.GetComponent<ItemDrop>() : null;
                // Takes the donor bow's damage values. If the donor is missing, the base damage
                // stays and only a warning is logged.
                if (bowItem != null) shared.m_damages = bowItem.m_itemData.m_shared.m_damages;
                else Plugin.Log.LogWarning("Отступники: лука " + damageFrom + " нет — у " + prefab + " урон основы " + bow.Base + ".");
                // Per-level damage is zeroed in both cases, so this bow's damage does not grow
                // with item quality.
                shared.m_damagesPerLevel = default;
            }
            shared.m_ammoType = "";              // no quiver — no arrows, and the quiver HUD with them
            shared.m_value = 0;                  // not for sale
            shared.m_useDurability = false;      // renegades' bows do not break
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;   // enemies
            // Takes the range from config at creation; ApplyRange updates it later.
            shared.m_aiAttackRange = Range;
            shared.m_aiAttackRangeMin = RenegadeBows.AiAttackRangeMin;
            // The AI waits at least 3.5 s between shots and fires only when the target is within
            // 15 degrees of where it faces.
            shared.m_aiAttackInterval = RenegadeBows.AiAttackInterval;
            shared.m_aiAttackMaxAngle = RenegadeBows.AiAttackMaxAngle;
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = false;
            shared.m_aiPrioritized = false;

            // From here the clone's attack is changed: no draw, no stamina, eitr or health cost,
            // no reload, and the chosen projectile.
            var attack = shared.m_attack;
            attack.m_bowDraw = false;            // nocked-arrow animation, no requirement of having it drawn
            attack.m_drawStaminaDrain = 0f;      // …and it does not hold the hit back either (Holdable)
            attack.m_attackStamina = 0f;
            attack.m_attackEitr = 0f;
            attack.m_attackHealth = 0f;
            attack.m_requiresReload = false;
            attack.m_attackProjectile = projectile;
            // An arrow fast enough to reach across the fight, with a bit of spread.
            float velocity = RenegadeBows.Velocity(attack.m_projectileVel);
            // Example: if RenegadeBows.Velocity gives 60, each shot leaves at a speed between 54
            // and 60. The aim patch solves with the maximum, m_projectileVel.
            attack.m_projectileVel = velocity;
            attack.m_projectileVelMin = velocity * RenegadeBows.VelocitySpread;
            // Equal minimum and maximum accuracy means the spread stays the same whether or not
            // the bow is drawn.
            attack.m_projectileAccuracy = RenegadeBows.Accuracy;
            attack.m_projectileAccuracyMin = RenegadeBows.Accuracy;

            // Rejected items are not added to Made, so ApplyRange never reaches them.
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogError("Отступники: Jotunn не принял предмет " + prefab + ".");
                return false;
            }
            Made.Add(shared);
            // The ballistics part of the log line is filled in only when the projectile has a
            // Projectile component; otherwise it stays empty.
            var proj = projectile.GetComponent<Projectile>();
            string ballistics = proj != null
                ? string.Format(", гравитация {0:0.##}, сопротивление {1:0.####}, ttl {2:0.#}, угол {3:0.#}, разброс скорости {4}",
                    proj.m_gravity, proj.m_drag, proj.m_ttl, attack.m_launchAngle, attack.m_randomVelocity)
                : "";
            Plugin.Log.LogInfo(string.Format("Отступники: лук {0} (основа {1}, снаряд {2}, скорость {3:0}{4}, ",
                    prefab, bow.Base, projectile.name, velocity, ballistics)
                + string.Format("урон {0:0}, дальность {1:0.#}) зарегистрирован.",
                    shared.m_damages.GetTotalDamage(), shared.m_aiAttackRange));
            return true;
        }
    }

    /// <summary>
    /// Aiming. Vanilla aims the projectile at the bow ray; a renegade who can see you is supposed to hit you.
    /// Applies to renegade bows only.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class ArcherAimPatch
    {
        /// <summary>
        /// Field accessors for the Attack instance's private character and weapon fields.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, Humanoid> CharacterOf =
            HarmonyLib.AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly HarmonyLib.AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf =
            HarmonyLib.AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// Set by the first exception and never reset, so after one failure this patch does nothing
        /// for the rest of the session.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Runs after the game has set spawnPoint and aimDir, and may replace aimDir. spawnPoint is
        /// never changed.
        /// </summary>
        private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // The cheap checks come first: a failed patch, a non-projectile attack or aim turned
            // off in config leaves the vanilla aim.
            if (_failed || __instance.m_attackType != Attack.AttackType.Projectile || !Plugin.ArcherAim.Value) return;
            try
            {
                Humanoid character = CharacterOf(__instance);
                if (!Prefabs.IsOurs(character)) return;                   // other archers keep the vanilla aim
                if (!RenegadeBowItems.IsBow(WeaponOf(__instance))) return; // only renegade bows

                // Without a target, or when the attack's projectile has no Projectile component,
                // there is nothing to solve for.
                var target = character.GetBaseAI()?.GetTargetCreature();   // the renegade's target
                var projectile = __instance.m_attackProjectile != null
                    ? __instance.m_attackProjectile.GetComponent<Projectile>() : null;
                if (target == null || projectile == null) return;

                // Vector from the spawn point to the target's center. Example: a target 30 m away
                // across the ground and 2 m higher gives lateral 30 and to.y 2.
                Vector3 to = target.GetCenterPoint() - spawnPoint;
                float lateral = (new Vector3(to.x, 0f, to.z)).magnitude;
                // The horizontal heading is taken from the vanilla aim and not from the target's
                // bearing; only the elevation is solved.
                Vector3 flat = new Vector3(aimDir.x, 0f, aimDir.z);
                // An aim that points almost straight up or down has no usable heading, so it is
                // left alone.
                if (flat.sqrMagnitude < 1e-6f) return;
                if (!RenegadeBows.AimElevation(lateral, to.y, __instance.m_projectileVel, projectile.m_gravity, out float elevation))
                    return; // no solution at this range — keep the vanilla aim

                // The heading is normalized, so cos² + sin² = 1 keeps the result a unit vector at
                // the solved elevation.
                aimDir = flat.normalized * Mathf.Cos(elevation) + Vector3.up * Mathf.Sin(elevation);
            }
            catch (Exception e) { _failed = true; Plugin.Log.LogError("Отступники: прицел лучника: " + e); }
        }
    }

    /// <summary>
    /// Holds all of the plugin's renegade ZDOs and the spawn, list and remove operations on them.
    /// It works directly on ZDOMan, so it also sees renegades in areas that are not loaded.
    /// </summary>
    internal sealed class RenegadeHost : IRenegadeHost
    {
        internal static readonly RenegadeHost Instance = new RenegadeHost();
        public RenegadeHost() { }

        /// <summary>
        /// Radius in metres of the circle on which admin spawns place renegades around the admin.
        /// </summary>
        private const float SpawnRing = 4f;

        /// <summary>
        /// The reflective lookup of the Skip field is done once. _ewpSkip stays null when the type
        /// or field is not present.
        /// </summary>
        private bool _ewpLooked;
        private System.Reflection.FieldInfo _ewpSkip;

        private readonly System.Random _rng = new System.Random();

        /// <summary>
        /// Renegade ZDOs this plugin destroyed itself. Valheim fires its own destroyed event for them, and
        /// CampHost must not read that as somebody killing the squad.
        /// </summary>
        internal static readonly HashSet<ZDOID> OwnDestroyed = new HashSet<ZDOID>();

        /// <summary>
        /// Returns a reply to show the admin. Before the world is loaded on a server it returns a
        /// fixed message; after that, each host is passed only when it reports Ready, and null
        /// otherwise.
        /// </summary>
        internal static string HandleAdmin(string line, string admin, string adminId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return "мир ещё загружается";
            return RenegadeAdmin.Handle(line, adminId, Instance,
                CampHost.Ready ? CampHost.Instance : null, OutcastHost.Ready ? OutcastHost.Instance : null,
                PirateHost.Ready ? PirateHost.Instance : null, MercHost.Ready ? MercHost.Instance : null,
                SmugglerHost.Ready ? SmugglerHost.Instance : null, TowerHost.Ready ? TowerHost.Instance : null,
                ResidentHost.Ready ? ResidentHost.Instance : null);
        }

        public bool Enabled => Plugin.Enabled.Value;

        /// <summary>
        /// Lazy: each enumeration scans ZDOMan again for every tier prefab and pairs each ZDO with
        /// its tier number. The iterative lookup returns true once it is done, and it adds to zdos
        /// through the shared cursor until then.
        /// </summary>
        private static IEnumerable<KeyValuePair<ZDO, int>> All()
        {
            var zdos = new List<ZDO>();
            foreach (var tier in RenegadeTiers.All)
            {
                zdos.Clear();
                int cursor = 0;
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tier.Prefab, zdos, ref cursor))
                {
                }
                // Yields from a copy of the list, because the list is cleared and reused for the
                // next tier.
                foreach (var zdo in zdos.ToList()) yield return new KeyValuePair<ZDO, int>(zdo, tier.Tier);
            }
        }

        /// <summary>
        /// One entry per renegade ZDO. A stored level of 0 or less reads as 1, health values that
        /// were never set read as -1, and a missing camp reads as an empty string.
        /// </summary>
        public IReadOnlyList<RenegadeInfo> Renegades() =>
            All().Select(p => new RenegadeInfo
            {
                Uid = p.Key.m_uid.ToString(), Tier = p.Value, Level = Math.Max(1, p.Key.GetInt(ZDOVars.s_level, 1)),
                Name = p.Key.GetString(ZDOVars.s_overrideHoverName, ""),
                X = p.Key.GetPosition().x, Z = p.Key.GetPosition().z,
                Health = p.Key.GetFloat(ZDOVars.s_health, -1f), MaxHealth = p.Key.GetFloat(ZDOVars.s_maxHealth, -1f),
                Role = RoleRules.FromInt(p.Key.GetInt("elralix.Renegades.role", 0)),
                Leader = p.Key.GetInt("elralix.Renegades.leader", 0) == 1,
                Camp = p.Key.GetString("elralix.Renegades.camp", "") ?? "",
                Outcast = p.Key.GetInt("elralix.Renegades.outcast", 0) == 1,
                School = RenegadeStaffs.SchoolFromInt(p.Key.GetInt("elralix.Renegades.school", 0)),
            }).ToList();

        /// <summary>
        /// Creates a Renegades ZDO of the given tier at the position, optionally with a named camp and a patrol point.
        /// </summary>
        public ZDO SpawnAt(Vector3 position, Quaternion rotation, int tier, int level, RenegadeRole role,
                           bool leader, string camp, string name, Vector3? patrolPoint, out string error)
            => SpawnAt(position, rotation, tier, level, role, leader, camp, name, patrolPoint, null, false, out error);

        /// <summary>
        /// Same as the full overload, with no mage school given, so a mage gets one picked at
        /// random.
        /// </summary>
        public ZDO SpawnAt(Vector3 position, Quaternion rotation, int tier, int level, RenegadeRole role,
                           bool leader, string camp, string name, Vector3? patrolPoint, string kit,
                           bool outcast, out string error)
            => SpawnAt(position, rotation, tier, level, role, leader, camp, name, patrolPoint, kit, outcast,
                MageSchool.None, out error);

        /// <summary>
        /// Creates the ZDO directly and does not instantiate the prefab; the game builds the
        /// creature when the area loads. Returns null with an error text when the code is not
        /// running on a loaded server, the tier is unknown, its prefab is not registered, or a mage
        /// is requested on a tier without mages.
        /// </summary>
        public ZDO SpawnAt(Vector3 position, Quaternion rotation, int tier, int level, RenegadeRole role,
                           bool leader, string camp, string name, Vector3? patrolPoint, string kit,
                           bool outcast, MageSchool school, out string error)
        {
            error = null;
            var zdoMan = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || zdoMan == null || scene == null)
            {
                error = "только на сервере после загрузки мира";
                return null;
            }

            var t = RenegadeTiers.Get(tier);
            var prefab = t == null ? null : scene.GetPrefab(t.Prefab);
            if (prefab == null)
            {
                error = t == null ? $"тир {tier} — нужно 1–8" : "префаб " + t.Prefab + " не зарегистрирован (см. журнал при запуске)";
                return null;
            }
            if (role == RenegadeRole.Mage && !RenegadeStaffs.TierHasMages(tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";
                return null;
            }
            // Levels are clamped to 1–3: 0 becomes 1 and 5 becomes 3.
            level = Math.Max(1, Math.Min(level, 3));

            var znv = prefab.GetComponent<ZNetView>();
            int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
            var zdo = CreateZdo(position, hash);
            // Persistence, type and distance flags are copied from the prefab's ZNetView, so the
            // ZDO behaves like one the game made from that prefab.
            zdo.Persistent = znv.m_persistent;
            zdo.Type = znv.m_type;
            zdo.Distant = znv.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rotation);
            zdo.Set(ZDOVars.s_level, level);
            int seed = 0;
            // System.Random is not thread-safe, hence the lock. The seed is between 1 and
            // int.MaxValue − 1 and is stored both under the plugin's key and as the game's seed.
            lock (_rng) seed = _rng.Next(1, int.MaxValue);
            zdo.Set("elralix.Renegades.seed", seed);
            zdo.Set(ZDOVars.s_seed, seed);
            zdo.Set("elralix.Renegades.role", (int)role);
            if (role == RenegadeRole.Mage)
            {
                // When no school is given, a mage gets a random school from RenegadeStaffs.Pick.
                if (school == MageSchool.None)
                    lock (_rng) school = RenegadeStaffs.Pick(_rng.Next());
                zdo.Set("elralix.Renegades.school", (int)school);
            }
            // Leader, camp, kit and outcast tags are written only when they are set, so readers
            // must treat an absent key as the default.
            if (leader) zdo.Set("elralix.Renegades.leader", 1);
            if (!string.IsNullOrEmpty(camp)) zdo.Set("elralix.Renegades.camp", camp);
            if (!string.IsNullOrEmpty(kit)) zdo.Set("elralix.Renegades.kit", kit);
            if (outcast) zdo.Set("elralix.Renegades.outcast", 1);
            // Max health is stored on the ZDO at creation, from tier, role, leader flag, level and
            // outcast flag.
            zdo.Set(ZDOVars.s_maxHealth, HealthPatch.MaxHealth(t, role, leader, level, outcast));
            bool named = !string.IsNullOrWhiteSpace(name);
            // An explicit name is trimmed and wins. A name of only whitespace counts as none; a
            // leader then gets a name derived from the seed, and anyone else keeps the default
            // name.
            var display = named ? name.Trim() : leader ? LeaderRules.LeaderName(seed) : null;
            if (display != null) zdo.Set(ZDOVars.s_overrideHoverName, display);
            // The spawn point is the creature's home: the patrol point if there is one, else where it stands.
            zdo.Set(ZDOVars.s_spawnPoint, patrolPoint ?? position);
            // Patrolling is switched on only when a patrol point is given.
            if (patrolPoint != null)
            {
                zdo.Set(ZDOVars.s_patrolPoint, patrolPoint.Value);
                zdo.Set(ZDOVars.s_patrol, true);
            }
            return zdo;
        }

        /// <summary>Creatures of one camp, found by their tag.</summary>
        public List<ZDO> CampMembers(string camp) =>
            string.IsNullOrEmpty(camp)
                ? new List<ZDO>()
                : All().Select(p => p.Key).Where(z => z.GetString("elralix.Renegades.camp", "") == camp).ToList();

        /// <summary>Merc camps still on the ground — camps with at least one member not removed by this plugin.</summary>
        internal Dictionary<string, List<ZDO>> MercsByLabel()
        {
            // Ordinal comparison: camp labels are matched exactly, byte for byte.
            var by = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            foreach (var p in All())
            {
                var camp = p.Key.GetString("elralix.Renegades.camp", "");
                // Only camps that MercRules.IsLabel accepts are grouped. ZDOs in OwnDestroyed are
                // left out, so a squad this plugin is removing does not count as still present.
                if (MercRules.IsLabel(camp) && !OwnDestroyed.Contains(p.Key.m_uid))
                {
                    if (!by.TryGetValue(camp, out var list)) by[camp] = list = new List<ZDO>();
                    list.Add(p.Key);
                }
            }
            return by;
        }

        /// <summary>
        /// Residents of every home, by bed, leaving out those this plugin removed itself.
        /// </summary>
        internal Dictionary<string, List<ZDO>> ResidentsByBed()
        {
            // Grouped by the value of the resident tag. Untagged ZDOs and those in OwnDestroyed
            // are skipped.
            var by = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            foreach (var p in All())
            {
                var bed = p.Key.GetString("elralix.Renegades.resident", "");
                if (!string.IsNullOrEmpty(bed) && !OwnDestroyed.Contains(p.Key.m_uid))
                {
                    if (!by.TryGetValue(bed, out var list)) by[bed] = list = new List<ZDO>();
                    list.Add(p.Key);
                }
            }
            return by;
        }

        /// <summary>Removes without a log line.</summary>
        internal int RemoveQuietly(List<ZDO> zdos)
        {
            // Returns the size of the list passed in, since Remove destroys every entry.
            Remove(zdos);
            return zdos.Count;
        }

        /// <summary>Removes the creatures of one camp.</summary>
        public int ClearCamp(string camp)
        {
            // An empty camp name returns an empty list from CampMembers, so nothing is removed and
            // nothing is logged.
            var toDestroy = CampMembers(camp);
            Remove(toDestroy);
            if (toDestroy.Count > 0) Plugin.Log.LogInfo("Отступники: лагерь " + camp + " — убрано " + toDestroy.Count + ".");
            return toDestroy.Count;
        }

        /// <summary>Spawns one warrior of a merc squad.</summary>
        public ZDO SpawnMerc(Vector3 position, Quaternion rotation, int tier, MercSlot slot, string squadId,
                             long hirer, out string error)
        {
            // A merc is always level 1, never a leader, tagged with its squad's camp label, and
            // has the school from its slot. Any error from SpawnAt is passed on unchanged.
            var zdo = SpawnAt(position, rotation, tier, 1, slot.Role, false, MercRules.Label(squadId), null, null,
                              null, false, slot.School, out error);
            if (zdo == null) return null;
            zdo.Set("elralix.Mercs.hirer", hirer);
            // The hirer and the tamed flag are set only after a successful spawn.
            zdo.Set(ZDOVars.s_tamed, true);
            return zdo;
        }

        /// <summary>
        /// Renegades appear around the admin's character. The admin is found among ready peers that
        /// have a character, by matching the socket host name to adminId. Returns false with an
        /// error when the prefab is missing, the admin has no character in the world, or any single
        /// spawn fails. Renegades created before a failure are kept.
        /// </summary>
        public bool Spawn(SpawnRequest request, string adminId, out string error)
        {
            var t = RenegadeTiers.Get(request.Tier);
            if ((t == null ? null : ZNetScene.instance.GetPrefab(t.Prefab)) == null)
            {
                error = "префаб " + (t?.Prefab ?? "?") + " не зарегистрирован (см. журнал при запуске)";
                return false;
            }
            int count = request.Count;

            // An empty adminId, such as a command with no player behind it, finds no peer and
            // takes the error path below.
            ZNetPeer admin = string.IsNullOrEmpty(adminId)
                ? null
                : ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && !p.m_characterID.IsNone()
                                                               && p.m_socket?.GetHostName() == adminId);
            var adminZdo = admin == null ? null : ZDOMan.instance.GetZDO(admin.m_characterID);
            if (adminZdo == null)
            {
                error = "вашего персонажа нет в мире (команда из файла?): отступники появляются рядом с администратором";
                return false;
            }
            Vector3 where = adminZdo.GetPosition();
            Quaternion facing = adminZdo.GetRotation();
            // A count of 0 or less spawns nothing, yet still logs and returns true.
            for (int i = 0; i < count; i++)
            {
                // Places the renegades evenly on a circle around the admin. With 4, the angles are
                // 0, 90, 180 and 270 degrees relative to the admin's facing, each 4 m away. A
                // single renegade appears 4 m straight in front.
                float angle = count == 1 ? 0f : 360f * i / count;
                var position = where + facing * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward) * SpawnRing;
                // Each renegade faces the admin. The zero check keeps LookRotation from getting a
                // zero vector.
                var rotation = Quaternion.LookRotation(where - position == Vector3.zero
                    ? Vector3.forward : where - position);
                if (SpawnAt(position, rotation, request.Tier, request.Level, request.Role, request.Leader, "admin", null, null, null, false, request.School, out error) == null)
                    return false;
            }
            Plugin.Log.LogInfo("Отступники: создано " + t.Prefab + " уровня " + request.Level
                + RenegadeAdmin.Extras(request.Role, request.School, request.Leader, "") + " ×" + count + " у " + admin.m_playerName + " (" + adminId + ").");
            error = null;
            return true;
        }

        /// <summary>
        /// While the ZDO is created, the Skip flag is set to true when the field exists. In the
        /// finally block the old value is put back whenever one was read, even if creation throws.
        /// </summary>
        private ZDO CreateZdo(Vector3 pos, int hash)
        {
            // Expand World's HandleCreated.Skip, when present, is raised while the ZDO is made and then restored.
            if (!_ewpLooked)
            {
                _ewpLooked = true;
                var handler = HarmonyLib.AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                _ewpSkip = handler == null ? null : HarmonyLib.AccessTools.Field(handler, "Skip");
            }
            object previous = _ewpSkip?.GetValue(null);
            try
            {
                _ewpSkip?.SetValue(null, true);
                return ZDOMan.instance.CreateNewZDO(pos, hash);
            }
            finally
            {
                if (previous != null) _ewpSkip.SetValue(null, previous);
            }
        }

        /// <summary>
        /// Removes every renegade of every tier and then has MercHost forget its state. The list is
        /// built in full before anything is destroyed.
        /// </summary>
        public int Clear()
        {
            // ZDOMan, not ZNetScene: the scene lists exist only where the prefab has been instantiated.
            var all = All().Select(p => p.Key).ToList();
            Remove(all);
            MercHost.Instance.Forget("renegade clear");
            if (all.Count > 0) Plugin.Log.LogInfo("Отступники: убрано " + all.Count + ".");
            return all.Count;
        }

        /// <summary>
        /// Subscribed to ZDOMan's destroy event. Whether this plugin removed the ZDO is passed to
        /// the camp, outcast, pirate and tower hosts; the other hosts are not told here.
        /// </summary>
        internal static void OnZdoDestroyed(ZDO zdo)
        {
            bool ours = OwnDestroyed.Remove(zdo.m_uid);   // one shot: a reused id must not inherit it
            CampHost.Instance.OnDestroyed(zdo, ours);
            OutcastHost.Instance.OnDestroyed(zdo, ours);
            PirateHost.Instance.OnDestroyed(zdo, ours);
            TowerHost.Instance.OnDestroyed(zdo, ours);
        }

        /// <summary>Listens exactly once — a double subscription doubles every per-death scan.</summary>
        internal static void ListenDestroyed()
        {
            var zdoMan = ZDOMan.instance;
            // Removing the handler before adding it means repeated calls leave exactly one
            // subscription.
            zdoMan.m_onZDODestroyed -= OnZdoDestroyed;
            zdoMan.m_onZDODestroyed += OnZdoDestroyed;
        }

        /// <summary>
        /// Every ZDO is recorded in OwnDestroyed and ClearNoLootPatch.Removing before DestroyZDO,
        /// so the destroy event that follows already sees it as the plugin's own removal.
        /// </summary>
        private static void Remove(List<ZDO> zdos)
        {
            // Caps the set's size. Clearing it makes any pending ids read as kills when they are
            // finally destroyed.
            if (OwnDestroyed.Count > 20000) OwnDestroyed.Clear();
            foreach (var zdo in zdos)
            {
                OwnDestroyed.Add(zdo.m_uid);
                ClearNoLootPatch.Removing.Add(zdo.m_uid);
                // Claims ownership for this session before destroying, so the destroy runs as the
                // owner.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Each line shows one config value or a short status from a host, in the form the admin
        /// sees.
        /// </summary>
        public IReadOnlyList<string> Settings() => new[]
        {
            $"General.Enabled = {Plugin.Enabled.Value}",
            $"General.Faction = {Plugin.Faction.Value}",
            "Stats.HealthMultiplier = " + F(Plugin.HealthMultiplier.Value),
            "Stats.DamageMultiplier = " + F(Plugin.DamageMultiplier.Value),
            "Loot.Drops = «" + Plugin.LootDrops.Value + "»",
            "Roles.ShieldHealth = " + F(Plugin.ShieldHealth.Value),
            "Roles.ShieldArc = " + F(Plugin.ShieldArc.Value),
            "Roles.ShieldFrontDamage = " + F(Plugin.ShieldFrontDamage.Value),
            "Roles.BerserkHealth = " + F(Plugin.BerserkHealth.Value),
            "Roles.BerserkDamage = " + F(Plugin.BerserkDamage.Value),
            "Roles.BerserkSpeed = " + F(Plugin.BerserkSpeed.Value),
            "Leader.HealthMultiplier = " + F(Plugin.LeaderHealth.Value),
            "Leader.AuraRange = " + F(Plugin.AuraRange.Value),
            "Leader.AuraDamage = " + F(Plugin.AuraDamage.Value),
            "Leader.Tokens = «" + Plugin.LeaderTokens.Value + "»",
            "Roles.ArcherHealth = " + F(Plugin.ArcherHealth.Value),
            "Roles.ArcherDamage = " + F(Plugin.ArcherDamage.Value),
            "Roles.ArcherRange = " + F(Plugin.ArcherRange.Value),
            $"Roles.ArcherAim = {Plugin.ArcherAim.Value}",
            "Roles.MageHealth = " + F(Plugin.MageHealth.Value),
            "Roles.MageDamage = " + F(Plugin.MageDamage.Value),
            "Roles.MageInterval = " + F(Plugin.MageInterval.Value),
            "Roles.MageBubbleInterval = " + F(Plugin.MageBubbleInterval.Value),
            $"лагерей {CampHost.Instance.Count} (подробно — camp status)",
            "охота на изгоя: " + OutcastHost.Instance.Brief() + " (подробно — outcast status)",
            "пираты: " + PirateHost.Instance.Brief() + " (подробно — pirates status)",
            "контрабандист: " + SmugglerHost.Instance.Brief() + " (подробно — smuggler status)",
            $"наёмники: отрядов {MercHost.Instance.State.Squads.Count} (подробно — merc status)",
            $"жители базы: Resident.Enabled = {ResidentConfig.Enabled.Value} (подробно — resident list)",
        };

        /// <summary>
        /// Invariant culture with up to three decimals, e.g. 1.5 gives "1.5" and 0.12345 gives
        /// "0.123", whatever the server's locale.
        /// </summary>
        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
