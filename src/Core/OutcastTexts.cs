/*
 * Builds the player-facing lines of the outcast hunt from the outcast's name, tier, durations and
 * drop place text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Renegades.Core
{
    // Реплики охоты на изгоя
    public static class OutcastTexts
    {
        public const string Word = "Изгой";

        // Имя изгоя плюс уточнение: «Изгой · Гарм», а не bare «Гарм»
        public static string PingName(string name) { return Word + " · " + name; }

        public const string RewardPingName = "Награда изгоя";
        public const string RewardPingDetail = "{dist}";

        /// <summary>
        /// One hour or more shows one decimal, so 1.5 gives "1.5 ч". Less is rounded up to whole
        /// minutes: 0.26 hours gives 16 мин and 0.999 gives 60 мин.
        /// </summary>
        public static string Hours(double hours)
        {
            return hours >= 1
                ? hours.ToString("0.#", CultureInfo.InvariantCulture) + " ч"
                : Math.Ceiling(hours * 60).ToString("0", CultureInfo.InvariantCulture) + " мин";
        }

        public static string Appeared(string name, int tier, double hours)
        {
            return "Изгой " + name + " объявился (" + CampTexts.Biome(tier) + "): "
                + "на нём наградные вещи, одна достанется победителю. Метка на карте, срок " + Hours(hours) + ".";
        }

        // Пустые имена в списке пропускаются
        public static string Killed(string name, IEnumerable<string> names, bool itemDropped, string where = null)
        {
            var shown = string.Join(", ", (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToArray());
            // There are three endings: a failed drop asks players to tell an administrator, a
            // missing where says the item lies at the death spot, and otherwise the given place is
            // named. An empty name list leaves just "убит."
            return "Изгой " + name + " убит" + (shown == "" ? "." : ": " + shown + ".")
                + (!itemDropped ? " Вещь выложить не удалось — сообщите администратору."
                    : string.IsNullOrEmpty(where) ? " На месте гибели лежит его вещь."
                    : " Его вещь лежит " + where + ".");
        }

        public static string RewardNotice(string name, string where, bool mark)
        {
            return "Награда изгоя " + name + " лежит " + where + "." + (mark ? " Метка на карте." : "");
        }

        public static string PingDetail(double expiresAt, double now)
        {
            // Once expiresAt has passed, the detail gets an empty text instead of a countdown.
            return Elralix.Pings.PingChannels.Detail(RewardPingDetail,
                now < expiresAt ? "уйдёт через " + Elralix.Pings.PingChannels.Minutes(expiresAt - now) : "");
        }

        // Сгинул посреди охоты без боя
        public static string Perished(string name) { return "Изгой " + name + " сгинул без боя."; }

        // Срок вышел без убийства
        public static string Gone(string name) { return "Изгой " + name + " ушёл."; }
    }
}
