/*
 * Answers the admin "smuggler" and "merc" commands with text, passing the real work on to the host
 * interfaces. Each Handle lowercases the first argument as the subcommand and checks how many
 * arguments there are. It then calls the host, or returns a usage line. With no host, the answer
 * is a "still loading" message. The merc hire arguments are parsed by TryParseHire, which takes
 * the kind and the tier in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    // Admin commands for the smuggler: a bad command is answered with a message, not an exception.
    public static class SmugglerAdmin
    {
        public const string Verb = "smuggler";

        public const string Help =
            "smuggler status — корабль контрабандиста: где, срок, сколько чёрного металла скуплено; расписание; настройки\n" +
            "smuggler start [here] — поставить корабль сейчас (here — на воду перед вами, иначе место по правилам расписания)\n" +
            "smuggler stop — убрать корабль и команду сейчас (нанятые отряды дослуживают)";

        public static string Handle(AdminCommand c, string? adminId, ISmugglerHost? host)
        {
            if (host == null) return "контрабандист недоступен: мир ещё загружается";
            // Only the subcommand is lowercased here; later arguments are compared after their own
            // lowercasing.
            string sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "": case "help": return Help;
                // Extra arguments get a usage reply rather than being ignored.
                case "status": return c.Args.Count == 1 ? host.Status() : "smuggler status — без аргументов";
                case "stop": return c.Args.Count == 1 ? host.Stop() : "smuggler stop — без аргументов";
                case "start":
                    if (c.Args.Count == 1) return host.Start(false, adminId);
                    // "here" is the only second word accepted; anything else gets the usage line.
                    if (c.Args.Count == 2 && c.Args[1].ToLowerInvariant() == "here") return host.Start(true, adminId);
                    return "smuggler start [here]";
                default: return "неизвестное «smuggler " + sub + "»; есть: status, start, stop";
            }
        }
    }

    // Admin commands for the mercenary squads; an admin hire is free and needs no token.
    public static class MercAdmin
    {
        public const string Verb = "merc";

        public const string Help =
            "merc status — отряды наёмников: нанявший, состав, остаток срока; настройки\n" +
            "merc hire [pair|trio|mage|пара|тройка|маг] [тир 1-8] — отряд вам бесплатно, без жетона (маг — только тиры 6–8; тир — иначе открытый)\n" +
            "merc clear — распустить все отряды сейчас";

        public static string Handle(AdminCommand c, string? adminId, IMercHost? host)
        {
            if (host == null) return "наёмники недоступны: мир ещё загружается";
            string sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            var rest = c.Args.Skip(1).ToList();
            switch (sub)
            {
                case "": case "help": return Help;
                case "status": return rest.Count == 0 ? host.Status() : "merc status — без аргументов";
                case "clear": return rest.Count == 0 ? host.Clear() : "merc clear — без аргументов";
                case "hire":
                    // The error text from the parser is returned as is, and the host is never
                    // called.
                    if (!TryParseHire(rest, out var kind, out int tier, out string? err)) return err!;
                    return host.Hire(kind, tier, adminId);
                default: return "неизвестное «merc " + sub + "»; есть: status, hire, clear";
            }
        }

        // One mercenary kind whether it is asked in English or in Russian.
        public static bool TryParseKind(string? word, out SquadKind kind)
        {
            switch ((word ?? "").ToLowerInvariant())
            {
                case "pair": case "пара": kind = SquadKind.Pair; return true;
                case "trio": case "тройка": kind = SquadKind.Trio; return true;
                case "mage": case "маг": kind = SquadKind.MageTrio; return true;
                // On failure the kind is still set to Pair, so the out value is always defined.
                default: kind = SquadKind.Pair; return false;
            }
        }

        // The kind and the tier in any order. The default is a pair with tier 0, which leaves
        // the tier open; a tier given must allow the kind.
        public static bool TryParseHire(IList<string> args, out SquadKind kind, out int tier, out string? error)
        {
            kind = SquadKind.Pair;
            tier = 0;
            error = null;
            foreach (var w in args)
            {
                // Later words override earlier ones, so "trio 7 mage" gives a MageTrio at tier 7.
                if (TryParseKind(w, out var k)) { kind = k; continue; }
                // NumberStyles.None accepts digits only, so "+3", "-1" and " 3" are rejected. A
                // number also has to name a known tier.
                if (int.TryParse(w, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int t)
                    && RenegadeTiers.Get(t) != null)
                { tier = t; continue; }
                error = $"непонятно «{w}»: merc hire [pair|trio|mage] [тир 1-8]";
                return false;
            }
            // With tier 0 the kind is not checked against a tier.
            if (tier > 0 && !MercRules.Available(kind, tier))
            {
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";
                return false;
            }
            return true;
        }
    }
}
