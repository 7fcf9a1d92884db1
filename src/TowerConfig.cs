/*
 * Declares the server's tower-siege settings as BepInEx config entries, all in one "Tower"
 * section, and converts the timing settings into a TowerTimes value. Bind must run once with the
 * plugin's ConfigFile before anything reads these static fields, because each field stays null
 * until then. Times() also reads Plugin.Enabled, so that entry has to be bound first as well.
 * Times() builds a new TowerTimes from the current Value of each entry on every call rather than
 * caching it.
 */
using BepInEx.Configuration;
using Renegades.Core;

namespace Renegades
{
    // Настройки башни со стеной: сервер сам ставит башню, часовых, гарнизон и сундук
    // и сам всё убирает.
    internal static class TowerConfig
    {
        /// <summary>
        /// Unqualified Enabled inside this class means the tower's own switch; Times() names
        /// Plugin.Enabled explicitly to reach the plugin-wide one, so renaming either field needs
        /// care. All the bools here are bound with plain string descriptions and no validator.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, MeleeOnPosts, Chest, Schedule, PortalBan, LevelGround, Garrison;
        /// <summary>
        /// Every int entry is bound with an AcceptableValueRange, so BepInEx keeps its Value inside
        /// that range. For example, all three star settings stay within 0–2, Retries within 0–20,
        /// and RewardCount within 0–8. The lower bound of 0 is allowed for Retries, Sentries,
        /// PerFloor and RewardCount.
        /// </summary>
        internal static ConfigEntry<int> MinFloors, Retries, Sentries, SentryStars, PerFloor,
            LeaderStars, MemberStars, RewardCount;
        /// <summary>
        /// Every float entry also has an AcceptableValueRange. The *Hours and *Minutes entries are
        /// converted to seconds only in Times(). The rest are metres, except PingSeconds, which is
        /// already in seconds. Several of them accept 0, including Skirt, SentryOutwards,
        /// AfterEmptyMinutes, WaitPlayersMinutes, the three distance checks, PingSeconds and
        /// PortalBanMargin.
        /// </summary>
        internal static ConfigEntry<float> ClearRadius, WallRadius, WallHeight, Margin, Skirt, RingRelief,
            SentryOutwards, IntervalHours, DurationHours, AfterOpenMinutes, AfterEmptyMinutes,
            WaitPlayersMinutes, SearchRadius, MinPlayerDistance, EventDistance, BaseDistance, PingSeconds,
            PortalBanMargin, MaxWallRelief;
        /// <summary>
        /// ChestOpens is limited by an AcceptableValueList to "garrison" or "leader". Biomes and
        /// RequireKey have no validator, so any text is stored as typed.
        /// </summary>
        internal static ConfigEntry<string> Biomes, RequireKey, ChestOpens;
        /// <summary>
        /// RetrySeconds is copied into TowerTimes.RetrySeconds and also serves as the
        /// hours-to-seconds factor in Times(). IntervalHours 72 becomes 72 × 3600 = 259200 s, and
        /// DurationHours 6 becomes 21600 s. Changing this constant therefore rescales both of those
        /// as well. The minute entries use their own factor of 60, so AfterOpenMinutes 30 becomes
        /// 1800 s. TowerTimes.Enabled is true only when Plugin.Enabled, the tower's Enabled and
        /// Schedule are all true; any one of them set to false turns it off.
        /// </summary>
        internal const double RetrySeconds = 3600;

        // Сборка TowerTimes из конфигурации.
        internal static TowerTimes Times() => new TowerTimes
        {
            Enabled = Plugin.Enabled.Value && Enabled.Value && Schedule.Value,
            IntervalSeconds = IntervalHours.Value * RetrySeconds,
            DurationSeconds = DurationHours.Value * RetrySeconds,
            AfterOpenSeconds = AfterOpenMinutes.Value * 60d,
            AfterEmptySeconds = AfterEmptyMinutes.Value * 60d,
            WaitPlayersSeconds = WaitPlayersMinutes.Value * 60d,
            RetrySeconds = RetrySeconds,
        };

        /// <summary>
        /// Binds every entry under the section "Tower". The section and key strings identify each
        /// saved value in the config file. Renaming a key makes BepInEx create a new entry at its
        /// default value and leave the old saved value unread. Each default shown lies inside its
        /// declared range.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Feeds the tower's part of the three-way AND in Times(), alongside Plugin.Enabled and
            // Schedule.
            Enabled = c.Bind("Tower", "Enabled", true,
                "Осада башни: разрешены команды renegade tower и постановка башни по расписанию (см. Schedule).");
            // The range 1–8 keeps the floor threshold at least 1, so it can never be zero or
            // negative.
            MinFloors = c.Bind("Tower", "MinFloors", 3,
                new ConfigDescription("Башня ниже этого числа ярусов (оценка по самому высокому объекту) убирается и ставится заново с другим зерном.",
                    new AcceptableValueRange<int>(1, 8)));
            // A value of 0 is inside the range, so the retry count can be switched off entirely.
            Retries = c.Bind("Tower", "Retries", 5,
                new ConfigDescription("Сколько раз переставлять слишком низкую башню.",
                    new AcceptableValueRange<int>(0, 20)));
            ClearRadius = c.Bind("Tower", "ClearRadius", 14f,
                new ConfigDescription("Радиус в метрах вокруг центра башни, где убираются деревья, камни и кусты перед постановкой.",
                    new AcceptableValueRange<float>(10f, 32f)));
            // The range 16–28 sets the wall-radius bounds that PortalBanMargin's own range is
            // sized against further down.
            WallRadius = c.Bind("Tower", "WallRadius", 26f,
                new ConfigDescription("Радиус кольцевой стены в метрах (до оси блоков). Башня занимает около 9,5 м от центра.",
                    new AcceptableValueRange<float>(16f, 28f)));
            WallHeight = c.Bind("Tower", "WallHeight", 20f,
                new ConfigDescription("Высота стены в метрах до боевого хода (кратна 2 м — размеру блока); зубцы — ещё 2 м.",
                    new AcceptableValueRange<float>(4f, 40f)));
            Margin = c.Bind("Tower", "Margin", 3f,
                new ConfigDescription("На сколько метров ровная площадка шире стены.",
                    new AcceptableValueRange<float>(1f, 8f)));
            Skirt = c.Bind("Tower", "Skirt", 10f,
                new ConfigDescription("Ширина откоса от площадки к естественному рельефу, м.",
                    new AcceptableValueRange<float>(0f, 20f)));
            RingRelief = c.Bind("Tower", "RingRelief", 5f,
                new ConfigDescription("Башня со стеной не ставится, если в кольце 14–28 м от центра естественный рельеф отличается от высоты площадки больше чем на столько метров (случайные правки рельефа самой башни там оставили бы ямы у стены).",
                    new AcceptableValueRange<float>(1f, 8f)));
            // The default is a comma-separated list of four biome names. With no validator,
            // misspelled names are kept as typed.
            Biomes = c.Bind("Tower", "Biomes", "Meadows,Plains,BlackForest,Mistlands",
                "Биомы, в которых сервер сам ищет площадку (tower start find): имена через запятую — "
                + "Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth. Смотрится биом центра зоны. На ручную постановку не влияет.");
            LevelGround = c.Bind("Tower", "LevelGround", false,
                "Выравнивать ли землю под башню со стеной. false (по умолчанию): рельеф не меняется, башня стоит на естественном грунте, "
                + "столбцы блоков стены уходят под землю до грунта, верх стены общий "
                + "(Margin, Skirt и RingRelief не используются). "
                + "true: площадка выравнивается (TCData зон), стена с двумя рядами фундамента.");
            MaxWallRelief = c.Bind("Tower", "MaxWallRelief", 16f,
                new ConfigDescription("При LevelGround = false: башня со стеной не ставится, если перепад грунта под кольцом стены больше стольких метров (в самой низкой точке стена выше на этот перепад).",
                    new AcceptableValueRange<float>(4f, 40f)));
            Sentries = c.Bind("Tower", "Sentries", 12,
                new ConfigDescription("Сколько часовых-лучников (изгои тира 8) ставится на стену, в проёмы между зубцами, равномерно по кольцу; каждый стоит на своём посту и не сходит с него. 0 — без часовых. Добыча — обычная для отступника тира 8.",
                    new AcceptableValueRange<int>(0, 40)));
            SentryStars = c.Bind("Tower", "SentryStars", 0,
                new ConfigDescription("Звёзды часовых (0–2): здоровье и урон как у отступника с такими звёздами.",
                    new AcceptableValueRange<int>(0, 2)));
            // The upper bound of 0.9 keeps the post offset below the 1 m distance from the block
            // axis to the outer face that the description gives.
            SentryOutwards = c.Bind("Tower", "SentryOutwards", 0.5f,
                new ConfigDescription("На сколько метров пост часового вынесен от оси блоков стены к её внешней кромке (внешняя грань блока — 1 м от оси). Ближе к кромке — меньше мёртвая зона у подножия стены.",
                    new AcceptableValueRange<float>(0f, 0.9f)));
            Garrison = c.Bind("Tower", "Garrison", true,
                "Гарнизон внутри башни со стеной: изгои тира 8 на местах штатных спавнеров фулингов, вожак — на самой высокой точке. Состав — как у лагеря (щитоносцы, берсерки, маги по Camps.Mages, вожак-маг по Camps.LeaderMageChance), бойцы без роли становятся лучниками. Добыча — обычная для отступника тира 8, с вожака — ещё жетоны клана (Leader.Tokens, тир 8). false — башня пустая.");
            PerFloor = c.Bind("Tower", "PerFloor", 3,
                new ConfigDescription("Сколько бойцов гарнизона самое большее ставится на один ярус башни (вожак — сверх того). 0 — только вожак. Башня в 7–9 ярусов при 3 — около 20–28 бойцов.",
                    new AcceptableValueRange<int>(0, 6)));
            LeaderStars = c.Bind("Tower", "LeaderStars", 1,
                new ConfigDescription("Звёзды вожака башни (0–2); здоровье вожака ещё умножается на Leader.HealthMultiplier.",
                    new AcceptableValueRange<int>(0, 2)));
            MemberStars = c.Bind("Tower", "MemberStars", 0,
                new ConfigDescription("Звёзды бойцов гарнизона (0–2).",
                    new AcceptableValueRange<int>(0, 2)));
            MeleeOnPosts = c.Bind("Tower", "MeleeOnPosts", false,
                "false: щитоносцы и берсерки гарнизона ходят свободно вокруг своего места, на постах стоят только вожак, лучники и маги. true: все бойцы гарнизона стоят на своих местах и не сходят с них (ближний бой бьёт только подошедшего вплотную).");
            Chest = c.Bind("Tower", "Chest", true,
                "Сундук с наградами на полу нижнего яруса башни со стеной: неразрушимый, заперт, пока жив гарнизон башни (или только вожак — см. ChestOpens); затем сервер открывает его. Без гарнизона (Garrison = false) сундук ставится открытым. Награды — из [Tier8] RewardPool (пуст — из [Tier7]), нужен мод Event Rewards; пул пуст — сундука нет.");
            // With the AcceptableValueList, the only two values Value can hold are "garrison" and
            // "leader".
            ChestOpens = c.Bind("Tower", "ChestOpens", "garrison",
                new ConfigDescription("Что открывает сундук башни. garrison (по умолчанию): в "
                    + "гарнизоне внутри башни не осталось живых, вожак включён (часовые стены не считаются) — "
                    + "башню приходится пройти всю. leader: гибель вожака (он стоит на самом "
                    + "верху). Читается при каждой проверке: смена значения действует и на стоящую башню.",
                    new AcceptableValueList<string>("garrison", "leader")));
            PortalBan = c.Bind("Tower", "PortalBan", true,
                "Запрет порталов у башни со стеной: внутри кольца стены и на PortalBanMargin метров снаружи клиент не даёт "
                + "поставить портал, а сервер убирает появившийся портал игрока без возврата материалов. Круг записывается при постановке башни; "
                + "порталы без создателя (серверные объекты других модов) не трогаются.");
            // Using the formula in the description, the widest range values give 28 + 13 = 41 m of
            // ban radius, and the defaults give 26 + 5 = 31 m.
            PortalBanMargin = c.Bind("Tower", "PortalBanMargin", 5f,
                new ConfigDescription("На сколько метров запрет порталов шире стены (радиус запрета = WallRadius + это число, но не больше радиуса, в котором площадка проверялась на постройки игроков: портал, стоявший до башни, в круг не попадает).",
                    new AcceptableValueRange<float>(0f, 13f)));
            RewardCount = c.Bind("Tower", "RewardCount", 3,
                new ConfigDescription("Сколько наградных вещей кладётся в сундук башни: разные, пока хватает пула, затем повторы. 0 — без сундука.",
                    new AcceptableValueRange<int>(0, 8)));
            Schedule = c.Bind("Tower", "Schedule", true,
                "Башня появляется сама по расписанию: раз в IntervalHours, когда в мире есть ключ RequireKey и хотя бы один игрок на поверхности. false — только по команде администратора. Башня, поставленная командой, расписание не сдвигает, но пока она стоит, расписание ждёт.");
            // The range keeps the interval positive. In Times() the minimum of 0.05 h becomes 180
            // s, and the maximum of 720 h becomes 2592000 s.
            IntervalHours = c.Bind("Tower", "IntervalHours", 72f,
                new ConfigDescription("Часов реального времени между башнями по расписанию (от постановки предыдущей). Первая башня — через столько часов после первого запуска сервера с расписанием; время следующей хранится в файле состояния и перезапуски его не сдвигают.",
                    new AcceptableValueRange<float>(0.05f, 720f)));
            // The minimum of 0.05 h also converts to 180 s in Times(), so DurationSeconds is never
            // zero.
            DurationHours = c.Bind("Tower", "DurationHours", 6f,
                new ConfigDescription("Сколько часов реального времени стоит башня, пока её сундук заперт (действует и для башни, поставленной командой). После открытия сундука срок не действует: башня уходит по AfterOpenMinutes / AfterEmptyMinutes.",
                    new AcceptableValueRange<float>(0.05f, 168f)));
            AfterOpenMinutes = c.Bind("Tower", "AfterOpenMinutes", 30f,
                new ConfigDescription("Через сколько минут после открытия сундука башня уходит, если сундук так и не опустошили.",
                    new AcceptableValueRange<float>(1f, 600f)));
            // 0 is allowed here, which makes AfterEmptySeconds 0 in Times(); 120 min becomes 7200
            // s.
            AfterEmptyMinutes = c.Bind("Tower", "AfterEmptyMinutes", 5f,
                new ConfigDescription("Через сколько минут башня уходит после того, как открытый сундук опустел.",
                    new AcceptableValueRange<float>(0f, 120f)));
            // Converted with the factor 60 like the other minute entries: the default of 15
            // becomes 900 s in WaitPlayersSeconds.
            WaitPlayersMinutes = c.Bind("Tower", "WaitPlayersMinutes", 15f,
                new ConfigDescription("Башня, которой пора уйти, не убирается, пока рядом с ней (100 м) есть игроки или там только что шёл бой, но не дольше стольких минут: затем она убирается в любом случае (игрок внутри стены останется в чистом поле).",
                    new AcceptableValueRange<float>(0f, 120f)));
            // The default key is a non-empty string, and no validator is attached.
            RequireKey = c.Bind("Tower", "RequireKey", "defeated_fader",
                "Ключ мира, без которого расписание не ставит башню (defeated_fader — после победы над Фейдером). Пусто — без условия. На постановку командой не влияет.");
            // The range sets the lower bound at 500 m, so the search radius cannot be reduced to
            // zero.
            SearchRadius = c.Bind("Tower", "SearchRadius", 3000f,
                new ConfigDescription("Расписание ищет площадку в этом радиусе (м) вокруг случайного игрока на поверхности, от ближних зон к дальним.",
                    new AcceptableValueRange<float>(500f, 10000f)));
            MinPlayerDistance = c.Bind("Tower", "MinPlayerDistance", 300f,
                new ConfigDescription("Башня по расписанию и по tower start find не ставится ближе стольких метров к любому игроку на поверхности: она не возникает на глазах. На постановку в заданной точке (tower start [x z]) не влияет.",
                    new AcceptableValueRange<float>(0f, 2000f)));
            EventDistance = c.Bind("Tower", "EventDistance", 200f,
                new ConfigDescription("Башня не ставится ближе стольких метров к лагерю отступников, кораблю контрабандиста и к зонам, занятым охотой на изгоя, маршрутом пиратов и Охотой за головами. 0 — без этой проверки.",
                    new AcceptableValueRange<float>(0f, 2000f)));
            BaseDistance = c.Bind("Tower", "BaseDistance", 150f,
                new ConfigDescription("Башня по расписанию и по tower start find не ставится, если ближе стольких метров "
                    + "к её центру есть вещи игроков: постройки, надгробия, подставки с предметами, приручённые существа. 0 — без этой проверки (остаётся только проверка самой площадки). "
                    + "На постановку в заданной точке (tower start [x z]) не влияет.",
                    new AcceptableValueRange<float>(0f, 1000f)));
            // 0 is within the range, and the 600 s upper bound is plain seconds, with no
            // conversion in Times().
            PingSeconds = c.Bind("Tower", "PingSeconds", 4f,
                new ConfigDescription("Как часто сервер ставит всем игрокам пинг «Осада башни» в точке башни, с (метка пинга живёт на карте около 5 с: при большем значении она мигает). 0 — без пинга. Пинг прекращается, когда сундук опустел или башне пора уйти.",
                    new AcceptableValueRange<float>(0f, 600f)));
        }
    }
}
