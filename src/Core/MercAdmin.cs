/*
 * Turns admin command arguments into calls on a smuggler or mercenary host and returns the text to
 * show the admin. Each verb lowercases its first argument to pick a subcommand, and no arguments
 * or "help" returns the help text. A null host means the world is still loading, so that message
 * comes back before anything is parsed. For merc hire, TryParseHire reads the squad and tier
 * first, so only a parsed request reaches IMercHost.Hire.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    // Admin commands for the smuggler and the mercenaries. Both answer with a line of text, and say so when the world is still loading.

    // The smuggler verb shows, places or removes the smuggler's ship.
    public static class SmugglerAdmin
    {
        public const string Verb = "smuggler";

        public const string Help =
            "smuggler status — корабль контрабандиста: где, срок, сколько чёрного металла скуплено; расписание; настройки\n"
            + "smuggler start [here] — поставить корабль сейчас (here — на воду перед вами, иначе место по правилам расписания)\n"
            + "smuggler stop — убрать корабль и команду сейчас (нанятые отряды дослуживают)";

        /// <summary>
        /// Status and stop take no extra words. Start takes at most one, "here" in any case; for
        /// example "smuggler start HERE" calls host.Start(true, adminId), and any other word gets
        /// the usage line.
        /// </summary>
        public static string Handle(AdminCommand command, string adminId, ISmugglerHost host)
        {
            if (host == null) return "контрабандист недоступен: мир ещё загружается";
            var args = command.Args;
            // With no arguments the subcommand is empty, which falls to the help case.
            string sub = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "": case "help":
                    return Help;
                case "status":
                    if (args.Count != 1) return "smuggler status — без аргументов";
                    return host.Status();
                case "stop":
                    if (args.Count != 1) return "smuggler stop — без аргументов";
                    return host.Stop();
                case "start":
                    if (args.Count == 1) return host.Start(false, adminId);
                    if (args.Count == 2 && args[1].ToLowerInvariant() == "here") return host.Start(true, adminId);
                    return "smuggler start [here]";
                default:
                    return "неизвестное «smuggler " + sub + "»; есть: status, start, stop";
            }
        }
    }

    // The merc verb hires a squad for the admin straight away, free and without a token.
    public static class MercAdmin
    {
        public const string Verb = "merc";

        public const string Help =
            "merc status — отряды наёмников: нанявший, состав, остаток срока; настройки\n"
            + "merc hire [pair|trio|mage|пара|тройка|маг] [тир 1-8] — отряд вам бесплатно, без жетона (маг — только тиры 6–8; тир — иначе открытый)\n"
            + "merc clear — распустить все отряды сейчас";

        /// <summary>
        /// The words after the subcommand are copied into rest, and each subcommand checks its own
        /// argument count against that list.
        /// </summary>
        public static string Handle(AdminCommand command, string adminId, IMercHost host)
        {
            if (host == null) return "наёмники недоступны: мир ещё загружается";
            var args = command.Args;
            string sub = args.Count > 0 ? args[0].ToLowerInvariant() : "";
            List<string> rest = args.Skip(1).ToList();
            switch (sub)
            {
                case "": case "help":
                    return Help;
                case "status":
                    if (rest.Count != 0) return "merc status — без аргументов";
                    return host.Status();
                case "clear":
                    if (rest.Count != 0) return "merc clear — без аргументов";
                    return host.Clear();
                case "hire":
                    SquadKind kind;
                    int tier;
                    string error;
                    // When parsing fails, error already holds the message for the admin. When no
                    // tier was given, the host receives tier 0 as it is.
                    if (!TryParseHire(rest, out kind, out tier, out error)) return error;
                    return host.Hire(kind, tier, adminId);
                default:
                    return "неизвестное «merc " + sub + "»; есть: status, hire, clear";
            }
        }

        // «pair»/«пара», «trio»/«тройка», «mage»/«маг» are that squad.
        public static bool TryParseKind(string word, out SquadKind kind)
        {
            // A null word is read as an empty string, so it matches no squad and returns false
            // with Pair.
            switch ((word ?? "").ToLowerInvariant())
            {
                case "pair": case "пара":
                    kind = SquadKind.Pair; return true;
                case "trio": case "тройка":
                    kind = SquadKind.Trio; return true;
                case "mage": case "маг":
                    kind = SquadKind.MageTrio; return true;
                default:
                    kind = SquadKind.Pair; return false;
            }
        }

        // Squad and tier in any order, either may be missing or repeated; a tier that does not exist, or a leftover word, is the answer. A squad the tier does not
        // allow is refused here as well.
        public static bool TryParseHire(IList<string> args, out SquadKind kind, out int tier, out string error)
        {
            // These are the results when no word sets them: a Pair, and tier 0, meaning no tier
            // was given.
            kind = SquadKind.Pair;
            tier = 0;
            error = null;
            foreach (string word in args)
            {
                SquadKind asKind;
                int asTier;
                // A squad word is tried before a number, and later words overwrite earlier ones,
                // so "trio 3 mage 7" yields MageTrio at tier 7. NumberStyles.None rejects signs
                // and spaces, so "+3" or "-3" is reported as not understood. A number also counts
                // as a tier only if RenegadeTiers.Get returns a tier for it.
                if (TryParseKind(word, out asKind)) kind = asKind;
                else if (int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out asTier) && RenegadeTiers.Get(asTier) != null) tier = asTier;
                else
                {
                    // The message names the first word that could not be read, and the tier range
                    // in it comes from RenegadeTiers.Count.
                    error = string.Format("непонятно «{0}»: merc hire [pair|trio|mage] [тир 1-{1}]", word, RenegadeTiers.Count);
                    return false;
                }
            }
            // The squad is checked against the tier only when a tier was named. For example, "mage
            // 3" stops here if MercRules.Available refuses it, while "mage" alone passes with tier
            // 0.
            if (tier > 0 && !MercRules.Available(kind, tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";
                return false;
            }
            return true;
        }
    }
}
