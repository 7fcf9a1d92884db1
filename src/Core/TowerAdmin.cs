/*
 * Handles the `tower` admin command by routing its first argument, matched case-insensitively, to
 * an ITowerHost, and returns either the host's reply or a help, usage or error string. A null host
 * gets a fixed "world still loading" reply. For `start`, the tokens after the verb go to
 * TryParseStart. It reads them in one left-to-right pass into a TowerStartRequest, and the first
 * token that fits no branch stops parsing with an error that ends in StartUsage. `status`, `check`
 * and `stop` accept only the subcommand word.
 */
using System.Collections.Generic;
using Elralix.Admin;

namespace Renegades.Core
{
    /// Admin command `tower`: status | start | stop | check. The handlers below do the
    /// parsing, the host does the building.
    public static class TowerAdmin
    {
        public const string Verb = "tower";
        public const string Help =
            "tower status — башня осады: где стоит, сколько ярусов и объектов; "
            + "настройки\n"
            + "tower start [nowall] [x z] — поставить башню сейчас: без координат — "
            + "в центре зоны (сетка 64 м), лежащей в 64 м перед вами по взгляду (nowall — в 32 м), "
            + "с координатами — в центре зоны точки (x, z), можно из файла команд; "
            + "площадка выравнивается, вокруг — мраморная стена; "
            + "nowall — только башня, без рельефа и стены\n"
            + "tower start find [nowall] [радиус] [x z] — сервер сам ищет подходящую зону "
            + "вокруг вас (или вокруг точки x z) в радиусе 2000 м (200–10000) и ставит башню; "
            + "ход — tower status, отмена — tower stop\n"
            + "tower check — сверить записанный рельеф площадки: отклонение от ровного по зонам\n"
            + "tower stop — убрать башню сейчас";

        /// <summary>
        /// Appended to every TryParseStart error message, so it is the usage text the admin sees
        /// after a bad `start`.
        /// </summary>
        public const string StartUsage =
            "tower start [nowall] [x z] | tower start find [nowall] [радиус 200–10000] [x z] — x и z: два числа подряд в пределах ±20000 (центр зоны этой точки / середина поиска)";

        /// Parses "start [nowall] [x z] | find [nowall] [радиус] [x z]": nowall anywhere;
        /// find — ищет зону само; без find координаты — центр зоны точки,
        /// радиус поиска 200–10000 — only with find.
        public static bool TryParseStart(IList<string> args, out TowerStartRequest request, out string error)
        {
            request = new TowerStartRequest();
            error = null;
            bool noWallSeen = false;
            bool hasRadius = false;
            string unknown = null;
            // The loop ends at the first unrecognised token. A second `nowall` or `find` is not
            // taken again and falls through to the number branches.
            for (int i = 0; i < args.Count && unknown == null; i++)
            {
                if (args[i].ToLowerInvariant() == "nowall" && !noWallSeen)
                {
                    noWallSeen = true;
                    request.Wall = false;
                }
                else if (IsFind(args[i]) && !request.Find)
                {
                    request.Find = true;
                }
                else if (!request.HasPoint
                    && i + 1 < args.Count
                    && CampAdmin.Coordinate(args[i], out float px) && CampAdmin.Coordinate(args[i + 1], out float pz)
                    // A third number after the pair makes the first the radius: find [радиус] [x z].
                    && !(i + 2 < args.Count && CampAdmin.Coordinate(args[i + 2], out _)))
                {
                    // The pair becomes the point only if no third number follows. For `find 500 10
                    // 20`, at i=1 the tokens 500 and 10 are skipped because 20 follows, so 500
                    // becomes the radius, and at i=2 the tokens 10 and 20 become the point.
                    request.HasPoint = true;
                    request.X = px;
                    request.Z = pz;
                    // Skips the z token, which this branch has already consumed.
                    i++;
                }
                else if (!hasRadius && CampAdmin.Coordinate(args[i], out float radius)
                    && radius >= TowerStartRequest.MinRadius && radius <= TowerStartRequest.MaxRadius)
                {
                    hasRadius = true;
                    request.Radius = radius;
                }
                else
                {
                    unknown = args[i];
                }
            }

            // Every token may be recognised and a radius is still rejected if `find` never
            // appeared.
            if (unknown == null && hasRadius && !request.Find)
            {
                unknown = "радиус без find";
            }
            if (unknown != null)
            {
                // On failure the request is nulled, so callers must check the return value before
                // using it.
                request = null;
                error = "не разобрано «" + unknown + "»; " + StartUsage;
                return false;
            }
            return true;
        }

        public static string Handle(AdminCommand c, string adminId, ITowerHost host)
        {
            if (host == null)
            {
                return "башня недоступна: мир ещё загружается";
            }

            // No arguments gives an empty sub, which selects the help text.
            string sub = c.Args.Count > 0 ? c.Args[0].ToLowerInvariant() : "";
            switch (sub)
            {
                case "": case "help":
                    return Help;
                case "status":
                    // Count 1 means only the word `status` was given.
                    return c.Args.Count == 1 ? host.Status() : "tower status — без аргументов";
                case "start":
                    TowerStartRequest request;
                    {
                        string error;
                        // Passes every token after `start`. The admin id goes to the host only
                        // when parsing succeeds.
                        return TryParseStart(c.Args.GetRange(1, c.Args.Count - 1), out request, out error)
                            ? host.Start(adminId, request)
                            : error;
                    }
                case "check":
                    return c.Args.Count == 1 ? host.Check() : "tower check — без аргументов";
                case "stop":
                    return c.Args.Count == 1 ? host.Stop(adminId) : "tower stop — без аргументов";
                default:
                    return "неизвестное «tower " + sub + "»; есть: status, start, stop, check";
            }
        }

        /// <summary>
        /// Accepts the English or the Russian keyword, case-insensitively. Null counts as empty and
        /// is never a match.
        /// </summary>
        public static bool IsFind(string word)
        {
            string lower = (word ?? "").ToLowerInvariant();
            return lower == "find" || lower == "найти";
        }
    }
}
