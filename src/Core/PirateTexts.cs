/*
 * Builds the Russian player-facing messages for pirate-ship events. Fixed lines are constants, and
 * the formatters fill in the biome via CampTexts.Biome(tier), durations via CampPlanner.Minutes or
 * PingChannels.Minutes, and crew names; nothing is stored between calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    // Тексты пиратских кораблей.
    public static class PirateTexts
    {
        public const string Sunk = "Пиратский корабль пошёл ко дну до абордажа — груз пропал.";
        public const string HoldClosed = "Трюм заперт: сначала перебейте команду.";
        public const string HelmLocked = "Пиратский корабль не слушается руля.";
        public const string PingName = "Пираты";

        public static string Names(IEnumerable<string> names)
        {
            // Null input gives an empty string; null or empty names are dropped before joining
            // with a comma and space.
            return string.Join(", ", (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)));
        }

        public static string Opened(IEnumerable<string> names)
        {
            var killed = Names(names);
            // With no names the sentence ends straight after the opening phrase with a period.
            return "Пираты перебиты, трюм открыт" + (killed == "" ? "." : ": " + killed + ".");
        }

        public static string Started(int tier, string leader, int archers)
        {
            return string.Format("Пиратский корабль ({0}): вождь {1}, лучников {2}.",
                CampTexts.Biome(tier), leader, archers);
        }

        public const string Foundered = "Пиратский корабль пошёл ко дну — невывезенный груз утонул вместе с ним.";
        public const string Fog = "Пираты ушли в туман.";
        public const string ChaseStarted = "Пиратский корабль погнался за вами! Уходите под полным парусом по ветру — или к берегу.";

        // состав команды одной строкой; mages (null = без магов) — маг-вождь и число магов
        public static string Crew(string leader, int archers, MageRoster mages)
        {
            // A null roster gives neither a mage marker on the leader nor a mage count; the count
            // is appended only when above zero.
            var word = mages != null && mages.Leader != MageSchool.None ? leader + " (маг)" : leader;
            var magesN = mages != null ? mages.Members.Count : 0;
            return string.Format("вождь {0}, лучников {1}", word, archers) + (magesN > 0 ? string.Format(", магов {0}", magesN) : "");
        }

        public static string Sighted(int tier, double lifetimeSeconds)
        {
            return "В море замечен пиратский корабль (" + CampTexts.Biome(tier) +
                   "). Уйдёт через " + CampPlanner.Minutes(lifetimeSeconds) + ".";
        }

        public static string Near(int tier, string leader, int archers)
        {
            // Same text without any mage details.
            return Near(tier, leader, archers, null);
        }

        public static string Near(int tier, string leader, int archers, MageRoster mages)
        {
            return "Пиратский корабль (" + CampTexts.Biome(tier) + "): " + Crew(leader, archers, mages) +
                   ". Перебейте команду — трюм откроется.";
        }

        // добавочный блок для пинга: что сейчас грозит кораблю
        public static string PingDetail(bool opened, double sinkAt, double expiresAt, double now)
        {
            // An opened ship shows time to sinking, otherwise time to leaving; once that time has
            // passed the part is empty, and the literal {dist} token goes in first.
            var eta = opened ? (sinkAt > now ? "на дно через " + Elralix.Pings.PingChannels.Minutes(sinkAt - now) : "")
                             : (expiresAt > now ? "уйдёт через " + Elralix.Pings.PingChannels.Minutes(expiresAt - now) : "");
            return Elralix.Pings.PingChannels.Detail(new[] { "{dist}", eta });
        }

        public static string Boarded(IEnumerable<string> names, double sinkSeconds)
        {
            var killed = Names(names);
            // Unlike Opened, this adds the sinking countdown after the names.
            return "Пираты перебиты, трюм открыт" + (killed == "" ? "" : ": " + killed) +
                   ". Через " + CampPlanner.Minutes(sinkSeconds) + " корабль пойдёт ко дну — вывозите груз.";
        }

        public static string Leak(int minutes)
        {
            return string.Format("В трюме течь: пиратский корабль пойдёт ко дну через {0} мин.", minutes);
        }

        // уход отложен, но не дольше заданного
        public static string Extended(double maxSeconds)
        {
            return "Пираты не уходят, пока вы рядом, — но не дольше " + CampPlanner.Minutes(maxSeconds) + ".";
        }

        // why — причина конца погони; пустое — без причины
        public static string ChaseEnded(string why)
        {
            // Null or empty why gives the bare sentence ending in a period.
            return "Пираты прекратили погоню" + (string.IsNullOrEmpty(why) ? "." : " (" + why + ").");
        }
    }
}
