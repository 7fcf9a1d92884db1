/*
 * Entry point of the plugin. Awake binds the settings into the BepInEx config file, most of them
 * marked admin-only through ConfigurationManagerAttributes. It then lets the other config classes
 * bind, registers items and the bed piece, hooks the admin command channel and applies the Harmony
 * patches. The rest of the code reads settings through the static ConfigEntry fields, and Numbers
 * copies the role values into one Core.RoleNumbers. Update ticks the admin channel, the ping text,
 * the hosts and the smuggler window every frame on every peer; on the server it also polls the
 * command file every five seconds.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Elralix.Admin;
using Elralix.Pings;
using UnityEngine;
using Jotunn.Utils;

namespace Renegades
{
    /// <summary>
    /// The plugin needs Jotunn loaded first, and Jotunn's network check requires every peer to have
    /// this mod with versions matching up to the minor part.
    /// </summary>
    [BepInPlugin(Guid, "Renegades", "0.9.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid also names the Harmony instance and is passed to the command-file check in Update,
        /// so changing it affects both.
        /// </summary>
        public const string Guid = "elralix.Renegades";
        public const string Name = "Renegades";
        public const string Version = "0.9.0";

        /// <summary>
        /// Assigned at the start of Awake and used by the other classes for logging; it is null
        /// before that.
        /// </summary>
        internal static ManualLogSource Log;

        // --- состояние мода: тумблер и фракция ---

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Character.Faction> Faction;

        // --- общее ---

        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;

        // --- добыча с отступников ---

        internal static ConfigEntry<string> LootDrops;

        // --- роли отряда ---

        internal static ConfigEntry<float> ShieldHealth;
        internal static ConfigEntry<float> ShieldArc;
        internal static ConfigEntry<float> ShieldFrontDamage;
        internal static ConfigEntry<float> BerserkHealth;
        internal static ConfigEntry<float> BerserkDamage;
        internal static ConfigEntry<float> BerserkSpeed;
        internal static ConfigEntry<float> LeaderHealth;
        internal static ConfigEntry<float> AuraRange;
        internal static ConfigEntry<float> AuraDamage;
        internal static ConfigEntry<string> LeaderTokens;

        // --- изгои, поверх множителей тира и роли ---

        internal static ConfigEntry<float> OutcastHealth;
        internal static ConfigEntry<float> OutcastDamage;
        internal static ConfigEntry<string> OutcastTokens;

        // --- лучники и маги поддержки ---

        internal static ConfigEntry<float> ArcherHealth;
        internal static ConfigEntry<float> ArcherDamage;
        internal static ConfigEntry<float> ArcherRange;
        internal static ConfigEntry<bool> ArcherAim;
        internal static ConfigEntry<float> MageHealth;
        internal static ConfigEntry<float> MageDamage;
        internal static ConfigEntry<float> MageInterval;
        internal static ConfigEntry<float> MageBubbleInterval;

        /// <summary>
        /// Time.time at which the server may next poll the command file; starting at zero makes the
        /// first eligible frame poll at once.
        /// </summary>
        private float _nextFile;

        /// <summary>
        /// Reads each entry's current Value at the moment of the call, so callers get a fresh
        /// snapshot. It carries the role multipliers and the shield arc, but not the aura, outcast,
        /// range or interval settings. Calling it before Awake throws, because the static fields
        /// are still null.
        /// </summary>
        internal static Core.RoleNumbers Numbers()
        {
            return new Core.RoleNumbers
            {
                ShieldHealth = ShieldHealth.Value,
                ShieldArc = ShieldArc.Value,
                ShieldFrontDamage = ShieldFrontDamage.Value,
                BerserkHealth = BerserkHealth.Value,
                BerserkDamage = BerserkDamage.Value,
                BerserkSpeed = BerserkSpeed.Value,
                LeaderHealth = LeaderHealth.Value,
                ArcherHealth = ArcherHealth.Value,
                ArcherDamage = ArcherDamage.Value,
                MageHealth = MageHealth.Value,
                MageDamage = MageDamage.Value,
            };
        }

        /// <summary>
        /// Binds an admin-only float setting with a range. BepInEx clamps values outside min..max,
        /// so with min 0.1 and max 10 a value of 25 in the file becomes 10.
        /// </summary>
        private ConfigEntry<float> Server(string section, string key, float value, float min, float max,
            string description)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        private void Awake()
        {
            // Assigned first so that everything later in Awake, including the config classes and
            // the registrations, can log through Plugin.Log.
            Log = Logger;

            PingSender.Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Администратор может создавать отступников (elralix renegade spawn, camp start), "
                + "сервер ставит лагеря по расписанию (читает сервер). false — новых нет, стоящие лагеря "
                + "доживают и убираются. Префабы регистрируются всегда — иначе игра удалит уже созданных.");

            Faction = Config.Bind("General", "Faction", Character.Faction.Boss,
                new ConfigDescription("Фракция отступников (Character.Faction). Boss: нападают только на игроков "
                    + "и их ручных существ, другие монстры их не трогают и они не трогают монстров. Players — "
                    + "не подходит: игроки не смогут их ранить. Действует на новых и заново загруженных.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            HealthMultiplier = Config.Bind("Stats", "HealthMultiplier", 1f,
                new ConfigDescription("Множитель здоровья тиров (база 80/150/250/400/550/800/1100/1500, звёзды "
                    + "умножают как у монстров). Раненых не меняет до перезагрузки.",
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            DamageMultiplier = Config.Bind("Stats", "DamageMultiplier", 1f,
                new ConfigDescription("Множитель урона ударов отступников (оружие игрока качества 1, звёзды "
                    + "прибавляют по 50 %, как у монстров).",
                    new AcceptableValueRange<float>(0.1f, 10f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            LootDrops = Config.Bind("Loot", "Drops", "",
                new ConfigDescription("Добыча при гибели: Префаб:мин:макс:шанс через запятую, например "
                    + "Coins:5:15:1,Amber:1:1:0.25. Пусто — добычи нет. Снаряжение не выпадает никогда.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            ShieldHealth = Server("Roles", "ShieldHealth", 1.3f, 0.1f, 10f,
                "Множитель здоровья щитоносца (одноручное + щит). Действует на создаваемых и на загруженных с "
                + "полным здоровьем.");

            ShieldArc = Server("Roles", "ShieldArc", 120f, 0f, 360f,
                "Дуга «спереди» щитоносца в градусах (вокруг направления взгляда): удар, пришедший с этой "
                + "стороны, ослабляется.");

            ShieldFrontDamage = Server("Roles", "ShieldFrontDamage", 0.5f,
                0f, 1f,
                "Множитель урона, пришедшего щитоносцу спереди, пока щит в руке (1 — без ослабления).");

            BerserkHealth = Server("Roles", "BerserkHealth", 0.8f, 0.1f, 10f,
                "Множитель здоровья берсерка (двуручное оружие).");

            BerserkDamage = Server("Roles", "BerserkDamage", 1.3f, 0.1f, 10f,
                "Множитель урона ударов берсерка.");

            BerserkSpeed = Server("Roles", "BerserkSpeed", 1.15f, 0.5f, 3f,
                "Множитель скорости бега берсерка (Character.m_runSpeed; ходьба и шаг не меняются). Действует "
                + "на заново загруженных.");

            ArcherHealth = Server("Roles", "ArcherHealth", 0.9f, 0.1f, 10f,
                "Множитель здоровья лучника (0.4.0: лук отступника без натяжения и стрел).");

            ArcherDamage = Server("Roles", "ArcherDamage", 1f, 0.1f, 10f,
                "Множитель урона выстрелов лучника (урон — от лука-основы качества 1, без урона стрелы).");

            // The default and bounds come from Core.RenegadeBows constants. This entry must exist
            // before RenegadeBowItems.Register, which subscribes to its SettingChanged.
            ArcherRange = Server("Roles", "ArcherRange", Core.RenegadeBows.DefaultRange, Core.RenegadeBows.MinRange, Core.RenegadeBows.MaxRange,
                "Дальность, с которой лучник-отступник начинает стрелять, м (на суше и на пиратском корабле; "
                + "0.4.0–0.5.0 — 30). Обзор лучника — на 10 м дальше, тревога — на эту дальность. Значение с "
                + "сервера; применяется и к уже загруженным лучникам.");

            // A bool cannot use Server, which only builds ranged float settings, so it is bound
            // directly with the admin-only attribute.
            ArcherAim = Config.Bind("Roles", "ArcherAim", true,
                new ConfigDescription(
                    "Лучник целится с поправкой на падение стрелы (поднимает прицел на дальность до цели). "
                    + "false — как в игре: прямо в цель, на 50 м стрела ложится на 1,7–2,5 м ниже. Значение с "
                    + "сервера.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            MageHealth = Server("Roles", "MageHealth", 0.8f, 0.1f, 10f,
                "Множитель здоровья мага (0.5.0: только тиры 6–7, с 0.8.0 — 6–8; посохи отступника без эйтра).");

            MageDamage = Server("Roles", "MageDamage", 1f, 0.1f, 10f,
                "Множитель урона заклинаний мага (урон — от посоха-основы качества 1: огонь 120 дробящего + "
                + "120 огня с областью 3 м, осколок льда 30 мороза; тир 7 ×1.15, тир 8 ×1.3).");

            // The defaults come from Core.RenegadeStaffs, while the bounds of 2..60 and 5..300
            // seconds are fixed here.
            MageInterval = Server("Roles", "MageInterval", Core.RenegadeStaffs.DefaultInterval, 2f, 60f,
                "Пауза в секундах между двумя атакующими заклинаниями одного посоха мага (огненный шар, очередь "
                + "осколков). Действует на заново загруженных магов.");

            MageBubbleInterval = Server("Roles", "MageBubbleInterval", Core.RenegadeStaffs.DefaultBubbleInterval,
                5f, 300f,
                "Пауза в секундах между двумя защитными пузырями мага поддержки (пузырь — игровой "
                + "«Магический барьер»: поглощает 200 урона, 60 с). Действует на заново загруженных магов.");

            // The key HealthMultiplier also appears under Stats and Outcast; the different
            // sections make them three separate entries.
            LeaderHealth = Server("Leader", "HealthMultiplier", 3f, 0.1f, 20f,
                "Множитель здоровья вожака (вместе с множителем роли и звёздами).");

            AuraRange = Server("Leader", "AuraRange", 20f, 0f, 100f,
                "Радиус ауры вожака в метрах: отступники того же лагеря ближе этого бьют сильнее, пока вожак "
                + "жив.");

            AuraDamage = Server("Leader", "AuraDamage", 1.2f, 1f, 5f,
                "Множитель урона отступников лагеря под аурой вожака (1 — ауры нет).");

            // Kept as a raw string. The fallback for seven pairs or an invalid value, promised in
            // the description, belongs to the code that parses it, not here.
            LeaderTokens = Config.Bind("Leader", "Tokens", "1-1,1-2,2-3,2-4,3-5,4-6,5-8,6-9",
                new ConfigDescription("Жетоны клана (ElralixClanToken) с вожака: восемь пар «мин-макс» через "
                    + "запятую, по тирам 1–8; 0-0 — нет. Звёзды количество не меняют. Строка из семи пар "
                    + "(до 0.8.0) годится: тир 8 берётся из значения по умолчанию (6-9). Добавляются к Loot.Drops. "
                    + "Неверная строка — значения по умолчанию и предупреждение в журнале.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            OutcastHealth = Server("Outcast", "HealthMultiplier", 6f, 0.1f, 50f,
                "Множитель здоровья изгоя поверх здоровья тира и роли (вместо множителя вожака). Пишется "
                + "сервером при создании и применяется при загрузке.");

            OutcastDamage = Server("Outcast", "DamageMultiplier", 1.5f, 0.1f, 10f,
                "Множитель урона ударов изгоя (поверх Stats.DamageMultiplier).");

            OutcastTokens = Config.Bind("Outcast", "Tokens", "",
                new ConfigDescription("Жетоны клана с изгоя: пусто — нет; иначе восемь пар «мин-макс» через "
                    + "запятую по тирам 1–8, как Leader.Tokens (семь пар, как до 0.8.0, годятся: тир 8 — как "
                    + "тир 7). Неверная строка — жетонов нет и предупреждение.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The feature-specific settings bind after the ones above, into the same Config file.
            CampConfig.Bind(Config);
            OutcastConfig.Bind(Config);
            PirateConfig.Bind(Config);
            SmugglerConfig.Bind(Config);
            TowerConfig.Bind(Config);
            ResidentConfig.Bind(Config);

            // Registration must come after the bindings, since RenegadeBowItems.Register
            // subscribes to ArcherRange.SettingChanged and would hit a null entry otherwise.
            ClanToken.Register();
            RenegadeBowItems.Register();
            RenegadeStaffItems.Register();
            ResidentBedPiece.Register();

            // RenegadeHost.HandleAdmin is also the handler passed to the command-file poll in
            // Update, so commands from either route reach the same code.
            AdminChannel.Register("renegade", Core.RenegadeAdmin.Verbs, RenegadeHost.HandleAdmin, Log);

            // One Harmony instance named by Guid. PatchAll applies the attribute-marked patches of
            // this assembly, then each Apply call gets the same instance for the patches it adds
            // itself.
            var harmony = new Harmony(Guid);
            harmony.PatchAll();

            PiratePatches.Apply(harmony);

            MercPatches.Apply(harmony);

            NetEffectPatches.Apply(harmony);

            SmugglerPatches.Apply(harmony);

            TowerPortalPatch.Apply(harmony);

            ResidentPatches.Apply(harmony);

            ResidentPlacement.Apply(harmony);

            PingTextPatch.Log = Log;
            PingTextPatch.Ensure();

            Log.LogInfo(Name + " " + Version + " загружен.");
        }

        /// <summary>
        /// The ticks run unconditionally and in this fixed order on clients and server alike; only
        /// the command-file poll below is limited to the server.
        /// </summary>
        private void Update()
        {
            AdminChannel.Tick();
            PingTextPatch.Tick();
            CampHost.Instance.Tick();
            OutcastHost.Instance.Tick();
            PirateHost.Instance.Tick();
            SmugglerHost.Instance.Tick();
            MercHost.Instance.Tick();
            TowerHost.Instance.Tick();
            ResidentHost.Instance.Tick();

            SmugglerWindow.Tick();

            // Returns early without a network, on clients, before ZDOMan or ZNetScene exist, or
            // before _nextFile. For example, a poll at Time.time 12.3 sets the next one to 17.3,
            // so earlier frames stop here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || Time.time < _nextFile)
            {
                return;
            }

            // Set before the call, so a check that throws is still retried only every five
            // seconds, not every frame.
            _nextFile = Time.time + 5f;

            // The catch logs any exception from the check so it does not escape Update, and the
            // ticks on later frames run as before.
            try
            {
                AdminChannel.CheckFile(Guid, "Отступники", RenegadeHost.HandleAdmin);
            }
            catch (Exception e)
            {
                Log.LogError("Отступники: файл команды: " + e);
            }
        }
    }
}
