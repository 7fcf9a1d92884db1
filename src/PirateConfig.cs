/*
 * Declares the pirate ship event's tunables as BepInEx config entries in the "Pirates" section and
 * passes them on as plain value snapshots. Bind must run once before anything else here. Until it
 * does, every field is null, and Chase, Watch, Numbers and Lines throw NullReferenceException when
 * they read a Value. Float entries are created through Range or Synced, which differ only in the
 * IsAdminOnly tag. Chase, Watch and Numbers each copy a different subset of the current values
 * into a new settings object. Lines renders most entries, plus four Roles entries from Plugin, as
 * text lines for /config and the log.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;

namespace Renegades
{
    // Настройки пиратских кораблей.
    internal static class PirateConfig
    {
        /// <summary>
        /// A bool with no range. Numbers copies it, and Lines prints it through bool.ToString as
        /// True or False rather than through V.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// The upper bound is PiratePlanner.MaxArchers, read once when Bind runs. The description
        /// also quotes PiratePlanner.Deck.Length, so the file text shows the deck size next to the
        /// limit.
        /// </summary>
        internal static ConfigEntry<int> Archers;
        internal static ConfigEntry<int> Mages;
        /// <summary>
        /// A probability in 0..1. The binding clamps it, so any value in the file above 1 is read
        /// back as 1.
        /// </summary>
        internal static ConfigEntry<float> LeaderMageChance;
        internal static ConfigEntry<int> LeaderStars;
        internal static ConfigEntry<int> MemberStars;
        /// <summary>
        /// OreMin and OreMax are each clamped to 0..90 separately, and this class never compares
        /// them, so a file with OreMin 60 and OreMax 40 is kept as written.
        /// </summary>
        internal static ConfigEntry<int> OreMin, OreMax;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<float> OverboardDistance, OverboardSeconds;
        /// <summary>
        /// The IntervalHours lower bound of 0.05 h is 3 minutes (0.05 × 60), which is the shortest
        /// gap the binding allows.
        /// </summary>
        internal static ConfigEntry<float> IntervalHours, FirstDelayMinutes;
        /// <summary>
        /// MinDistance (100..5000) and MaxDistance (200..8000) are clamped independently, so
        /// nothing here enforces the gap between them that the MaxDistance text asks for.
        /// </summary>
        internal static ConfigEntry<float> MinDistance, MaxDistance, PlayerDistance;
        /// <summary>
        /// The LifetimeHours floor of 0.02 h is 72 s (0.02 × 3600). MaxExtendHours may be 0, while
        /// SinkMinutes cannot go below 0.5.
        /// </summary>
        internal static ConfigEntry<float> LifetimeHours, ExtendDistance, MaxExtendHours, SinkMinutes;
        /// <summary>
        /// An int in 4..24. It is copied into Numbers and printed by Lines without V.
        /// </summary>
        internal static ConfigEntry<int> RoutePoints;
        internal static ConfigEntry<float> HoldDistance, RevealDistance, Speed;
        internal static ConfigEntry<float> TauntDistance, TauntSeconds;
        /// <summary>
        /// The only string entry. It has no acceptable-value check, so any text is kept, and Lines
        /// reports the number of phrases that PirateTaunts.Parse returns instead of the text
        /// itself.
        /// </summary>
        internal static ConfigEntry<string> Taunts;
        // Круговой маршрут: глубина на выходе в открытую воду, пауза перед повторной попыткой маршрута.
        internal static ConfigEntry<float> ApproachDepth;
        internal static ConfigEntry<float> RouteRetryMinutes;
        // Скорость с разгоном, остановка у игрока.
        internal static ConfigEntry<float> AccelSeconds, StopDistance, ResumeDistance;
        // 0.6.0: погоня за игроком на плоту у пиратского корабля старших тиров.
        internal static ConfigEntry<float> PursuitDistance, PursuitLoseDistance, PursuitSpeed,
            PursuitKeep, PursuitSeconds, PursuitCooldown, PursuitLeash, PursuitDepth, PursuitProbe;
        // 0.6.1: сторож команды (только сервер).
        internal static ConfigEntry<float> CrewHandoverSeconds, CrewLostSeconds;
        /// <summary>
        /// An int in 1..9 that carries the same IsAdminOnly tag as the Synced floats. Chase copies
        /// it as MinTier.
        /// </summary>
        internal static ConfigEntry<int> PursuitMinTier;

        /// <summary>
        /// Binds a float in the "Pirates" section with an inclusive AcceptableValueRange. BepInEx
        /// clamps out-of-range file values, so a MinDepth of 80 is read back as 50 and one of 0.5
        /// as 1.
        /// </summary>
        private static ConfigEntry<float> Range(ConfigFile c, string key, float value,
                                                float min, float max, string description)
        {
            return c.Bind("Pirates", key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Same binding as Range plus a ConfigurationManagerAttributes with IsAdminOnly set. Each
        /// entry created through it has a description saying its value is taken from the server.
        /// </summary>
        private static ConfigEntry<float> Synced(ConfigFile c, string key, float value,
                                                 float min, float max, string description)
        {
            return c.Bind("Pirates", key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Takes the plugin's ConfigFile. Each entry gets the value stored in the file when one is
        /// present, otherwise the default passed here, and is then held in its static field for the
        /// snapshot methods.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Uses the Bind overload that takes a plain description string, so unlike the numeric
            // entries it has no acceptable-value check and no admin tag.
            Enabled = c.Bind("Pirates", "Enabled", true,
                "Расписание пиратских кораблей (читает сервер). false — новых по расписанию нет, идущий доживает; pirates start работает.");
            Archers = c.Bind("Pirates", "Archers", 5,
                new ConfigDescription(
                    "Лучников в команде, кроме вождя (0–" + PiratePlanner.MaxArchers
                    + ": мест на палубе " + PiratePlanner.Deck.Length + ").",
                    new AcceptableValueRange<int>(0, PiratePlanner.MaxArchers)));
            // This binding checks only the 0..3 bound. The relation to Archers stated in the
            // description is not applied anywhere in this class.
            Mages = c.Bind("Pirates", "Mages", 1,
                new ConfigDescription(
                    "0.5.0: на кораблях тиров 6–8 столько лучников (0–3, не больше Archers) заменяются магами на тех же местах палубы; школа случайная, при двух и больше — не все одной школы и не больше одного мага поддержки. На тирах 1–5 не действует. Баланс: маг бьёт по площади (огонь 240 раз в 6 с) или очередью льда, поддержка ставит барьер на своих — команду сложнее перебить с воды.",
                    new AcceptableValueRange<int>(0, 3)));
            LeaderMageChance = Range(c, "LeaderMageChance", 0.25f, 0f, 1f,
                "0.5.0: вероятность, что вождь корабля тиров 6–8 — маг (огонь или лёд, не поддержка), с прежними звёздами и наградой. 0 — никогда, 1 — всегда.");
            // LeaderStars and MemberStars share the 0..2 range, and both are copied into Numbers
            // unchanged.
            LeaderStars = c.Bind("Pirates", "LeaderStars", 1,
                new ConfigDescription(
                    "Звёзды вождя (0–2). Две не ставить, пока не проверены правила «звёздной добычи» Expand World Prefabs на боевом.",
                    new AcceptableValueRange<int>(0, 2)));
            MemberStars = c.Bind("Pirates", "MemberStars", 0,
                new ConfigDescription("Звёзды лучников (0–2).", new AcceptableValueRange<int>(0, 2)));
            OreMin = c.Bind("Pirates", "OreMin", 30,
                new ConfigDescription(
                    "Руды каждого вида в трюме, не меньше (FlametalOreNew и GoldOre, стопка 30).",
                    new AcceptableValueRange<int>(0, 90)));
            OreMax = c.Bind("Pirates", "OreMax", 40,
                new ConfigDescription(
                    "Руды каждого вида в трюме, не больше.",
                    new AcceptableValueRange<int>(0, 90)));
            // Bound through Range, so it carries no admin tag even though the server's planner
            // snapshot uses it. ApproachDepth is clamped on its own and is never compared with it
            // here.
            MinDepth = Range(c, "MinDepth", 6f, 1f, 50f,
                "Наименьшая глубина воды по генератору мира, м: под корпусом при постановке по расписанию, «открытая вода» (круг 50 м) и вся петля или челнок (каждые 25 м и по 15 м в стороны). 6 — запас на корпус, волны в шторм и неточность высоты генератора: корабль идёт сам и не должен задевать дно и застревать. Выход в открытую воду — по ApproachDepth.");
            // Besides going into Numbers, OverboardDistance is the base that Watch multiplies to
            // get FarDistance, so changing it also moves that distance.
            OverboardDistance = Synced(c, "OverboardDistance", 15f, 5f, 100f,
                "Член команды дальше этого от своего корабля (по горизонтали) выбывает без добычи, м. Считает владелец существа, значение с сервера.");
            // Bound through Synced, yet Numbers also copies it alongside OverboardDistance.
            OverboardSeconds = Synced(c, "OverboardSeconds", 5f, 1f, 120f,
                "Член команды, плывущий столько секунд подряд, выбывает без добычи. Считает владелец существа, значение с сервера.");
            // The interval and first delay are copied into Numbers and are printed by Lines
            // through V, so 0.05 shows as 0.05 and 12 as 12.
            IntervalHours = Range(c, "IntervalHours", 12f, 0.05f, 168f,
                "Часов реального времени между кораблями по расписанию (от постановки предыдущего).");
            FirstDelayMinutes = Range(c, "FirstDelayMinutes", 30f, 0f, 1440f,
                "Первый корабль не раньше чем через столько минут после запуска сервера.");
            MinDistance = Range(c, "MinDistance", 500f, 100f, 5000f,
                "Кольцо вокруг случайного игрока на поверхности для точки старта, ближняя граница, м.");
            MaxDistance = Range(c, "MaxDistance", 2000f, 200f, 8000f,
                "Кольцо вокруг случайного игрока, дальняя граница, м (не меньше MinDistance + 50).");
            PlayerDistance = Range(c, "PlayerDistance", 400f, 0f, 3000f,
                "Ни одного игрока ближе к точке старта по расписанию, м.");
            LifetimeHours = Range(c, "LifetimeHours", 2f, 0.02f, 48f,
                "Срок корабля, часов реального времени (и у pirates start here).");
            ExtendDistance = Range(c, "ExtendDistance", 100f, 10f, 1000f,
                "Срок вышел, а игрок ближе этого к кораблю — корабль не уходит, пока игроки рядом (не дольше MaxExtendHours), м.");
            MaxExtendHours = Range(c, "MaxExtendHours", 1f, 0f, 24f,
                "Предел продления, часов: после него корабль уходит в туман, даже если игроки рядом (0 — без продления).");
            SinkMinutes = Range(c, "SinkMinutes", 10f, 0.5f, 120f,
                "Минут от абордажа (команда перебита, трюм открыт) до потопления; невывезенный груз тонет с кораблём. Предупреждения за 3 и за 1 минуту.");
            // The lower bound of 4 means even the smallest loop has four points. The range check
            // knows nothing about how many points can be placed on the water.
            RoutePoints = c.Bind("Pirates", "RoutePoints", 10,
                new ConfigDescription(
                    "Точек в петле маршрута (с её первой точкой); корабль ходит по петле кругами. Не нашлась петля — челнок из двух точек.",
                    new AcceptableValueRange<int>(4, 24)));
            HoldDistance = Range(c, "HoldDistance", 120f, 30f, 1000f,
                "Сервер не переставляет незагруженный корабль, пока игрок ближе этого (стык загрузки: дальше его ведёт клиент), м.");
            RevealDistance = Range(c, "RevealDistance", 300f, 50f, 2000f,
                "Игрокам ближе этого — сообщение о корабле один раз и пинг на карте каждые 5 с, м.");
            // Synced, and also copied into Numbers, so the client-side and server-side readers
            // both take their speed from this one entry.
            Speed = Synced(c, "Speed", 5f, 1f, 15f,
                "Скорость корабля по маршруту, м/с. Её держат ведущий клиент (скорость корпуса) и сервер (шаг незагруженного), значение с сервера.");
            TauntDistance = Synced(c, "TauntDistance", 60f, 5f, 300f,
                "Выкрики пиратов слышны игроку ближе этого к кораблю, м. Значение с сервера.");
            TauntSeconds = Synced(c, "TauntSeconds", 10f, 3f, 300f,
                "Одна реплика на корабль раз в столько секунд. Значение с сервера.");
            // The default is a single string with phrases separated by the vertical bar. The
            // ConfigDescription passes null for acceptable values and adds the admin tag by hand,
            // because Synced only handles floats.
            Taunts = c.Bind("Pirates", "Taunts",
                "Греби отсюда, гнида сухопутная, пока кишки на вёсла не намотал!|Твоя мамаша драккар от корыта не отличит, выродок!|Подходи ближе, падаль, — рыбам давно жрать нечего!|Из твоего черепа выйдет славная кружка, сопляк!|Чей это щенок скулит за бортом? Утопить!|Я таких, как ты, на наживку режу, требуха ходячая!|Ещё шаг — и твои потроха украсят нашу мачту!|Гляньте, парни, корм для чаек сам приплыл!|Сдохнешь здесь, крыса трюмная, и никто не всплакнёт!|Сначала отрежу тебе уши, потом спрошу, как звали!|Твой дед был трусом, отец — рабом, а ты и до них не дорос!|Вали в свою нору, слизняк, море не для таких!|Не дёргайся, малыш, — стрелы у нас острые, почти не больно!|Спасибо за корабль! Дрова нынче дороги.|Плавать умеешь? Сейчас проверим!|Твоя лодка тонет красивее, чем плыла!|Передай привет рыбам — они тебя заждались!|Мы не грабим — мы облегчаем твою ношу. Навсегда.|Улыбнись, герой, — в Вальхаллу с кислой рожей не берут!|Кричи громче, чайкам нравится!|У нас на борту есть место для тебя — на рее!|Мама не учила не подплывать к незнакомцам?|Скальд сложит о тебе песню. Короткую.|Твой шлем пойдёт коку под похлёбку. Голову можешь оставить внутри.|Не бойся, мы только спросить… сколько в тебе крови!|Якорь тебе в подарок — на шею!|Хорошие сапоги! Сниму, когда остынешь.|Греби быстрее — скучно стрелять по неподвижным!|Один сказал бы тебе «беги». Мы говорим «тони».|Тебя как хоронить — с кораблём или по частям?",
                new ConfigDescription(
                    "Фразы пиратов через «|» (облачко над говорящим, ~40 м, 6 с). Знак «$» вырезается. Пусто — молчат. Значение с сервера.",
                    null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Range clamps this to 1..50 independently of MinDepth. The upper limit relative to
            // MinDepth that the text mentions is not enforced by the binding.
            ApproachDepth = Range(c, "ApproachDepth", 3.5f, 1f, 50f,
                "Глубина, м, на выходе от точки постановки к открытой воде (прямая, по 8 м в стороны), у pirates start here под корпусом и у «мелкого» челнока у старта. Не больше MinDepth. 3.5 — осадка длинного корабля около 2 м (корень плавает ~1 м под водой, днище ещё ~1 м ниже) и ~1.5 м на волну; подход короткий и проходится один раз.");
            RouteRetryMinutes = Range(c, "RouteRetryMinutes", 2f, 0.1f, 120f,
                "Корабль в море без маршрута (не построился): через столько минут после постановки или запуска сервера — одна повторная попытка от его текущего места. Вручную — pirates route.");
            // AccelSeconds, StopDistance and ResumeDistance are bound through Synced but are
            // copied by none of Chase, Watch or Numbers; only Lines reads them here.
            AccelSeconds = Synced(c, "AccelSeconds", 5f, 0.5f, 30f,
                "Секунд на разгон корабля от стоянки до Speed и на торможение до стоянки (абордаж, застревание), с. Считает ведущий клиент, значение с сервера. Меньше — резче старт; команду на палубе держит привязка к месту и при резком старте.");
            StopDistance = Synced(c, "StopDistance", 20f, 0f, 200f,
                "Корабль плавно останавливается, когда его догнал игрок: расстояние от игрока до киля (отрезка ~20 м вдоль корабля), м. Игрок на борту тоже останавливает. 0 — не останавливать. Считает ведущий клиент, значение с сервера.");
            // The description is built from two concatenated literals. The Stop + 5 substitution
            // it mentions is not computed in this class, which stores the value exactly as
            // clamped.
            ResumeDistance = Synced(c, "ResumeDistance", 35f, 0f, 400f,
                "Корабль снова идёт, когда ВСЕ игроки дальше этого от киля, м (гистерезис против рывков на границе). "
                + "Меньше StopDistance — считается как StopDistance + 5. Считает ведущий клиент, значение с сервера.");
            // A PursuitDistance of 0 is inside the range and is copied into Chase unchanged, so
            // any meaning given to 0 comes from whoever reads the snapshot.
            PursuitDistance = Synced(c, "PursuitDistance", 60f, 0f, 300f,
                "0.6.0: погоня. Пиратский корабль тира PursuitMinTier и выше гонится за кораблём (плотом), на борту которого игрок, если этот корабль ближе этого к центру пиратского, м. Пеший и плывущий игрок не преследуется. 0 — погони нет. Считает ведущий клиент (владелец корабля), значение с сервера.");
            // Clamped to 10..1000 independently of PursuitDistance (0..300), so a file can set the
            // lose distance below the start distance and the binding keeps it.
            PursuitLoseDistance = Synced(c, "PursuitLoseDistance", 100f, 10f, 1000f,
                "Цель дальше этого (центр к центру), м — погоня брошена, возврат на маршрут. На деле часто раньше обрывает владение: игра держит пиратский корабль за клиентом, пока он в квадрате ±96 м вокруг центра зоны игрока (64–128 м от игрока по осям); дальше корабль стоит без владельца, пока игрок не вернётся или сервер не заберёт его на маршрут.");
            PursuitSpeed = Synced(c, "PursuitSpeed", 7f, 1f, 15f,
                "Скорость погони, м/с (по маршруту — Speed). 7 — по расчёту из параметров кораблей l-1.0.21: быстрее любого корабля игрока на вёслах (до ~3,2) и под полупарусом (до ~6,8 у длинного корабля в сильный ветер); медленнее полного паруса длинного корабля при ветре от ~0,4 силы и драккара от ~0,55; карви полным парусом не уйти — только к берегу. Баланс: выше — уйти почти нельзя, ниже — уходят и под полупарусом.");
            PursuitKeep = Synced(c, "PursuitKeep", 18f, 8f, 60f,
                "Место в погоне: столько метров сбоку от корабля цели (центр к центру), на той стороне, с которой подошёл пират; рядом — параллельным курсом с её скоростью. Ближе "
                + "12 м центр к центру пират не набирает ход (не таранит). 18 — между бортами двух длинных кораблей ~9 м, игрок в досягаемости лучников (30 м) и магов (25 м).");
            PursuitSeconds = Synced(c, "PursuitSeconds", 180f, 10f, 3600f,
                "Погоня не дольше стольких секунд, потом возврат на маршрут.");
            PursuitCooldown = Synced(c, "PursuitCooldown", 60f, 0f, 3600f,
                "После конца погони новая не раньше чем через столько секунд.");
            PursuitLeash = Synced(c, "PursuitLeash", 500f, 50f, 5000f,
                "Поводок: дальше этого от своего маршрута пират погоню бросает, м.");
            PursuitDepth = Synced(c, "PursuitDepth", 6f, 1f, 50f,
                "Отказ у берега: корабль цели там, где глубина по генератору мира меньше этого, или по курсу к цели (PursuitProbe метров, по 8 м в стороны) мельче или суша — погоня прекращается (как у морского змея), м.");
            PursuitProbe = Synced(c, "PursuitProbe", 60f, 10f, 300f,
                "Длина пробы глубины по курсу к цели, м.");
            // Bound through Range with no admin tag. Among the snapshots, only Watch copies it, as
            // HandoverSeconds.
            CrewHandoverSeconds = Range(c, "CrewHandoverSeconds", 5f, 0f, 120f,
                "0.6.1: сторож команды (только сервер). Корабль без перерыва ведёт один и тот же клиент, а член команды столько секунд подряд у сервера, ничей или у неподключённого — сервер ставит его на его место на палубе и отдаёт этому клиенту (дефект 2026-11-14: часть команды осталась у сервера, корабль ушёл без неё, трюм не открылся). Повтор — через столько же. 0 — не передавать. Баланс не меняет: команда снова сражается на палубе.");
            // Also bound through Range. A value of 0 is allowed and is passed to Watch as
            // LostSeconds without change.
            CrewLostSeconds = Range(c, "CrewLostSeconds", 20f, 0f, 600f,
                "0.6.1: сторож команды (только сервер). Член команды после передачи столько секунд подряд не у клиента, или его ZDO дальше OverboardDistance × 2 от корабля столько секунд (корабль у того же клиента не меньше этого) — сервер убирает его без добычи и засчитывает выбывшим; последний выбывший открывает трюм, как гибель. Только пока его место на палубе в активной области ведущего клиента. 0 — не убирать. Баланс: потерянные члены команды не дерутся — абордаж легче, но без этого событие не кончалось вовсе.");
            // Bound last, with its own ConfigDescription carrying both the 1..9 range and the
            // admin tag, because Synced and Range only build float entries.
            PursuitMinTier = c.Bind("Pirates", "PursuitMinTier", 6,
                new ConfigDescription(
                    "Погоня у кораблей этого тира и выше (0.8.0: 9 — ни у каких; до 0.8.0 это было 8). Значение с сервера.",
                    new AcceptableValueRange<int>(1, 9),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // Срез по ведущему клиенту: значения значимы у того, кто сейчас ведёт корабль.
        internal static PirateChaseSettings Chase()
        {
            // Reads each Value once at call time and copies ten numbers into a new
            // PirateChaseSettings: the nine Pursuit floats plus PursuitMinTier. Config edits made
            // after the call do not reach an object that has already been built.
            return new PirateChaseSettings
            {
                Distance = PursuitDistance.Value, Lose = PursuitLoseDistance.Value,
                Speed = PursuitSpeed.Value, Keep = PursuitKeep.Value, Seconds = PursuitSeconds.Value,
                Cooldown = PursuitCooldown.Value, Leash = PursuitLeash.Value,
                Depth = PursuitDepth.Value, Probe = PursuitProbe.Value, MinTier = PursuitMinTier.Value,
            };
        }

        // 0.6.1: срез по серверу для сторожа команды.
        internal static PirateWatchSettings Watch()
        {
            // HandoverSeconds and LostSeconds are copied directly, but FarDistance is derived as
            // OverboardDistance × PirateWatchSettings.FarFactor. With the default 15 m,
            // FarDistance is therefore 15 × FarFactor.
            return new PirateWatchSettings
            {
                HandoverSeconds = CrewHandoverSeconds.Value,
                LostSeconds = CrewLostSeconds.Value,
                FarDistance = OverboardDistance.Value * PirateWatchSettings.FarFactor,
            };
        }

        // Срез по серверу: значения значимы только у сервера.
        internal static PirateNumbers Numbers()
        {
            // Copies twenty-six values into a new PirateNumbers at call time. It includes the
            // Synced Speed, OverboardDistance and OverboardSeconds. It leaves out the taunt,
            // acceleration and stop entries, as well as the Pursuit and crew-watch entries, which
            // Chase and Watch copy.
            return new PirateNumbers
            {
                Enabled = Enabled.Value,
                Archers = Archers.Value,
                Mages = Mages.Value,
                LeaderMageChance = LeaderMageChance.Value,
                LeaderStars = LeaderStars.Value,
                MemberStars = MemberStars.Value,
                OreMin = OreMin.Value, OreMax = OreMax.Value,
                MinDepth = MinDepth.Value,
                OverboardDistance = OverboardDistance.Value, OverboardSeconds = OverboardSeconds.Value,
                IntervalHours = IntervalHours.Value, FirstDelayMinutes = FirstDelayMinutes.Value,
                MinDistance = MinDistance.Value, MaxDistance = MaxDistance.Value,
                PlayerDistance = PlayerDistance.Value,
                LifetimeHours = LifetimeHours.Value, ExtendDistance = ExtendDistance.Value,
                MaxExtendHours = MaxExtendHours.Value, SinkMinutes = SinkMinutes.Value,
                Speed = Speed.Value, HoldDistance = HoldDistance.Value,
                RoutePoints = RoutePoints.Value, RevealDistance = RevealDistance.Value,
                ApproachDepth = ApproachDepth.Value, RouteRetryMinutes = RouteRetryMinutes.Value,
            };
        }

        /// <summary>
        /// Formats with the pattern 0.### under the invariant culture. That gives at most three
        /// decimals, drops trailing zeros and always uses a dot, so 12f prints as 12, 3.5f as 3.5
        /// and 0.05f as 0.05 whatever the server's locale.
        /// </summary>
        private static string V(float v) // Единый формат чисел в /config и логе.
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Рамки /config: что задано в конфиге сервера.
        internal static IEnumerable<string> Lines()
        {
            // An iterator, so nothing is read until the result is enumerated. Each line shows the
            // value at the moment it is produced, and an unbound field throws on the first
            // MoveNext, not on the call to Lines. Bool and int entries bypass V and use their
            // default ToString.
            yield return "Pirates.Enabled = " + Enabled.Value;
            yield return "Pirates.IntervalHours = " + V(IntervalHours.Value);
            yield return "Pirates.FirstDelayMinutes = " + V(FirstDelayMinutes.Value);
            yield return "Pirates.MinDistance = " + V(MinDistance.Value);
            yield return "Pirates.MaxDistance = " + V(MaxDistance.Value);
            yield return "Pirates.PlayerDistance = " + V(PlayerDistance.Value);
            yield return "Pirates.LifetimeHours = " + V(LifetimeHours.Value);
            yield return "Pirates.ExtendDistance = " + V(ExtendDistance.Value);
            yield return "Pirates.MaxExtendHours = " + V(MaxExtendHours.Value);
            yield return "Pirates.SinkMinutes = " + V(SinkMinutes.Value);
            // RoutePoints is an int, so it is concatenated directly without V.
            yield return "Pirates.RoutePoints = " + RoutePoints.Value;
            yield return "Pirates.Speed = " + V(Speed.Value);
            yield return "Pirates.AccelSeconds = " + V(AccelSeconds.Value);
            yield return "Pirates.StopDistance = " + V(StopDistance.Value);
            yield return "Pirates.ResumeDistance = " + V(ResumeDistance.Value);
            yield return "Pirates.PursuitDistance = " + V(PursuitDistance.Value);
            yield return "Pirates.PursuitLoseDistance = " + V(PursuitLoseDistance.Value);
            yield return "Pirates.PursuitSpeed = " + V(PursuitSpeed.Value);
            yield return "Pirates.PursuitKeep = " + V(PursuitKeep.Value);
            yield return "Pirates.PursuitSeconds = " + V(PursuitSeconds.Value);
            yield return "Pirates.PursuitCooldown = " + V(PursuitCooldown.Value);
            yield return "Pirates.PursuitLeash = " + V(PursuitLeash.Value);
            yield return "Pirates.PursuitDepth = " + V(PursuitDepth.Value);
            yield return "Pirates.PursuitProbe = " + V(PursuitProbe.Value);
            // An int concatenated directly. It shows the tier threshold as stored after clamping
            // to 1..9.
            yield return "Pirates.PursuitMinTier = " + PursuitMinTier.Value;
            yield return "Pirates.CrewHandoverSeconds = " + V(CrewHandoverSeconds.Value);
            yield return "Pirates.CrewLostSeconds = " + V(CrewLostSeconds.Value);
            yield return "Pirates.HoldDistance = " + V(HoldDistance.Value);
            yield return "Pirates.RevealDistance = " + V(RevealDistance.Value);
            yield return "Pirates.TauntDistance = " + V(TauntDistance.Value);
            yield return "Pirates.TauntSeconds = " + V(TauntSeconds.Value);
            // Parses the whole Taunts text on every enumeration and prints only the resulting
            // count, so the long phrase list never appears in the /config output.
            yield return "Pirates.Taunts = " + Renegades.Core.PirateTaunts.Parse(Taunts.Value).Count + " фраз";
            yield return "Pirates.Archers = " + Archers.Value;
            yield return "Pirates.Mages = " + Mages.Value;
            yield return "Pirates.LeaderMageChance = " + V(LeaderMageChance.Value);
            yield return "Pirates.LeaderStars = " + LeaderStars.Value;
            yield return "Pirates.MemberStars = " + MemberStars.Value;
            yield return "Pirates.OreMin = " + OreMin.Value;
            yield return "Pirates.OreMax = " + OreMax.Value;
            yield return "Pirates.MinDepth = " + V(MinDepth.Value);
            yield return "Pirates.ApproachDepth = " + V(ApproachDepth.Value);
            yield return "Pirates.RouteRetryMinutes = " + V(RouteRetryMinutes.Value);
            yield return "Pirates.OverboardDistance = " + V(OverboardDistance.Value);
            yield return "Pirates.OverboardSeconds = " + V(OverboardSeconds.Value);
            // The last four lines read entries owned by Plugin rather than by this class, so
            // enumeration also fails if Plugin has not bound them yet. ArcherAim is printed with
            // its default ToString instead of V.
            yield return "Roles.ArcherHealth = " + V(Plugin.ArcherHealth.Value);
            yield return "Roles.ArcherDamage = " + V(Plugin.ArcherDamage.Value);
            yield return "Roles.ArcherRange = " + V(Plugin.ArcherRange.Value);
            yield return "Roles.ArcherAim = " + Plugin.ArcherAim.Value;
        }
    }
}
