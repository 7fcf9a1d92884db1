/*
 * Re-aims the mod's own bow users and manages the mod's characters on the server. ArcherAimPatch
 * runs after the game computes a projectile's spawn point and direction. It keeps the shot's
 * compass heading and replaces the elevation with the angle RenegadeBows.AimElevation returns for
 * the target's range, height, the projectile speed and gravity. RenegadeHost is a singleton that
 * finds renegade ZDOs by walking the prefab of every tier, creates new ones directly with role,
 * camp, leader, kit and health keys, and removes them without loot. Each removal records the uid
 * in OwnDestroyed first, so OnZdoDestroyed (subscribed through ListenDestroyed) can tell the camp,
 * outcast, pirate and tower hosts whether the mod itself removed it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Наведение лука отступников: угол выстрела считается по дальности и
    /// высоте текущей цели.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class ArcherAimPatch
    {
        /// <summary>
        /// Field-ref delegates read Attack's private m_character and m_weapon fields directly, so
        /// each shot does no reflection lookup.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterOf =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponOf =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

        /// <summary>
        /// Set after the first exception, so the postfix switches itself off for the session
        /// instead of logging on every shot.
        /// </summary>
        private static bool _failed;

        private static void Postfix(Attack __instance, ref Vector3 spawnPoint, ref Vector3 aimDir)
        {
            // The cheap checks come first. Non-projectile attacks, an earlier failure or a
            // disabled ArcherAim setting leave the game's direction unchanged.
            if (_failed || __instance.m_attackType != Attack.AttackType.Projectile || !Plugin.ArcherAim.Value)
            {
                return;
            }

            try
            {
                Humanoid attacker = CharacterOf(__instance);
                // Only the mod's own characters holding a bow are re-aimed. Everyone else keeps
                // the game's aim.
                if (!Prefabs.IsOurs(attacker) || !RenegadeBowItems.IsBow(WeaponOf(__instance)))
                {
                    return;
                }

                // The target comes from the attacker's AI. If the attacker has no AI, the
                // null-conditional yields null and the shot stays as the game made it. The
                // projectile prefab's Projectile component supplies the gravity used below.
                Character target = attacker.GetBaseAI()?.GetTargetCreature();
                Projectile projectile = __instance.m_attackProjectile != null
                    ? __instance.m_attackProjectile.GetComponent<Projectile>()
                    : null;
                if (target == null || projectile == null)
                {
                    return;
                }

                // spawnPoint was already computed by the original method, since this is a postfix.
                // straight.y is the height difference. For example, a target 30 units away on the
                // ground plane and 3 units higher gives horizontal 30 and height 3.
                Vector3 straight = target.GetCenterPoint() - spawnPoint;
                float horizontal = new Vector3(straight.x, 0f, straight.z).magnitude;
                Vector3 flat = new Vector3(aimDir.x, 0f, aimDir.z);
                // If the game's direction is almost vertical, its flat part has no usable heading
                // to normalize, so the shot is left alone. It is also left alone whenever
                // AimElevation returns false.
                if (flat.sqrMagnitude < 1e-6f ||
                    !RenegadeBows.AimElevation(
                        horizontal,
                        straight.y,
                        __instance.m_projectileVel,
                        projectile.m_gravity,
                        out float tilt))
                {
                    return;
                }

                // Builds a unit vector from the original heading and the elevation tilt, in
                // radians. A tilt of 0 gives a flat shot, and π/4 gives horizontal and upward
                // parts of about 0.707 each. The length stays 1 because cos² + sin² = 1.
                aimDir = flat.normalized * Mathf.Cos(tilt) + Vector3.up * Mathf.Sin(tilt);
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Log.LogError($"Отступники: прицел лучника: {ex}");
            }
        }
    }

    /// <summary>
    /// Host object handed to RenegadeAdmin, which performs the spawn, listing and removal
    /// operations on the server.
    /// </summary>
    internal sealed class RenegadeHost : IRenegadeHost
    {
        internal static readonly RenegadeHost Instance = new RenegadeHost();

        /// <summary>ZDO, которые мод удаляет сам.</summary>
        internal static readonly HashSet<ZDOID> OwnDestroyed = new HashSet<ZDOID>();

        /// <summary>Кольцо вокруг спавнящего, на котором появляются отступники.</summary>
        private const float SpawnRing = 4f;
        /// <summary>
        /// Whether the ExpandWorld type has been looked up yet. The lookup runs once, on the first
        /// CreateZdo call. _ewpSkip stays null if that type or its Skip field is not present.
        /// </summary>
        private bool _ewpLooked;
        private FieldInfo _ewpSkip;

        /// <summary>
        /// Команда администратора; исполняется только на сервере после
        /// загрузки мира.
        /// </summary>
        internal static string HandleAdmin(string line, string admin, string adminId)
        {
            // Admin commands are refused on clients and until the network, ZDO manager and scene
            // all exist.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return "мир ещё загружается";
            }

            // Each sub-host is passed only once it reports Ready. Otherwise RenegadeAdmin receives
            // null for it.
            return RenegadeAdmin.Handle(
                line,
                adminId,
                Instance,
                CampHost.Ready ? CampHost.Instance : null,
                OutcastHost.Ready ? OutcastHost.Instance : null,
                PirateHost.Ready ? PirateHost.Instance : null,
                MercHost.Ready ? MercHost.Instance : null,
                SmugglerHost.Ready ? SmugglerHost.Instance : null,
                TowerHost.Ready ? TowerHost.Instance : null);
        }

        public bool Enabled => Plugin.Enabled.Value;

        /// <summary>Все отступники мира: ZDO, тир. Переборка всех префабов.</summary>
        private static IEnumerable<KeyValuePair<ZDO, int>> All()
        {
            // A single list is reused for every tier. GetAllZDOsWithPrefabIterative fills it and
            // advances cursor, and the empty loop body keeps calling it until it returns true.
            List<ZDO> zdos = new List<ZDO>();
            foreach (RenegadeTier tier in RenegadeTiers.All)
            {
                zdos.Clear();
                int cursor = 0;
                do
                {
                }
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tier.Prefab, zdos, ref cursor));

                // Yields from a copy of the list, paired with the tier number it was found under.
                foreach (ZDO zdo in zdos.ToList())
                {
                    yield return new KeyValuePair<ZDO, int>(zdo, tier.Tier);
                }
            }
        }

        public IReadOnlyList<RenegadeInfo> Renegades()
        {
            // Projects every renegade into a RenegadeInfo. Level is clamped to at least 1. Missing
            // health values read as -1. The custom keys read here are the ones SpawnAt writes, and
            // absent keys fall back to 0 or "".
            return All()
                .Select(p =>
                {
                    Vector3 position = p.Key.GetPosition();
                    return new RenegadeInfo
                    {
                        Uid = p.Key.m_uid.ToString(),
                        Tier = p.Value,
                        Level = Math.Max(1, p.Key.GetInt(ZDOVars.s_level, 1)),
                        Name = p.Key.GetString(ZDOVars.s_overrideHoverName, ""),
                        X = position.x,
                        Z = position.z,
                        Health = p.Key.GetFloat(ZDOVars.s_health, -1f),
                        MaxHealth = p.Key.GetFloat(ZDOVars.s_maxHealth, -1f),
                        Role = RoleRules.FromInt(p.Key.GetInt("elralix.Renegades.role", 0)),
                        Leader = p.Key.GetInt("elralix.Renegades.leader", 0) == 1,
                        Camp = p.Key.GetString("elralix.Renegades.camp", "") ?? "",
                        Outcast = p.Key.GetInt("elralix.Renegades.outcast", 0) == 1,
                        School = RenegadeStaffs.SchoolFromInt(p.Key.GetInt("elralix.Renegades.school", 0))
                    };
                })
                .ToList();
        }

        /// <summary>Спавн без набора снаряжения и без метки изгоя.</summary>
        public ZDO SpawnAt(
            Vector3 position,
            Quaternion rotation,
            int tier,
            int level,
            RenegadeRole role,
            bool leader,
            string camp,
            string name,
            Vector3? patrolPoint,
            out string error)
        {
            // Shortest overload: no kit and no outcast mark. It chains to the overload below,
            // which passes MageSchool.None, so a mage gets a random school.
            return SpawnAt(position, rotation, tier, level, role, leader, camp, name, patrolPoint, null, false, out error);
        }

        public ZDO SpawnAt(
            Vector3 position,
            Quaternion rotation,
            int tier,
            int level,
            RenegadeRole role,
            bool leader,
            string camp,
            string name,
            Vector3? patrolPoint,
            string kit,
            bool outcast,
            out string error)
        {
            return SpawnAt(position, rotation, tier, level, role, leader, camp, name, patrolPoint, kit, outcast, MageSchool.None, out error);
        }

        public ZDO SpawnAt(
            Vector3 position,
            Quaternion rotation,
            int tier,
            int level,
            RenegadeRole role,
            bool leader,
            string camp,
            string name,
            Vector3? patrolPoint,
            string kit,
            bool outcast,
            MageSchool school,
            out string error)
        {
            error = null;
            // ZDOs can only be created on the server once the world is loaded. On failure, error
            // explains why and null is returned.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                error = "только на сервере после загрузки мира";
                return null;
            }

            RenegadeTier tierInfo = RenegadeTiers.Get(tier);
            GameObject prefab = tierInfo == null ? null : ZNetScene.instance.GetPrefab(tierInfo.Prefab);
            // The message tells apart a tier number with no entry and a tier whose prefab was
            // never registered in the scene.
            if (prefab == null)
            {
                error = tierInfo == null
                    ? $"тир {tier} — нужно 1–8"
                    : $"префаб {tierInfo.Prefab} не зарегистрирован (см. журнал при запуске)";
                return null;
            }

            // Mage requests are rejected for tiers where RenegadeStaffs.TierHasMages is false.
            if (role == RenegadeRole.Mage && !RenegadeStaffs.TierHasMages(tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";
                return null;
            }

            // Level is clamped to 1–3, so 5 becomes 3 and 0 becomes 1.
            level = Math.Max(1, Math.Min(level, 3));
            ZNetView view = prefab.GetComponent<ZNetView>();
            int hash = prefab.name.GetStableHashCode();

            // The ZDO is created directly, without instantiating the prefab. Persistence, type and
            // distance flags are copied from the prefab's ZNetView, and its prefab hash is set
            // explicitly.
            ZDO zdo = CreateZdo(position, hash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(hash);
            zdo.SetRotation(rotation);
            zdo.Set(ZDOVars.s_level, level);

            // System.Random is not thread-safe, so every use of _rng is locked. Next(1,
            // int.MaxValue) never returns 0. The same seed is stored under the mod's key and the
            // game's s_seed.
            int seed;
            lock (_rng)
            {
                seed = _rng.Next(1, int.MaxValue);
            }

            zdo.Set("elralix.Renegades.seed", seed);
            zdo.Set(ZDOVars.s_seed, seed);
            zdo.Set("elralix.Renegades.role", (int)role);
            if (role == RenegadeRole.Mage)
            {
                // With no school requested, a mage gets one chosen by RenegadeStaffs.Pick from a
                // random number.
                if (school == MageSchool.None)
                {
                    lock (_rng)
                    {
                        school = RenegadeStaffs.Pick(_rng.Next());
                    }
                }

                zdo.Set("elralix.Renegades.school", (int)school);
            }

            if (leader)
            {
                zdo.Set("elralix.Renegades.leader", 1);
            }

            // Empty or false values are not written at all. Readers then see the defaults ("" or
            // 0), which is how Renegades() and CampMembers treat "no camp".
            if (!string.IsNullOrEmpty(camp))
            {
                zdo.Set("elralix.Renegades.camp", camp);
            }

            if (!string.IsNullOrEmpty(kit))
            {
                zdo.Set("elralix.Renegades.kit", kit);
            }

            if (outcast)
            {
                zdo.Set("elralix.Renegades.outcast", 1);
            }

            // Only the maximum health is written here, derived from tier, role, leader flag,
            // clamped level and outcast flag.
            zdo.Set(ZDOVars.s_maxHealth, HealthPatch.MaxHealth(tierInfo, role, leader, level, outcast));

            // A trimmed explicit name wins. Failing that, a leader gets a name derived from its
            // seed, and anyone else gets no override.
            string overrideName = !string.IsNullOrWhiteSpace(name)
                ? name.Trim()
                : leader ? LeaderRules.LeaderName(seed) : null;
            if (overrideName != null)
            {
                zdo.Set(ZDOVars.s_overrideHoverName, overrideName);
            }

            // точка спавна — пост патруля, если он задан
            zdo.Set(ZDOVars.s_spawnPoint, patrolPoint ?? position);
            // The patrol point and patrol flag are written only when a post is given. Otherwise
            // the spawn point is the spawn position itself.
            if (patrolPoint != null)
            {
                zdo.Set(ZDOVars.s_patrolPoint, patrolPoint.Value);
                zdo.Set(ZDOVars.s_patrol, true);
            }

            return zdo;
        }

        public List<ZDO> CampMembers(string camp)
        {
            // An empty camp returns nothing. Without this check it would match every renegade with
            // no camp, because missing camp keys read as "".
            if (string.IsNullOrEmpty(camp))
            {
                return new List<ZDO>();
            }

            return All().Select(p => p.Key)
                .Where(z => z.GetString("elralix.Renegades.camp", "") == camp)
                .ToList();
        }

        /// <summary>Наёмные отряды, сгруппированные по метке лагеря.</summary>
        internal Dictionary<string, List<ZDO>> MercsByLabel()
        {
            // Ordinal keys keep labels compared exactly. Entries whose camp is not a merc label
            // are skipped, and so are ZDOs already in OwnDestroyed, so squads being removed by the
            // mod drop out.
            Dictionary<string, List<ZDO>> byLabel = new Dictionary<string, List<ZDO>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ZDO, int> pair in All())
            {
                string camp = pair.Key.GetString("elralix.Renegades.camp", "");
                if (!MercRules.IsLabel(camp) || OwnDestroyed.Contains(pair.Key.m_uid))
                {
                    continue;
                }

                if (!byLabel.TryGetValue(camp, out List<ZDO> members))
                {
                    byLabel[camp] = members = new List<ZDO>();
                }

                members.Add(pair.Key);
            }

            return byLabel;
        }

        /// <summary>Сносит ZDO без дропа (как Clear, только по списку).</summary>
        internal int RemoveQuietly(List<ZDO> zdos)
        {
            // The returned count is simply the length of the list passed in.
            Remove(zdos);
            return zdos.Count;
        }

        public int ClearCamp(string camp)
        {
            List<ZDO> members = CampMembers(camp);
            Remove(members);
            if (members.Count > 0)
            {
                Plugin.Log.LogInfo($"Отступники: лагерь {camp} — убрано {members.Count}.");
            }

            return members.Count;
        }

        public ZDO SpawnMerc(Vector3 position, Quaternion rotation, int tier, MercSlot slot, string squadId, long hirer, out string error)
        {
            // Mercs are always level 1 and never leaders. Their camp is the label built from the
            // squad id, and they have no name, patrol or kit. The hirer and tamed flags are added
            // only after a successful spawn, and any spawn error is passed back through error.
            ZDO zdo = SpawnAt(position, rotation, tier, 1, slot.Role, false, MercRules.Label(squadId),
                              null, null, null, false, slot.School, out error);
            if (zdo == null)
            {
                return null;
            }

            zdo.Set("elralix.Mercs.hirer", hirer);
            zdo.Set(ZDOVars.s_tamed, true);
            return zdo;
        }

        public bool Spawn(SpawnRequest request, string adminId, out string error)
        {
            RenegadeTier tierInfo = RenegadeTiers.Get(request.Tier);
            GameObject prefab = tierInfo == null ? null : ZNetScene.instance.GetPrefab(tierInfo.Prefab);
            if (prefab == null)
            {
                error = $"префаб {tierInfo?.Prefab ?? "?"} не зарегистрирован (см. журнал при запуске)";
                return false;
            }

            int count = request.Count;
            // The admin's peer is found by matching its socket host name to adminId, among ready
            // peers that have a character. With an empty adminId, or no match, there is no
            // position to spawn around.
            ZNetPeer peer = string.IsNullOrEmpty(adminId)
                ? null
                : ZNet.instance.GetPeers()
                    .FirstOrDefault(p => p.IsReady() && !p.m_characterID.IsNone() && p.m_socket?.GetHostName() == adminId);
            ZDO ownZdo = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (ownZdo == null)
            {
                error = "вашего персонажа нет в мире (команда из файла?): отступники появляются рядом с администратором";
                return false;
            }

            Vector3 origin = ownZdo.GetPosition();
            Quaternion look = ownZdo.GetRotation();
            for (int i = 0; i < count; i++)
            {
                // Spawns are spaced evenly on a ring of radius SpawnRing, measured from the
                // admin's facing. For count 4 that gives 0, 90, 180 and 270 degrees, 4 units out.
                // A single spawn appears straight ahead.
                float angle = count == 1 ? 0f : 360f * i / count;
                Vector3 pos = origin + look * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward) * SpawnRing;
                // Each spawn faces the admin. The zero-vector guard keeps LookRotation from
                // getting an empty direction.
                Quaternion rot = Quaternion.LookRotation(origin - pos == Vector3.zero ? Vector3.forward : origin - pos);
                // Stops at the first failed spawn and returns its error. Any renegades created
                // earlier in the loop stay in the world.
                if (SpawnAt(pos, rot, request.Tier, request.Level, request.Role, request.Leader,
                            "admin", null, null, null, false, request.School, out error) == null)
                {
                    return false;
                }
            }

            Plugin.Log.LogInfo(
                $"Отступники: создано {tierInfo.Prefab} уровня {request.Level}{RenegadeAdmin.Extras(request.Role, request.School, request.Leader, "")} ×{count} " +
                $"у {peer.m_playerName} ({adminId}).");
            error = null;
            return true;
        }

        /// <summary>
        /// ZDO создаётся напрямую; если установлен ExpandWorld, на время
        /// создания у него включается флаг Skip, а затем прежнее значение
        /// возвращается.
        /// </summary>
        private ZDO CreateZdo(Vector3 pos, int hash)
        {
            if (!_ewpLooked)
            {
                _ewpLooked = true;
                Type handle = AccessTools.TypeByName("ExpandWorld.Prefab.HandleCreated");
                _ewpSkip = handle == null ? null : AccessTools.Field(handle, "Skip");
            }

            // before holds the boxed Skip value, or null when the field was not found. The restore
            // in finally runs only for a non-null value, so the flag is put back even if
            // CreateNewZDO throws.
            object before = _ewpSkip?.GetValue(null);
            try
            {
                _ewpSkip?.SetValue(null, true);
                return ZDOMan.instance.CreateNewZDO(pos, hash);
            }
            finally
            {
                if (before != null)
                {
                    _ewpSkip.SetValue(null, before);
                }
            }
        }

        public int Clear()
        {
            // The list is built in full before anything is destroyed. Then every renegade is
            // removed and the merc host is told to forget its state with the given reason.
            List<ZDO> zdos = All().Select(p => p.Key).ToList();
            Remove(zdos);
            MercHost.Instance.Forget("renegade clear");
            if (zdos.Count > 0)
            {
                Plugin.Log.LogInfo($"Отступники: убрано {zdos.Count}.");
            }

            return zdos.Count;
        }

        /// <summary>
        /// Сообщает лагерям, охоте на изгоя, пиратам и башням об удалённом ZDO
        /// и о том, удалил ли его сам мод.
        /// </summary>
        internal static void OnZdoDestroyed(ZDO zdo)
        {
            // Remove returns true only if the mod had recorded this uid, and it drops the entry so
            // the set doesn't keep it.
            bool ours = OwnDestroyed.Remove(zdo.m_uid);
            CampHost.Instance.OnDestroyed(zdo, ours);
            OutcastHost.Instance.OnDestroyed(zdo, ours);
            PirateHost.Instance.OnDestroyed(zdo, ours);
            TowerHost.Instance.OnDestroyed(zdo, ours);
        }

        /// <summary>Подписка на удаление ZDO без повторной подписки.</summary>
        internal static void ListenDestroyed()
        {
            // Unsubscribing first means repeated calls leave exactly one handler attached.
            ZDOMan.instance.m_onZDODestroyed -= OnZdoDestroyed;
            ZDOMan.instance.m_onZDODestroyed += OnZdoDestroyed;
        }

        /// <summary>Тихое удаление: берём владение и уничтожаем ZDO.</summary>
        private static void Remove(List<ZDO> zdos)
        {
            // The set is emptied once it passes 20000 entries. Any destroy still pending at that
            // moment is then reported with ours false.
            if (OwnDestroyed.Count > 20000)
            {
                OwnDestroyed.Clear();
            }

            foreach (ZDO zdo in zdos)
            {
                // The uid is recorded before DestroyZDO, so the destroyed callback sees ours true.
                // The ZDO is also added to ClearNoLootPatch.Removing, and this session takes
                // ownership before destroying it.
                OwnDestroyed.Add(zdo.m_uid);
                ClearNoLootPatch.Removing.Add(zdo.m_uid);
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Current configuration values, followed by short status lines from each sub-host.
        /// </summary>
        public IReadOnlyList<string> Settings()
        {
            return new[]
            {
                $"General.Enabled = {Plugin.Enabled.Value}",
                $"General.Faction = {Plugin.Faction.Value}",
                $"Stats.HealthMultiplier = {Fmt(Plugin.HealthMultiplier.Value)}",
                $"Stats.DamageMultiplier = {Fmt(Plugin.DamageMultiplier.Value)}",
                $"Loot.Drops = «{Plugin.LootDrops.Value}»",
                $"Roles.ShieldHealth = {Fmt(Plugin.ShieldHealth.Value)}",
                $"Roles.ShieldArc = {Fmt(Plugin.ShieldArc.Value)}",
                $"Roles.ShieldFrontDamage = {Fmt(Plugin.ShieldFrontDamage.Value)}",
                $"Roles.BerserkHealth = {Fmt(Plugin.BerserkHealth.Value)}",
                $"Roles.BerserkDamage = {Fmt(Plugin.BerserkDamage.Value)}",
                $"Roles.BerserkSpeed = {Fmt(Plugin.BerserkSpeed.Value)}",
                $"Leader.HealthMultiplier = {Fmt(Plugin.LeaderHealth.Value)}",
                $"Leader.AuraRange = {Fmt(Plugin.AuraRange.Value)}",
                $"Leader.AuraDamage = {Fmt(Plugin.AuraDamage.Value)}",
                $"Leader.Tokens = «{Plugin.LeaderTokens.Value}»",
                $"Roles.ArcherHealth = {Fmt(Plugin.ArcherHealth.Value)}",
                $"Roles.ArcherDamage = {Fmt(Plugin.ArcherDamage.Value)}",
                $"Roles.ArcherRange = {Fmt(Plugin.ArcherRange.Value)}",
                $"Roles.ArcherAim = {Plugin.ArcherAim.Value}",
                $"Roles.MageHealth = {Fmt(Plugin.MageHealth.Value)}",
                $"Roles.MageDamage = {Fmt(Plugin.MageDamage.Value)}",
                $"Roles.MageInterval = {Fmt(Plugin.MageInterval.Value)}",
                $"Roles.MageBubbleInterval = {Fmt(Plugin.MageBubbleInterval.Value)}",
                $"лагерей {CampHost.Instance.Count} (подробно — camp status)",
                $"охота на изгоя: {OutcastHost.Instance.Brief()} (подробно — outcast status)",
                $"пираты: {PirateHost.Instance.Brief()} (подробно — pirates status)",
                $"контрабандист: {SmugglerHost.Instance.Brief()} (подробно — smuggler status)",
                $"наёмники: отрядов {MercHost.Instance.State.Squads.Count} (подробно — merc status)"
            };
        }

        private static string Fmt(float v)
        {
            // Invariant culture with at most three decimals, so 1.5 prints as "1.5", 2 as "2" and
            // 0.12345 as "0.123", regardless of the server's locale.
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One generator is shared by all spawns and is used only under lock.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
    }

}
