/*
 * Declares the resident and specialty settings as BepInEx config entries in two sections, Resident
 * and Specialties, and builds a text summary of their current values. Bind must run once against a
 * ConfigFile before any field is read: it fills the Resident entries and then calls
 * BindSpecialties for the second section. Every entry is built through Admin, so each one carries
 * the same admin-only attribute, plus an optional value range that BepInEx uses to clamp what it
 * stores. The fields are internal statics, so code anywhere in the assembly reads the live values
 * through .Value. Lines turns those values into log lines, and floats are formatted through V so
 * the output reads the same on every locale.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;
using Splatform;

namespace Renegades
{
    // Житель базы: лежанка отступника в меню молота и житель у каждой принятой лежанки.
    internal static class ResidentConfig
    {
        /// <summary>
        /// Master switch, default false. Per its description, turning it off hides the bed from the
        /// hammer menu and stops new residents, while the bed prefab itself stays registered so
        /// that beds already placed are not removed by the game.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Raw recipe text in the form Item:count separated by commas. This class stores it
        /// unparsed, and the text is checked wherever the recipe is built.
        /// </summary>
        internal static ConfigEntry<string> Recipe;
        /// <summary>
        /// Cap counted per bed creator. Its partner MaxPerWard counts beds inside covering wards,
        /// and the two limits apply independently.
        /// </summary>
        internal static ConfigEntry<int> MaxPerPlayer;
        internal static ConfigEntry<int> MaxPerWard;
        /// <summary>
        /// Real-time hours, not game hours, before a dead resident returns to its bed.
        /// </summary>
        internal static ConfigEntry<float> RespawnHours;
        internal static ConfigEntry<int> Tier;
        /// <summary>
        /// Idle roaming radius around the bed. WorkRadius is the separate, larger radius for jobs,
        /// so idle wandering stays close while work reaches far.
        /// </summary>
        internal static ConfigEntry<float> WanderRadius;
        internal static ConfigEntry<float> WorkRadius;
        /// <summary>
        /// Idle poll interval for finding work. While something is cooking, CookWatchSeconds
        /// replaces it.
        /// </summary>
        internal static ConfigEntry<float> WorkCheckSeconds;
        /// <summary>
        /// A fraction of a fire's fuel maximum, not an absolute amount. For example, with a fuel
        /// maximum of 10 and the default 0.5, the resident refuels once fuel drops below 5 and tops
        /// it back up to 10.
        /// </summary>
        internal static ConfigEntry<float> RefuelBelow;
        /// <summary>
        /// Fuel units taken from the bed per trip. A fire that needs more than this takes several
        /// trips.
        /// </summary>
        internal static ConfigEntry<int> CarryMax;
        /// <summary>
        /// Pipe-separated lines. {name} is the token replaced by the player's name.
        /// </summary>
        internal static ConfigEntry<string> Greetings;
        internal static ConfigEntry<string> Chatter;
        internal static ConfigEntry<bool> Debug;
        internal static ConfigEntry<bool> Harvest;
        internal static ConfigEntry<bool> Replant;
        internal static ConfigEntry<bool> Bees;
        internal static ConfigEntry<bool> Sap;
        /// <summary>
        /// Per-crop count for one trip. For farmers it is scaled by FarmerTripMultiplier, so the
        /// defaults give 100 × 2 = 200.
        /// </summary>
        internal static ConfigEntry<int> HarvestPerTrip;
        internal static ConfigEntry<bool> Jump;
        internal static ConfigEntry<bool> Doors;
        /// <summary>
        /// Metres of drop below the feet still counted as footing when probing ahead. The same
        /// limit feeds the height test used by RescueHomeFails.
        /// </summary>
        internal static ConfigEntry<float> MaxDrop;
        /// <summary>
        /// Seconds continuously in water before the resident is moved home. 0 disables the rescue.
        /// </summary>
        internal static ConfigEntry<float> RescueSeconds;
        internal static ConfigEntry<bool> Brew;
        internal static ConfigEntry<bool> Cook;
        /// <summary>
        /// Faster poll used only while a station has something cooking. The default of 2 s is well
        /// inside the 25 s burn margin quoted for a spit.
        /// </summary>
        internal static ConfigEntry<float> CookWatchSeconds;
        internal static ConfigEntry<bool> SheatheWeapons;
        /// <summary>
        /// Prefab name of a cosmetic tool. An empty string means bare hands.
        /// </summary>
        internal static ConfigEntry<string> HarvestTool;
        internal static ConfigEntry<bool> Repair;
        /// <summary>
        /// Dry-weather repair threshold as a fraction of maximum health. RepairBelowWet takes its
        /// place in rain.
        /// </summary>
        internal static ConfigEntry<float> RepairBelow;
        /// <summary>
        /// For masters this is scaled by MasterTripMultiplier, giving 20 × 2 = 40 with the
        /// defaults.
        /// </summary>
        internal static ConfigEntry<int> RepairPerTrip;
        internal static ConfigEntry<string> RepairTool;
        /// <summary>
        /// For masters this is scaled by MasterReachMultiplier, giving 30 × 1.5 = 45 m with the
        /// defaults.
        /// </summary>
        internal static ConfigEntry<float> RepairReach;
        internal static ConfigEntry<bool> Guard;
        internal static ConfigEntry<float> GuardRange;
        internal static ConfigEntry<bool> Patrol;
        /// <summary>
        /// For guards this is scaled by GuardPatrolMultiplier, giving 40 × 0.5 = 20 s between
        /// patrol points with the defaults.
        /// </summary>
        internal static ConfigEntry<float> PatrolSeconds;
        /// <summary>
        /// A role name limited to the values in ResidentRole.Allowed by the list constraint set in
        /// Bind.
        /// </summary>
        internal static ConfigEntry<string> Role;
        /// <summary>
        /// Written into the resident's data when it is created. The description's example is a
        /// tier-4 archer going from 360 to 1440 with the default 4; a guard's extra 1.5 would take
        /// that to 2160.
        /// </summary>
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<bool> Dodge;
        internal static ConfigEntry<float> DodgeCooldown;
        internal static ConfigEntry<float> DodgeRange;
        /// <summary>
        /// Minutes an unreachable target is skipped. 0 turns the memory off.
        /// </summary>
        internal static ConfigEntry<float> UnreachableMinutes;
        internal static ConfigEntry<bool> AvoidWater;
        /// <summary>
        /// Consecutive failed attempts to reach home before a teleport. 0 disables that teleport,
        /// but the spawn-position check still runs.
        /// </summary>
        internal static ConfigEntry<int> RescueHomeFails;
        internal static ConfigEntry<bool> GuardAnimals;
        /// <summary>
        /// Metres allowed beyond the ward edge. The description bounds the resulting leash to no
        /// less than 25 m and no more than WorkRadius.
        /// </summary>
        internal static ConfigEntry<float> GuardLeashBeyondWard;
        internal static ConfigEntry<bool> Status;
        internal static ConfigEntry<float> RemarkMinutes;
        internal static ConfigEntry<float> WardTalkSeconds;
        /// <summary>
        /// Seconds a shared scan list is reused. 0 makes every plan rescan on its own.
        /// </summary>
        internal static ConfigEntry<float> ScanCacheSeconds;
        /// <summary>
        /// When true, stock is counted across all resident beds in the same ward, not only the
        /// resident's own bed.
        /// </summary>
        internal static ConfigEntry<bool> SharedStock;
        internal static ConfigEntry<bool> HarvestNeedsSeeds;
        internal static ConfigEntry<bool> CollectDrops;
        /// <summary>
        /// Radius for detecting a loaded non-bed chest that already holds the item. 0 turns the
        /// check off and everything is picked up.
        /// </summary>
        internal static ConfigEntry<float> CollectChestRange;
        /// <summary>
        /// Rain-time threshold. The description caps it at RepairBelow. With the defaults 0.9 and
        /// 0.6, a wall at 70 % is repaired in dry weather but left alone in rain.
        /// </summary>
        internal static ConfigEntry<float> RepairBelowWet;

        // Специальности: Tools (префаб/предмет лежанки → вид работы) + множители и шансы.
        internal static ConfigEntry<string> Tools;
        /// <summary>
        /// Decides whether a specialist's kind of work is reserved for specialists or shared with
        /// ordinary workers.
        /// </summary>
        internal static ConfigEntry<bool> Exclusive;
        /// <summary>
        /// Per-gather chance of one extra product. The default 0.25 averages one extra item every
        /// four gathers.
        /// </summary>
        internal static ConfigEntry<float> FarmerBonusChance;
        internal static ConfigEntry<float> FarmerTripMultiplier;
        internal static ConfigEntry<float> CookBonusChance;
        internal static ConfigEntry<float> MasterReachMultiplier;
        internal static ConfigEntry<float> MasterTripMultiplier;
        internal static ConfigEntry<bool> MasterUnderAttackFirst;
        /// <summary>
        /// Applied on top of HealthMultiplier, not instead of it.
        /// </summary>
        internal static ConfigEntry<float> GuardHealthMultiplier;
        internal static ConfigEntry<float> GuardDamageMultiplier;
        internal static ConfigEntry<float> GuardPatrolMultiplier;
        /// <summary>
        /// Kept bound so older config files still find the key. Both its description and Lines
        /// state that it has no effect.
        /// </summary>
        internal static ConfigEntry<int> CookKeep;
        internal static ConfigEntry<float> CookSeconds;
        internal static ConfigEntry<int> CookBatchesPerTrip;
        internal static ConfigEntry<bool> CookOrders;
        internal static ConfigEntry<bool> CookFromChests;
        /// <summary>
        /// Chain length from 1 to 5. For example, 3 covers flour → dough → bread, while 1 cooks
        /// only the final step from stored ingredients.
        /// </summary>
        internal static ConfigEntry<int> CookChainDepth;
        internal static ConfigEntry<float> CookChestReach;
        internal static ConfigEntry<bool> Herd;
        /// <summary>
        /// Per-species limit. Young animals count toward it; named animals and saddled animals do
        /// not.
        /// </summary>
        internal static ConfigEntry<int> HerdMax;
        /// <summary>
        /// Animals culled per trip. At 0 the herdsman never culls. For example, with 13 adults and
        /// a HerdMax of 10 the surplus is 3, which the default 3 clears in a single trip.
        /// </summary>
        internal static ConfigEntry<int> HerdCullsPerTrip;
        /// <summary>
        /// Adult floor that overrides HerdMax. For example, 2 hens and 10 chicks make 12, above a
        /// HerdMax of 10, but with the default of 2 no hen is culled.
        /// </summary>
        internal static ConfigEntry<int> HerdKeepAdults;

        /// <summary>
        /// Wraps the description text and an optional range into a ConfigDescription whose tag is a
        /// ConfigurationManagerAttributes with IsAdminOnly set. Every entry in this class is built
        /// here, so they all share that flag. A null range means no clamping, which is what text,
        /// bool and most unbounded entries get, including Sap, which passes null explicitly.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds every Resident entry, then hands off to BindSpecialties. Each c.Bind returns an
        /// entry holding the value already in the file when the key exists, and uses the default
        /// only when the key is missing. So a changed default here does not rewrite existing files,
        /// which is why some descriptions note that a stored value stays as it was. Values read
        /// from the file are clamped to any range given.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Off by default, so a fresh install creates no residents until an admin enables it.
            Enabled = c.Bind("Resident", "Enabled", false, Admin(
                "Жители базы: лежанка отступника в меню молота, сервер создаёт жителя у каждой принятой " +
                "лежанки, житель подкладывает топливо в огни своего оберега. false — лежанки нет в меню, " +
                "новых жителей нет, живущие только бродят; поставленные лежанки остаются сундуками. " +
                "Префаб лежанки регистрируется всегда — иначе игра удалила бы поставленные."));
            // The default recipe applies when the key is missing. Per its description, malformed
            // pairs are skipped with a warning, at most four items are used, and an empty result
            // falls back to this default.
            Recipe = c.Bind("Resident", "Recipe",
                "ElralixClanToken:5,FineWood:10,LeatherScraps:10,LinenThread:5", Admin(
                "Рецепт лежанки (у верстака): Предмет:количество через запятую, до 4 предметов. " +
                "Неверная запись пропускается с предупреждением; пустой итог — рецепт по умолчанию. " +
                "Баланс: жетоны клана тратятся здесь (сток жетонов)."));
            // Range 0..30. A stored 40 is read back as 30, and 0 leaves no allowance for any bed
            // per player.
            MaxPerPlayer = c.Bind("Resident", "MaxPerPlayer", 6, Admin(
                "Лежанок у одного игрока (по создателю постройки). Сверх лимита клиент не даёт поставить; " +
                "если всё же поставлена — сервер не создаёт для неё жителя. " +
                "До 0.14.0 — 2 (по умолчанию; записанное в cfg значение не меняется само).",
                new AcceptableValueRange<int>(0, 30)));
            // Range 1..10, so a ward always admits at least one bed. A stored 0 is clamped up to
            // 1.
            MaxPerWard = c.Bind("Resident", "MaxPerWard", 3, Admin(
                "Лежанок в одном обереге (считаются все лежанки внутри любого оберега, накрывающего место). " +
                "Сверх — клиент не даёт поставить; если всё же поставлена — сервер не создаёт для неё жителя " +
                "(пока в обереге не освободится место). " +
                "Жители одного оберега делят его работу общей очередью: каждый берёт верхнее не занятое " +
                "другим дело, большие дела (грядка, починка, станции) делятся на части. " +
                "Принятые раньше лежанки не отзываются. До 0.14.0 — 1.",
                new AcceptableValueRange<int>(1, 10)));
            // Range 0..720 hours, an upper bound of 30 days of real time. 0 is allowed by the
            // range.
            RespawnHours = c.Bind("Resident", "RespawnHours", 6f, Admin(
                "Через сколько часов реального времени погибший житель возвращается на лежанку.",
                new AcceptableValueRange<float>(0f, 720f)));
            // Tier is clamped to 1..8, matching the tiers described for renegades. A stored 9
            // becomes 8.
            Tier = c.Bind("Resident", "Tier", 4, Admin(
                "Тир облика, снаряжения и здоровья жителя (1–8, как у отступников). Действует на создаваемых.",
                new AcceptableValueRange<int>(1, 8)));
            // Range 1..30 m. Both this and WorkRadius are measured from the bed, not from the
            // resident.
            WanderRadius = c.Bind("Resident", "WanderRadius", 6f, Admin(
                "Метров от лежанки, в которых житель бродит без дела.", new AcceptableValueRange<float>(1f, 30f)));
            // Range 2..150 m. The description adds that a target must also lie inside a ward
            // admitting the bed's creator, and a single ward reaches 32 m, so radii above that
            // only help across several wards.
            WorkRadius = c.Bind("Resident", "WorkRadius", 90f, Admin(
                "Метров от лежанки, в которых житель работает: огонь, урожай, ульи, сокосборники, ферментёры, " +
                "станции готовки (цель ещё должна быть внутри оберега, разрешающего создателю лежанки; " +
                "радиус одного оберега — 32 м).",
                new AcceptableValueRange<float>(2f, 150f)));
            // Range 2..600 s. A very low value means more frequent searches on the owning client.
            WorkCheckSeconds = c.Bind("Resident", "WorkCheckSeconds", 10f, Admin(
                "Раз в сколько секунд житель без дела ищет огонь, который пора подкормить.",
                new AcceptableValueRange<float>(2f, 600f)));
            // The lower bound of 0.05 keeps a fire from reaching empty before refuelling. At 1,
            // any fire below full is topped up.
            RefuelBelow = c.Bind("Resident", "RefuelBelow", 0.5f, Admin(
                "Доля от максимума топлива огня, ниже которой житель подкладывает (до полного).",
                new AcceptableValueRange<float>(0.05f, 1f)));
            // Range 1..100 fuel units per trip.
            CarryMax = c.Bind("Resident", "CarryMax", 10, Admin(
                "Сколько топлива житель берёт из лежанки за один поход.", new AcceptableValueRange<int>(1, 100)));
            // Default greetings joined by |. Each one uses the {name} token.
            Greetings = c.Bind("Resident", "Greetings", "Здравствуй, {name}! Огонь не дам погасить.|С возвращением, " +
                "{name}.|А, {name}! Дрова в лежанке — остальное моя забота.", Admin(
                "Приветствия создателю лежанки при подходе, через |. {name} — имя игрока."));
            // Default idle remarks joined by |. None of them uses a name token.
            Chatter = c.Bind("Resident", "Chatter", "Тихо сегодня.|Огонь — первое дело в доме.|Дров бы побольше " +
                "припасти.|Хорошо тут, не то что в лагере.|Сплю я чутко, не беспокойся.", Admin(
                "Редкие реплики, когда рядом есть игрок, через |."));
            // Diagnostic output stays off unless set, so the owning client's log carries no
            // decision traces by default.
            Debug = c.Bind("Resident", "Debug", false, Admin(
                "Диагностика жителя: в журнал клиента-владельца пишутся причины решений " +
                "(поиск огня, шаги, захват сундука). Только для отладки; строки начинаются с " +
                "«Отступники: житель [диаг]»."));
            // Wild plants are excluded by its description, and fire duty comes before harvesting
            // in the order of jobs.
            Harvest = c.Bind("Resident", "Harvest", true, Admin(
                "Собирать спелые посадки игрока в обереге и в WorkRadius от лежанки: выросшие из ростков " +
                "культиватора на вспаханной земле (морковь, репа, лук, ячмень, лён, семенные растения…) и " +
                "посаженные культиватором кусты с создателем (PlantEverything). Дикие растения не трогаются. " +
                "Урожай падает на землю, как у игрока; с 0.15.1 житель его подбирает и относит в лежанки " +
                "(CollectDrops). Без семян — собирает, но не пересаживает (HarvestNeedsSeeds). Огонь — раньше."));
            // The sprout's creator is set to the bed's creator. A place unfit for planting leaves
            // the plot harvested but not replanted.
            Replant = c.Bind("Resident", "Replant", true, Admin(
                "После сбора сажать на то же место тот же росток семенами из лежанки (ресурс рецепта ростка: " +
                "CarrotSeeds, TurnipSeeds, OnionSeeds, Barley, Flax…). Место не годится (не вспахано, чужой " +
                "биом, тесно, крыша) — только сбор. Нет семян — см. HarvestNeedsSeeds (по умолчанию сбор " +
                "без пересадки). Создатель ростка — создатель лежанки."));
            Bees = c.Bind("Resident", "Bees", true, Admin(
                "Собирать мёд из ульев в обереге и в WorkRadius (мёд падает на землю у улья; с 0.15.1 " +
                "житель его подбирает — CollectDrops)."));
            // Passes null explicitly for the range, which behaves exactly like omitting it.
            Sap = c.Bind("Resident", "Sap", true, Admin(
                "Собирать сок из сокосборников в обереге и в WorkRadius (сок падает на землю; с 0.15.1 " +
                "житель его подбирает — CollectDrops).", null));
            // Range 1..500. Seeds for every plot in the trip are taken from the bed in one visit,
            // up to whatever amount is there.
            HarvestPerTrip = c.Bind("Resident", "HarvestPerTrip", 100, Admin(
                "Растений одной культуры за один выход: семена на все их посадки житель берёт из лежанки " +
                "сразу, одним заходом (сколько есть). До 0.12.1 — 10.", new AcceptableValueRange<int>(1, 500)));
            // Per its description, the timings are 2.5 s standing still to count as stuck, at most
            // one jump a second, 4 s without progress to end the trip, and 3 s of direct progress
            // before returning to normal pathing.
            Jump = c.Bind("Resident", "Jump", true, Admin(
                "Застряв по пути к делу (пути нет — например, грядка целиком за забором — или житель 2,5 с " +
                "стоит на месте; до 0.15.0 — 1 с), житель идёт напрямую и перепрыгивает низкие препятствия " +
                "(забор до пояса; выше головы — нет), не чаще раза в секунду; 4 с без продвижения — поход " +
                "кончается (до 0.14.2 — стоял до конца похода). Продвинувшись напрямую 3 с (или после " +
                "прыжка), снова идёт путём игры. Если прямо впереди стоит игрок или другой персонаж, " +
                "житель ждёт, а не сворачивает напрямую. Без дела бродит как раньше."));
            // Per its description, a single door is touched at most once every 3 s, so the
            // resident does not fight an auto-closer.
            Doors = c.Bind("Resident", "Doors", true, Admin(
                "Застряв по пути к делу, житель открывает закрытую дверь впереди (внутри оберега, пускающего " +
                "создателя лежанки, без ключа) и закрывает её за собой, пройдя ~2 м, если она ещё открыта. " +
                "Одну дверь не трогает чаще раза в 3 с (не спорит с автозакрытием дверей ServersideQoL)."));
            // Range 0.5..10 m. A missing floor or water ahead ends the trip at once, and the next
            // attempt waits WorkCheckSeconds.
            MaxDrop = c.Bind("Resident", "MaxDrop", 2.5f, Admin(
                "Идя к делу напрямую (см. Jump), житель перед каждым шагом и перед прыжком (за препятствием) " +
                "прощупывает пол впереди: нет опоры в пределах MaxDrop метров ниже ступней или там вода — " +
                "туда не идёт и не прыгает, поход кончается сразу (несёт что-то — относит к лежанке), " +
                "следующий — через WorkCheckSeconds. Стену выше головы он тоже бросает через 1,5 с, а не " +
                "стоит в неё до конца похода. То же ограничение у переката лучника. На баланс не влияет.", new AcceptableValueRange<float>(0.5f, 10f)));
            // Range 0..120 s, where 0 disables rescue from water. Nothing happens if the bed is
            // not loaded.
            RescueSeconds = c.Bind("Resident", "RescueSeconds", 8f, Admin(
                "Житель, пробывший в воде столько секунд подряд, переносится к своей лежанке (на свободное " +
                "место рядом, иначе на неё), задача сбрасывается, несомое он относит в лежанку. Строка в журнале " +
                "клиента-владельца. Лежанка не загружена — не переносится. 0 — выключено (выбраться из воды " +
                "под высокой базой житель обычно не может). На баланс не влияет.", new AcceptableValueRange<float>(0f, 120f)));
            // Only fermenters under a roof are refilled, using the game's own roof and 70 %
            // shelter test, and the first ingredient the fermenter accepts is used.
            Brew = c.Bind("Resident", "Brew", true, Admin(
                "Ферментёры в обереге и в WorkRadius: готовые житель разливает (напитки падают на землю у " +
                "ферментёра; с 0.15.1 он их подбирает — CollectDrops), пустые под крышей (как проверяет игра: " +
                "крыша и укрытие от 70 %) заправляет заготовкой из лежанки — первой, которую ферментёр принимает. " +
                "Ферментёр без крыши не трогается."));
            // Stations are loaded only over a lit fire or a fuelled oven. Per its description,
            // stations that record a crafter are left alone.
            Cook = c.Bind("Resident", "Cook", true, Admin(
                "Станции готовки (вертел, железная жаровня, печь…) в обереге и в WorkRadius: житель кладёт в " +
                "свободные места сырьё из лежанки, которое станция принимает, — только если под станцией горит " +
                "огонь (или в печи есть топливо; дрова в печь он подкладывает из лежанки, как в огонь), " +
                "снимает готовое раньше, чем подгорит, и подгоревшее. Готовое падает на землю у станции (с 0.15.1 " +
                "житель его подбирает — CollectDrops). Пока что-то готовится, житель стоит у станций, урожай " +
                "и ферментёры ждут. Станции, записывающие мастера (литейная Глубокого Севера), не трогаются."));
            // Range 0.5..30 s. The burn timings quoted in the description, 25 s on a spit and 50 s
            // in an oven, are the margins this poll has to stay under.
            CookWatchSeconds = c.Bind("Resident", "CookWatchSeconds", 2f, Admin(
                "Раз в сколько секунд житель проверяет станции, пока на них что-то готовится (вместо " +
                "WorkCheckSeconds). Мясо на вертеле подгорает через 25 с после готовности, в печи — через 50 с.",
                new AcceptableValueRange<float>(0.5f, 30f)));
            // Weapons are stowed after 4 s without alarm and drawn again on a check running four
            // times a second.
            SheatheWeapons = c.Bind("Resident", "SheatheWeapons", true, Admin(
                "Убирать оружие и щит жителя за спину, когда он 4 с не встревожен (нет цели, не атакует). " +
                "При тревоге или появлении цели житель достаёт их (проверка 4 раза в секунду; ИИ берёт " +
                "оружие из инвентаря и сам). На силу жителя в бою не влияет: в первую секунду боя он может " +
                "ударить без оружия. false — оружие всегда в руках, как раньше."));
            // The default is the Scythe prefab. A missing prefab, or one not held in the right
            // hand, produces a single warning and falls back to bare hands.
            HarvestTool = c.Bind("Resident", "HarvestTool", "Scythe", Admin(
                "Префаб инструмента, который житель берёт в руки в походе за урожаем (оружие при этом за спиной) " +
                "и которым взмахивает у каждой посадки; при тревоге инструмент убирается. Только вид: " +
                "сбор тот же, что руками, инструмент не попадает в инвентарь, не выпадает и не изнашивается. " +
                "Пусто — руками; нет такого предмета (или он не для правой руки) — предупреждение в журнал " +
                "один раз и руками."));
            // Repair is free and needs no workbench. Per its description, a building with an enemy
            // within 10 m is skipped, and repair ranks after harvest, stations, fermenters and
            // hives.
            Repair = c.Bind("Resident", "Repair", true, Admin(
                "Чинить повреждённые постройки в обереге и в WorkRadius: житель подходит, взмахивает молотом " +
                "(RepairTool) и восстанавливает постройку полностью, как молот игрока. Бесплатно (ремонт молотом " +
                "в игре бесплатен), верстак рядом не нужен. Постройку, рядом с которой (10 м) враг, не чинит — " +
                "сперва охрана. Корабли не чинит. Порядок: после урожая, станций, ферментёров и ульев."));
            // Range 0.1..1, where 1 means any damage at all triggers repair.
            RepairBelow = c.Bind("Resident", "RepairBelow", 0.9f, Admin(
                "Доля от максимума прочности, ниже которой житель чинит постройку (царапины выше — нет). " +
                "1 — любое повреждение. В дождь — RepairBelowWet (с 0.15.1).", new AcceptableValueRange<float>(0.1f, 1f)));
            // Range 1..200 buildings per trip, taken nearest first. A building not reached within
            // 4 s, or not arrived at within 20 s, is skipped for 10 minutes.
            RepairPerTrip = c.Bind("Resident", "RepairPerTrip", 20, Admin(
                "Построек за один выход на починку (от ближайшей к ближайшей оставшейся). " +
                "Постройку, до которой житель не может подойти ближе 4 с (или не дошёл за 20 с), он пропускает на 10 минут.",
                new AcceptableValueRange<int>(1, 200)));
            // Range 1..60 m, measured to the closest point of the building's bounds. Beyond 4 m,
            // the resident repairs from where it stands only with a clear line of sight.
            RepairReach = c.Bind("Resident", "RepairReach", 30f, Admin(
                "Метров от жителя до постройки (до ближайшей точки её границ), с которых он чинит её, не " +
                "подходя ближе. Дальше 4 м — только если видит её (луч от глаз до постройки не упирается в " +
                "другую постройку или землю; с 0.15.1), иначе подходит; не подойти за 4 с — пропуск на 10 мин. " +
                "Дальние постройки (в WorkRadius) он сперва подходит. До 0.13.1 — 2,5 м по горизонтали и " +
                "4,5 м вверх.", new AcceptableValueRange<float>(1f, 60f)));
            // The default is the Hammer prefab. An empty string leaves the hand empty, and the
            // tool is only for show.
            RepairTool = c.Bind("Resident", "RepairTool", "Hammer", Admin(
                "Префаб инструмента, который житель берёт в руки в походе на починку (оружие при этом за " +
                "спиной) и которым взмахивает у каждой постройки. Только вид, как HarvestTool: не попадает " +
                "в инвентарь, не выпадает, не изнашивается. Пусто — без инструмента в руке."));
            // The scan runs once a second. A target the resident cannot approach for 20 s is
            // dropped and not called again for a minute.
            Guard = c.Bind("Resident", "Guard", true, Admin(
                "Охрана: раз в секунду житель ищет врагов в WorkRadius от лежанки, которые бьют постройку " +
                "оберега, нападают на игрока или питомца в обереге или стоят в обереге ближе GuardRange к " +
                "нему, — и идёт драться с ближайшим. На время вызова поводок — до края оберегов плюс " +
                "GuardLeashBeyondWard (не 25 м от лежанки); цель вне WorkRadius или дальше GuardLeashBeyondWard " +
                "за оберегом бросается (до 0.15.0 — вся область работы); цель, к которой он 20 с не может " +
                "подойти (летает, плавает), бросается и минуту не зовёт. Не прерывает подкладку огня и снятие " +
                "готового. false — дерётся только с теми, кого видит сам, в 25 м от лежанки, как раньше."));
            // Range 5..100 m. It applies only to enemies standing inside the ward that have not
            // attacked.
            GuardRange = c.Bind("Resident", "GuardRange", 30f, Admin(
                "Метров от жителя, в которых враг внутри оберега зовёт его без удара по постройке или игроку.",
                new AcceptableValueRange<float>(5f, 100f)));
            // Patrol points lie on building floors within two storeys, 8 m, of the bed. Ground
            // points are used only when the bed sits no more than 3 m above the terrain.
            Patrol = c.Bind("Resident", "Patrol", true, Admin(
                "Без дел житель не бродит у лежанки, а обходит оберег(и), пускающие создателя лежанки, в " +
                "WorkRadius: идёт к случайной точке с проходимым путём и бродит там (WanderRadius) до следующей. " +
                "Днём и ночью. С 0.15.0 точки — на полах построек в пределах двух этажей (8 м) от лежанки, " +
                "по этажам, куда есть путь; на землю — только если лежанка стоит на земле (не выше 3 м над " +
                "рельефом). false — бродит у лежанки, как раньше."));
            // Range 10..600 s between patrol points.
            PatrolSeconds = c.Bind("Resident", "PatrolSeconds", 40f, Admin(
                "Раз в сколько секунд житель на обходе идёт к новой точке.", new AcceptableValueRange<float>(10f, 600f)));
            // Uses AcceptableValueList, whose check is an exact, case-sensitive string match. A
            // stored value not in ResidentRole.Allowed, for example a different capitalisation, is
            // replaced by the first element of that list. A live resident whose role differs is
            // recreated by the server.
            Role = c.Bind("Resident", "Role", "Archer", Admin(
                "Роль жителя: Archer — лучник (ИИ-лук своего тира без стрел, держит дистанцию, бьёт на " +
                "ArcherRange из [Roles]), None — без роли (оружие и щит тира), Shield — щитоносец, " +
                "Berserk — берсерк. Маг недоступен. Живущий житель другой роли пересоздаётся сервером на " +
                "месте с тем же обликом, именем и ношей, с полным здоровьем. До 0.13.0 — None.",
                new AcceptableValueList<string>(ResidentRole.Allowed)));
            // Range 1..20, applied at creation. Worked example from the description: 360 × 4 =
            // 1440.
            HealthMultiplier = c.Bind("Resident", "HealthMultiplier", 4f, Admin(
                "Множитель здоровья жителя к здоровью отступника его тира и роли (вместе со Stats.HealthMultiplier). " +
                "Записывается в ZDO при создании жителя; изменение доходит до живущих при следующей " +
                "загрузке жителя с полным здоровьем у владельца (как у прочих отступников). Лучник тира 4 " +
                "при Stats.HealthMultiplier 1: 360 → 1440. До 0.14.0 — 1.",
                new AcceptableValueRange<float>(1f, 20f)));
            // Applies only to archers holding a bow. The roll covers about 4.5 m, and the resident
            // fires at its target immediately afterwards.
            Dodge = c.Bind("Resident", "Dodge", true, Admin(
                "Житель-лучник с луком в руках, к которому враг подошёл ближе DodgeRange, делает перекат " +
                "(анимация переката игрока, ~4,5 м, на время переката уклоняемые удары не попадают) от врага — " +
                "назад, если нельзя — наискось или вбок (не в стену, не в воду, не с обрыва), и сразу стреляет в " +
                "цель. Некуда — без переката. Не с инструментом в руках (сперва тревога убирает его и достаёт лук)."));
            // Range 1..60 s between rolls.
            DodgeCooldown = c.Bind("Resident", "DodgeCooldown", 6f, Admin(
                "Секунд между перекатами жителя.", new AcceptableValueRange<float>(1f, 60f)));
            // Range 1..10 m to the enemy before an archer rolls away.
            DodgeRange = c.Bind("Resident", "DodgeRange", 3f, Admin(
                "Метров от жителя до врага, с которых житель-лучник делает перекат.", new AcceptableValueRange<float>(1f, 10f)));
            // Range 0..120 minutes. The memory lives on the owning client and is cleared when
            // ownership changes or after a teleport home.
            UnreachableMinutes = c.Bind("Resident", "UnreachableMinutes", 10f, Admin(
                "Цель (огонь, станция, ферментёр, улей, клетка грядки), до которой поход не удался (за 45 с не " +
                "дошёл, напрямую не пройти — стена, обрыв, вода, — нет пути на её этаж или житель попал в " +
                "воду по пути к ней), житель пропускает столько минут " +
                "и берётся за следующее дело по порядку. Память у клиента-владельца жителя, при смене " +
                "владельца и после переноса к лежанке сбрасывается. 0 — без памяти (как до 0.15.0: та же " +
                "цель каждую проверку). Починка помнит недостижимые постройки сама (10 мин). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 120f)));
            // Selects the game's path agent type that avoids water. The setting reaches only
            // residents loaded after the change.
            AvoidWater = c.Bind("Resident", "AvoidWater", true, Admin(
                "Путь жителя строится в обход воды (тип агента пути игры HumanoidAvoidWater, как у суртлингов): " +
                "к делу и в бою житель не идёт вплавь, в том числе по мелководью у берега. false — путь может " +
                "идти через воду, как до 0.15.0. Действует на жителей, загруженных после изменения. " +
                "На баланс не влияет."));
            // Range 0..20 attempts. The below-the-bed test is MaxDrop + 0.5 m; for example, with
            // the default 2.5 m, a resident more than 3 m below its bed with no path there counts
            // as a failure. The check runs every 15 s.
            RescueHomeFails = c.Bind("Resident", "RescueHomeFails", 3, Admin(
                "Житель, который столько раз подряд не смог дойти до лежанки (поход к ней не удался, или без " +
                "дел он ниже лежанки больше чем на MaxDrop + 0,5 м и пути к ней нет — проверка раз в 15 с), " +
                "переносится к лежанке, как из воды (строка в журнале клиента-владельца). Не во время боя. " +
                "Тем же поиском места новый житель при первом владении переставляется к лежанке, если появился " +
                "в стене, над пустотой или упал. 0 — выключено (место появления проверяется всё равно). " +
                "На баланс не влияет.", new AcceptableValueRange<int>(0, 20)));
            // False by default, so passive and wild tameable animals are not enemies until they
            // attack. Animals being tamed are never enemies under either setting.
            GuardAnimals = c.Bind("Resident", "GuardAnimals", false, Admin(
                "false — житель (и охрана, и его собственный ИИ) не считает врагом мирных животных (фракция " +
                "AnimalsVeg: олени, зайцы) и диких приручаемых (кабаны, волки, локсы, асксвины), пока они ни " +
                "на кого не нападают; животных, которых приручают (кормлены или приручение начато), — никогда, " +
                "в том числе в загоне. Такие животные в ответ тоже не трогают жителей. Удар по постройке зовёт " +
                "охрану только при атакующем персонаже (износ от дождя — нет). true — дикие и мирные " +
                "животные — враги, как до 0.15.0 (приручаемых — всё равно нет). Баланс: жители не помогают " +
                "охотиться и не защищают от зверя, который ещё не напал."));
            // Range 0..60 m. The resulting leash is clamped to at least 25 m and at most
            // WorkRadius, which is 90 m by default.
            GuardLeashBeyondWard = c.Bind("Resident", "GuardLeashBeyondWard", 10f, Admin(
                "Метров за краем ближайшего оберега (пускающего создателя лежанки), дальше которых охрана не " +
                "зовёт к врагу и бросает цель; поводок ИИ на время вызова — до дальнего края оберегов плюс это " +
                "(не меньше 25 м, не больше WorkRadius). До 0.15.0 поводок был вся область работы (WorkRadius, " +
                "90 м). Баланс: база защищается чуть слабее снаружи, житель не уходит в лес и к воде.",
                new AcceptableValueRange<float>(0f, 60f)));
            // Status codes are written only when they change, at most once every 2 s.
            Status = c.Bind("Resident", "Status", true, Admin(
                "Под прицелом на жителе, кроме имени, видно, чем он занят и почему не работает: " +
                "«таскает дрова к очагу», «нет дров в лежанке», «не может дойти — пропускает (10 мин)», " +
                "«на обходе», «охраняет», «отдыхает»… Клиент-владелец жителя пишет короткий код в ZDO жителя " +
                "только при смене и не чаще раза в 2 с; видят все игроки. false — не пишется и не показывается. " +
                "На баланс не влияет."));
            // Range 0..240 minutes between repeats of the same remark. 0 disables these remarks.
            RemarkMinutes = c.Bind("Resident", "RemarkMinutes", 10f, Admin(
                "Реплики жителя по обстановке, когда рядом (15 м) игрок: «Дрова кончились — положи в лежанку», " +
                "«Семян нет — собираю без пересадки», «Лежанка полна — сложил у неё на землю». Одну и ту же " +
                "житель повторяет не чаще раза в столько минут. 0 — без таких реплик. " +
                "На баланс не влияет.", new AcceptableValueRange<float>(0f, 240f)));
            // Range 0..600 s of shared silence for the ward after any resident speaks. 0 removes
            // the shared silence.
            WardTalkSeconds = c.Bind("Resident", "WardTalkSeconds", 60f, Admin(
                "Жители одного оберега говорят по очереди: после реплики (приветствие, болтовня, реплика " +
                "по обстановке) одного из них остальные молчат столько секунд; приветствие создателю звучит " +
                "от одного жителя, а не от каждого. До 0.15.0 каждый говорил сам по себе. " +
                "0 — без общего молчания.", new AcceptableValueRange<float>(0f, 600f)));
            // Range 0..60 s. While cooking is in progress the cache can last up to 30 s. Target
            // state such as fuel, slots and health is reread on every plan regardless of the
            // cache.
            ScanCacheSeconds = c.Bind("Resident", "ScanCacheSeconds", 10f, Admin(
                "Нагрузка на клиента-владельца жителей: список построек (огни, станции, ферментёры, ульи, " +
                "постройки для починки) и посадок вокруг лежанки собирается один раз и столько секунд служит " +
                "всем жителям этого клиента, чьи лежанки рядом (в 32 м); пока на станциях что-то готовится — " +
                "до 30 с. Состояние целей (топливо, слоты, прочность) читается каждый план заново; новая " +
                "постройка замечается не позже чем через столько секунд. Посадки ищутся по списку объектов " +
                "урожая, а не физикой. 0 — каждый план собирает список сам (как до 0.15.0). При Debug = true " +
                "в журнал раз в 60 планов пишется время плана (среднее и максимум). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 60f)));
            // The resident takes from its own bed first, then from the nearest bed that has the
            // item. It stores into its own bed, then the nearest bed with room, and uses the
            // ground only when every bed is full.
            SharedStock = c.Bind("Resident", "SharedStock", true, Admin(
                "Общий запас лежанок оберега: житель считает дрова, топливо, семена и заготовки для станций и " +
                "ферментёров во всех лежанках отступника, стоящих в одном обереге с его лежанкой (в любом " +
                "обереге, который накрывает его лежанку и пускает её создателя; кто поставил другие лежанки — " +
                "неважно). Берёт сперва из своей лежанки, потом из ближайшей, где нужное есть; кладёт ношу в " +
                "свою, не влезло — в ближайшую, где есть место; на землю — только когда места нет ни в одной. " +
                "Открытый игроком сундук лежанки пропускается. Сундуки остаются отдельными. false — каждый житель " +
                "видит только свою лежанку (как до 0.15.0). Баланс: запас базы не дробится по жителям, игроку " +
                "достаточно наполнить одну лежанку; жители чуть больше ходят между лежанками."));
            // False by default: the resident always harvests and replants only as many plots as
            // there are seeds, nearest first. Set to true, it harvests a replantable crop only up
            // to the number it can replant.
            HarvestNeedsSeeds = c.Bind("Resident", "HarvestNeedsSeeds", false, Admin(
                "false (по умолчанию с 0.17.2) — житель собирает урожай всегда; пересаживает столько посадок, " +
                "на сколько есть семян в лежанках оберега (и в руках), ближайшие первыми; без семян грядка " +
                "остаётся пустой. Собранное (в том числе семена с поля) он подбирает в лежанки, и оно идёт " +
                "на следующие пересадки. true — как в 0.15.1–0.17.1: культуру, которую житель пересаживает " +
                "(Replant = true и у неё есть росток с семенем: морковь, репа, лук, ячмень, лён…), он " +
                "собирает, только если есть семена на пересадку: хватает на часть — столько ближайших, сколько " +
                "пересадит; нет совсем — грядку не трогает (в подсказке «ждёт семян — грядку не трогает»). " +
                "Ягоды, кусты и прочее без пересадки — всегда собираются. " +
                "Баланс: при false урожай не ждёт игрока, но без семян поле пустеет; при true поле сохраняется, " +
                "а урожай ждёт семян."));
            // Only items that appeared within 3.5 m of the work spot after the resident acted are
            // picked up. Items with quality, a crafter or custom data are left on the ground.
            CollectDrops = c.Bind("Resident", "CollectDrops", true, Admin(
                "Житель подбирает с земли то, что упало от его работы (урожай и семена с грядки, мёд, сок, " +
                "напитки ферментёра, готовое со станций), — только предметы, появившиеся после его действия " +
                "в 3,5 м от места работы, — и относит в лежанки оберега (своя, потом ближайшая с местом); " +
                "семена из урожая идут на пересадку. Подбирает, только когда в лежанках есть место; места " +
                "нет — оставляет на земле (подсказка «лежанки полны — собранное осталось на земле»). Предметы " +
                "с качеством, мастером или особыми данными не трогает. Чужие вещи на земле не трогает. " +
                "false — всё падает на землю, как до 0.15.1. Баланс: урожай и готовка сами доходят до лежанок; " +
                "игроку остаётся забрать из лежанки."));
            // Range 0..200 m. The default 64 matches the auto-pickup radius quoted in the
            // description, so the resident and the server do not both pull the same item.
            CollectChestRange = c.Bind("Resident", "CollectChestRange", 64f, Admin(
                "Не подбирать предмет, если в стольких метрах от него стоит загруженный сундук-постройка " +
                "(не лежанка), где такой предмет уже лежит: его забирает автосбор ServersideQoL " +
                "(AutoStore AutoPickup, на боевом радиус 64 м) — так житель и сервер не тянут один предмет " +
                "одновременно (без запроса владения у сервера это грозит дублированием). 0 — подбирать всё " +
                "(если на сервере нет AutoStore или его AutoPickup выключен). На баланс не влияет.",
                new AcceptableValueRange<float>(0f, 200f)));
            // Range 0.1..1. Per the description, rain wears an unroofed building by 5 health a
            // minute down to 50 %, so the default 0.6 lets rain-worn pieces sit near 60 %.
            RepairBelowWet = c.Bind("Resident", "RepairBelowWet", 0.6f, Admin(
                "Во время дождя (у клиента-владельца жителя мокро, как игра решает износ без крыши) житель " +
                "чинит только постройки ниже этой доли прочности (не выше RepairBelow); вне дождя — RepairBelow. " +
                "Дождь изнашивает постройки без крыши на 5 прочности раз в минуту до 50 %, и при 0,9 жители " +
                "всю непогоду стучали по заборам и стенам. Баланс: износ от дождя у базы с жителем снова " +
                "ощутим — постройки под дождём стоят до 60 % (до 0.15.1 житель держал их выше 90 %).",
                new AcceptableValueRange<float>(0.1f, 1f)));

            // Specialty entries live in their own section. This call is the only place they are
            // bound, so it has to stay inside Bind.
            BindSpecialties(c);
        }

        /// <summary>
        /// Binds the Specialties section. Several of these entries are multipliers applied to
        /// Resident entries, such as HarvestPerTrip, RepairReach, RepairPerTrip, PatrolSeconds and
        /// HealthMultiplier, so both sections must be bound before any plan reads them.
        /// </summary>
        private static void BindSpecialties(ConfigFile c)
        {
            // The first bed slot whose item matches an entry decides the specialty, in slot order,
            // so the order of the list itself does not matter. An @ prefix matches an item type
            // instead of a prefab. By default all four tankard prefabs map to Cook.
            Tools = c.Bind("Specialties", "Tools",
                "Cultivator:Farmer,Hammer:Master,@Bow:Guard,KnifeButcher:Herdsman,Tankard:Cook," +
                "TankardAnniversary:Cook,TankardOdin:Cook,TankardDvergr:Cook", Admin(
                "Инструмент в своей лежанке → специальность жителя: Префаб:Специальность или " +
                "@ТипПредмета:Специальность через запятую. Первый (по порядку ячеек) предмет лежанки из списка " +
                "решает. Специальности: Farmer — земледелец (урожай, пересадка, ульи, сок), Master — мастер " +
                "(починка), Guard — страж (только огни, охрана и обход), Herdsman — скотник (стадо), " +
                "Cook — повар (станции готовки, ферментёры, котёл). Нет такого предмета — работник, как до 0.16.0. " +
                "Инструмент остаётся в лежанке: житель его не берёт и не тратит. Огни ведут все. Специальность " +
                "пересчитывается каждый план и видна под именем («Гудрун — земледелец»). Неверная запись пропускается с предупреждением."));
            // Cauldron and herd work belong only to the cook and the herdsman whatever this is set
            // to. The ward queue stops two residents from taking the same job.
            Exclusive = c.Bind("Specialties", "Exclusive", false, Admin(
                "true — работу вида, для которого в обереге есть специалист, берёт только он (урожай — " +
                "земледельцы, починку — мастера, станции и ферментёры — повара). false — специалист берёт " +
                "сперва свою работу, потом остальную, как работник; остальные жители тоже берут его работу. " +
                "Котёл и стадо — всегда только у повара и скотника. Очередь оберега не даёт двоим взять одно дело."));
            // Range 0..1. At the default 0.25, 100 gathers yield about 25 extra products.
            FarmerBonusChance = c.Bind("Specialties", "FarmerBonusChance", 0.25f, Admin(
                "Шанс земледельца получить +1 продукт с каждого сбора (растение, улей, сокосборник). Продукт " +
                "падает туда же, что и основной (подбирается при CollectDrops). Баланс: +25 % к урожаю в среднем.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Range 0.1..10. Values below 1 shrink a farmer's trip: 0.5 × 100 = 50.
            FarmerTripMultiplier = c.Bind("Specialties", "FarmerTripMultiplier", 2f, Admin(
                "Множитель [Resident] HarvestPerTrip у земледельца.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Range 0..1, rolled per fermenter barrel and per cauldron batch.
            CookBonusChance = c.Bind("Specialties", "CookBonusChance", 0.25f, Admin(
                "Шанс повара получить +1 напиток с бочки ферментёра и +1 порцию с замеса в котле.",
                new AcceptableValueRange<float>(0f, 1f)));
            // Range 0.1..5. For example, 1.5 × 30 m = 45 m of repair reach for a master.
            MasterReachMultiplier = c.Bind("Specialties", "MasterReachMultiplier", 1.5f, Admin(
                "Множитель [Resident] RepairReach у мастера.", new AcceptableValueRange<float>(0.1f, 5f)));
            // Range 0.1..10, giving 2 × 20 = 40 buildings per trip for a master with the defaults.
            MasterTripMultiplier = c.Bind("Specialties", "MasterTripMultiplier", 2f, Admin(
                "Множитель [Resident] RepairPerTrip у мастера.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Hits count only if they landed within the last 30 s and were seen by the client that
            // owns the resident.
            MasterUnderAttackFirst = c.Bind("Specialties", "MasterUnderAttackFirst", true, Admin(
                "Мастер сначала чинит постройки, по которым бил враг за последние 30 с (удары видны клиенту-владельцу жителя), потом остальные."));
            // Range 1..10, so a guard never gets less health than a worker. On a specialty change,
            // current health keeps the same fraction of the maximum.
            GuardHealthMultiplier = c.Bind("Specialties", "GuardHealthMultiplier", 1.5f, Admin(
                "Множитель здоровья стража поверх [Resident] HealthMultiplier. Пересчитывается при смене " +
                "специальности (текущее здоровье — в той же доле).", new AcceptableValueRange<float>(1f, 10f)));
            // Range 0.1..10. Values below 1 would weaken a guard's damage.
            GuardDamageMultiplier = c.Bind("Specialties", "GuardDamageMultiplier", 1.5f, Admin(
                "Множитель урона стража.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Range 0.1..5. Values below 1 shorten the patrol interval.
            GuardPatrolMultiplier = c.Bind("Specialties", "GuardPatrolMultiplier", 0.5f, Admin(
                "Множитель [Resident] PatrolSeconds у стража (меньше 1 — обход чаще).", new AcceptableValueRange<float>(0.1f, 5f)));
            // Range 1..500, although per its description the value has no effect; ordering is
            // driven by samples placed in the bed instead.
            CookKeep = c.Bind("Specialties", "CookKeep", 10, Admin(
                "Не действует с 0.17.0 (оставлен для старых файлов настроек): повар готовит по заказу образцом " +
                "в своей лежанке (CookOrders).", new AcceptableValueRange<int>(1, 500)));
            // Range 0.5..60 s per batch at a recipe station.
            CookSeconds = c.Bind("Specialties", "CookSeconds", 4f, Admin(
                "Секунд на один замес у станции-рецепта (котёл, разделочный стол, котёл для медовух) с анимацией работы.",
                new AcceptableValueRange<float>(0.5f, 60f)));
            // Range 1..50 batches, further limited by what the order needs and by the ingredients
            // on hand.
            CookBatchesPerTrip = c.Bind("Specialties", "CookBatchesPerTrip", 20, Admin(
                "Замесов за один подход к станции-рецепту (не больше, чем нужно заказу, и пока хватает " +
                "ингредиентов); готовое повар относит в свою лежанку.", new AcceptableValueRange<int>(1, 50)));
            // An order's quantity is the player's stack rounded up to full stacks; for example, 3
            // items of a food that stacks to 10 order 10. Surplus from a batch does not start a
            // new order.
            CookOrders = c.Bind("Specialties", "CookOrders", true, Admin(
                "Заказ образцом: готовый продукт (результат рецепта котла, разделочного стола, котла для " +
                "медовух, жарки, печи или ферментёра), положенный игроком в лежанку повара, — заказ; с 0.17.4 по " +
                "количеству: штуки игрока округляются вверх до полных стаков, повар доготавливает недостающее по " +
                "очереди ячеек цепочкой станций, излишек замеса новым заказом не становится " +
                "(готовое заказанное из других хранилищ не переносит, 0.17.1). Заказанное в его лежанке он не тратит. " +
                "Пиры и наживки не готовит. Повар тратит общий запас оберега. false — заказов нет (повар " +
                "только заправляет станции, как работник)."));
            // Withdrawals from chests are carried out by the chest's owner at the cook's request,
            // not taken directly by the cook.
            CookFromChests = c.Bind("Specialties", "CookFromChests", true, Admin(
                "Брать ингредиенты не только из лежанок, но и из сундуков оберега в WorkRadius (кроме " +
                "кораблей, телег, надгробий, чужих личных и открытых сундуков). Списывает владелец сундука " +
                "по запросу повара."));
            // Range 1..5 steps in a cooking chain.
            CookChainDepth = c.Bind("Specialties", "CookChainDepth", 3, Admin(
                "Глубина цепочки готовки: 1 — только последний шаг (ингредиенты из хранилищ), 3 — например " +
                "мука → тесто → хлеб.", new AcceptableValueRange<int>(1, 5)));
            // Range 1..60 m. The cook stops at this distance from a chest instead of walking all
            // the way to it.
            CookChestReach = c.Bind("Specialties", "CookChestReach", 20f, Admin(
                "С какого расстояния (м) повар берёт из сундука: подходит не вплотную, а на это расстояние, " +
                "чтобы не застревать.", new AcceptableValueRange<float>(1f, 60f)));
            // Culls only surplus adults and never touches named animals. Eggs are picked up only
            // once the hen count has reached HerdMax.
            Herd = c.Bind("Specialties", "Herd", true, Admin(
                "Скотник: прирученные животные в обереге и в WorkRadius. Вида больше HerdMax (детёныши в счёте, " +
                "именованные — нет) — забивает лишних взрослых ножом (добыча падает обычная и подбирается при " +
                "CollectDrops); подбирает с земли добычу видов стада, а яйца — только когда кур уже HerdMax или " +
                "больше. Именованных не трогает никогда. Кормит животных ServersideQoL, не скотник. " +
                "false — скотник не трогает стадо."));
            // Range 0..100. At 0, every adult above HerdKeepAdults is surplus.
            HerdMax = c.Bind("Specialties", "HerdMax", 10, Admin(
                "Животных одного вида, которых скотник оставляет (детёныши считаются, именованные и под седлом — " +
                "нет). Баланс: приплод сверх предела превращается в мясо и шкуры; предел защищает сервер от " +
                "бесконечного разведения.", new AcceptableValueRange<int>(0, 100)));
            // Range 0..20 animals per trip.
            HerdCullsPerTrip = c.Bind("Specialties", "HerdCullsPerTrip", 3, Admin(
                "Животных за один выход скотника на забой.", new AcceptableValueRange<int>(0, 20)));
            // Range 0..10. This floor wins over HerdMax whenever young animals push a species over
            // the limit.
            HerdKeepAdults = c.Bind("Specialties", "HerdKeepAdults", 2, Admin(
                "Взрослых животных одного вида, ниже которых скотник не забивает, даже если вида больше HerdMax " +
                "за счёт детёнышей (2 курицы и 10 цыплят — куриц не тронет). Баланс: стадо не остаётся без производителей.",
                new AcceptableValueRange<int>(0, 10)));
        }

        /// <summary>
        /// Formats a float with at most three decimals, no trailing zeros and a dot as the
        /// separator regardless of the current culture. For example, 6f gives "6", 0.5f gives
        /// "0.5", 0.05f gives "0.05" and 1.2345f gives "1.235". Without this, a culture that uses a
        /// comma would print 0,5 in the log.
        /// </summary>
        private static string V(float v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        // Строки для журнала клиента-владельца жителей: текущие значения.
        internal static IEnumerable<string> Lines()
        {
            // Lines is an iterator, so nothing is read until it is enumerated, and each value is
            // taken at that moment. Bind must already have run: otherwise the first MoveNext
            // throws NullReferenceException on Enabled.
            yield return $"Resident.Enabled = {Enabled.Value}";
            // The «» quotes make an empty or space-padded string visible; for example, an empty
            // recipe prints as «».
            yield return $"Resident.Recipe = «{Recipe.Value}»";
            // Both limits go on one line so the per-player and per-ward caps can be read side by
            // side.
            yield return $"Resident.MaxPerPlayer = {MaxPerPlayer.Value}, MaxPerWard = {MaxPerWard.Value}";
            // Floats in these lines go through V; bools print as True or False, and ints print
            // unformatted.
            yield return $"Resident.RespawnHours = {V(RespawnHours.Value)}";
            yield return $"Resident.Tier = {Tier.Value}";
            yield return $"Resident.WanderRadius = {V(WanderRadius.Value)}";
            yield return $"Resident.WorkRadius = {V(WorkRadius.Value)}";
            yield return $"Resident.WorkCheckSeconds = {V(WorkCheckSeconds.Value)}";
            yield return $"Resident.RefuelBelow = {V(RefuelBelow.Value)}";
            yield return $"Resident.CarryMax = {CarryMax.Value}";
            // The harvest toggles and the per-trip count share one line.
            yield return $"Resident.Harvest = {Harvest.Value}, Replant = {Replant.Value}, Bees = {Bees.Value}, " +
                         $"Sap = {Sap.Value}, HarvestPerTrip = {HarvestPerTrip.Value}";
            // The seed rule and drop collection are grouped with CollectChestRange, which gates
            // collection.
            yield return $"Resident.HarvestNeedsSeeds = {HarvestNeedsSeeds.Value}, CollectDrops = {CollectDrops.Value}, " +
                         $"CollectChestRange = {V(CollectChestRange.Value)}";
            // Movement settings are grouped together: jumping, doors, the drop limit and the water
            // rescue timer.
            yield return $"Resident.Jump = {Jump.Value}, Doors = {Doors.Value}, MaxDrop = {V(MaxDrop.Value)}, " +
                         $"RescueSeconds = {V(RescueSeconds.Value)}";
            // Settings for unreachable targets, water avoidance and rescue home are grouped
            // together.
            yield return $"Resident.UnreachableMinutes = {V(UnreachableMinutes.Value)}, AvoidWater = {AvoidWater.Value}, " +
                         $"RescueHomeFails = {RescueHomeFails.Value}";
            yield return $"Resident.Brew = {Brew.Value}, Cook = {Cook.Value}, CookWatchSeconds = {V(CookWatchSeconds.Value)}";
            // The tool prefab is quoted, so an empty value, meaning bare hands, shows as «».
            yield return $"Resident.SheatheWeapons = {SheatheWeapons.Value}, HarvestTool = «{HarvestTool.Value}»";
            // RepairBelowWet sits next to RepairBelow so the dry and wet thresholds can be
            // compared directly.
            yield return $"Resident.Repair = {Repair.Value}, RepairBelow = {V(RepairBelow.Value)}, " +
                         $"RepairBelowWet = {V(RepairBelowWet.Value)}, RepairPerTrip = {RepairPerTrip.Value}, " +
                         $"RepairTool = «{RepairTool.Value}», RepairReach = {V(RepairReach.Value)}";
            // Prints the stored role after any clamping to ResidentRole.Allowed.
            yield return $"Resident.Role = {Role.Value}";
            // Guard range and patrol timing are printed before any specialty multipliers are
            // applied.
            yield return $"Resident.Guard = {Guard.Value}, GuardRange = {V(GuardRange.Value)}, " +
                         $"Patrol = {Patrol.Value}, PatrolSeconds = {V(PatrolSeconds.Value)}";
            yield return $"Resident.GuardAnimals = {GuardAnimals.Value}, " +
                         $"GuardLeashBeyondWard = {V(GuardLeashBeyondWard.Value)}";
            // The talk, status and scan-cache settings share one line, together with SharedStock.
            yield return $"Resident.Status = {Status.Value}, RemarkMinutes = {V(RemarkMinutes.Value)}, " +
                         $"WardTalkSeconds = {V(WardTalkSeconds.Value)}, " +
                         $"ScanCacheSeconds = {V(ScanCacheSeconds.Value)}, SharedStock = {SharedStock.Value}";
            // HealthMultiplier is printed without the guard's extra factor from
            // GuardHealthMultiplier.
            yield return $"Resident.HealthMultiplier = {V(HealthMultiplier.Value)}, Dodge = {Dodge.Value}, " +
                         $"DodgeCooldown = {V(DodgeCooldown.Value)}, DodgeRange = {V(DodgeRange.Value)}";
            // The Tools mapping is quoted because it is free text, and Exclusive is printed beside
            // it.
            yield return $"Specialties.Tools = «{Tools.Value}», Exclusive = {Exclusive.Value}";
            // Farmer and cook bonus settings print with V, so 0.25 appears as "0.25".
            yield return $"Specialties.FarmerBonusChance = {V(FarmerBonusChance.Value)}, " +
                         $"FarmerTripMultiplier = {V(FarmerTripMultiplier.Value)}, " +
                         $"CookBonusChance = {V(CookBonusChance.Value)}";
            // Master multipliers appear here as raw factors, not as the resulting reach or trip
            // counts.
            yield return $"Specialties.MasterReachMultiplier = {V(MasterReachMultiplier.Value)}, " +
                         $"MasterTripMultiplier = {V(MasterTripMultiplier.Value)}, " +
                         $"MasterUnderAttackFirst = {MasterUnderAttackFirst.Value}";
            // All three guard factors go on one line.
            yield return $"Specialties.GuardHealthMultiplier = {V(GuardHealthMultiplier.Value)}, " +
                         $"GuardDamageMultiplier = {V(GuardDamageMultiplier.Value)}, " +
                         $"GuardPatrolMultiplier = {V(GuardPatrolMultiplier.Value)}";
            // CookKeep is still printed, followed by a note that it has no effect, so its value in
            // the file is visible without being mistaken for an active setting.
            yield return $"Specialties.CookOrders = {CookOrders.Value}, CookFromChests = {CookFromChests.Value}, " +
                         $"CookChainDepth = {CookChainDepth.Value}, CookChestReach = {V(CookChestReach.Value)}, " +
                         $"CookSeconds = {V(CookSeconds.Value)}, CookBatchesPerTrip = {CookBatchesPerTrip.Value} " +
                         $"(CookKeep = {CookKeep.Value} не действует)";
            // All herd limits go on one line so HerdMax and HerdKeepAdults can be checked
            // together.
            yield return $"Specialties.Herd = {Herd.Value}, HerdMax = {HerdMax.Value}, " +
                         $"HerdCullsPerTrip = {HerdCullsPerTrip.Value}, HerdKeepAdults = {HerdKeepAdults.Value}";
        }
    }
}
