/*
 * Parses the `resident` admin subcommands and builds their reply text, leaving all world access to
 * an IResidentHost. Handle picks list, respawn or clear from the first argument, enforces exact
 * argument counts and returns the host's answer. Match turns a target of an exact bed id, a unique
 * id prefix or "all" into records plus an error string. Describe formats one list line from a
 * record and resident state supplied by the caller.
 */
namespace Renegades.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Elralix.Admin;

    // Admin-разбор и текст `resident`. Чистый: game-состояние отдаётся хосту
    // (IResidentHost). Цель — только лежанки, не жители.
    public static class ResidentAdmin
    {
        public const string Verb = "resident";

        public const string All = "all";

        public const string Help = "resident list — лежанки отступников: id, создатель, место, житель (имя и здоровье или срок возвращения)"
            + "\nresident respawn <id|all> — создать жителя заново сейчас (живого — убрать и создать)"
            + "\nresident clear <id|all> — убрать жителя без добычи (вернётся через Resident.RespawnHours), лежанку не трогает";

        // Возвращает текст ответа; вызывается на главном потоке.
        public static string Handle(AdminCommand c, IResidentHost host)
        {
            // A null host means the world is not ready yet, so a message is returned instead of
            // touching game state.
            if (host == null)
            {
                return "жители недоступны: мир ещё загружается";
            }

            // Lower-cased with the invariant culture, so "LIST" works; no arguments and "help"
            // both print Help.
            var sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "":
                case "help":
                    return Help;
                case "list":
                    // Extra arguments get a usage line rather than being ignored; respawn and
                    // clear need exactly one target.
                    return c.Args.Count == 1 ? host.List() : "resident list — без аргументов";
                case "respawn":
                    return c.Args.Count == 2 ? host.Respawn(c.Args[1]) : "resident respawn <id|all>";
                case "clear":
                    return c.Args.Count == 2 ? host.Clear(c.Args[1]) : "resident clear <id|all>";
                default:
                    return "неизвестное «resident " + sub + "»; есть: list, respawn, clear";
            }
        }

        // Точный id — один; иначе префиксный матч. Ничего/неоднозначно — error.
        public static List<ResidentRecord> Match(IEnumerable<ResidentRecord> beds, string target, out string error)
        {
            error = null;
            var all = beds.ToList();
            // A null target is treated as empty, and surrounding spaces are trimmed before
            // matching.
            var query = (target ?? "").Trim();
            if (query.Length == 0)
            {
                error = "нужен id лежанки или all";
                return new List<ResidentRecord>();
            }

            // "all" is case-insensitive and returns every record. When there are none, the caller
            // gets an empty list together with the error text.
            if (string.Equals(query, All, StringComparison.OrdinalIgnoreCase))
            {
                if (all.Count == 0)
                {
                    error = "лежанок нет";
                }

                return all;
            }

            // An exact id wins even if it is also a prefix of other ids. With ids "ab" and "abc",
            // the query "ab" selects only "ab".
            var exact = all.FirstOrDefault(r => r.Bed == query);
            if (exact != null)
            {
                return new List<ResidentRecord> { exact };
            }

            // The prefix match is ordinal and case-sensitive; only a single match succeeds, and
            // zero or several matches set the error.
            var pref = all.Where(r => r.Bed.StartsWith(query, StringComparison.Ordinal)).ToList();
            if (pref.Count == 1)
            {
                return pref;
            }

            error = pref.Count == 0
                ? "лежанки «" + query + "» нет (resident list)"
                : "«" + query + "» — начало нескольких id, уточните";
            return new List<ResidentRecord>();
        }

        // Строка списка: id лежанки, создатель, место и состояние жителя.
        public static string Describe(ResidentRecord r, string creatorName, string residentName, float health,
            float maxHealth, double now)
        {
            // When no name is known, the creator's numeric id is shown instead.
            var creator = string.IsNullOrEmpty(creatorName)
                ? r.Creator.ToString(CultureInfo.InvariantCulture)
                : creatorName;
            string state;
            // Checks go in order: a bed over the limit, then a live resident, then the respawn
            // timer.
            if (!r.Accepted)
            {
                state = "сверх лимита MaxPerPlayer — жителя нет";
            }
            else if (residentName != null)
            {
                // A negative health or max value means the value is unknown and shows as full
                // health. Otherwise Math.Round applies banker's rounding, so 79.6/150 shows
                // "80/150" and 2.5 shows 2.
                var status = health < 0f || maxHealth < 0f
                    ? "здоровье полное"
                    : "здоровье " + Math.Round(health) + "/" + Math.Round(maxHealth);
                // An empty name means the resident exists but is not yet named; a null name means
                // there is no resident and falls to the timer branch.
                state = "житель " + (residentName.Length > 0 ? residentName : "(имя ещё не выдано)") + ", " + status;
            }
            else
            {
                // Once now reaches RespawnAt the resident is reported as appearing now; before
                // that, ResidentRules.Hours formats the remaining time.
                state = now >= r.RespawnAt
                    ? "жителя нет, появится сейчас"
                    : "жителя нет, вернётся через " + ResidentRules.Hours(r.RespawnAt - now);
            }

            // Only the rounded X and Z coordinates are printed.
            return r.Bed + " — " + creator + ", у " + Math.Round(r.X) + " " + Math.Round(r.Z) + ": " + state;
        }
    }
}
