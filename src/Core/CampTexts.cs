using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>
    /// Тексты лагеря: что видит игрок по пингу, у костра и при разгроме.
    /// </summary>
    public static class CampTexts
    {
        public const string PingName = "Лагерь отступников";

        /// <summary>
        /// Passes the literal "{dist}" token instead of a distance.
        /// </summary>
        public static string PingDetail(int tier) => Elralix.Pings.PingChannels.Detail("{dist}", Biome(tier));

        /// <summary>Название биома тира для текстов игрока; неизвестный тир — пустая строка.</summary>
        public static string Biome(int tier)
        {
            // An unknown tier gives "", so texts then show empty parentheses.
            var spec = RenegadeTiers.Get(tier);
            return spec != null ? spec.Biome : "";
        }

        /// <summary>Костёр: название лагеря и вожак.</summary>
        public static string Revealed(int tier, string leader) =>
            "Лагерь отступников (" + Biome(tier) + ")" + (string.IsNullOrEmpty(leader) ? "." : ". Вожак — " + leader + ".");

        public static string Taken(int tier, IEnumerable<string> names)
        {
            // Пустые имена в список не идут.
            string list = string.Join(", ", (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)));
            // With no non-empty names, the sentence ends right after "разбит".
            return "Лагерь отступников (" + Biome(tier) + ") разбит" + (list == "" ? "." : ": " + list + ".") + " У костра — сундук с жетонами клана.";
        }

        public static string NoReward => "Лагерь разбит, но награду выдать не удалось — сообщите администратору.";
    }
}
