/*
 * Declares the admin-only settings for the smuggler ship and mercenary squads, binds them to a
 * BepInEx config file, and turns them into a SmugglerNumbers snapshot. Bind must run before
 * Numbers, SmugglerLines or MercLines, since those read the entries it assigns. Numbers converts
 * hours and minutes to seconds and parses the squad prices through MercRules.ParsePrices. It also
 * combines both enable switches with Plugin.Enabled. The two line methods format the current raw
 * values for display.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;

namespace Renegades
{
    // Ключи контрабандиста и наёмников.
    internal static class SmugglerConfig
    {
        internal static ConfigEntry<bool> SmugglerEnabled;
        internal static ConfigEntry<float> EveryHours;
        internal static ConfigEntry<float> StayMinutes;
        internal static ConfigEntry<int> MetalPrice;
        internal static ConfigEntry<int> MetalPerVisit;

        internal static ConfigEntry<bool> MercsEnabled;
        internal static ConfigEntry<string> SquadPrices;
        internal static ConfigEntry<int> TokenCost;
        internal static ConfigEntry<float> ServiceMinutes;
        internal static ConfigEntry<int> MaxSquads;
        internal static ConfigEntry<float> CatchUpMeters;
        internal static ConfigEntry<float> CatchUpSeconds;
        internal static ConfigEntry<float> OfflineGraceSeconds;


        /// <summary>
        /// Every setting goes through this, which marks it IsAdminOnly for the configuration
        /// manager; a null range means no acceptable-value limit.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Section and key names are what the config file stores, so renaming one makes existing
        /// saved values fall back to the defaults.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            // Все ключи — только для администратора.
            SmugglerEnabled = c.Bind("Smuggler", "Enabled", true, Admin(
                "Корабль контрабандиста встаёт на якорь по расписанию. false — новых стоянок "
                + "нет, стоящий корабль достаивает срок."));
            // The range of 0.1 to 720 hours means six minutes up to 30 days between visit starts.
            EveryHours = c.Bind("Smuggler", "EveryHours", 24f, Admin(
                "Часов реального времени между стоянками (от начала прошлой).",
                new AcceptableValueRange<float>(0.1f, 720f)));
            StayMinutes = c.Bind("Smuggler", "StayMinutes", 120f, Admin(
                "Сколько минут корабль стоит на якоре.",
                new AcceptableValueRange<float>(1f, 1440f)));
            MetalPrice = c.Bind("Smuggler", "MetalPrice", 1, Admin(
                "Монет на счёт игрока (счёт Tame Lab) за 1 чёрный металл, проданный в окне "
                + "контрабандиста. Баланс: сток чёрного металла и второй источник монет после "
                + "Скупщика; монеты идут на наём и на ручных существ Лавки.",
                new AcceptableValueRange<int>(1, 1000)));
            // Zero is the no-limit value, which is why this range starts at 0 while MetalPrice
            // starts at 1.
            MetalPerVisit = c.Bind("Smuggler", "MetalPerVisit", 0, Admin(
                "Сколько чёрного металла контрабандист покупает у одного игрока (счёта) за "
                + "стоянку; 0 — без предела. Сверх предела не берёт.",
                new AcceptableValueRange<int>(0, 1000000)));


            MercsEnabled = c.Bind("Mercenaries", "Enabled", true, Admin(
                "Наём отрядов у контрабандиста. false — наём закрыт, нанятые дослуживают."));
            // Stored as free text with no acceptable-value range; it is checked only when Numbers
            // parses it.
            SquadPrices = c.Bind("Mercenaries", "SquadPrices", "60,90,120", Admin(
                "Монеты со счёта игрока за отряд: пара, тройка, тройка с магом. Неверная строка — 60,90,120 и предупреждение."));
            TokenCost = c.Bind("Mercenaries", "TokenCost", 1, Admin(
                "Жетонов клана за наём любого отряда (сверх монет).",
                new AcceptableValueRange<int>(0, 50)));
            ServiceMinutes = c.Bind("Mercenaries", "ServiceMinutes", 30f, Admin(
                "Срок службы отряда, минут реального времени. Баланс: отряд тира мира "
                + "усиливает игрока в лагерях, охотах и на боссах — срок, цена и MaxSquads это сдерживают.",
                new AcceptableValueRange<float>(1f, 600f)));
            MaxSquads = c.Bind("Mercenaries", "MaxSquads", 5, Admin(
                "Сколько отрядов может служить на сервере одновременно.",
                new AcceptableValueRange<int>(0, 30)));
            CatchUpMeters = c.Bind("Mercenaries", "CatchUpMeters", 100f, Admin(
                "Отряд дальше этого от нанявшего переносится к нему (порталы, корабль, подземелья).",
                new AcceptableValueRange<float>(30f, 1000f)));
            CatchUpSeconds = c.Bind("Mercenaries", "CatchUpSeconds", 5f, Admin(
                "Сколько секунд отряд должен быть дальше CatchUpMeters до переноса.",
                new AcceptableValueRange<float>(1f, 120f)));
            OfflineGraceSeconds = c.Bind("Mercenaries", "OfflineGraceSeconds", 120f, Admin(
                "Сколько секунд отряд ждёт вышедшего (или погибшего и ещё не возродившегося) нанявшего; "
                + "потом распускается. Срок службы при этом идёт.",
                new AcceptableValueRange<float>(0f, 3600f)));

        }

        /// <summary>
        /// Last unparsable SquadPrices text that was warned about; a different bad string warns
        /// again, and so does an earlier one coming back, since only the latest is kept.
        /// </summary>
        private static string _warned;

        // Неверный SquadPrices не роняет чтение: предупреждение пишется один раз на строку.
        internal static SmugglerNumbers Numbers()
        {
            var raw = SquadPrices.Value;
            // ok tells whether the text parsed; prices is used either way.
            var prices = MercRules.ParsePrices(raw, out var ok);
            if (!ok && _warned != raw)
            {
                _warned = raw;
                Plugin.Log.LogWarning("Отступники: Mercenaries.SquadPrices «" + raw
                    + "» не разобрана — взяты 60,90,120.");
            }
            // With the defaults, EveryHours 24 gives EverySeconds 86400, StayMinutes 120 gives
            // StaySeconds 7200 and ServiceMinutes 30 gives ServiceSeconds 1800. With
            // Plugin.Enabled off, both the smuggler and the mercenaries are disabled whatever
            // their own switches say. A new snapshot is built on every call, so edited settings
            // show up on the next read.
            return new SmugglerNumbers
            {
                SmugglerEnabled = Plugin.Enabled.Value && SmugglerEnabled.Value,
                EverySeconds = EveryHours.Value * 3600.0,
                StaySeconds = StayMinutes.Value * 60.0,
                MetalPrice = MetalPrice.Value,
                MetalPerVisit = MetalPerVisit.Value,
                MercsEnabled = Plugin.Enabled.Value && MercsEnabled.Value,
                TokenCost = TokenCost.Value,
                SquadPrices = prices, ServiceSeconds = ServiceMinutes.Value * 60.0, MaxSquads = MaxSquads.Value,
                CatchUpMeters = CatchUpMeters.Value,
                CatchUpSeconds = CatchUpSeconds.Value,
                OfflineGraceSeconds = OfflineGraceSeconds.Value,
            };
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator regardless of the server's
        /// locale. The format shows up to three decimals with no trailing zeros, so 24 prints as 24
        /// and 2.5 as 2.5.
        /// </summary>
        private static string V(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        // Строки текущих значений ключей контрабандиста.
        internal static IEnumerable<string> SmugglerLines()
        {
            // Booleans interpolate as True or False, and floats go through V so the text stays
            // culture-independent.
            yield return $"Smuggler.Enabled = {SmugglerEnabled.Value}";
            yield return "Smuggler.EveryHours = " + V(EveryHours.Value);
            yield return "Smuggler.StayMinutes = " + V(StayMinutes.Value);
            yield return $"Smuggler.MetalPrice = {MetalPrice.Value}";
            yield return $"Smuggler.MetalPerVisit = {MetalPerVisit.Value}";
        }

        /// <summary>
        /// Same format as SmugglerLines; the price string is shown as stored, inside guillemets,
        /// even when it is unparsable and Numbers falls back to other prices.
        /// </summary>
        internal static IEnumerable<string> MercLines()
        {
            yield return $"Mercenaries.Enabled = {MercsEnabled.Value}";
            yield return "Mercenaries.SquadPrices = «" + SquadPrices.Value + "»";
            yield return $"Mercenaries.TokenCost = {TokenCost.Value}";
            yield return "Mercenaries.ServiceMinutes = " + V(ServiceMinutes.Value);
            yield return $"Mercenaries.MaxSquads = {MaxSquads.Value}";
            yield return "Mercenaries.CatchUpMeters = " + V(CatchUpMeters.Value);
            yield return "Mercenaries.CatchUpSeconds = " + V(CatchUpSeconds.Value);
            yield return "Mercenaries.OfflineGraceSeconds = " + V(OfflineGraceSeconds.Value);
        }
    }
}
