/*
 * Declares the settings for renegade camps in BepInEx config: the timing, placement, garrison and
 * reward values, and one RewardPool entry per tier. Bind must run once first. It creates every
 * entry in the "Camps" section and one in each of the sections "Tier1" to "Tier8". Until then the
 * entry fields are null, and Numbers and Lines would throw when they read .Value. Numbers copies
 * part of the current values into a CampNumbers object. Lines lists all values as text, in the
 * same order as Bind registers them.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;

namespace Renegades
{
    // Реестр лагерей отступников, секция Camps (BepInEx-конфигурация). Lines() выдаёт текущие
    // значения в порядке привязки.
    internal static class CampConfig
    {
        /// <summary>
        /// Each field holds the live ConfigEntry, so a read of .Value returns whatever value the
        /// entry has at that moment.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> IntervalHours, FirstDelayMinutes;
        internal static ConfigEntry<int> MaxActive;
        /// <summary>
        /// Each bound is range-checked on its own, so nothing here stops MinDistance from being
        /// larger than MaxDistance.
        /// </summary>
        internal static ConfigEntry<float> MinDistance, MaxDistance, MinPlayerDistance, Spacing;
        internal static ConfigEntry<float> MaxRelief, MaxReliefRelaxed, SearchWiden;
        internal static ConfigEntry<float> RevealDistance, PingSeconds;
        internal static ConfigEntry<float> LifetimeHours, CleanupMinutes;
        /// <summary>
        /// GarrisonMin and GarrisonMax are also bound separately, each within 1–10, and nothing
        /// here makes Min no larger than Max.
        /// </summary>
        internal static ConfigEntry<int> GarrisonMin, GarrisonMax, LeaderStars, MemberStars, Mages;
        internal static ConfigEntry<float> LeaderMageChance;

        /// <summary>
        /// Binds a float in the "Camps" section with an AcceptableValueRange, which BepInEx uses to
        /// clamp the value into [min, max].
        /// </summary>
        static ConfigEntry<float> F(ConfigFile c, string key, float value, float min, float max, string description)
        {
            return c.Bind("Camps", key, value,
                new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// The int counterpart of F, with the same section and the same range clamping.
        /// </summary>
        static ConfigEntry<int> I(ConfigFile c, string key, int value, int min, int max, string description)
        {
            return c.Bind("Camps", key, value,
                new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }

        /// <summary>
        /// Registers every entry. Besides the "Camps" section, it fills RewardPool[1] to
        /// RewardPool[8] with one entry each from the sections "Tier1" to "Tier8".
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Enabled, ChestPrefab and ChestTokens use the plain Bind overload, so they have no
            // acceptable-value range.
            Enabled = c.Bind("Camps", "Enabled", true,
                "Сервер сам ставит лагеря отступников по расписанию. false — новых нет, стоящие " +
                "доживают свой срок и убираются. Команда camp start работает и при false.");
            IntervalHours = F(c, "IntervalHours", 6f, 0.05f, 168f,
                "Часов реального времени между постановками лагерей (от старта предыдущего).");
            MaxActive = I(c, "MaxActive", 2, 0, 10,
                "Сколько лагерей может стоять одновременно (вместе с разбитыми, ждущими уборки). 0 — расписание не ставит.");
            FirstDelayMinutes = F(c, "FirstDelayMinutes", 10f, 0f, 1440f,
                "Первый лагерь после запуска сервера — не раньше чем через столько минут (и при игроке на поверхности).");
            MinDistance = F(c, "MinDistance", 400f, 100f, 5000f,
                "Ближняя граница кольца вокруг случайного игрока на поверхности, м.");
            MaxDistance = F(c, "MaxDistance", 1200f, 150f, 8000f,
                "Дальняя граница кольца, м.");
            MinPlayerDistance = F(c, "MinPlayerDistance", 150f, 0f, 2000f,
                "Ни одного игрока ближе к месту лагеря при постановке, м: лагерь не возникает на глазах.");
            Spacing = F(c, "Spacing", 500f, 0f, 5000f,
                "Не ближе к другому лагерю отступников, м.");
            MaxRelief = F(c, "MaxRelief", 3f, 0.5f, 20f,
                "Наибольший перепад высот генератора в круге лагеря (12 м), м. Рельеф не выравнивается.");
            // This relaxed limit shares MaxRelief's 0.5–20 range, and nothing here ties the two
            // values together.
            MaxReliefRelaxed = F(c, "MaxReliefRelaxed", 6f, 0.5f, 20f,
                "0.4.1: если при Camps.MaxRelief места нет, поиск пробует перепад ×1,5 и ×2, но не больше этого, м. Не больше MaxRelief — смягчения нет. Детали лагеря ставятся по высоте земли в своих точках: на перепаде 4–6 м частокол и навесы стоят ступенями.");
            SearchWiden = F(c, "SearchWiden", 2f, 1f, 4f,
                "0.4.1: если в кольце MinDistance…MaxDistance места нет, поиск расширяет его до MaxDistance × это. 1 — не расширять.");
            RevealDistance = F(c, "RevealDistance", 250f, 30f, 2000f,
                "Ближе этого игрок получает сообщение (один раз) и метку на карте (пинг, повторяется); лагерь убирается, только когда ближе никого нет, м.");
            PingSeconds = F(c, "PingSeconds", 5f, 1f, 60f,
                "Повтор пинга лагеря игрокам рядом, с.");
            LifetimeHours = F(c, "LifetimeHours", 24f, 0.05f, 336f,
                "Срок лагеря от постановки, часов реального времени.");
            CleanupMinutes = F(c, "CleanupMinutes", 30f, 0f, 1440f,
                "Сколько минут разбитый лагерь (с сундуком) стоит до уборки.");
            GarrisonMin = I(c, "GarrisonMin", 4, 1, 10,
                "Наименьший гарнизон без вожака.");
            GarrisonMax = I(c, "GarrisonMax", 6, 1, 10,
                "Наибольший гарнизон без вожака.");
            LeaderStars = I(c, "LeaderStars", 1, 0, 2,
                "Звёзды вожака лагеря.");
            MemberStars = I(c, "MemberStars", 0, 0, 2,
                "Звёзды рядовых лагеря.");
            Mages = I(c, "Mages", 1, 0, 3,
                "0.5.0: в лагерях тиров 6–7 столько рядовых (0–3; сначала без роли) — маги; школа случайная, при двух и больше — не все одной школы и не больше одного мага поддержки. На тирах 1–5 не действует. Баланс: маг держит дистанцию и бьёт по площади, поддержка ставит барьер на раненых своих — лагерь труднее взять наскоком.");
            LeaderMageChance = F(c, "LeaderMageChance", 0.25f, 0f, 1f,
                "0.5.0: вероятность, что вожак лагеря тиров 6–7 — маг (огонь или лёд, не поддержка), с прежними множителями вожака и аурой. 0 — никогда, 1 — всегда.");
            // Any string is accepted here; a value that is not a known prefab is handled outside
            // this class.
            ChestPrefab = c.Bind("Camps", "ChestPrefab", DefaultChest,
                "Сундук, который появляется у костра разбитого лагеря (игровая деталь с Container). " +
                "Неизвестный — piece_chest_wood и предупреждение.");
            // The default is DefaultChestTokens, and the format is not checked at bind time.
            ChestTokens = c.Bind("Camps", "ChestTokens", DefaultChestTokens,
                "Жетоны клана в сундуке: семь пар «мин-макс» по тирам 1–7 (0–50; 0-0 — нет). Лагерей тира 8 нет (0.8.0): восьмая пара допускается и не используется. " +
                "Неверная строка — значения по умолчанию этой настройки и предупреждение.");
            RewardCount = I(c, "RewardCount", 1, 0, 5,
                "Сколько наград Event Rewards получает каждый ударивший член лагеря игрок. 0 — наград нет.");
            // Index 0 of RewardPool is never bound, so tiers use indices 1–8 directly. The section
            // name uses invariant-culture formatting, giving "Tier1" and so on.
            for (int i = 1; i <= 8; i++)
            {
                RewardPool[i] = c.Bind("Tier" + i.ToString(CultureInfo.InvariantCulture), "RewardPool", "",
                    i <= 7
                        ? "Награды Event Rewards за лагерь тира " + i + " (" + RenegadeTiers.Get(i).Biome +
                          "): id через запятую, одна случайная на награду. " +
                          "Пусто — наград нет. По правилу N и N−1 (решение 0042): награды этого и предыдущего биома. " +
                          "Из этого же пула — снаряжение и выпадающая вещь изгоя и наградная вещь трюма пиратов тира."
                        : "0.8.0: награды тира " + i + " (" + RenegadeTiers.Get(i).Biome + ") — лагерей этого тира нет: снаряжение и выпадающая вещь изгоя тира " + i + ", " +
                          "наградная вещь трюма пиратов тира. Пусто — изгой берёт тир ниже с непустым пулом, трюм — пул тира 7. " +
                          "По правилу N и N−1 (решение 0042).");
            }
        }

        // Снимок настроек лагеря (CampNumbers).
        internal static CampNumbers Numbers()
        {
            return new CampNumbers
            {
                Enabled = Enabled.Value, IntervalHours = IntervalHours.Value, MaxActive = MaxActive.Value,
                FirstDelayMinutes = FirstDelayMinutes.Value, LifetimeHours = LifetimeHours.Value,
                CleanupMinutes = CleanupMinutes.Value, GarrisonMin = GarrisonMin.Value, GarrisonMax = GarrisonMax.Value,
                LeaderStars = LeaderStars.Value, MemberStars = MemberStars.Value, Mages = Mages.Value,
                LeaderMageChance = LeaderMageChance.Value
            };
        }

        /// <summary>
        /// Formats a float with at most three decimals, no trailing zeros and a '.' separator in
        /// any locale. For example, 6 gives "6", 0.05 gives "0.05" and 0.3333 gives "0.333".
        /// </summary>
        static string V(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works as an iterator, so each value is read when the caller reaches that line, not when
        /// Lines() is called. The order matches Bind.
        /// </summary>
        internal static IEnumerable<string> Lines()
        {
            // A bool concatenated into a string prints as "True" or "False".
            yield return "Camps.Enabled = " + Enabled.Value;
            yield return "Camps.IntervalHours = " + V(IntervalHours.Value);
            yield return "Camps.MaxActive = " + MaxActive.Value;
            yield return "Camps.FirstDelayMinutes = " + V(FirstDelayMinutes.Value);
            yield return "Camps.MinDistance = " + V(MinDistance.Value);
            yield return "Camps.MaxDistance = " + V(MaxDistance.Value);
            yield return "Camps.MinPlayerDistance = " + V(MinPlayerDistance.Value);
            yield return "Camps.Spacing = " + V(Spacing.Value);
            yield return "Camps.MaxRelief = " + V(MaxRelief.Value);
            yield return "Camps.MaxReliefRelaxed = " + V(MaxReliefRelaxed.Value);
            yield return "Camps.SearchWiden = " + V(SearchWiden.Value);
            yield return "Camps.RevealDistance = " + V(RevealDistance.Value);
            yield return "Camps.PingSeconds = " + V(PingSeconds.Value);
            yield return "Camps.LifetimeHours = " + V(LifetimeHours.Value);
            yield return "Camps.CleanupMinutes = " + V(CleanupMinutes.Value);
            yield return "Camps.GarrisonMin = " + GarrisonMin.Value;
            yield return "Camps.GarrisonMax = " + GarrisonMax.Value;
            yield return "Camps.LeaderStars = " + LeaderStars.Value;
            yield return "Camps.MemberStars = " + MemberStars.Value;
            yield return "Camps.Mages = " + Mages.Value;
            yield return "Camps.LeaderMageChance = " + V(LeaderMageChance.Value);
            yield return "Camps.ChestPrefab = " + ChestPrefab.Value;
            // The string value is wrapped in «», so an empty or space-padded value stays visible.
            yield return "Camps.ChestTokens = «" + ChestTokens.Value + "»";
            yield return "Camps.RewardCount = " + RewardCount.Value;
            // Lists tiers 1–8, the same range that Bind fills. Index 0 is skipped.
            for (int i = 1; i <= 8; i++)
            {
                yield return "Tier" + i + ".RewardPool = «" + RewardPool[i].Value + "»";
            }
        }

        /// <summary>
        /// Has nine slots so that the tier number can be used as the index.
        /// </summary>
        internal static readonly ConfigEntry<string>[] RewardPool = new ConfigEntry<string>[9];

        /// <summary>
        /// Used as the default for ChestPrefab.
        /// </summary>
        internal const string DefaultChest = "piece_chest_wood";
        // Seven pairs, tiers 1–7.
        internal const string DefaultChestTokens = "2-3,3-4,4-6,5-8,6-10,8-12,10-15";
        internal static ConfigEntry<string> ChestPrefab;
        internal static ConfigEntry<string> ChestTokens;
        // Event Rewards: сколько наград получает каждый ударивший член лагеря;
        // пулы — секции TierN, по одной на каждый из восьми тиров.
        internal static ConfigEntry<int> RewardCount;
    }
}
