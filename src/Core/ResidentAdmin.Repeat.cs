/*
 * Parses the "resident" admin command and formats its output. The actual bed listing, respawning
 * and clearing are left to an IResidentHost. Handle dispatches on the first argument and checks
 * the argument count before calling the host. Match resolves a bed target from "all", an exact id
 * or a unique prefix. Describe builds one line of list output from a bed record and the current
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    /// <summary>
    /// Разбор и описание команды «resident»: лежанки отступников —
    /// просмотр, пересоздание и убирание жителей без ожидания RespawnHours.
    /// Сами действия — у хоста (IResidentHost).
    /// </summary>
    public static class ResidentAdmin
    {
        /// <summary>Имя команды.</summary>
        public const string Verb = "resident";

        /// <summary>Цель «все лежанки».</summary>
        public const string All = "all";

        /// <summary>
        /// Returned both for an empty subcommand and for "help", so it also serves as the usage
        /// text.
        /// </summary>
        public const string Help =
            "resident list — лежанки отступников: id, создатель, место, житель (имя и здоровье или срок возвращения)\n" +
            "resident respawn <id|all> — создать жителя заново сейчас (живого — убрать и создать)\n" +
            "resident clear <id|all> — убрать жителя без добычи (вернётся через Resident.RespawnHours), лежанку не трогает";

        // ---------- разбор и выполнение ----------

        /// <summary>Выполнение разобранной команды; null-хост — лежанок нет (мир ещё не загружен).</summary>
        public static string Handle(AdminCommand c, IResidentHost host)
        {
            // A null host yields a message instead of an exception, so the command can be run
            // before the world has loaded.
            if (host == null)
                return "жители недоступны: мир ещё загружается";

            // The subcommand is matched case-insensitively through ToLowerInvariant. The bed
            // target in Args[1] is passed to the host unchanged.
            var verb = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            switch (verb)
            {
                case "":
                case "help": return Help;
                case "list":
                    // list accepts no extra arguments, while respawn and clear need exactly one
                    // target. For example, "resident clear a b" returns the usage line instead of
                    // acting.
                    return c.Args.Count == 1 ? host.List() : "resident list — без аргументов";
                case "respawn":
                    return c.Args.Count == 2 ? host.Respawn(c.Args[1]) : "resident respawn <id|all>";
                case "clear":
                    return c.Args.Count == 2 ? host.Clear(c.Args[1]) : "resident clear <id|all>";
                default: return "неизвестное «resident " + verb + "»; есть: list, respawn, clear";
            }
        }

        /// <summary>
        /// Цель команды: «all» — все лежанки; иначе точный id или однозначный префикс.
        /// Неоднозначный префикс — отказ: выбирает оператор, а не первый попавшийся.
        /// </summary>
        public static List<ResidentRecord> Match(IEnumerable<ResidentRecord> beds, string target, out string error)
        {
            error = null;
            // The beds are materialised once, so the exact and prefix searches below enumerate the
            // source only a single time.
            var all = beds.ToList();
            // A null target is treated like an empty one, and surrounding whitespace is ignored.
            var t = (target ?? "").Trim();
            if (t.Length == 0)
            {
                error = "нужен id лежанки или all";
                return new List<ResidentRecord>();
            }
            if (string.Equals(t, All, StringComparison.OrdinalIgnoreCase))
            {
                // For "all" with no beds, the method returns the empty list and also sets error,
                // so callers should check error rather than the count.
                if (all.Count == 0)
                    error = "лежанок нет";
                return all;
            }
            // An exact id wins even when it is a prefix of other ids. With beds "ab" and "abc",
            // target "ab" selects "ab".
            var exact = all.FirstOrDefault(r => r.Bed == t);
            if (exact != null)
                return new List<ResidentRecord> { exact };
            // Prefix and exact matching are case-sensitive, unlike the check for "all".
            var prefixed = all.Where(r => r.Bed.StartsWith(t, StringComparison.Ordinal)).ToList();
            if (prefixed.Count == 1)
                return prefixed;
            // Both failure cases return an empty list with error set.
            error = prefixed.Count == 0
                ? "лежанки «" + t + "» нет (resident list)"
                : "«" + t + "» — начало нескольких id, уточните";
            return new List<ResidentRecord>();
        }

        // ---------- описание (вывод list) ----------

        /// <summary>
        /// Строка лежанки. Без имени создателя — его id; отрицательное здоровье — полное;
        /// без жителя — срок его возвращения.
        /// </summary>
        public static string Describe(ResidentRecord r, string creatorName, string residentName,
                                      float health, float maxHealth, double now)
        {
            // The creator id is formatted with the invariant culture, so the output does not
            // depend on the server locale.
            var owner = string.IsNullOrEmpty(creatorName) ? r.Creator.ToString(CultureInfo.InvariantCulture) : creatorName;
            string who;
            // Beds over the limit are reported first, whatever their resident state. Next comes a
            // live resident, whose name may be empty but not null. Only then is RespawnAt compared
            // with now.
            if (!r.Accepted)
                who = "сверх лимита MaxPerPlayer — жителя нет";
            else if (residentName != null)
            {
                // A negative value for either health figure is shown as full health. Otherwise
                // both values are rounded with Math.Round's default to-even rule: 79.6 of 150
                // shows as 80/150, and 2.5 becomes 2.
                var hp = health < 0 || maxHealth < 0
                    ? "здоровье полное"
                    : string.Format("здоровье {0}/{1}", Math.Round((double)health), Math.Round((double)maxHealth));
                who = "житель " + (residentName.Length > 0 ? residentName : "(имя ещё не выдано)") + ", " + hp;
            }
            else
                who = now >= r.RespawnAt
                    ? "жителя нет, появится сейчас"
                    : "жителя нет, вернётся через " + ResidentRules.Hours(r.RespawnAt - now);

            // The bed position is shown as rounded X and Z only; height is not printed.
            return string.Format("{0} — {1}, у {2} {3}: {4}",
                r.Bed, owner, Math.Round((double)r.X), Math.Round((double)r.Z), who);
        }
    }
}
