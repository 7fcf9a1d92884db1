/*
 * Parses one admin command line and returns the reply text. Handle splits the line into a verb and
 * arguments. It then passes the command to a sub-module handler with that module's host, or
 * answers status, list, spawn and clear itself through IRenegadeHost. The chain of overloads
 * passes null for every host a shorter call leaves out. Spawn checks its arguments into a
 * SpawnRequest before the host is asked anything. Describe and Extras build the one-line text used
 * by list and by the spawn reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace Renegades.Core
{
    // Renegades tell: spawn renegades on demand (tier, count, stars, role, leader trailing optional args) and list
    // the living ones with their position and role. Verbs are lowercase words; the Valheim id is shown but never
    // consulted. The verb set is published in Verbs so the dispatcher can offer the right list (and a hint on a
    // typo) without knowing any module by name.
    public static class RenegadeAdmin
    {
        public const string Module = "renegade";
        /// <summary>
        /// This is the upper bound of the spawn count argument; its lower bound is 1.
        /// </summary>
        public const int MaxCount = 10;
        /// <summary>
        /// This is the upper bound of the stars argument. NumberStyles.None rules out negative
        /// numbers, so the accepted range is 0..MaxStars.
        /// </summary>
        public const int MaxStars = 2;

        /// <summary>
        /// The help verb returns this text unchanged, with the resident module's own help appended
        /// at the end.
        /// </summary>
        const string Help =
            "status — сколько отступников каждого тира и настройки\n" +
            "list — живые отступники: тир, имя, звёзды, здоровье, место, id\n" +
            "spawn <тир 1-8> [сколько 1-10] [звёзды 0-2] [shield|berserk|archer|mage|щит|берсерк|лучник|маг] [fire|ice|support|огонь|лёд|поддержка] [leader|вожак] — создать враждебных отступников рядом с вами (роль — щитоносец, берсерк, лучник или маг; маг — только тиры 6–8, школа — огонь, лёд или поддержка, без школы — случайная; вожак — один, с прозвищем и аурой для отступников, созданных этой командой)\n" +
            "clear — убрать всех отступников без добычи (и в лагерях: лагерь без гарнизона уйдёт без сундука; и изгоя: охота кончится без вещи; и наёмников: отряды распущены; и команду контрабандиста: стоянка закроется)\n" +
            "camp status — настройки лагерей, сколько стоит, когда следующий\n" +
            "camp list — лагеря: id, тир, место, вожак, живых/всего, возраст, разбит ли\n" +
            "camp start [тир 1-7] [here] [mage] — поставить лагерь сейчас, вне расписания (тир — любой, иначе по биому места; here — в ~60 м перед вами, без проверки биома и кольца; mage|маг — вожак-маг и хотя бы один маг, только тиры 6–7; лагерей тира 8 (Дальний Север) нет)\n" +
            "camp stop <id|all> — убрать лагерь сейчас, без наград\n" +
            "camp probe [x z] [тир 1-7] — пробный поиск места (как расписание, лагерь не ставится): вокруг вас или точки x z; тир — считать открытым его (иначе открытый тир мира); ответ — в журнал и сообщением\n" +
            "outcast status — охота на изгоя: идёт ли, кто, где, вещи, срок; расписание и настройки\n" +
            "outcast start [тир 1-8] — начать охоту сейчас, вне расписания и не дожидаясь чужих охот (тир снаряжения — любой; иначе последний открытый с непустым пулом); место — тем же поиском, что у расписания, итог — сообщением и в журнал\n" +
            "outcast start [тир 6-8] mage|маг — то же, но изгой — маг (нужна магическая наградная вещь в пуле тира: она и выпадет)\n" +
            "outcast stop — убрать изгоя и свиту сейчас, без добычи\n" +
            "outcast probe [x z] [тир 1-8] — пробный поиск места изгоя (как расписание, изгой не ставится): вокруг вас или точки x z; тир — считать открытым его (иначе открытый тир мира); ответ — в журнал и сообщением\n" +
            "pirates status — пиратский корабль: где, точка маршрута, сроки, команда, трюм, груз; расписание; настройки\n" +
            "pirates start [тир 1-8] — сейчас, по правилам расписания: место в море в кольце вокруг случайного игрока и маршрут (поиск идёт несколько секунд; о постановке — сообщение и журнал)\n" +
            "pirates start here [тир 1-8] — корабль с командой на воду в ~60 м перед вами; маршрут от этой точки строится несколько секунд (выход в открытую воду, петля, иначе челнок; итог — сообщением); тир — иначе последний открытый\n" +
            "  … [mage|маг] — к любому start: вождь-маг и хотя бы один маг вместо лучника (только тиры 6–8)\n" +
            "pirates route — заново построить маршрут корабля от того места, где он сейчас (тем же способом; итог — сообщением и в журнал)\n" +
            "pirates stop — убрать корабль и команду сейчас, без добычи (груз трюма уходит с кораблём); отменяет и поиск места\n" +
            "merc status — отряды наёмников: нанявший, состав, остаток срока; настройки\n" +
            "merc hire [pair|trio|mage|пара|тройка|маг] [тир 1-8] — отряд вам бесплатно, без жетона (маг — только тиры 6–8; тир — иначе открытый)\n" +
            "merc clear — распустить все отряды сейчас\n" +
            "smuggler status — корабль контрабандиста: где, срок, сколько чёрного металла скуплено; расписание; настройки\n" +
            "smuggler start [here] — поставить корабль сейчас (here — на воду перед вами, иначе место по правилам расписания)\n" +
            "smuggler stop — убрать корабль и команду сейчас (нанятые отряды дослуживают)\n" +
            "tower status — башня осады: где стоит, сколько ярусов и объектов; настройки\n" +
            "tower start [nowall] [x z] — поставить башню сейчас: без координат — в центре зоны (сетка 64 м), лежащей в 64 м перед вами по взгляду (nowall — в 32 м), с координатами — в центре зоны точки (x, z), можно из файла команд; площадка выравнивается, вокруг — мраморная стена; nowall — только башня, без рельефа и стены\n" +
            "tower start find [nowall] [радиус] [x z] — сервер сам ищет подходящую зону вокруг вас (или вокруг точки x z) в радиусе 2000 м (200–10000) и ставит башню; ход — tower status, отмена — tower stop\n" +
            "tower check — сверить записанный рельеф площадки: отклонение от ровного по зонам\n" +
            "tower stop — убрать башню сейчас\n" + ResidentAdmin.Help;

        /// <summary>
        /// Most spawn argument errors end with this text, so the reply shows the full syntax.
        /// </summary>
        public const string SpawnUsage = "spawn <тир 1-8> [сколько 1-10] [звёзды 0-2] [shield|berserk|archer|mage|щит|берсерк|лучник|маг] [fire|ice|support|огонь|лёд|поддержка] [leader|вожак]";
        public const string MageTiers = "маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север)";

        /// <summary>
        /// Every verb handled by the switch in Handle appears here exactly once. An unmatched verb
        /// sends this list to AdminProtocol.Unknown.
        /// </summary>
        public static readonly string[] Verbs = { "help", "status", "list", "spawn", "clear", "camp", "outcast", "pirates", "merc", "smuggler", "tower", ResidentAdmin.Verb };

        /// <summary>
        /// Each shorter overload forwards with null for the next host, ending at the full overload.
        /// </summary>
        public static string Handle(string line, string adminId, IRenegadeHost host)
            => Handle(line, adminId, host, null, null);

        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps)
            => Handle(line, adminId, host, camps, null);

        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps, IOutcastHost outcast)
            => Handle(line, adminId, host, camps, outcast, null);

        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps, IOutcastHost outcast, IPirateHost pirates)
            => Handle(line, adminId, host, camps, outcast, pirates, null);

        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps, IOutcastHost outcast, IPirateHost pirates, IMercHost mercs)
            => Handle(line, adminId, host, camps, outcast, pirates, mercs, null);

        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps, IOutcastHost outcast, IPirateHost pirates, IMercHost mercs, ISmugglerHost smuggler)
            => Handle(line, adminId, host, camps, outcast, pirates, mercs, smuggler, null);

        /// <summary>
        /// residents defaults to null, so callers of the nine-host form reach the resident module
        /// with no host.
        /// </summary>
        public static string Handle(string line, string adminId, IRenegadeHost host, ICampHost camps, IOutcastHost outcast, IPirateHost pirates, IMercHost mercs, ISmugglerHost smuggler, ITowerHost tower, IResidentHost residents = null)
        {
            AdminCommand c = AdminCommand.Parse(line);
            // A string switch matches verbs with ordinal, case-sensitive comparison; any other
            // verb falls to the default case.
            switch (c.Verb)
            {
                // Each sub-module verb receives the whole parsed command and its own host, which
                // is null when a shorter overload was called.
                case "tower": return TowerAdmin.Handle(c, adminId, tower);
                case ResidentAdmin.Verb: return ResidentAdmin.Handle(c, residents);
                case "smuggler": return SmugglerAdmin.Handle(c, adminId, smuggler);
                case "merc": return MercAdmin.Handle(c, adminId, mercs);
                case "help": return Help;
                case "camp": return CampAdmin.Handle(c, adminId, camps);
                case "outcast": return OutcastAdmin.Handle(c, adminId, outcast);
                case "pirates": return PirateAdmin.Handle(c, adminId, pirates);
                // The local verbs use host directly, so they need a non-null IRenegadeHost.
                case "status": return Status(host);
                case "list": return List(host.Renegades());
                case "spawn": return Spawn(c, adminId, host);
                case "clear": return Clear(c, host);
                default: return AdminProtocol.Unknown(c.Verb, Verbs);
            }
        }

        // Stars in plain words: level 2 is one star, level 3 is two.
        public static string Stars(int level)
            => level <= 1 ? "без звёзд" : "★" + (level - 1).ToString(CultureInfo.InvariantCulture);

        // Tier with its biome, as the player names it.
        public static string TierName(int tier)
        {
            // A tier that RenegadeTiers does not know is still named, just without a biome.
            RenegadeTier t = RenegadeTiers.Get(tier);
            return t != null ? "тир " + tier + " (" + t.Biome + ")" : "тир " + tier;
        }

        // Arguments after the tier, in any order, each one kind of word: count, stars, role, school, leader.
        public static bool TryParseSpawn(AdminCommand c, out SpawnRequest request, out string error)
        {
            request = new SpawnRequest();
            error = null;
            // One to six arguments are allowed: the tier, plus at most one each of count, stars,
            // role, school and leader.
            if (c.Args.Count < 1 || c.Args.Count > 6) { error = SpawnUsage; return false; }
            int tier;
            // The tier must be plain digits and a tier that RenegadeTiers knows; the error lists
            // every tier with its biome.
            if (!int.TryParse(c.Args[0], NumberStyles.None, CultureInfo.InvariantCulture, out tier) || RenegadeTiers.Get(tier) == null)
            {
                error = "тир — число от 1 до " + RenegadeTiers.Count + ": " +
                    string.Join(", ", RenegadeTiers.All.Select(t => t.Tier + " " + t.Biome).ToArray());
                return false;
            }
            request.Tier = tier;
            int seenNumbers = 0;
            bool seenRole = false;
            // Index 0 is the tier, so the optional arguments start at 1.
            for (int i = 1; i < c.Args.Count; i++)
            {
                string arg = c.Args[i];
                // Anything starting with a digit or a sign is taken as a number, so "-1" ends up
                // here and fails parsing instead of being read as a word. Numbers are placed by
                // their order: the first is the count, the second the stars, so stars cannot be
                // given without a count. Example: "spawn 3 2 1" gives count 2 and stars 1.
                if (arg.Length > 0 && (char.IsDigit(arg[0]) || arg[0] == '-' || arg[0] == '+'))
                {
                    seenNumbers++;
                    if (seenNumbers == 1)
                    {
                        int n;
                        // Example: "0" and "11" both fail with the count range message.
                        if (!int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 1 || n > MaxCount) { error = "сколько — от 1 до " + MaxCount; return false; }
                        request.Count = n;
                    }
                    else if (seenNumbers == 2)
                    {
                        int k;
                        if (!int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out k) || k > MaxStars) { error = "звёзды — от 0 до " + MaxStars; return false; }
                        request.Stars = k;
                    }
                    else { error = "лишнее число «" + arg + "»: " + SpawnUsage; return false; }
                    continue;
                }
                RenegadeRole role;
                MageSchool school;
                // A word is tried as a role first, then as a school, then as the leader word. A
                // word that would match more than one is taken by the first.
                if (RoleRules.TryParse(arg, out role))
                {
                    if (seenRole) { error = "роль указана дважды: " + SpawnUsage; return false; }
                    seenRole = true;
                    request.Role = role;
                }
                else if (RenegadeStaffs.TryParseSchool(arg, out school))
                {
                    // None is the unset value of School, so any school already set counts as a
                    // duplicate.
                    if (request.School != MageSchool.None) { error = "школа указана дважды: " + SpawnUsage; return false; }
                    request.School = school;
                }
                else if (RoleRules.IsLeaderWord(arg))
                {
                    if (request.Leader) { error = "вожак указан дважды: " + SpawnUsage; return false; }
                    request.Leader = true;
                }
                else { error = "непонятно «" + arg + "»: " + SpawnUsage; return false; }
            }
            // School given and no role: the caller meant a mage.
            if (request.School != MageSchool.None)
            {
                if (seenRole && request.Role != RenegadeRole.Mage) { error = "школа (" + RenegadeStaffs.SchoolName(request.School) + ") — только у мага: " + SpawnUsage; return false; }
                request.Role = RenegadeRole.Mage;
            }
            // This check covers a mage named by the role word and a mage implied by a school
            // alike.
            if (request.Role == RenegadeRole.Mage && !RenegadeStaffs.TierHasMages(request.Tier))
            {
                error = MageTiers + string.Format("; тир {0} — {1}", request.Tier, RenegadeTiers.Get(request.Tier).Biome);
                return false;
            }
            // The count must be 1 here, whether it was given or left at the request's default.
            if (request.Leader && request.Count != 1) { error = "вожак — только по одному (сколько = 1)"; return false; }
            return true;
        }

        /// <summary>
        /// On failure the outputs are reset to tier 0, count 1 and stars 0.
        /// </summary>
        public static bool TryParseSpawn(AdminCommand c, out int tier, out int count, out int stars, out string error)
        {
            SpawnRequest request;
            bool ok = TryParseSpawn(c, out request, out error);
            tier = ok ? request.Tier : 0;
            count = ok ? request.Count : 1;
            stars = ok ? request.Stars : 0;
            return ok;
        }
        static string Spawn(AdminCommand c, string adminId, IRenegadeHost host)
        {
            SpawnRequest request;
            string error;
            // Arguments are checked before the host, so a malformed command gets its parse error
            // even while renegades are off.
            if (!TryParseSpawn(c, out request, out error)) return error;
            if (!host.Enabled) return "отступники выключены (General.Enabled = false)";
            // The host's own error text follows the prefix unchanged.
            if (!host.Spawn(request, adminId, out error)) return "не создано: " + error;
            // A mage spawned without a school is marked in the reply as having a random school.
            string school = request.Role == RenegadeRole.Mage && request.School == MageSchool.None ? " (школа случайная)" : "";
            // Extras receives an empty camp here, so no camp suffix is added; the count ends the
            // line as ×N.
            return "создано: отступники, " + TierName(request.Tier) + ", " + Stars(request.Level) + Extras(request.Role, request.School, request.Leader, "") + school + " ×" + request.Count;
        }

        // A role, a leader and a camp suffix: empty while all three are ordinary.
        public static string Extras(RenegadeRole role, bool leader, string camp) => Extras(role, MageSchool.None, leader, camp);

        // The mage adds her school, where she has one.
        public static string Extras(RenegadeRole role, MageSchool school, bool leader, string camp)
        {
            // Parts are appended in a fixed order: role, then the mage's school in brackets, then
            // leader, then camp. The result is empty when the role is None, there is no leader and
            // the camp is empty.
            string s = "";
            if (role != RenegadeRole.None)
            {
                s += ", " + RoleRules.Name(role);
                // A school given with any role other than mage is left out.
                if (role == RenegadeRole.Mage && school != MageSchool.None) s += " (" + RenegadeStaffs.SchoolName(school) + ")";
            }
            if (leader) s += ", вожак";
            if (!string.IsNullOrEmpty(camp)) s += ", лагерь " + camp;
            return s;
        }

        static string Clear(AdminCommand c, IRenegadeHost host)
        {
            // Any argument is refused, since clear has no selective form.
            if (c.Args.Count != 0) return "clear — без аргументов, убирает всех отступников";
            // host.Clear returns how many were removed; 0 gives the no-renegades reply.
            int n = host.Clear();
            return n != 0 ? "убрано отступников: " + n + ", без добычи" : "отступников нет";
        }

        static string Status(IRenegadeHost host)
        {
            // Every count comes from this one snapshot, so the counts agree with each other and
            // with the total.
            IReadOnlyList<RenegadeInfo> all = host.Renegades();
            // Tiers are listed in RenegadeTiers order, with zero for empty tiers, for example "T1
            // 0".
            string byTier = string.Join(", ", RenegadeTiers.All.Select(t => "T" + t.Tier + " " + all.Count(r => r.Tier == t.Tier)).ToArray());
            // The camp count leaves out every special label: outcast hunt, pirates, mercenaries,
            // smuggler crew, tower sentries and tower garrison. Those renegades are therefore
            // counted only in their own group, and the leader count leaves out outcasts.
            string byRole = "щитоносцев " + all.Count(r => r.Role == RenegadeRole.Shield) + ", берсерков " + all.Count(r => r.Role == RenegadeRole.Berserk) +
                ", вожаков " + all.Count(r => r.Leader && !r.Outcast) + ", в лагерях " + all.Count(r => !string.IsNullOrEmpty(r.Camp) && !OutcastPlanner.IsLabel(r.Camp) && !PiratePlanner.IsLabel(r.Camp) && !MercRules.IsLabel(r.Camp) && !SmugglerLabels.IsLabel(r.Camp) && !TowerPlanner.IsSentryLabel(r.Camp) && !TowerPlanner.IsGarrisonLabel(r.Camp)) + ", изгоев " + all.Count(r => r.Outcast) + ", в охоте на изгоя " + all.Count(r => OutcastPlanner.IsLabel(r.Camp)) +
                ", лучников " + all.Count(r => r.Role == RenegadeRole.Archer) + ", магов " + all.Count(r => r.Role == RenegadeRole.Mage) +
                " (огонь " + all.Count(r => r.Role == RenegadeRole.Mage && r.School == MageSchool.Fire) +
                ", лёд " + all.Count(r => r.Role == RenegadeRole.Mage && r.School == MageSchool.Ice) +
                ", поддержка " + all.Count(r => r.Role == RenegadeRole.Mage && r.School == MageSchool.Support) + "), " +
                "пиратов " + all.Count(r => PiratePlanner.IsLabel(r.Camp)) + ", наёмников " + all.Count(r => MercRules.IsLabel(r.Camp)) +
                ", в команде контрабандиста " + all.Count(r => SmugglerLabels.IsLabel(r.Camp)) +
                ", часовых башни " + all.Count(r => TowerPlanner.IsSentryLabel(r.Camp)) + ", в гарнизоне башни " + all.Count(r => TowerPlanner.IsGarrisonLabel(r.Camp));
            // The host's setting lines are joined after the counts.
            return "отступников " + all.Count + ": " + byTier + "; " + byRole + ". " + string.Join(", ", host.Settings().ToArray());
        }

        // One renegade in a line: name, tier, stars, role, health, place and id; an outcast shows his hunt instead of a camp.
        public static string Describe(RenegadeInfo r)
        {
            string name = r.Name != "" ? r.Name : "(имя ещё не выдано)";
            // A negative health or max health stands for full health. Otherwise both are rounded
            // with Math.Round's default to-even rule, so 2.5 shows as 2.
            string health = r.Health < 0f || r.MaxHealth < 0f ? "здоровье полное" :
                "здоровье " + Math.Round((double)r.Health) + "/" + Math.Round((double)r.MaxHealth);
            // An outcast is never shown as a leader. The camp suffix Extras builds is swapped for
            // the hunt wording with the same label.
            string extras = r.Outcast
                ? Extras(r.Role, r.School, false, r.Camp).Replace(", лагерь " + r.Camp, ", изгой, охота " + r.Camp)
                : Extras(r.Role, r.School, r.Leader, r.Camp);
            return name + " — " + TierName(r.Tier) + ", " + Stars(r.Level) + extras + ", " + health +
                ", у " + Math.Round((double)r.X) + " " + Math.Round((double)r.Z) + "   (id " + r.Uid + ")";
        }

        static string List(IReadOnlyList<RenegadeInfo> all)
        {
            // An empty list gets its own reply instead of a zero count header.
            if (all.Count == 0) return "отступников нет";
            return "отступников " + all.Count + ":\n" +
                string.Join("\n", all.OrderBy(r => r.Tier).ThenBy(r => r.Name, StringComparer.Ordinal).Select(Describe).ToArray());
        }
    }
}
