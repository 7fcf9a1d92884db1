/*
 * Builds ping-marker channel keys and detail strings shared by all areas.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Elralix.Pings
{
    public static class PingChannels
    {
        /// <summary>Ключ канала: prefix.kind.id.</summary>
        public static string Key(string prefix, string kind, string id) => prefix + "." + kind + "." + id;

        /// <summary>Подпись маркера: непустые части через " · ".</summary>
        public static string Detail(params string[] parts)
            => string.Join(" · ", (parts ?? new string[0]).Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>Секунды как целые минуты с округлением вверх: 90 с — "2 мин".</summary>
        public static string Minutes(double seconds)
            => Math.Max(1d, Math.Ceiling(seconds / 60d)).ToString("0", CultureInfo.InvariantCulture) + " мин";
    }
}
