/*
 * Declares the admin-only settings for base residents as static BepInEx config entries and renders
 * their current values as text. Bind must run once with the plugin's ConfigFile before anything
 * reads a field or enumerates Lines, because every field stays null until then. Each entry goes
 * through Admin, which pairs its description with an optional value range and an attributes object
 * flagged IsAdminOnly. Lines reads each entry's Value only when it is enumerated, and it formats
 * floats through V so the printed numbers do not depend on the machine's culture.
 */
using BepInEx.Configuration;
using Renegades.Core;
using System.Collections.Generic;
using System.Globalization;

namespace Renegades
{
    /// <summary>
    /// Жители базы: лежанка отступника, у которой сервер создаёт жителя, —
    /// дом для него, где он подкладывает топливо в огни своего оберега.
    /// Все настройки — только для админов.
    /// </summary>
    internal static class ResidentConfig
    {
        /// <summary>
        /// Bind is the only place that assigns these fields, and other code reads them through
        /// Value. Because they are static, every resident handled by this process sees the same
        /// current settings. Reading Value on any of them before Bind throws a
        /// NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> Recipe;
        internal static ConfigEntry<int> MaxPerPlayer;
        internal static ConfigEntry<int> MaxPerWard;
        internal static ConfigEntry<float> RespawnHours;
        internal static ConfigEntry<int> Tier;
        internal static ConfigEntry<float> WanderRadius;
        internal static ConfigEntry<float> WorkRadius;
        internal static ConfigEntry<float> WorkCheckSeconds;
        internal static ConfigEntry<float> RefuelBelow;
        internal static ConfigEntry<int> CarryMax;
        internal static ConfigEntry<string> Greetings;
        internal static ConfigEntry<string> Chatter;
        internal static ConfigEntry<bool> Debug;
        internal static ConfigEntry<bool> Harvest;
        internal static ConfigEntry<bool> Replant;
        internal static ConfigEntry<bool> Bees;
        internal static ConfigEntry<bool> Sap;
        internal static ConfigEntry<int> HarvestPerTrip;
        internal static ConfigEntry<bool> Jump;
        internal static ConfigEntry<bool> Doors;
        internal static ConfigEntry<float> MaxDrop;
        internal static ConfigEntry<float> RescueSeconds;
        internal static ConfigEntry<bool> Brew;
        internal static ConfigEntry<bool> Cook;
        internal static ConfigEntry<float> CookWatchSeconds;
        internal static ConfigEntry<bool> SheatheWeapons;
        internal static ConfigEntry<string> HarvestTool;
        internal static ConfigEntry<bool> Repair;
        internal static ConfigEntry<float> RepairBelow;
        internal static ConfigEntry<int> RepairPerTrip;
        internal static ConfigEntry<string> RepairTool;
        internal static ConfigEntry<float> RepairReach;
        internal static ConfigEntry<bool> Guard;
        internal static ConfigEntry<float> GuardRange;
        internal static ConfigEntry<bool> Patrol;
        internal static ConfigEntry<float> PatrolSeconds;
        internal static ConfigEntry<string> Role;
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<bool> Dodge;
        internal static ConfigEntry<float> DodgeCooldown;
        internal static ConfigEntry<float> DodgeRange;
        internal static ConfigEntry<float> UnreachableMinutes;
        internal static ConfigEntry<bool> AvoidWater;
        internal static ConfigEntry<int> RescueHomeFails;
        internal static ConfigEntry<bool> GuardAnimals;
        internal static ConfigEntry<float> GuardLeashBeyondWard;
        internal static ConfigEntry<bool> Status;
        internal static ConfigEntry<float> RemarkMinutes;
        internal static ConfigEntry<float> WardTalkSeconds;
        internal static ConfigEntry<float> ScanCacheSeconds;
        internal static ConfigEntry<bool> SharedStock;
        internal static ConfigEntry<bool> HarvestNeedsSeeds;
        internal static ConfigEntry<bool> CollectDrops;
        internal static ConfigEntry<float> CollectChestRange;
        internal static ConfigEntry<float> RepairBelowWet;

        /// <summary>
        /// A null range leaves the entry with no acceptable-value check, which is how the bool and
        /// free-text entries are bound. When a range is given, BepInEx clamps values into it both
        /// when they are loaded from the cfg file and when they are assigned.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            // The attributes object travels in the description's tags, where configuration tools
            // look for it. Every entry built here carries the same IsAdminOnly flag, so an entry
            // meant to be editable by everyone would need its own ConfigDescription instead of
            // this helper.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Each call pairs the section "Resident" with a key. A value already saved under that pair
        /// in the cfg file replaces the default. So renaming a key leaves the saved value behind,
        /// and changing a default here leaves existing files as they are. Binding the same pair
        /// again with the same type returns the existing entry instead of creating a second one.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Defaults to false, so a fresh install has no residents until an admin switches this
            // on.
            Enabled = c.Bind("Resident", "Enabled", false, Admin(
                "Жители базы: лежанка отступника в меню молота, сервер создаёт жителя у каждой принятой лежанки, житель подкладывает топливо в огни своего оберега. false — лежанки нет в меню, новых жителей нет, живущие только бродят; поставленные лежанки остаются сундуками. Префаб лежанки регистрируется всегда — иначе игра удалила бы поставленные."));
            // Kept as one raw string. Nothing in this class splits or checks the Item:count pairs,
            // so any text binds without error, and checking it is left to whatever reads Recipe.
            Recipe = c.Bind("Resident", "Recipe", "SansaraClanToken:5,FineWood:10,LeatherScraps:10,LinenThread:5", Admin(
                "Рецепт лежанки (у верстака): Предмет:количество через запятую, до 4 предметов. Неверная запись пропускается с предупреждением; пустой итог — рецепт по умолчанию. Баланс: жетоны клана тратятся здесь (сток жетонов)."));
            // The lower bound here is 0, unlike MaxPerWard, so a saved 0 survives clamping. A
            // saved 45 loads as 30.
            MaxPerPlayer = c.Bind("Resident", "MaxPerPlayer", 6, Admin(
                "Лежанок у одного игрока (по создателю постройки). Сверх лимита клиент не даёт поставить; если всё же поставлена — сервер не создаёт для неё жителя. До 0.14.0 — 2 (по умолчанию; записанное в cfg значение не меняется само).",
                new AcceptableValueRange<int>(0, 30)));
            // Because the lower bound is 1, a saved 0 is raised to 1 on load, so this setting can
            // never allow zero beds per ward.
            MaxPerWard = c.Bind("Resident", "MaxPerWard", 3, Admin(
                "Лежанок в одном обереге (считаются все лежанки внутри любого оберега, накрывающего место). Сверх — клиент не даёт поставить; если всё же поставлена — сервер не создаёт для неё жителя (пока в обереге не освободится место). Жители одного оберега делят его работу общей очередью: каждый берёт верхнее не занятое другим дело, большие дела (грядка, починка, станции) делятся на части. Принятые раньше лежанки не отзываются. До 0.14.0 — 1.",
                new AcceptableValueRange<int>(1, 10)));
            // The range runs from 0 to 720 hours, a cap of 30 days. A saved 1000 loads as 720, and
            // 0 is allowed.
            RespawnHours = c.Bind("Resident", "RespawnHours", 6f, Admin(
                "Через сколько часов реального времени погибший житель возвращается на лежанку.",
                new AcceptableValueRange<float>(0f, 720f)));
            // Integer range 1 to 8. A saved 0 loads as 1 and a saved 9 loads as 8.
            Tier = c.Bind("Resident", "Tier", 4, Admin(
                "Тир облика, снаряжения и здоровья жителя (1–8, как у отступников). Действует на создаваемых.",
                new AcceptableValueRange<int>(1, 8)));
            // Clamped to 1–30, so the idle wander area can never shrink to zero.
            WanderRadius = c.Bind("Resident", "WanderRadius", 6f, Admin(
                "Метров от лежанки, в которых житель бродит без дела.",
                new AcceptableValueRange<float>(1f, 30f)));
            // Clamped to 2–150, so a saved 200 loads as 150. The default of 90 is nearly three
            // times the 32 m ward radius quoted in the description text.
            WorkRadius = c.Bind("Resident", "WorkRadius", 90f, Admin(
                "Метров от лежанки, в которых житель работает: огонь, урожай, ульи, сокосборники, ферментёры, станции готовки (цель ещё должна быть внутри оберега, разрешающего создателю лежанки; радиус одного оберега — 32 м).",
                new AcceptableValueRange<float>(2f, 150f)));
            // The floor of 2 keeps this interval positive, so no period built from it can become
            // zero. A saved 1 loads as 2.
            WorkCheckSeconds = c.Bind("Resident", "WorkCheckSeconds", 10f, Admin(
                "Раз в сколько секунд житель без дела ищет огонь, который пора подкормить.",
                new AcceptableValueRange<float>(2f, 600f)));
            // Stored as a fraction from 0.05 to 1, not as a percentage. A saved 50 is clamped to 1
            // and a saved 0 to 0.05.
            RefuelBelow = c.Bind("Resident", "RefuelBelow", 0.5f, Admin(
                "Доля от максимума топлива огня, ниже которой житель подкладывает (до полного).",
                new AcceptableValueRange<float>(0.05f, 1f)));
            // Integer range 1 to 100. A saved 0 loads as 1, so each trip can take at least one
            // unit.
            CarryMax = c.Bind("Resident", "CarryMax", 10, Admin(
                "Сколько топлива житель берёт из лежанки за один поход.",
                new AcceptableValueRange<int>(1, 100)));
            // Kept as one raw string with | between phrases and a literal {name} token. No
            // splitting or substitution happens in this class.
            Greetings = c.Bind("Resident", "Greetings",
                "Здравствуй, {name}! Огонь не дам погасить.|С возвращением, {name}.|А, {name}! Дрова в лежанке — остальное моя забота.", Admin(
                "Приветствия создателю лежанки при подходе, через |. {name} — имя игрока."));
            // Uses the same |-separated raw format as Greetings. None of the default phrases
            // contains a name token.
            Chatter = c.Bind("Resident", "Chatter", "Тихо сегодня.|Огонь — первое дело в доме.|Дров бы побольше припасти.|Хорошо тут, не то что в лагере.|Сплю я чутко, не беспокойся.", Admin(
                "Редкие реплики, когда рядом есть игрок, через |."));
            // Bound with no range like the other bools, and defaults to false.
            Debug = c.Bind("Resident", "Debug", false, Admin(
                "Диагностика жителя: в журнал клиента-владельца пишутся причины решений (поиск огня, шаги, захват сундука). Только для отладки; строки начинаются с «Отступники: житель [диаг]»."));
            Harvest = c.Bind("Resident", "Harvest", true, Admin(
                "Собирать спелые посадки игрока в обереге и в WorkRadius от лежанки: выросшие из ростков культиватора на вспаханной земле (морковь, репа, лук, ячмень, лён, семенные растения…) и посаженные культиватором кусты с создателем (PlantEverything). Дикие растения не трогаются. Урожай падает на землю, как у игрока; с 0.15.1 житель его подбирает и относит в лежанки (CollectDrops). Культуру, которую он пересаживает, без семян не собирает (HarvestNeedsSeeds). Огонь — раньше."));
            Replant = c.Bind("Resident", "Replant", true, Admin(
                "После сбора сажать на то же место тот же росток семенами из лежанки (ресурс рецепта ростка: CarrotSeeds, TurnipSeeds, OnionSeeds, Barley, Flax…). Место не годится (не вспахано, чужой биом, тесно, крыша) — только сбор. Нет семян — см. HarvestNeedsSeeds (до 0.15.1 — сбор без пересадки). Создатель ростка — создатель лежанки."));
            Bees = c.Bind("Resident", "Bees", true, Admin(
                "Собирать мёд из ульев в обереге и в WorkRadius (мёд падает на землю у улья; с 0.15.1 житель его подбирает — CollectDrops)."));
            Sap = c.Bind("Resident", "Sap", true, Admin(
                "Собирать сок из сокосборников в обереге и в WorkRadius (сок падает на землю; с 0.15.1 житель его подбирает — CollectDrops)."));
            // Integer range 1 to 500. A saved 0 loads as 1 and a saved 1000 loads as 500.
            HarvestPerTrip = c.Bind("Resident", "HarvestPerTrip", 100, Admin(
                "Растений одной культуры за один выход: семена на все их посадки житель берёт из лежанки сразу, одним заходом (сколько есть). До 0.12.1 — 10.",
                new AcceptableValueRange<int>(1, 500)));
            Jump = c.Bind("Resident", "Jump", true, Admin(
                "Застряв по пути к делу (пути нет — например, грядка целиком за забором — или житель 2,5 с стоит на месте; до 0.15.0 — 1 с), житель идёт напрямую и перепрыгивает низкие препятствия (забор до пояса; выше головы — нет), не чаще раза в секунду; 4 с без продвижения — поход кончается (до 0.14.2 — стоял до конца похода). Продвинувшись напрямую 3 с (или после прыжка), снова идёт путём игры. Если прямо впереди стоит игрок или другой персонаж, житель ждёт, а не сворачивает напрямую. Без дела бродит как раньше."));
            Doors = c.Bind("Resident", "Doors", true, Admin(
                "Застряв по пути к делу, житель открывает закрытую дверь впереди (внутри оберега, пускающего создателя лежанки, без ключа) и закрывает её за собой, пройдя ~2 м, если она ещё открыта. Одну дверь не трогает чаще раза в 3 с (не спорит с автозакрытием дверей ServersideQoL)."));
            // Float range 0.5 to 10. A saved 0 loads as 0.5, and a saved 12 loads as 10.
            MaxDrop = c.Bind("Resident", "MaxDrop", 2.5f, Admin(
                "Идя к делу напрямую (см. Jump), житель перед каждым шагом и перед прыжком (за препятствием) прощупывает пол впереди: нет опоры в пределах MaxDrop метров ниже ступней или там вода — туда не идёт и не прыгает, поход кончается сразу (несёт что-то — относит к лежанке), следующий — через WorkCheckSeconds. Стену выше головы он тоже бросает через 1,5 с, а не стоит в неё до конца похода. То же ограничение у переката лучника. На баланс не влияет.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // The range admits 0, which the description text reserves for switching the water
            // rescue off. A saved 200 loads as 120.
            RescueSeconds = c.Bind("Resident", "RescueSeconds", 8f, Admin(
                "Житель, пробывший в воде столько секунд подряд, переносится к своей лежанке (на свободное место рядом, иначе на неё), задача сбрасывается, несомое он относит в лежанку. Строка в журнале клиента-владельца. Лежанка не загружена — не переносится. 0 — выключено (выбраться из воды под высокой базой житель обычно не может). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 120f)));
            Brew = c.Bind("Resident", "Brew", true, Admin(
                "Ферментёры в обереге и в WorkRadius: готовые житель разливает (напитки падают на землю у ферментёра; с 0.15.1 он их подбирает — CollectDrops), пустые под крышей (как проверяет игра: крыша и укрытие от 70 %) заправляет заготовкой из лежанки — первой, которую ферментёр принимает. Ферментёр без крыши не трогается."));
            Cook = c.Bind("Resident", "Cook", true, Admin(
                "Станции готовки (вертел, железная жаровня, печь…) в обереге и в WorkRadius: житель кладёт в свободные места сырьё из лежанки, которое станция принимает, — только если под станцией горит огонь (или в печи есть топливо; дрова в печь он подкладывает из лежанки, как в огонь), снимает готовое раньше, чем подгорит, и подгоревшее. Готовое падает на землю у станции (с 0.15.1 житель его подбирает — CollectDrops). Пока что-то готовится, житель стоит у станций, урожай и ферментёры ждут. Станции, записывающие мастера (литейная Глубокого Севера), не трогаются."));
            // Its floor of 0.5 sits below the floor of 2 on WorkCheckSeconds, so this watch period
            // can always be set shorter than the idle check. A saved 0 loads as 0.5.
            CookWatchSeconds = c.Bind("Resident", "CookWatchSeconds", 2f, Admin(
                "Раз в сколько секунд житель проверяет станции, пока на них что-то готовится (вместо WorkCheckSeconds). Мясо на вертеле подгорает через 25 с после готовности, в печи — через 50 с.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            SheatheWeapons = c.Bind("Resident", "SheatheWeapons", true, Admin(
                "Убирать оружие и щит жителя за спину, когда он 4 с не встревожен (нет цели, не атакует). При тревоге или появлении цели житель достаёт их (проверка 4 раза в секунду; ИИ берёт оружие из инвентаря и сам). На силу жителя в бою не влияет: в первую секунду боя он может ударить без оружия. false — оружие всегда в руках, как раньше."));
            // A free-text prefab name with no range. An empty value binds normally, and Lines
            // prints it as «».
            HarvestTool = c.Bind("Resident", "HarvestTool", "Scythe", Admin(
                "Префаб инструмента, который житель берёт в руки в походе за урожаем (оружие при этом за спиной) и которым взмахивает у каждой посадки; при тревоге инструмент убирается. Только вид: сбор тот же, что руками, инструмент не попадает в инвентарь, не выпадает и не изнашивается. Пусто — руками; нет такого предмета (или он не для правой руки) — предупреждение в журнал один раз и руками."));
            Repair = c.Bind("Resident", "Repair", true, Admin(
                "Чинить повреждённые постройки в обереге и в WorkRadius: житель подходит, взмахивает молотом (RepairTool) и восстанавливает постройку полностью, как молот игрока. Бесплатно (ремонт молотом в игре бесплатен), верстак рядом не нужен. Постройку, рядом с которой (10 м) враг, не чинит — сперва охрана. Корабли не чинит. Порядок: после урожая, станций, ферментёров и ульев."));
            // A fraction from 0.1 to 1. The default 0.9 is above the default 0.6 of
            // RepairBelowWet, which is bound at the end of Bind.
            RepairBelow = c.Bind("Resident", "RepairBelow", 0.9f, Admin(
                "Доля от максимума прочности, ниже которой житель чинит постройку (царапины выше — нет). 1 — любое повреждение. В дождь — RepairBelowWet (с 0.15.1).",
                new AcceptableValueRange<float>(0.1f, 1f)));
            // Integer range 1 to 200. A saved 0 loads as 1.
            RepairPerTrip = c.Bind("Resident", "RepairPerTrip", 20, Admin(
                "Построек за один выход на починку (от ближайшей к ближайшей оставшейся). Постройку, до которой житель не может подойти ближе 4 с (или не дошёл за 20 с), он пропускает на 10 минут.",
                new AcceptableValueRange<int>(1, 200)));
            // Float range 1 to 60. A saved 0.5 loads as 1 and a saved 100 loads as 60.
            RepairReach = c.Bind("Resident", "RepairReach", 30f, Admin(
                "Метров от жителя до постройки (до ближайшей точки её границ), с которых он чинит её, не подходя ближе. Дальше 4 м — только если видит её (луч от глаз до постройки не упирается в другую постройку или землю; с 0.15.1), иначе подходит; не подойти за 4 с — пропуск на 10 мин. Дальние постройки (в WorkRadius) он сперва подходит. До 0.13.1 — 2,5 м по горизонтали и 4,5 м вверх.",
                new AcceptableValueRange<float>(1f, 60f)));
            // A raw prefab name like HarvestTool. No check here ties it to an existing item.
            RepairTool = c.Bind("Resident", "RepairTool", "Hammer", Admin(
                "Префаб инструмента, который житель берёт в руки в походе на починку (оружие при этом за спиной) и которым взмахивает у каждой постройки. Только вид, как HarvestTool: не попадает в инвентарь, не выпадает, не изнашивается. Пусто — без инструмента в руке."));
            Guard = c.Bind("Resident", "Guard", true, Admin(
                "Охрана: раз в секунду житель ищет врагов в WorkRadius от лежанки, которые бьют постройку оберега, нападают на игрока или питомца в обереге или стоят в обереге ближе GuardRange к нему, — и идёт драться с ближайшим. На время вызова поводок — до края оберегов плюс GuardLeashBeyondWard (не 25 м от лежанки); цель вне WorkRadius или дальше GuardLeashBeyondWard за оберегом бросается (до 0.15.0 — вся область работы); цель, к которой он 20 с не может подойти (летает, плавает), бросается и минуту не зовёт. Не прерывает подкладку огня и снятие готового. false — дерётся только с теми, кого видит сам, в 25 м от лежанки, как раньше."));
            // Float range 5 to 100. A saved 2 loads as 5.
            GuardRange = c.Bind("Resident", "GuardRange", 30f, Admin(
                "Метров от жителя, в которых враг внутри оберега зовёт его без удара по постройке или игроку.",
                new AcceptableValueRange<float>(5f, 100f)));
            Patrol = c.Bind("Resident", "Patrol", true, Admin(
                "Без дел житель не бродит у лежанки, а обходит оберег(и), пускающие создателя лежанки, в WorkRadius: идёт к случайной точке с проходимым путём и бродит там (WanderRadius) до следующей. Днём и ночью. С 0.15.0 точки — на полах построек в пределах двух этажей (8 м) от лежанки, по этажам, куда есть путь; на землю — только если лежанка стоит на земле (не выше 3 м над рельефом). false — бродит у лежанки, как раньше."));
            // The floor of 10 keeps this interval positive. A saved 5 loads as 10 and a saved 1000
            // loads as 600.
            PatrolSeconds = c.Bind("Resident", "PatrolSeconds", 40f, Admin(
                "Раз в сколько секунд житель на обходе идёт к новой точке.",
                new AcceptableValueRange<float>(10f, 600f)));
            // Only strings found in ResidentRole.Allowed are accepted, and that list is read when
            // Bind runs. BepInEx replaces any other saved text with the first element of that
            // list. The comparison is exact string equality, so "archer" in lower case does not
            // match Archer.
            Role = c.Bind("Resident", "Role", "Archer", Admin(
                "Роль жителя: Archer — лучник (ИИ-лук своего тира без стрел, держит дистанцию, бьёт на ArcherRange из [Roles]), None — без роли (оружие и щит тира), Shield — щитоносец, Berserk — берсерк. Маг недоступен. Живущий житель другой роли пересоздаётся сервером на месте с тем же обликом, именем и ношей, с полным здоровьем. До 0.13.0 — None.",
                new AcceptableValueList<string>(ResidentRole.Allowed)));
            // Clamped to 1–20, so a value below 1 cannot be stored. A saved 0.5 loads as 1 and a
            // saved 30 loads as 20.
            HealthMultiplier = c.Bind("Resident", "HealthMultiplier", 4f, Admin(
                "Множитель здоровья жителя к здоровью отступника его тира и роли (вместе со Stats.HealthMultiplier). Записывается в ZDO при создании жителя; изменение доходит до живущих при следующей загрузке жителя с полным здоровьем у владельца (как у прочих отступников). Лучник тира 4 при Stats.HealthMultiplier 1: 360 → 1440. До 0.14.0 — 1.",
                new AcceptableValueRange<float>(1f, 20f)));
            Dodge = c.Bind("Resident", "Dodge", true, Admin(
                "Житель-лучник с луком в руках, к которому враг подошёл ближе DodgeRange, делает перекат (анимация переката игрока, ~4,5 м, на время переката уклоняемые удары не попадают) от врага — назад, если нельзя — наискось или вбок (не в стену, не в воду, не с обрыва), и сразу стреляет в цель. Некуда — без переката. Не с инструментом в руках (сперва тревога убирает его и достаёт лук)."));
            // Float range 1 to 60. A saved 0 loads as 1.
            DodgeCooldown = c.Bind("Resident", "DodgeCooldown", 6f, Admin(
                "Секунд между перекатами жителя.",
                new AcceptableValueRange<float>(1f, 60f)));
            // Float range 1 to 10. A saved 0.5 loads as 1 and a saved 15 loads as 10.
            DodgeRange = c.Bind("Resident", "DodgeRange", 3f, Admin(
                "Метров от жителя до врага, с которых житель-лучник делает перекат.",
                new AcceptableValueRange<float>(1f, 10f)));
            // The range admits 0, which the description text treats as no memory. The upper bound
            // of 120 minutes means a saved 300 loads as 120.
            UnreachableMinutes = c.Bind("Resident", "UnreachableMinutes", 10f, Admin(
                "Цель (огонь, станция, ферментёр, улей, клетка грядки), до которой поход не удался (за 45 с не дошёл, напрямую не пройти — стена, обрыв, вода, — нет пути на её этаж или житель попал в воду по пути к ней), житель пропускает столько минут и берётся за следующее дело по порядку. Память у клиента-владельца жителя, при смене владельца и после переноса к лежанке сбрасывается. 0 — без памяти (как до 0.15.0: та же цель каждую проверку). Починка помнит недостижимые постройки сама (10 мин). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 120f)));
            AvoidWater = c.Bind("Resident", "AvoidWater", true, Admin(
                "Путь жителя строится в обход воды (тип агента пути игры HumanoidAvoidWater, как у суртлингов): к делу и в бою житель не идёт вплавь, в том числе по мелководью у берега. false — путь может идти через воду, как до 0.15.0. Действует на жителей, загруженных после изменения. На баланс не влияет."));
            // An integer from 0 to 20. A saved 0 survives clamping, and a saved 50 loads as 20.
            RescueHomeFails = c.Bind("Resident", "RescueHomeFails", 3, Admin(
                "Житель, который столько раз подряд не смог дойти до лежанки (поход к ней не удался, или без дел он ниже лежанки больше чем на MaxDrop + 0,5 м и пути к ней нет — проверка раз в 15 с), переносится к лежанке, как из воды (строка в журнале клиента-владельца). Не во время боя. Тем же поиском места новый житель при первом владении переставляется к лежанке, если появился в стене, над пустотой или упал. 0 — выключено (место появления проверяется всё равно). На баланс не влияет.",
                new AcceptableValueRange<int>(0, 20)));
            GuardAnimals = c.Bind("Resident", "GuardAnimals", false, Admin(
                "false — житель (и охрана, и его собственный ИИ) не считает врагом мирных животных (фракция AnimalsVeg: олени, зайцы) и диких приручаемых (кабаны, волки, локсы, асксвины), пока они ни на кого не нападают; животных, которых приручают (кормлены или приручение начато), — никогда, в том числе в загоне. Такие животные в ответ тоже не трогают жителей. Удар по постройке зовёт охрану только при атакующем персонаже (износ от дождя — нет). true — дикие и мирные животные — враги, как до 0.15.0 (приручаемых — всё равно нет). Баланс: жители не помогают охотиться и не защищают от зверя, который ещё не напал."));
            // Float range 0 to 60 m. A saved 80 loads as 60.
            GuardLeashBeyondWard = c.Bind("Resident", "GuardLeashBeyondWard", 10f, Admin(
                "Метров за краем ближайшего оберега (пускающего создателя лежанки), дальше которых охрана не зовёт к врагу и бросает цель; поводок ИИ на время вызова — до дальнего края оберегов плюс это (не меньше 25 м, не больше WorkRadius). До 0.15.0 поводок был вся область работы (WorkRadius, 90 м). Баланс: база защищается чуть слабее снаружи, житель не уходит в лес и к воде.",
                new AcceptableValueRange<float>(0f, 60f)));
            Status = c.Bind("Resident", "Status", true, Admin(
                "Под прицелом на жителе, кроме имени, видно, чем он занят и почему не работает: «таскает дрова к очагу», «нет дров в лежанке», «не может дойти — пропускает (10 мин)», «на обходе», «охраняет», «отдыхает»… Клиент-владелец жителя пишет короткий код в ZDO жителя только при смене и не чаще раза в 2 с; видят все игроки. false — не пишется и не показывается. На баланс не влияет."));
            // The range runs from 0 to 240 minutes, a cap of four hours. A saved 0 survives
            // clamping.
            RemarkMinutes = c.Bind("Resident", "RemarkMinutes", 10f, Admin(
                "Реплики жителя по обстановке, когда рядом (15 м) игрок: «Дрова кончились — положи в лежанку», «Семян нет — собираю без пересадки», «Лежанка полна — сложил у неё на землю». Одну и ту же житель повторяет не чаще раза в столько минут. 0 — без таких реплик. На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 240f)));
            // The range runs from 0 to 600 seconds, a cap of ten minutes. A saved 900 loads as
            // 600.
            WardTalkSeconds = c.Bind("Resident", "WardTalkSeconds", 60f, Admin(
                "Жители одного оберега говорят по очереди: после реплики (приветствие, болтовня, реплика по обстановке) одного из них остальные молчат столько секунд; приветствие создателю звучит от одного жителя, а не от каждого. До 0.15.0 каждый говорил сам по себе. 0 — без общего молчания.",
                new AcceptableValueRange<float>(0f, 600f)));
            // Float range 0 to 60. A saved 0 survives clamping, and the description text uses 0 to
            // mean no shared list.
            ScanCacheSeconds = c.Bind("Resident", "ScanCacheSeconds", 10f, Admin(
                "Нагрузка на клиента-владельца жителей: список построек (огни, станции, ферментёры, ульи, постройки для починки) и посадок вокруг лежанки собирается один раз и столько секунд служит всем жителям этого клиента, чьи лежанки рядом (в 32 м); пока на станциях что-то готовится — до 30 с. Состояние целей (топливо, слоты, прочность) читается каждый план заново; новая постройка замечается не позже чем через столько секунд. Посадки ищутся по списку объектов урожая, а не физикой. 0 — каждый план собирает список сам (как до 0.15.0). При Debug = true в журнал раз в 60 планов пишется время плана (среднее и максимум). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 60f)));
            SharedStock = c.Bind("Resident", "SharedStock", true, Admin(
                "Общий запас лежанок оберега: житель считает дрова, топливо, семена и заготовки для станций и ферментёров во всех лежанках отступника, стоящих в одном обереге с его лежанкой (в любом обереге, который накрывает его лежанку и пускает её создателя; кто поставил другие лежанки — неважно). Берёт сперва из своей лежанки, потом из ближайшей, где нужное есть; кладёт ношу в свою, не влезло — в ближайшую, где есть место; на землю — только когда места нет ни в одной. Открытый игроком сундук лежанки пропускается. Сундуки остаются отдельными. false — каждый житель видит только свою лежанку (как до 0.15.0). Баланс: запас базы не дробится по жителям, игроку достаточно наполнить одну лежанку; жители чуть больше ходят между лежанками."));
            HarvestNeedsSeeds = c.Bind("Resident", "HarvestNeedsSeeds", true, Admin(
                "Культуру, которую житель пересаживает (Replant = true и у культуры есть росток с семенем: морковь, репа, лук, ячмень, лён…), он собирает, только если в лежанках оберега (и в руках) есть семена на пересадку: хватает на часть — собирает столько ближайших, сколько пересадит; нет совсем — грядку не трогает и берётся за другую культуру или дело (в подсказке «ждёт семян — грядку не трогает», реплика «Семян нет — грядку не трогаю»). Ягоды, кусты и прочее без пересадки — как раньше. false — как до 0.15.1: собирает всё, без семян — без пересадки (грядка пустеет). Баланс: поле не пропадает, но без семян в лежанке урожай ждёт игрока."));
            CollectDrops = c.Bind("Resident", "CollectDrops", true, Admin(
                "Житель подбирает с земли то, что упало от его работы (урожай и семена с грядки, мёд, сок, напитки ферментёра, готовое со станций), — только предметы, появившиеся после его действия в 3,5 м от места работы, — и относит в лежанки оберега (своя, потом ближайшая с местом); семена из урожая идут на пересадку. Подбирает, только когда в лежанках есть место; места нет — оставляет на земле (подсказка «лежанки полны — собранное осталось на земле»). Предметы с качеством, мастером или особыми данными не трогает. Чужие вещи на земле не трогает. false — всё падает на землю, как до 0.15.1. Баланс: урожай и готовка сами доходят до лежанок; игроку остаётся забрать из лежанки."));
            // Float range 0 to 200 m, with a default of 64. A saved 0 survives clamping, and a
            // saved 500 loads as 200.
            CollectChestRange = c.Bind("Resident", "CollectChestRange", 64f, Admin(
                "Не подбирать предмет, если в стольких метрах от него стоит загруженный сундук-постройка (не лежанка), где такой предмет уже лежит: его забирает автосбор ServersideQoL (AutoStore AutoPickup, на боевом радиус 64 м) — так житель и сервер не тянут один предмет одновременно (без запроса владения у сервера это грозит дублированием). 0 — подбирать всё (если на сервере нет AutoStore или его AutoPickup выключен). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 200f)));
            // A fraction from 0.1 to 1, like RepairBelow, and bound after every other entry. With
            // the defaults the wet threshold is 0.6 against the dry 0.9.
            RepairBelowWet = c.Bind("Resident", "RepairBelowWet", 0.6f, Admin(
                "Во время дождя (у клиента-владельца жителя мокро, как игра решает износ без крыши) житель чинит только постройки ниже этой доли прочности (не выше RepairBelow); вне дождя — RepairBelow. Дождь изнашивает постройки без крыши на 5 прочности раз в минуту до 50 %, и при 0,9 жители всю непогоду стучали по заборам и стенам. Баланс: износ от дождя у базы с жителем снова ощутим — постройки под дождём стоят до 60 % (до 0.15.1 житель держал их выше 90 %).",
                new AcceptableValueRange<float>(0.1f, 1f)));
        }

        /// <summary>
        /// Uses InvariantCulture so the decimal mark is always a dot. Under a culture that uses a
        /// comma, 2.5 would otherwise print as 2,5. The 0.### pattern keeps at most three decimals
        /// and drops trailing zeros. So 6 prints as 6, 0.05 as 0.05, and 1.23456 as 1.235.
        /// </summary>
        private static string V(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>Настройки жителя строками для вывода конфига.</summary>
        internal static IEnumerable<string> Lines()
        {
            // string.Format prints bools as True or False and prints these non-negative ints as
            // plain digits. Only floats go through V.
            yield return string.Format("Resident.Enabled = {0}", Enabled.Value);
            // The guillemets make an empty or space-padded recipe visible, so an empty Recipe
            // prints as «».
            yield return "Resident.Recipe = «" + Recipe.Value + "»";
            // Both limits are ints, so they go into the format directly. With the defaults this
            // reads MaxPerPlayer = 6, MaxPerWard = 3.
            yield return string.Format("Resident.MaxPerPlayer = {0}, MaxPerWard = {1}", MaxPerPlayer.Value, MaxPerWard.Value);
            // With the default this prints 6 and not 6.0, because V drops trailing zeros.
            yield return "Resident.RespawnHours = " + V(RespawnHours.Value);
            yield return string.Format("Resident.Tier = {0}", Tier.Value);
            yield return "Resident.WanderRadius = " + V(WanderRadius.Value);
            yield return "Resident.WorkRadius = " + V(WorkRadius.Value);
            yield return "Resident.WorkCheckSeconds = " + V(WorkCheckSeconds.Value);
            // With the default this prints 0.5. A clamped minimum prints as 0.05.
            yield return "Resident.RefuelBelow = " + V(RefuelBelow.Value);
            yield return string.Format("Resident.CarryMax = {0}", CarryMax.Value);
            // All five values are bools or ints, so none of them needs V.
            yield return string.Format(
                "Resident.Harvest = {0}, Replant = {1}, Bees = {2}, Sap = {3}, HarvestPerTrip = {4}",
                Harvest.Value, Replant.Value, Bees.Value, Sap.Value, HarvestPerTrip.Value);
            // CollectChestRange is a float, so it goes through V inside the format, while the two
            // bools format directly.
            yield return string.Format(
                "Resident.HarvestNeedsSeeds = {0}, CollectDrops = {1}, CollectChestRange = {2}",
                HarvestNeedsSeeds.Value, CollectDrops.Value, V(CollectChestRange.Value));
            // MaxDrop and RescueSeconds are floats and are passed through V before formatting.
            // With the defaults this reads MaxDrop = 2.5, RescueSeconds = 8.
            yield return string.Format(
                "Resident.Jump = {0}, Doors = {1}, MaxDrop = {2}, RescueSeconds = {3}",
                Jump.Value, Doors.Value, V(MaxDrop.Value), V(RescueSeconds.Value));
            // UnreachableMinutes goes through V, but RescueHomeFails is an int and goes in
            // directly.
            yield return string.Format(
                "Resident.UnreachableMinutes = {0}, AvoidWater = {1}, RescueHomeFails = {2}",
                V(UnreachableMinutes.Value), AvoidWater.Value, RescueHomeFails.Value);
            // With the defaults the float prints as CookWatchSeconds = 2.
            yield return string.Format(
                "Resident.Brew = {0}, Cook = {1}, CookWatchSeconds = {2}",
                Brew.Value, Cook.Value, V(CookWatchSeconds.Value));
            // HarvestTool is wrapped in guillemets so that an empty tool name shows as «».
            yield return string.Format(
                "Resident.SheatheWeapons = {0}, HarvestTool = «{1}»", SheatheWeapons.Value, HarvestTool.Value);
            // RepairBelowWet is bound last in Bind but printed next to RepairBelow, so the printed
            // order follows topic, not binding order. With the defaults this line reads
            // RepairBelow = 0.9, RepairBelowWet = 0.6, RepairPerTrip = 20, RepairTool = «Hammer»,
            // RepairReach = 30.
            yield return string.Format(
                "Resident.Repair = {0}, RepairBelow = {1}, RepairBelowWet = {2}, RepairPerTrip = {3}, RepairTool = «{4}», RepairReach = {5}",
                Repair.Value, V(RepairBelow.Value), V(RepairBelowWet.Value), RepairPerTrip.Value,
                RepairTool.Value, V(RepairReach.Value));
            // Printed without guillemets. After clamping, the value is one of the strings in
            // ResidentRole.Allowed.
            yield return "Resident.Role = " + Role.Value;
            // With the defaults this prints Guard = True, GuardRange = 30, Patrol = True,
            // PatrolSeconds = 40.
            yield return string.Format(
                "Resident.Guard = {0}, GuardRange = {1}, Patrol = {2}, PatrolSeconds = {3}",
                Guard.Value, V(GuardRange.Value), Patrol.Value, V(PatrolSeconds.Value));
            // The bool formats directly and the leash distance goes through V, so the default
            // prints as 10.
            yield return string.Format("Resident.GuardAnimals = {0}, GuardLeashBeyondWard = {1}",
                GuardAnimals.Value, V(GuardLeashBeyondWard.Value));
            // This line mixes three floats passed through V with two bools that format directly.
            yield return string.Format(
                "Resident.Status = {0}, RemarkMinutes = {1}, WardTalkSeconds = {2}, ScanCacheSeconds = {3}, SharedStock = {4}",
                Status.Value, V(RemarkMinutes.Value), V(WardTalkSeconds.Value), V(ScanCacheSeconds.Value), SharedStock.Value);
            // This is the last line yielded, so the iterator ends after it. With the defaults it
            // reads HealthMultiplier = 4, Dodge = True, DodgeCooldown = 6, DodgeRange = 3.
            yield return string.Format(
                "Resident.HealthMultiplier = {0}, Dodge = {1}, DodgeCooldown = {2}, DodgeRange = {3}",
                V(HealthMultiplier.Value), Dodge.Value, V(DodgeCooldown.Value), V(DodgeRange.Value));
        }
    }
}
