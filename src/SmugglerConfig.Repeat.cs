/*
 * Declares the BepInEx settings for the smuggler ship and mercenary hire, turns them into a
 * SmugglerNumbers snapshot for the core and renders them as text lines. Bind must run first,
 * because every other member reads the ConfigEntry fields it fills and would hit a null reference
 * otherwise. Numbers reads the current values on each call, gates both feature flags by
 * Plugin.Enabled, converts hours and minutes to seconds and parses the squad price string, warning
 * once per bad value. SmugglerLines and MercLines report the raw settings as "Section.Key = value"
 * strings.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;
using static Renegades.Core.MercRules;

namespace Renegades;

/// <summary>Корабль контрабандиста и наём отрядов — отдельным файлом по той же причине, что
/// BoothConfig: чтобы тумблеры этих функций было видно рядом.</summary>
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
    /// Holds the last SquadPrices text that failed to parse, so Numbers logs one warning per
    /// distinct bad string instead of one per call; after text "a,b" warns, later calls with "a,b"
    /// stay silent, and only a different bad string warns again.
    /// </summary>
    private static string _warned;

    /// <summary>
    /// Every entry goes through this so all of them carry IsAdminOnly; a null range leaves the
    /// entry without an acceptable-value check.
    /// </summary>
    private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    /// <summary>
    /// The AcceptableValueRange arguments bound what BepInEx accepts for each entry; entries bound
    /// without one, the two enable flags and SquadPrices, have no such bound, which is why
    /// SquadPrices is validated later by ParsePrices.
    /// </summary>
    internal static void Bind(ConfigFile c)
    {
        SmugglerEnabled = c.Bind("Smuggler", "Enabled", true, Admin(
            "Корабль контрабандиста встаёт на якорь по расписанию. false — новых стоянок нет, "
            + "стоящий корабль достаивает срок."));
        EveryHours = c.Bind("Smuggler", "EveryHours", 24f, Admin(
            "Часов реального времени между стоянками (от начала прошлой).",
            new AcceptableValueRange<float>(0.1f, 720f)));
        StayMinutes = c.Bind("Smuggler", "StayMinutes", 120f, Admin(
            "Сколько минут корабль стоит на якоре.", new AcceptableValueRange<float>(1f, 1440f)));
        MetalPrice = c.Bind("Smuggler", "MetalPrice", 1, Admin(
            "Монет на счёт игрока (счёт Tame Lab) за 1 чёрный металл, проданный в окне "
            + "контрабандиста. Баланс: сток чёрного металла и второй источник монет после "
            + "Скупщика; монеты идут на наём и на ручных существ Лавки.",
            new AcceptableValueRange<int>(1, 1000)));
        MetalPerVisit = c.Bind("Smuggler", "MetalPerVisit", 0, Admin(
            "Сколько чёрного металла контрабандист покупает у одного игрока (счёта) за стоянку; "
            + "0 — без предела. Сверх предела не берёт.",
            new AcceptableValueRange<int>(0, 1000000)));

        MercsEnabled = c.Bind("Mercenaries", "Enabled", true, Admin(
            "Наём отрядов у контрабандиста. false — наём закрыт, нанятые дослуживают."));
        SquadPrices = c.Bind("Mercenaries", "SquadPrices", "60,90,120", Admin(
            "Монеты со счёта игрока за отряд: пара, тройка, тройка с магом. Неверная строка — 60,90,120 и предупреждение."));
        TokenCost = c.Bind("Mercenaries", "TokenCost", 1, Admin(
            "Жетонов клана за наём любого отряда (сверх монет).",
            new AcceptableValueRange<int>(0, 50)));
        ServiceMinutes = c.Bind("Mercenaries", "ServiceMinutes", 30f, Admin(
            "Срок службы отряда, минут реального времени. Баланс: отряд тира мира усиливает "
            + "игрока в лагерях, охотах и на боссах — срок, цена и MaxSquads это сдерживают.",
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

    /// <summary>То, что читает ядро.</summary>
    internal static SmugglerNumbers Numbers()
    {
        // The string is read once into a local so the parse, the comparison with _warned and the
        // warning text all use the same value.
        string text = SquadPrices.Value;
        int[] prices = ParsePrices(text, out bool ok);
        // Checking ok first means a valid string never touches _warned, so it keeps the last bad
        // text.
        if (!ok && _warned != text)
        {
            _warned = text;
            Plugin.Log.LogWarning(
                $"Отступники: Mercenaries.SquadPrices «{text}» не разобрана — взяты 60,90,120.");
        }
        // Each call builds a new snapshot from the values at that moment, so edited settings show
        // up on the next call.
        return new SmugglerNumbers
        {
            SmugglerEnabled = Plugin.Enabled.Value && SmugglerEnabled.Value,
            EverySeconds = EveryHours.Value * 3600.0, StaySeconds = StayMinutes.Value * 60.0,
            MetalPrice = MetalPrice.Value, MetalPerVisit = MetalPerVisit.Value,
            MercsEnabled = Plugin.Enabled.Value && MercsEnabled.Value,
            TokenCost = TokenCost.Value, SquadPrices = prices,
            ServiceSeconds = ServiceMinutes.Value * 60.0, MaxSquads = MaxSquads.Value,
            CatchUpMeters = CatchUpMeters.Value, CatchUpSeconds = CatchUpSeconds.Value,
            OfflineGraceSeconds = OfflineGraceSeconds.Value,
        };
    }

    /// <summary>
    /// Prints at most three decimals with a dot regardless of the server locale, so 0.1 prints as
    /// "0.1", 2.5 as "2.5" and 120 as "120".
    /// </summary>
    private static string V(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The iterator reads each value only when enumerated, and it shows the smuggler's own Enabled
    /// flag, not the value combined with Plugin.Enabled that Numbers produces.
    /// </summary>
    internal static IEnumerable<string> SmugglerLines()
    {
        yield return $"Smuggler.Enabled = {SmugglerEnabled.Value}";
        yield return $"Smuggler.EveryHours = {V(EveryHours.Value)}";
        yield return $"Smuggler.StayMinutes = {V(StayMinutes.Value)}";
        yield return $"Smuggler.MetalPrice = {MetalPrice.Value}";
        yield return $"Smuggler.MetalPerVisit = {MetalPerVisit.Value}";
    }

    internal static IEnumerable<string> MercLines()
    {
        yield return $"Mercenaries.Enabled = {MercsEnabled.Value}";
        // The raw text is shown in guillemets even when it failed to parse, so an admin sees
        // exactly what is set rather than the prices actually used.
        yield return $"Mercenaries.SquadPrices = «{SquadPrices.Value}»";
        yield return $"Mercenaries.TokenCost = {TokenCost.Value}";
        yield return $"Mercenaries.ServiceMinutes = {V(ServiceMinutes.Value)}";
        yield return $"Mercenaries.MaxSquads = {MaxSquads.Value}";
        yield return $"Mercenaries.CatchUpMeters = {V(CatchUpMeters.Value)}";
        yield return $"Mercenaries.CatchUpSeconds = {V(CatchUpSeconds.Value)}";
        yield return $"Mercenaries.OfflineGraceSeconds = {V(OfflineGraceSeconds.Value)}";
    }
}
