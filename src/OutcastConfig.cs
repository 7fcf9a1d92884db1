/*
 * Declares the server's outcast-hunt settings in the "Outcast" section of a BepInEx config file,
 * most of them with an allowed range. Bind must run before Numbers or Lines, because both read
 * .Value from the static entries, which stay null until then. Numbers copies part of the settings
 * into an OutcastNumbers object, and Lines turns every value, plus three entries kept on Plugin,
 * into text lines.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Renegades.Core;

namespace Renegades
{
    // Параметры изгоя (серверные).
    internal static class OutcastConfig
    {
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Float settings, each bound through F with its own range.
        /// </summary>
        internal static ConfigEntry<float> IntervalHours, FirstDelayMinutes, LifetimeHours, MinDistance, MaxDistance,
            DespawnDistance, PingSeconds, SearchWiden, RetryMinutes, MaxRelief, MageChance, RewardPingSeconds;
        internal static ConfigEntry<int> Stars, Mages;
        internal static ConfigEntry<string> Retinue;

        /// <summary>
        /// Binds a float in the Outcast section; BepInEx clamps values outside [min, max] to the
        /// nearest bound.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile c, string key, float value, float min, float max, string description)
        {
            return c.Bind("Outcast", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        internal static void Bind(ConfigFile c)
        {
            // A plain bool with no range; per its description, it controls only automatic
            // scheduling.
            Enabled = c.Bind("Outcast", "Enabled", true,
                "Сервер сам начинает охоту на изгоя по расписанию. false — новых нет, идущая доживает срок. Команда outcast start работает и при false.");
            IntervalHours = F(c, "IntervalHours", 24f, 0.05f, 336f,
                "Часов реального времени между охотами (от начала предыдущей).");
            FirstDelayMinutes = F(c, "FirstDelayMinutes", 60f, 0f, 1440f,
                "Первая охота после запуска сервера — не раньше чем через столько минут.");
            LifetimeHours = F(c, "LifetimeHours", 3f, 0.05f, 48f,
                "Срок охоты от начала, часов реального времени: потом изгой и свита уходят без добычи.");
            MinDistance = F(c, "MinDistance", 600f, 100f, 5000f,
                "Ближняя граница кольца вокруг игроков на поверхности, м. С 0.4.1 — и наименьшее расстояние от места изгоя до любого игрока.");
            MaxDistance = F(c, "MaxDistance", 1500f, 150f, 8000f,
                "Дальняя граница кольца, м.");
            SearchWiden = F(c, "SearchWiden", 2f, 1f, 4f,
                "0.4.1: если в кольце MinDistance…MaxDistance вокруг игроков места нет, поиск расширяет его до MaxDistance × это. 1 — не расширять. Место — любая суша открытых биомов (тир 1…открытый; 0.8.0: и Дальний Север, когда открыт тир 8), не обязательно биом тира охоты.");
            MaxRelief = F(c, "MaxRelief", 10f, 0f, 50f,
                "0.4.1: наибольший перепад высот генератора в круге 6 м вокруг места изгоя, м (мягкий потолок: построек нет, но на скале или столбе Туманных земель с ним не сразиться). 0 — перепад не проверяется.");
            RetryMinutes = F(c, "RetryMinutes", 5f, 1f, 120f,
                "0.4.1: место не нашлось — расписание пробует снова через столько минут.");
            DespawnDistance = F(c, "DespawnDistance", 150f, 0f, 2000f,
                "По сроку изгой и свита уходят, только когда ближе этого к ним нет игроков (но не дольше ещё часа), м.");
            PingSeconds = F(c, "PingSeconds", 4f, 1f, 60f,
                "Как часто сервер ставит всем игрокам пинг «Изгой · имя» в точке изгоя, с.");
            // Bound with an int range, so a value such as 3 in the file is clamped to 2.
            Stars = c.Bind("Outcast", "Stars", 1,
                new ConfigDescription("Звёзды изгоя (0–2). Две звезды (уровень 3) не ставить, пока не проверены правила Expand World Prefabs на боевом: правило «звёздной добычи» может выдать набор босса.",
                    new AcceptableValueRange<int>(0, 2)));
            // Stored as free text with no range check here; the default "2,2" gives the two
            // retinue counts.
            Retinue = c.Bind("Outcast", "Retinue", "2,2",
                "Свита изгоя: «щитоносцев,берсерков» (0–6 каждое), без звёзд, обычное снаряжение тира, без добычи.");
            Mages = c.Bind("Outcast", "Mages", 1,
                new ConfigDescription(
                    "0.5.0: магов в свите изгоя на тирах 6–8 (0–3, сверх Retinue), без звёзд и добычи; школа случайная, при двух и больше — не все одной школы и не больше одного мага поддержки. На тирах 1–5 не действует.",
                    new AcceptableValueRange<int>(0, 3)));
            MageChance = F(c, "MageChance", 0.3f, 0f, 1f,
                "0.5.0: вероятность, что изгой тиров 6–8 — маг, если в пуле [TierN] RewardPool есть магическая наградная вещь (посох стихий или крови, награда с заклинанием двергов). Изгой-маг дерётся посохом отступника своей школы (по вещи: огонь или лёд, иначе случайная), носит наградную броню пула и одежду мага, а выпадает именно магическая вещь. Нет такой вещи — изгой обычный. 0 — никогда, 1 — всегда.");
            // The first piece is an interpolated string with no placeholders; the parts are joined
            // by concatenation.
            RewardPingSeconds = F(c, "RewardPingSeconds", 120f, 0f, 1800f,
                $"0.8.1: сколько секунд после выпадения награды изгоя сервер повторяет пинг «Награда изгоя» в её точке (раз в PingSeconds) "
                + "ударившим в сети и всем игрокам ближе 300 м к ней. 0 — без метки (сообщение ударившим рядом остаётся). "
                + "Метка живёт в памяти сервера: после перезапуска её нет.");
        }

        /// <summary>
        /// A snapshot of six values taken at call time; a later config change needs a new call to
        /// show up.
        /// </summary>
        internal static OutcastNumbers Numbers()
        {
            return new OutcastNumbers
            {
                Enabled = Enabled.Value,
                IntervalHours = IntervalHours.Value,
                FirstDelayMinutes = FirstDelayMinutes.Value,
                LifetimeHours = LifetimeHours.Value,
                Mages = Mages.Value,
                MageChance = MageChance.Value,
            };
        }

        /// <summary>
        /// Up to three decimals, trailing zeros dropped, always a dot: 24 gives "24", 0.05 gives
        /// "0.05", 1.23456 gives "1.235".
        /// </summary>
        private static string V(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An iterator, so each value is read when its line is enumerated, not when Lines is
        /// called.
        /// </summary>
        internal static IEnumerable<string> Lines()
        {
            yield return $"Outcast.Enabled = {Enabled.Value}";
            yield return "Outcast.IntervalHours = " + V(IntervalHours.Value);
            yield return "Outcast.FirstDelayMinutes = " + V(FirstDelayMinutes.Value);
            yield return "Outcast.LifetimeHours = " + V(LifetimeHours.Value);
            yield return "Outcast.MinDistance = " + V(MinDistance.Value);
            yield return "Outcast.MaxDistance = " + V(MaxDistance.Value);
            yield return "Outcast.SearchWiden = " + V(SearchWiden.Value);
            yield return "Outcast.RetryMinutes = " + V(RetryMinutes.Value);
            yield return "Outcast.MaxRelief = " + V(MaxRelief.Value);
            yield return "Outcast.DespawnDistance = " + V(DespawnDistance.Value);
            yield return "Outcast.PingSeconds = " + V(PingSeconds.Value);
            yield return $"Outcast.Stars = {Stars.Value}";
            // Guillemets around the text make an empty or space-padded value visible.
            yield return "Outcast.Retinue = «" + Retinue.Value + "»";
            yield return $"Outcast.Mages = {Mages.Value}";
            yield return "Outcast.MageChance = " + V(MageChance.Value);
            yield return "Outcast.RewardPingSeconds = " + V(RewardPingSeconds.Value);
            // These last three values come from entries declared on Plugin, not in this class.
            yield return "Outcast.HealthMultiplier = " + V(Plugin.OutcastHealth.Value);
            yield return "Outcast.DamageMultiplier = " + V(Plugin.OutcastDamage.Value);
            yield return "Outcast.Tokens = «" + Plugin.OutcastTokens.Value + "»";
        }
    }
}
