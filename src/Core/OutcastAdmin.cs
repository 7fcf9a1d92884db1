/*
 * Dispatches the admin "outcast" command. Handle reads the first argument as a case-insensitive
 * subcommand, checks or parses the remaining arguments, hands the work to the IOutcastHost and
 * returns its text or an error line. Start arguments are parsed by TryParseStart, and probe
 * arguments by CampAdmin's shared probe parser with this command's own usage text. A null host
 * means the world is not ready, and every subcommand then gets that notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Elralix.Admin;

namespace Renegades.Core
{
    // Ручное управление охотой на изгоя: статус, старт, стоп и пробный поиск места (общий с CampAdmin)
    public static class OutcastAdmin
    {
        public const string Verb = "outcast";

        public const string Help =
            "outcast status — охота на изгоя: идёт ли, кто, где, вещи, срок; расписание и настройки\n"
            + "outcast start [тир 1-8] — начать охоту сейчас, вне расписания и не дожидаясь чужих охот"
            + " (тир снаряжения — любой; иначе последний открытый с непустым пулом);"
            + " место — тем же поиском, что у расписания, итог — сообщением и в журнал\n"
            + "outcast start [тир 6-8] mage|маг — то же, но изгой — маг (нужна магическая наградная вещь в пуле тира: она и выпадет)\n"
            + "outcast stop — убрать изгоя и свиту сейчас, без добычи\n"
            + "outcast probe [x z] [тир 1-8] — пробный поиск места изгоя (как расписание, изгой не ставится):"
            + " вокруг вас или точки x z; тир — считать открытым его (иначе открытый тир мира);"
            + " ответ — в журнал и сообщением";

        public const string ProbeUsage = "outcast probe [x z] [тир 1-8]";

        public static string Handle(AdminCommand c, string adminId, IOutcastHost host)
        {
            if (host == null) { return "охота на изгоя недоступна: мир ещё загружается"; }
            // Only the subcommand is lowercased. The remaining arguments keep their case and are
            // checked by each branch.
            var sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            var rest = c.Args.Skip(1).ToList();
            switch (sub)
            {
                case "":
                case "help":
                    return Help;
                case "status":
                    // Status and stop reject extra arguments instead of ignoring them.
                    return rest.Count == 0 ? host.Status() : "outcast status — без аргументов";
                case "start":
                    int t;
                    bool mage;
                    string whyStart;
                    return TryParseStart(rest, out t, out mage, out whyStart) ? host.Start(t, mage, adminId) : whyStart;
                case "stop":
                    return rest.Count == 0 ? host.Stop() : "outcast stop — без аргументов";
                case "probe":
                    CampProbeRequest pr;
                    string whyProbe;
                    return TryParseProbe(rest, out pr, out whyProbe) ? host.Probe(pr, adminId) : whyProbe;
                default:
                    return "неизвестное «outcast " + sub + "»; есть: status, start, stop, probe";
            }
        }

        public static bool TryParseProbe(IList<string> args, out CampProbeRequest request, out string error)
        {
            return CampAdmin.TryParseProbe(args, ProbeUsage, out request, out error);
        }

        /// <summary>
        /// Accepts the same words as the full overload, including the mage word, but discards the
        /// mage flag.
        /// </summary>
        public static bool TryParseStart(IList<string> args, out int tier, out string error)
        {
            bool mage;
            return TryParseStart(args, out tier, out mage, out error);
        }

        // Тир снаряжения — любой известный; без тира выбор остаётся хосту. Слово mage/маг делает
        // изгоя магом, но только на тирах, где маги бывают
        public static bool TryParseStart(IList<string> args, out int tier, out bool mage, out string error)
        {
            // Words may come in any order, so "7 mage" and "mage 7" both work. Each word must be
            // the first mage word or the first number naming a known tier, written with no sign or
            // spaces. A second number, a repeated mage word or any other word fails with the usage
            // line. A tier of 0 means none was given.
            tier = 0;
            mage = false;
            error = null;
            var usage = "outcast start [тир 1-8] [mage]";
            foreach (var w in args ?? new List<string>())
            {
                if (MagePlanner.IsMageWord(w) && !mage) { mage = true; continue; }
                int t;
                if (tier == 0 && int.TryParse(w, NumberStyles.None, CultureInfo.InvariantCulture, out t) && RenegadeTiers.Get(t) != null) { tier = t; continue; }
                error = usage;
                return false;
            }
            // A mage request without a tier passes and is left to the host. With a tier that has
            // no mages it fails, and the message names that tier's biome.
            if (mage && tier > 0 && !RenegadeStaffs.TierHasMages(tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)"
                    + $"; тир {tier} — {RenegadeTiers.Get(tier).Biome}";
                return false;
            }
            return true;
        }
    }
}
