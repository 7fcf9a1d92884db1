/*
 * Tests the smuggler ship and its hired mercenary squads. The host facts send admin commands and
 * trade requests to the shared world and match the Russian replies. Each fact that starts a ship
 * or hires a squad calls Home in finally, so the next one begins with no ship, no squads, an empty
 * account and the admin at the origin facing 0. The later facts call the state parser, site check,
 * squad stepper, deal rules, hire parser and ask gate directly with hand-chosen numbers.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    [Collection("world")]
    public class SmugglerTests
    {
        readonly World _world;
        public SmugglerTests(World world) { _world = world; }

        // The admin's account in the Tame Lab stand-in is emptied, the admin walks back home and faces north.
        void Home()
        {
            _world.Run("elralix renegade smuggler stop", "elralix renegade merc clear", "go 0 0", "face 0");
            // Spending the whole balance brings the account to zero. The trade test relies on this
            // when it expects 0, then 100, then 40 coins.
            TameLab.BankApi.TrySpend(Host.AdminHost, TameLab.BankApi.Balance(Host.AdminHost));
        }

        /// <summary>
        /// The status reply lists the schedule and settings. The word "there" is not an option of
        /// start, so the usage line comes back.
        /// </summary>
        [Fact]
        public void SmugglerStatusShowsTheScheduleAndSettings()
        {
            var output = _world.Run("elralix renegade smuggler status");
            Assert.Contains("корабля контрабандиста нет; следующая стоянка — не раньше чем через", output);
            Assert.Contains("Smuggler.Enabled = True, Smuggler.EveryHours = 24", output);
            Assert.Contains("smuggler start [here]", _world.Run("elralix renegade smuggler start there"));
        }

        /// <summary>
        /// After 40 steps the ship must be anchored with its full crew of 3. The second stop shows
        /// the first one really removed it.
        /// </summary>
        [Fact]
        public void SmugglerStartFindsACoastAndStopRemovesTheShip()
        {
            try
            {
                Assert.Contains("ищется место у берега", _world.Run("elralix renegade smuggler start"));
                var output = _world.Run("wait 40", "elralix renegade smuggler status");
                Assert.Contains("корабль VikingShip", output);
                Assert.Contains("на якоре", output);
                Assert.Contains("команды живых 3 из 3", output);
                Assert.Contains("убран с командой", _world.Run("elralix renegade smuggler stop"));
                Assert.Contains("корабля контрабандиста нет", _world.Run("elralix renegade smuggler stop"));
            }
            finally { Home(); }
        }

        /// <summary>
        /// The reply names (0, 30), the point 30 m ahead of the admin facing 0 from the origin, and
        /// it is dry land there.
        /// </summary>
        [Fact]
        public void SmugglerStartHereNeedsWaterAhead()
        {
            Assert.Contains("не поставлен: в (0, 30) суша — повернитесь к воде", _world.Run("elralix renegade smuggler start here"));
        }

        /// <summary>
        /// Facing 270 from (-1000, 0) puts the ship 30 m west, at (-1030, 0). Every trade is
        /// preceded by a wait because asks less than a second apart are refused. Selling 100 black
        /// metal earns 100 coins and the pair hire costs 60, which leaves 40.
        /// </summary>
        [Fact]
        public void TraderBuysBlackMetalAndHiresASquadForCoins()
        {
            try
            {
                var placed = _world.Run("go -1000 0", "face 270", "elralix renegade smuggler start here");
                Assert.Contains("корабль контрабандиста", placed);
                Assert.Contains("поставлен у (-1030, 0)", placed);
                _world.Run("wait 1");
                Assert.Single(global::Character.GetAllCharacters(), c => c.GetComponent<SmugglerTalk>() != null);
                // The first ask comes from 30 m away and is refused for distance. The hire made at
                // the ship then fails on the empty account.
                Assert.Contains("granted 0: Подойдите к контрабандисту ближе.", _world.Run("wait 2", "trade 3 100"));
                Assert.Contains("granted 0: Не хватает монет: нужно 60, на счету 0.", _world.Run("go -1030 0", "wait 2", "trade 1 0"));
                var sold = _world.Run("wait 2", "trade 3 100");
                Assert.Contains("granted 100: Продано 100 чёрного металла: +100 монет, на счету 100.", sold);
                Assert.Contains("smuggler balance: 100", sold);
                var hired = _world.Run("wait 2", "trade 1 0");
                Assert.Contains("granted 1: Отряд ваш на 30 мин.", hired);
                Assert.Contains("smuggler balance: 40", hired);
                Assert.Contains("granted 0: У вас уже есть отряд.", _world.Run("wait 2", "trade 1 1"));
                var status = _world.Run("elralix renegade smuggler status", "elralix renegade merc status");
                Assert.Contains("куплено чёрного металла 100 за 100 монет (счетов 1)", status);
                Assert.Contains("— Admin: пара, тир 1 (Луга), живых 2, осталось", status);
                // The saved smuggler file must hold the metal sold under admin.local and a squad
                // line whose hirer is 1002.
                var saved = File.ReadAllText(Directory.GetFiles("BepInEx/config/elralix.Renegades", "*.smuggler").Single());
                Assert.Contains("\nmetal 100 admin.local\n", saved);
                Assert.Matches("\nsquad \\d+ 1002 0 1 [0-9.]+ Admin\n", saved);
                // Stopping the ship leaves hired squads serving, so both mercenaries are still
                // alive afterwards.
                Assert.Contains("убран с командой; нанятые отряды дослуживают", _world.Run("elralix renegade smuggler stop"));
                Assert.Contains("живых 2", _world.Run("elralix renegade merc status"));
            }
            finally { Home(); }
        }

        /// <summary>
        /// No ship stands here, yet the immediate second ask is refused as too fast, so the ask
        /// gate is checked before the smuggler is looked for. After a wait, trade 1 with 3 is not a
        /// known deal.
        /// </summary>
        [Fact]
        public void TraderRefusesWrongAsksAndAsksTooFast()
        {
            Assert.Contains("granted 0: Контрабандиста здесь нет.", _world.Run("wait 2", "trade 1 0"));
            Assert.Contains("granted 0: Не так быстро.", _world.Run("trade 1 0"));
            Assert.Contains("granted 0: Такой сделки нет.", _world.Run("wait 2", "trade 1 3"));
        }

        /// <summary>
        /// A tier 2 trio has 3 fighters for 30 minutes. A second hire is refused while the first
        /// squad exists. Clearing twice shows that the first clear dismissed all 3 fighters.
        /// </summary>
        [Fact]
        public void MercHireStatusAndClear()
        {
            try
            {
                Assert.Contains("отрядов нет", _world.Run("elralix renegade merc status"));
                var hired = _world.Run("elralix renegade merc hire trio 2");
                Assert.Matches("нанят отряд \\d+: тройка, тир 2 \\(Чёрный лес\\), бойцов 3, срок 30 мин", hired);
                Assert.Contains("у вас уже есть отряд — merc clear", _world.Run("elralix renegade merc hire pair"));
                var status = _world.Run("elralix renegade merc status");
                Assert.Contains("отрядов 1 (предел для найма — 5):", status);
                Assert.Contains("щитоносец", status);
                Assert.Contains("берсерк", status);
                Assert.Contains("распущено отрядов: 1, наёмников: 3", _world.Run("elralix renegade merc clear"));
                Assert.Contains("наёмников нет", _world.Run("elralix renegade merc clear"));
            }
            finally { Home(); }
        }

        /// <summary>
        /// Mages need tier 6 to 8. The word "9" is outside tiers 1–8 and is reported as not
        /// understood, and an unknown subcommand lists status, hire and clear.
        /// </summary>
        [Fact]
        public void MercHireRefusesMagesBelowTierSixAndUnknownWords()
        {
            Assert.Contains("маги — только на тирах 6–8", _world.Run("elralix renegade merc hire mage 2"));
            Assert.Contains("непонятно «9»: merc hire [pair|trio|mage] [тир 1-8]", _world.Run("elralix renegade merc hire pair 9"));
            Assert.Contains("неизвестное «merc bogus»; есть: status, hire, clear", _world.Run("elralix renegade merc bogus"));
        }

        /// <summary>
        /// Both mercenaries join the Players faction and follow the player whose id is 1000 plus
        /// the admin's id. With CatchUpSeconds at 1 the admin jumps 200 m west. The 1.2 s real
        /// sleep lets more than that second pass, after which both must be moved to (-200, 32, 0).
        /// </summary>
        [Fact]
        public void HiredSquadFollowsItsHirerAndCatchesUp()
        {
            var catchUp = Host.Plugin.Config.Bind("Mercenaries", "CatchUpSeconds", 5f);
            try
            {
                _world.Run("elralix renegade merc hire pair 1", "wait 3");
                var mercs = global::Character.GetAllCharacters().Where(c => c.GetComponent<Mercenary>() != null).ToList();
                Assert.Equal(2, mercs.Count);
                Assert.All(mercs, m => Assert.Equal(Character.Faction.Players, m.m_faction));
                Assert.All(mercs, m => Assert.Equal(1000L + Host.AdminId, m.GetComponent<MonsterAI>().GetFollowTarget().GetComponent<Player>().GetPlayerID()));

                catchUp.Value = 1f;
                _world.Run("go -200 0", "wait 1");
                Thread.Sleep(1200);
                Assert.Contains("— догон: 2 из 2 у (-200, 32, 0)", _world.Run("wait 2"));
                Assert.Contains("здоровье полное, у -200 ", _world.Run("elralix renegade merc status"));
            }
            finally { catchUp.Value = 5f; Home(); }
        }

        // Rules the jobs rest on.

        [Fact]
        public void StateFileKeepsTheStayAndSquadsAndDropsBadSquads()
        {
            // Three squad lines are appended to the saved text. Ids 79 and 80 carry values the
            // parser drops, and 78 repeats an id, so only the original squad 78 with hirer -5
            // comes back. Serializing the parsed state must reproduce the original text, and a
            // stay line the parser refuses leaves Stay null.
            var s = new SmugglerState { NextAt = 100.5, LastStart = 90 };
            s.Stay = new SmugglerStay { Id = "77", StartedAt = 90, ExpiresAt = 200, Tier = 3, X = 1.5f, Y = 30.3f, Z = -4f, Yaw = 180f, Trader = "Бранд Немой", Paid = 12 };
            s.Stay.Metal["steam 1"] = 12;
            s.Squads.Add(new MercSquad { Id = "78", Hirer = -5, Kind = 2, Tier = 6, Until = 300, HirerName = "Эйрик Рыжий" });
            var text = s.Serialize() + "squad 79 1 3 2 300 Bad\nsquad 80 0 1 2 300 Nobody\nsquad 78 9 1 2 300 Twice\n";
            var back = SmugglerState.Parse(text);
            Assert.Equal("Бранд Немой", back.Stay.Trader);
            Assert.Equal(12, back.Stay.Metal["steam 1"]);
            Assert.Equal(12L, back.Stay.Paid);
            Assert.Equal(180f, back.Stay.Yaw);
            var squad = Assert.Single(back.Squads);
            Assert.Equal(-5L, squad.Hirer);
            Assert.Equal("Эйрик Рыжий", squad.HirerName);
            Assert.Equal(s.Serialize(), back.Serialize());
            Assert.Null(SmugglerState.Parse("stay 1 2 3 9 0 0 0 0 T\n").Stay);
        }

        /// <summary>
        /// The profile gives height 32 on land, 29.5 at x 10, 24.5 at x 30 and 17 at x 60. These
        /// read as land, shallow, a valid site with yaw 315, and deep. Flat ground at 25 everywhere
        /// has no shore near. Reasons puts the count 2 before 1, although мелко was added first.
        /// </summary>
        [Fact]
        public void SiteWantsDepthAndAShoreNearby()
        {
            // Sea east of x = 0, one metre deeper per four metres.
            System.Func<float, float, float> coast = (x, z) => x <= 0 ? 32f : 32f - x / 4f;
            Assert.Equal("суша", SmugglerSite.Check(coast, -5, 0, 30, out _));
            Assert.Equal("мелко", SmugglerSite.Check(coast, 10, 0, 30, out _));
            Assert.Equal("глубоко", SmugglerSite.Check(coast, 60, 0, 30, out _));
            Assert.Null(SmugglerSite.Check(coast, 30, 0, 30, out float yaw));
            Assert.Equal(315f, yaw, 2);
            System.Func<float, float, float> open = (x, z) => 25f;
            Assert.Equal("берег далеко", SmugglerSite.Check(open, 0, 0, 30, out _));
            Assert.Equal("суша 2, мелко 1", SmugglerSite.Reasons(new System.Collections.Generic.Dictionary<string, int> { ["мелко"] = 1, ["суша"] = 2 }));
        }

        /// <summary>
        /// One squad object is stepped through rising times, so its timers carry over between calls
        /// and the order of the calls matters. Dead wins even long after Until, and at time 1000,
        /// equal to Until, the result is Expire. A catch-up comes only when the last flag is true,
        /// and it resets FarSince to -1. RingPoint fails at 30.2 against 30 and succeeds at 34,
        /// returning 34.5.
        /// </summary>
        [Fact]
        public void SquadStepsDeadBeforeExpiredAndCatchesUpOnlyWhereItCanStand()
        {
            var n = new SmugglerNumbers();
            var s = new MercSquad { Until = 1000 };
            Assert.Equal(MercStep.Dead, MercService.Step(s, 2000, true, 0, 0, true, n));
            Assert.Equal(MercStep.Expire, MercService.Step(s, 1000, true, 2, 0, true, n));
            Assert.Equal(MercStep.Keep, MercService.Step(s, 100, false, 2, 0, true, n));
            Assert.Equal(MercStep.Dismiss, MercService.Step(s, 220, false, 2, 0, true, n));
            Assert.Equal(MercStep.Keep, MercService.Step(s, 300, true, 2, 150, false, n));
            Assert.Equal(MercStep.Keep, MercService.Step(s, 310, true, 2, 150, false, n));
            Assert.Equal(MercStep.CatchUp, MercService.Step(s, 311, true, 2, 150, true, n));
            Assert.Equal(-1, s.FarSince);
            Assert.Equal(float.MaxValue, MercService.Gap(10, 520, 480));
            Assert.False(MercService.RingPoint(30, 30.2f, 30, out _));
            Assert.True(MercService.RingPoint(32, 34, 30, out float y));
            Assert.Equal(34.5f, y);
        }

        /// <summary>
        /// With 100 metal per visit and 70 already taken, 30 of the 50 offered are accepted. With
        /// 120 taken, none are, and 30 metal at price 2 is 60 coins. HireRefusal checks distance
        /// first, even for a tier 1 mage trio, then the mage tier, then the squad count: 5 and 5
        /// refuse, while 4 and 5 let a trio through.
        /// </summary>
        [Fact]
        public void DealsCapMetalAndRefuseHiresInOrder()
        {
            var n = new SmugglerNumbers { MetalPerVisit = 100, MetalPrice = 2 };
            Assert.Equal(30, SmugglerDeals.MetalTaken(50, 70, n));
            Assert.Equal(0, SmugglerDeals.MetalTaken(50, 120, n));
            Assert.Equal(60L, SmugglerDeals.CoinsForMetal(30, n));
            Assert.Equal("подойдите к контрабандисту ближе", SmugglerDeals.HireRefusal(SquadKind.MageTrio, 1, true, 9, 20, 0, n));
            Assert.Equal("маги нанимаются только на тирах 6–8", SmugglerDeals.HireRefusal(SquadKind.MageTrio, 1, false, 9, 5, 0, n));
            Assert.Equal("все отряды разобраны, приходите позже", SmugglerDeals.HireRefusal(SquadKind.Pair, 1, false, 5, 5, 0, n));
            Assert.Null(SmugglerDeals.HireRefusal(SquadKind.Trio, 1, false, 4, 5, 90, n));
            Assert.Equal("Продано 30 чёрного металла: +60 монет, на счету 61. Больше на эту стоянку не возьмёт.", SmugglerTrade.Sold(50, 30, 60, 61));
        }

        /// <summary>
        /// "7" sets the tier and the later "маг" overrides "trio". A signed number is rejected. No
        /// words at all give a pair with tier 0.
        /// </summary>
        [Fact]
        public void HireWordsComeInAnyOrderAndTheLastWins()
        {
            Assert.True(MercAdmin.TryParseHire(new[] { "7", "trio", "маг" }, out var kind, out int tier, out _));
            Assert.Equal((SquadKind.MageTrio, 7), (kind, tier));
            Assert.False(MercAdmin.TryParseHire(new[] { "+3" }, out _, out _, out string error));
            Assert.StartsWith("непонятно «+3»", error);
            Assert.True(MercAdmin.TryParseHire(new string[0], out kind, out tier, out _));
            Assert.Equal((SquadKind.Pair, 0), (kind, tier));
        }

        /// <summary>
        /// The gate keeps a time per asker. Asker 1 is refused half a second after its first ask
        /// but let through at 11. Asker 2 is not held back by asker 1. A time earlier than the last
        /// one, 5 after 11, is let through. ValidAnswer accepts 12 but not 31 with the same leading
        /// values.
        /// </summary>
        [Fact]
        public void AskGateLetsOneAskASecondAndForgivesAClockGoingBack()
        {
            var gate = new SmugglerAskGate();
            Assert.True(gate.Allow(1, 10));
            Assert.False(gate.Allow(1, 10.5));
            Assert.True(gate.Allow(2, 10.5));
            Assert.True(gate.Allow(1, 11));
            Assert.True(gate.Allow(1, 5));
            Assert.True(SmugglerTrade.ValidAnswer(3, 30, 3, 30, 12));
            Assert.False(SmugglerTrade.ValidAnswer(3, 30, 3, 30, 31));
            Assert.False(SmugglerTrade.ValidAnswer(1, 0, 1, 0, 2));
        }
    }
}
