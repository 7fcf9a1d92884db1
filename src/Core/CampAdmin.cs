/*
 * Parses and dispatches the admin "camp" command. Handle lowercases the first word as the
 * subcommand, checks word counts for status, list and stop, and passes parsed start and probe
 * requests to an ICampHost; the reply is either the host's text or a usage error. TryParseStart
 * and the TryParseProbe overloads turn raw words into CampStartRequest and CampProbeRequest,
 * rejecting repeated flags, unknown words and tiers above a ceiling. List and Describe format the
 * host's CampInfo rows as one line per camp, sorted by id. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    /// <summary>Лагерь сейчас — строка списка команды camp.</summary>
    public sealed class CampInfo
    {
        /// <summary>
        /// Camp identifier; List sorts on it with ordinal comparison and Describe prints it first.
        /// </summary>
        public string Id = "";
        public int Tier;
        public float X;
        public float Z;
        /// <summary>
        /// Empty means no name; Describe prints a placeholder instead.
        /// </summary>
        public string Leader = "";
        /// <summary>
        /// Describe prints the roster only when this is non-null and Any is true.
        /// </summary>
        public MageRoster Mages = new MageRoster();

        /// <summary>Сколько живых магов в лагере; -1 — неизвестно.</summary>
        public int MagesAlive = -1;
        /// <summary>
        /// Alive and Total are printed together as alive/total.
        /// </summary>
        public int Alive;
        public int Total;
        /// <summary>
        /// AgeSeconds and LeftSeconds are both formatted through CampPlanner.Minutes; Cleared
        /// chooses the wording put before LeftSeconds.
        /// </summary>
        public double AgeSeconds;
        public bool Cleared;
        public double LeftSeconds;
    }

    /// <summary>Разобранная camp start. Tier 0 — по биому места.</summary>
    public sealed class CampStartRequest
    {
        /// <summary>
        /// Stays 0 when no tier word is given; TryParseStart sets it only from a tier that
        /// RenegadeTiers knows and that is at most 7.
        /// </summary>
        public int Tier;
        /// <summary>
        /// Set by a here word; with it, a mage request may pass parsing without a tier.
        /// </summary>
        public bool Here;
        public bool Mage;
    }

    /// <summary>Пробный поиск места: конкретная точка (x z) или, если не задана, игрок.</summary>
    public sealed class CampProbeRequest
    {
        /// <summary>false — координаты не заданы: вокруг игрока.</summary>
        public bool HasPoint;
        /// <summary>
        /// X and Z are meaningful only when HasPoint is true; each one passed the ±20000 limit in
        /// Coordinate.
        /// </summary>
        public float X;
        public float Z;
        /// <summary>0 — открытый тир мира; иначе считать открытым этот тир.</summary>
        public int Tier;
    }

    /// <summary>
    /// Команда «camp» администратора: состояние, список, постановка, снятие и пробный поиск лагерей.
    /// </summary>
    public static class CampAdmin
    {
        public const string Verb = "camp";
        public const string Help = "camp status — настройки лагерей, сколько стоит, когда следующий\n" +
            "camp list — лагеря: id, тир, место, вожак, живых/всего, возраст, разбит ли\n" +
            "camp start [тир 1-7] [here] [mage] — поставить лагерь сейчас, вне расписания (тир — любой, иначе по биому места; here — в ~60 м перед вами, без проверки биома и кольца; mage|маг — вожак-маг и хотя бы один маг, только тиры 6–7; лагерей тира 8 (Дальний Север) нет)\n" +
            "camp stop <id|all> — убрать лагерь сейчас, без наград\n" +
            "camp probe [x z] [тир 1-7] — пробный поиск места (как расписание, лагерь не ставится): вокруг вас или точки x z; тир — считать открытым его (иначе открытый тир мира); ответ — в журнал и сообщением";
        /// <summary>
        /// Format hint appended to probe errors when the caller passes a null usage.
        /// </summary>
        public const string ProbeUsage = "camp probe [x z] [тир 1-7]";

        public const string StartUsage = "camp start [тир 1-7] [here] [mage]";

        /// <summary>Лагерей этого тира нет: лагеря — только тиры 1–7.</summary>
        public static string NoCampTier(int tier)
        {
            // The biome comes from CampTexts.Biome, so a tier unknown to RenegadeTiers leaves the
            // parentheses empty.
            return $"лагерей тира {tier} ({CampTexts.Biome(tier)}) нет: лагеря — только тиры 1–7";
        }

        /// <summary>
        /// Always returns one reply text. Only the subcommand is lowercased; the remaining words
        /// are passed on as typed, and adminId goes only to start and probe.
        /// </summary>
        public static string Handle(AdminCommand c, string adminId, ICampHost host)
        {
            if (host == null) return "лагеря недоступны: мир ещё загружается";

            var args = c.Args;
            // No arguments gives an empty subcommand, which the switch treats like help.
            var sub = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            var rest = args.Skip(1).ToList();

            switch (sub)
            {
                case "help":
                case "":
                    return Help;

                case "status":
                    // status and list take no extra words; any extra word returns a short usage
                    // line and the host is not called.
                    return rest.Count != 0 ? "camp status — без аргументов" : host.Status();

                case "list":
                    return rest.Count != 0 ? "camp list — без аргументов" : List(host.Camps());

                case "start":
                    // The host is called only when parsing succeeds; otherwise the parser's error
                    // text is the reply.
                    return TryParseStart(rest, out var request, out var error) ? host.Start(request, adminId) : error;

                case "stop":
                    // Exactly one word, an id or all, is required; its meaning is left to
                    // host.Stop.
                    return rest.Count == 1 ? host.Stop(rest[0]) : "camp stop <id|all>";

                case "probe":
                    // Uses the camp overload, so tiers above 7 are refused before the host is
                    // called.
                    return TryParseProbe(rest, out var probe, out var badProbe) ? host.Probe(probe, adminId) : badProbe;

                default:
                    // Echoes the lowercased subcommand back with the list of known ones.
                    return "неизвестное «camp " + sub + "»; есть: status, list, start, stop, probe";
            }
        }

        /// <summary>Разбор camp probe [x z] [тир] с потолком тира лагерей.</summary>
        public static bool TryParseProbe(IList<string> args, out CampProbeRequest request, out string error)
        {
            return TryParseProbe(args, ProbeUsage, 7, out request, out error);
        }

        /// <summary>Разбор со своей подсказкой формата и потолком тира 8.</summary>
        public static bool TryParseProbe(IList<string> args, string usage, out CampProbeRequest request, out string error)
        {
            // With a caller-supplied usage the ceiling is 8, so a tier 8 known to RenegadeTiers
            // passes.
            return TryParseProbe(args, usage, 8, out request, out error);
        }

        /// <summary>Разбор [x z] [тир]: два числа — координаты, одно последнее — тир; <paramref name="maxTier"/> — потолок тира.</summary>
        public static bool TryParseProbe(IList<string> args, string usage, int maxTier, out CampProbeRequest request, out string error)
        {
            var format = usage ?? ProbeUsage;
            request = new CampProbeRequest();
            error = null;

            // The word count decides the shape: 0 — around the player with the world tier, 1 —
            // tier only, 2 — point only, 3 — point then tier. A null list counts as 0.
            var n = args?.Count ?? 0;
            if (n == 2 || n == 3)
            {
                // Both coordinates must parse; the error quotes both words even if only one of
                // them is bad.
                if (!Coordinate(args[0], out var x) || !Coordinate(args[1], out var z))
                {
                    error = "непонятные координаты «" + args[0] + " " + args[1] + "»: " + format;
                    return false;
                }
                request.HasPoint = true;
                request.X = x;
                request.Z = z;
            }

            if (n == 1 || n == 3)
            {
                // The tier is always the last word: args[0] with one word, args[2] with three.
                var tierWord = args[n - 1];
                // NumberStyles.None allows digits only, so "-3", "+5" or " 5" fail; the number
                // must also be a tier RenegadeTiers knows.
                if (!int.TryParse(tierWord, NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || RenegadeTiers.Get(tier) == null)
                {
                    error = "непонятный тир «" + tierWord + "»: " + format;
                    return false;
                }
                // Example: tier 8 through the camp overload (ceiling 7) fails here with the
                // no-camps text, while the two-argument usage overload (ceiling 8) accepts it.
                if (tier > maxTier)
                {
                    error = NoCampTier(tier) + ": " + format;
                    return false;
                }
                request.Tier = tier;
            }

            // With four or more words neither block above runs, so this is the only error those
            // inputs get.
            if (n > 3)
            {
                error = "слишком много аргументов: " + format;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A comma is turned into a dot, a leading sign and decimal point are allowed, exponents
        /// and group separators are not, and magnitudes above 20000 fail. Example: "-1234,5" gives
        /// -1234.5; "25000" fails. Null text becomes empty and fails.
        /// </summary>
        internal static bool Coordinate(string text, out float value)
        {
            return float.TryParse((text ?? "").Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value) && Math.Abs(value) <= 20000f;
        }

        public static bool IsHere(string word)
        {
            // Trimmed and lowercased, so "HERE" and " тут " both match; null never matches.
            var w = (word ?? "").Trim().ToLowerInvariant();
            return w == "here" || w == "тут" || w == "здесь";
        }

        /// <summary>
        /// Words may come in any order. Each is tried as here, then as a mage word, then as a tier;
        /// the first word matching none of these ends parsing with an error.
        /// </summary>
        public static bool TryParseStart(IList<string> args, out CampStartRequest request, out string error)
        {
            request = new CampStartRequest();
            error = null;

            foreach (var arg in args)
            {
                if (IsHere(arg))
                {
                    // Repeating here is an error rather than being ignored.
                    if (request.Here)
                    {
                        error = "here указано дважды: " + StartUsage;
                        return false;
                    }
                    request.Here = true;
                    continue;
                }

                if (MagePlanner.IsMageWord(arg))
                {
                    if (request.Mage)
                    {
                        error = "mage указано дважды: " + StartUsage;
                        return false;
                    }
                    request.Mage = true;
                    continue;
                }

                // A tier is taken only while request.Tier is still 0, so a second number falls
                // through to the generic error. Example: "start 3 5" fails on "5".
                if (int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var tier)
                    && RenegadeTiers.Get(tier) != null && request.Tier == 0)
                {
                    // A tier RenegadeTiers knows but above 7 gets the no-camps text instead of the
                    // generic error.
                    if (tier > 7)
                    {
                        error = NoCampTier(tier) + ": " + StartUsage;
                        return false;
                    }
                    request.Tier = tier;
                    continue;
                }

                error = "непонятно «" + arg + "»: " + StartUsage;
                return false;
            }

            // Mage with an explicit tier needs a tier that RenegadeStaffs says has mages. Example:
            // "start 4 mage" fails with tier 4's biome in the text.
            if (request.Mage && request.Tier > 0 && !RenegadeStaffs.TierHasMages(request.Tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)"
                    + $"; тир {request.Tier} — {RenegadeTiers.Get(request.Tier).Biome}";
                return false;
            }

            // Mage with no tier and no here is refused; with here it passes parsing even without a
            // tier.
            if (request.Mage && request.Tier == 0 && !request.Here)
            {
                error = "camp start mage — укажите тир 6 или 7 (или here в Туманных/Пепельных землях): " + StartUsage;
                return false;
            }

            return true;
        }

        /// <summary>
        /// One line per camp: id, tier name, X and Z rounded, leader, alive/total, then the mage
        /// part, age and time left. MagesAlive of -1 drops only the alive-mage count; an empty or
        /// null roster drops the whole mage part.
        /// </summary>
        public static string Describe(CampInfo c)
        {
            var left = c.Cleared ? "разбит, уберётся" : "стоит, уйдёт";
            var leader = c.Leader != "" ? c.Leader : "(без имени)";
            var mages = c.Mages != null && c.Mages.Any ? ", " + c.Mages.Describe("вожак") + (c.MagesAlive >= 0 ? $", живых магов {c.MagesAlive}" : "") : "";
            return $"{c.Id} — {RenegadeAdmin.TierName(c.Tier)}, у {Math.Round(c.X)} {Math.Round(c.Z)}, вожак {leader}, живых {c.Alive}/{c.Total}{mages}, " +
                $"возраст {CampPlanner.Minutes(c.AgeSeconds)}, {left} через {CampPlanner.Minutes(c.LeftSeconds)}";
        }

        public static string List(IReadOnlyList<CampInfo> camps)
        {
            // Null and empty both give the fixed no-camps text.
            if (camps == null || camps.Count == 0) return "лагерей нет";
            // Ordinal order compares character by character, so "c10" sorts before "c2".
            return $"лагерей {camps.Count}:\n" + string.Join("\n", camps.OrderBy(c => c.Id, StringComparer.Ordinal).Select(Describe));
        }
    }
}
