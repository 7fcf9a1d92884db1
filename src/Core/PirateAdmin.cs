/*
 * Handles the admin "pirates" command. Handle chooses the sub-action from the first argument and
 * rejects extra arguments for status, stop and route. It passes the work to the IPirateHost and
 * returns that host's reply text. For start, TryParseStart turns the remaining words into a
 * PirateStartRequest and rejects bad input before the host is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    /// One pirate start, checked here so a bad command spawns nothing.
    public sealed class PirateStartRequest
    {
        /// 0 — тир не задан.
        public int Tier;
        /// «here» — корабль перед собой на воде; иначе место в море по правилам расписания.
        public bool Here;
        /// «mage» — вождь-маг и хотя бы один маг вместо лучника; только на тирах 6–8.
        public bool Mage;
    }

    /// Вызов пиратского корабля из админ-панели.
    public static class PirateAdmin
    {
        public const string Verb = "pirates";
        /// <summary>
        /// Appended to each start parse error so the admin sees the accepted form.
        /// </summary>
        public const string StartUsage = "pirates start [here] [тир 1-8] [mage]";
        public const string Help =
@"pirates status — пиратский корабль: где, точка маршрута, сроки, команда, трюм, груз; расписание; настройки
pirates start [тир 1-8] — сейчас, по правилам расписания: место в море в кольце вокруг случайного игрока и маршрут (поиск идёт несколько секунд; о постановке — сообщение и журнал)
pirates start here [тир 1-8] — корабль с командой на воду в ~60 м перед вами; маршрут от этой точки строится несколько секунд (выход в открытую воду, петля, иначе челнок; итог — сообщением); тир — иначе последний открытый
  … [mage|маг] — к любому start: вождь-маг и хотя бы один маг вместо лучника (только тиры 6–8)
pirates route — заново построить маршрут корабля от того места, где он сейчас (тем же способом; итог — сообщением и в журнал)
pirates stop — убрать корабль и команду сейчас, без добычи (груз трюма уходит с кораблём); отменяет и поиск места";

        /// The reply to the admin.
        public static string Handle(AdminCommand c, string adminId, IPirateHost host)
        {
            // With no host, only this reply is returned and no sub-action runs.
            if (host == null) return "пираты недоступны: мир ещё загружается";
            // Only the action word is lowercased, and no arguments at all shows the help. The
            // remaining arguments go on unchanged.
            string action = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            var rest = c.Args.Skip(1).ToList();
            switch (action)
            {
                case "":
                case "help":
                    return Help;
                case "status":
                    if (rest.Count > 0) return "pirates status — без аргументов";
                    return host.Status();
                case "start":
                    if (!TryParseStart(rest, out var request, out var err)) return err;
                    return host.Start(request, adminId);
                case "stop":
                    if (rest.Count > 0) return "pirates stop — без аргументов";
                    return host.Stop();
                case "route":
                    if (rest.Count > 0) return "pirates route — без аргументов";
                    return host.Route(adminId);
                default:
                    return $"неизвестное «pirates {action}»; есть: status, start, route, stop";
            }
        }

        /// «here», «mage»/«маг» и тир — в любом порядке, по одному разу.
        public static bool TryParseStart(IList<string> args, out PirateStartRequest request, out string error)
        {
            // The request is created first so that the out value is never null, even when parsing
            // fails partway.
            request = new PirateStartRequest();
            error = null;
            foreach (var arg in args)
            {
                if (CampAdmin.IsHere(arg))
                {
                    if (request.Here) { error = "here указано дважды: " + StartUsage; return false; }
                    request.Here = true;
                    continue;
                }
                if (MagePlanner.IsMageWord(arg))
                {
                    if (request.Mage) { error = "mage указано дважды: " + StartUsage; return false; }
                    request.Mage = true;
                    continue;
                }
                // NumberStyles.None accepts only plain digits, so "-3", "+3" and "3.0" are
                // rejected. A second tier number, even a valid one, falls through to the error
                // below.
                if (int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out int tier)
                    && RenegadeTiers.Get(tier) != null && request.Tier == 0)
                {
                    request.Tier = tier;
                    continue;
                }
                // Any other word, or a repeated tier, stops parsing and names that word in the
                // error.
                error = $"непонятно «{arg}»: " + StartUsage;
                return false;
            }
            // Mages exist only on the tiers that have them; refuse before
            // anything is placed.
            if (request.Mage && request.Tier > 0 && !RenegadeStaffs.TierHasMages(request.Tier))
            {
                // With no tier given, Tier stays 0 and this check is skipped. So "start mage"
                // passes here, and the host handles the tier.
                error = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)"
                    + $"; тир {request.Tier} — {RenegadeTiers.Get(request.Tier).Biome}";
                return false;
            }
            // Success may still leave Tier at 0, meaning no tier was given.
            return true;
        }
    }
}
