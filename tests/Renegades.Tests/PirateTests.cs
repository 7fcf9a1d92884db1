/*
 * Exercises the pirate ship: the search for open sea and a route, placement with a crew, sailing,
 * route rebuilds and removal, plus the RPCs that change a placed ship. Host tests share the World
 * and clean up in finally blocks with stop, go and face. Rule tests call the start parser, route
 * text and movement, route planner, deck rule and schedule directly.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    [Collection("world")]
    public class PirateTests
    {
        readonly World _world;
        public PirateTests(World world) { _world = world; }

        /// <summary>
        /// Shorthand that sends all lines to the shared world in one call.
        /// </summary>
        string Run(params string[] lines) => _world.Run(lines);

        [Fact]
        public void StatusWithoutShipShowsScheduleAndSettings()
        {
            var output = Run("elralix renegade pirates status");
            Assert.Contains("пиратского корабля нет; расписание: следующий через", output);
            Assert.Contains("Pirates.Enabled = True", output);
            Assert.Contains("pirates status — без аргументов", Run("elralix renegade pirates status now"));
        }

        [Fact]
        public void StartSearchesTheSeaAroundPlayersAndPlacesShipWithRoute()
        {
            try
            {
                // start 3 only begins the search, so a second start and the status both report it
                // in progress. wait 30 lets the ship appear with its id, distance and route kind,
                // and a full crew of 6.
                Assert.Contains("ищется место в море и маршрут (тир 3 (Болото))", Run("elralix renegade pirates start 3"));
                Assert.Contains("уже ищется место для корабля", Run("elralix renegade pirates start"));
                Assert.Contains("ищется место (тир 3 (Болото), по команде)", Run("elralix renegade pirates status"));
                var output = Run("wait 30");
                Assert.Matches(@"корабль VikingShip \d+:\d+ .* м от Admin; маршрут: (петля|челнок)", output);
                Assert.Contains("команда живых 6 из 6", Run("elralix renegade pirates status"));
            }
            finally { Run("elralix renegade pirates stop"); }
        }

        [Fact]
        public void ScheduleStartsAShipOnceTheFirstDelayIsOver()
        {
            // Bind with the existing section and key returns the plugin's own entry, so setting it
            // to 0 makes the schedule start at once. finally restores 30 and stops the ship.
            var delay = Host.Plugin.Config.Bind("Pirates", "FirstDelayMinutes", 30f);
            try
            {
                delay.Value = 0f;
                var output = Run("wait 12", "wait 30");
                Assert.Contains("пираты — по расписанию ищется место в море и маршрут", output);
                Assert.Matches(@"корабль VikingShip \d+:\d+ .* м от Admin; маршрут:", output);
                Assert.Contains("следующий по расписанию — не раньше чем через 12", Run("elralix renegade pirates status"));
            }
            finally { delay.Value = 30f; Run("elralix renegade pirates stop"); }
        }

        [Fact]
        public void StopCancelsTheSearch()
        {
            Run("elralix renegade pirates start 2");
            Assert.Contains("поиск места для пиратского корабля отменён", Run("elralix renegade pirates stop"));
            Assert.Contains("пиратского корабля нет", Run("elralix renegade pirates stop"));
        }

        [Fact]
        public void StartHereSailsItsRouteRebuildsItAndStopRemovesIt()
        {
            try
            {
                // At -1050 facing 270, the ship is placed 60 m along -x at (-1110, 0). After wait
                // 60, the status must show it away from that starting point.
                var output = Run("go -1050 0", "face 270", "elralix renegade pirates start here 3");
                Assert.Contains("поставлен у (-1110, 0), тир 3 (Болото): вождь", output);
                Assert.Contains("маршрут построен (pirates start here) от (-1110, 0)", Run("wait 30"));
                Assert.Contains("пиратский корабль уже есть", Run("elralix renegade pirates start here 3"));
                var status = Run("wait 60", "elralix renegade pirates status");
                Assert.Contains("на воде у -1", status);
                Assert.DoesNotContain("на воде у -1110 0;", status);
                Assert.Contains("команда живых 6 из 6", status);
                var rebuilt = Run("elralix renegade pirates route", "wait 3");
                Assert.Contains("строится заново от", rebuilt);
                Assert.Contains("маршрут построен (pirates route)", rebuilt);
                Assert.Contains("убран с командой, без добычи", Run("elralix renegade pirates stop"));
            }
            finally { Run("elralix renegade pirates stop", "go 0 0", "face 0"); }
        }

        [Fact]
        public void RpcsOpenTheHoldWriteTheRouteAndSinkTheShip()
        {
            try
            {
                var placed = Run("go -1050 0", "face 270", "elralix renegade pirates start here 3");
                var m = Regex.Match(placed, @"корабль VikingShip (\d+):(\d+)");
                // The ship's ZDOID is taken from the two numbers in the placement line.
                var id = new ZDOID(long.Parse(m.Groups[1].Value), uint.Parse(m.Groups[2].Value));
                long me = ZDOMan.GetSessionID();
                string log = Run("wait 5");
                // The RPCs go to this session's own id. After wait 1, the ship's ZDO holds the
                // two-point route string and hold flag 1.
                ZRoutedRpc.instance.InvokeRoutedRPC(me, "elralix.Renegades.PirateRoute", id, "-1110;0 -1200;0", 1);
                ZRoutedRpc.instance.InvokeRoutedRPC(me, "elralix.Renegades.PirateOpenHold", id);
                log = Run("wait 1");
                Assert.Equal(1, ZDOMan.instance.GetZDO(id).GetInt("elralix.Pirates.hold", 0));
                Assert.Equal("-1110;0 -1200;0", ZDOMan.instance.GetZDO(id).GetString("elralix.Pirates.route", ""));
                // Console output is redirected only around the sink call and joined with the next
                // wait's log, which must carry the sink message. After that, the ZDO is gone.
                var said = new System.IO.StringWriter();
                var old = System.Console.Out;
                System.Console.SetOut(said);
                try { ZRoutedRpc.instance.InvokeRoutedRPC(me, "elralix.Renegades.PirateSink", id); }
                finally { System.Console.SetOut(old); }
                log = said + Run("wait 1");
                Assert.Contains("пошёл ко дну по просьбе сервера", log);
                Assert.Null(ZDOMan.instance.GetZDO(id));
            }
            finally { Run("wait 3", "elralix renegade pirates stop", "go 0 0", "face 0"); }
        }

        [Fact]
        public void WrongArgumentsAreRefused()
        {
            Assert.Contains("непонятно «9»", Run("elralix renegade pirates start here 9"));
            Assert.Contains("маги — только на тирах 6–8", Run("elralix renegade pirates start 3 mage"));
            Assert.Contains("here указано дважды", Run("elralix renegade pirates start here here"));
            Assert.Contains("неизвестное «pirates sail»", Run("elralix renegade pirates sail"));
            Assert.Contains("пиратского корабля нет", Run("elralix renegade pirates route"));
            Assert.Contains("pirates route — без аргументов", Run("elralix renegade pirates route 1"));
            // The admin's current spot has no open water ahead, so start here is refused.
            Assert.Contains("повернитесь к открытой воде", Run("elralix renegade pirates start here 3"));
            Assert.Contains("вашего персонажа нет в мире (команда из файла?)", Run("file pirates start here", "wait 6"));
        }

        [Fact]
        public void ParserTakesOneTierAndRefusesSignedOrSecondNumbers()
        {
            // The words may come in any order. A signed number or a second number is refused by
            // quoting it.
            Assert.True(PirateAdmin.TryParseStart(new[] { "mage", "7", "here" }, out var r, out _));
            Assert.Equal(7, r.Tier);
            Assert.True(r.Here && r.Mage);
            Assert.False(PirateAdmin.TryParseStart(new[] { "+3" }, out _, out var err));
            Assert.Contains("непонятно «+3»", err);
            Assert.False(PirateAdmin.TryParseStart(new[] { "3", "4" }, out _, out err));
            Assert.Contains("непонятно «4»", err);
            Assert.True(PirateAdmin.TryParseStart(new[] { "mage" }, out _, out _));
        }

        [Fact]
        public void RouteTextKeepsItsLoopAndTheShipReturnsToTheLoopAfterTheLastPoint()
        {
            var route = new List<PiratePoint> { new PiratePoint(0, 0), new PiratePoint(10, 0), new PiratePoint(10, 10) };
            // Format and Parse keep all three points and loop start 1.
            var back = PirateRoute.Parse(PirateRoute.Format(route, 1), out int loopFrom);
            Assert.Equal(1, loopFrom);
            Assert.Equal(3, back.Count);
            Assert.Equal(10f, back[2].Z);
            // After the last point (index 2 of 3), the next leg returns to loop start 1.
            Assert.Equal(1, PirateRoute.NextLeg(2, 3, 1));
            int leg = 1;
            float x = 0, z = 0;
            // Advancing 15 from (0, 0) on leg 1: the first 10 reach (10, 0), and the remaining 5
            // head toward (10, 10), ending at (10, 5) on leg 2.
            PirateRoute.Advance(route, 1, ref leg, ref x, ref z, 15f, out _);
            Assert.Equal(2, leg);
            Assert.Equal(10f, x, 2);
            Assert.Equal(5f, z, 2);
        }

        [Fact]
        public void OpenWaterFoundBeforeTheBudgetRanOutIsKept()
        {
            // Shallow but sailable within 40 m of the start, deep beyond; the budget ends after ring 1's first direction.
            var planner = new PirateRoutePlanner(0, 0, new PirateRouteSettings { OpenRadius = 5f, OpenBudget = 1 }, 1);
            planner.Run(new PirateSea((x, z) => x * x + z * z > 1600f ? 20f : 4f), 100000);
            Assert.True(planner.OpenFound);
            Assert.Equal(50f, planner.OpenDistance);
        }

        [Fact]
        public void CrewmanOffTheDeckGoesOverboardOnlyPastTheLimits()
        {
            // The last two values are limits 15 and 5. With the second flag true, a sixth value of
            // 5 goes overboard and 4 does not. With it false, a fourth value of 16 passes 15. At
            // 2, the third flag puts the crewman back.
            Assert.Equal(PirateDeckAction.None, PiratePlanner.DeckAction(true, true, false, 50, 9, 9, 15, 5));
            Assert.Equal(PirateDeckAction.None, PiratePlanner.DeckAction(false, true, false, 50, 0, 4, 15, 5));
            Assert.Equal(PirateDeckAction.Overboard, PiratePlanner.DeckAction(false, true, false, 0, 0, 5, 15, 5));
            Assert.Equal(PirateDeckAction.Overboard, PiratePlanner.DeckAction(false, false, false, 16, 5, 0, 15, 5));
            Assert.Equal(PirateDeckAction.PutBack, PiratePlanner.DeckAction(false, false, true, 2, 5, 0, 15, 5));
            Assert.Equal(PirateDeckAction.None, PiratePlanner.DeckAction(false, false, false, 2, 5, 0, 15, 5));
        }

        [Fact]
        public void ScheduleWaitsForTheFirstDelayAndAPlayerOnTheSurface()
        {
            var n = new PirateNumbers();
            var state = new PirateState();
            // With default numbers, 1000 s is before the first delay and 1800 s is past it. No
            // surface player means waiting, and a false fourth argument or Enabled false refuses.
            Assert.False(PiratePlanner.ShouldStart(1000, state, n, true, 0, 1, out var why));
            Assert.Contains("следующий через", why);
            Assert.False(PiratePlanner.ShouldStart(1800, state, n, true, 0, 0, out why));
            Assert.Equal("ждёт игрока на поверхности мира", why);
            Assert.True(PiratePlanner.ShouldStart(1800, state, n, true, 0, 1, out why));
            Assert.False(PiratePlanner.ShouldStart(1800, state, n, false, 0, 1, out why));
            n.Enabled = false;
            Assert.False(PiratePlanner.ShouldStart(1800, state, n, true, 0, 1, out why));
            Assert.Contains("Pirates.Enabled = false", why);
        }
    }
}
