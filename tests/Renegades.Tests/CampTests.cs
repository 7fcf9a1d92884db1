/*
 * Exercises the renegade camp commands and rules. CampHostTests send command lines to the shared
 * World and check the printed replies. Tests that build camps or change settings run inside With,
 * whose cleanup stops all camps, returns to (0, 0) and faces 0. CampRuleTests call the layout
 * builder, start parser, state parser and planner directly, with numbers on either side of each
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    /// <summary>
    /// The "world" collection keeps xUnit from running these tests in parallel with other tests
    /// that act on the same game world.
    /// </summary>
    [Collection("world")]
    public class CampHostTests
    {
        readonly World _world;
        public CampHostTests(World world) { _world = world; }

        // Runs the body with the settings given, then removes every camp, walks home and puts the settings back.
        void With(Action body, params (string Section, string Key, string Value)[] settings)
            => _world.With(body, new[] { "elralix renegade camp stop all", "go 0 0", "face 0" }, settings);

        [Fact]
        public void StatusAndListAnswer()
        {
            var status = _world.Run("elralix renegade camp status");
            Assert.Contains("открытый тир лагерей 1 (мира 1, лагеря — до 7)", status);
            Assert.Contains("Camps.ChestTokens = «2-3,3-4,4-6,5-8,6-10,8-12,10-15»", status);
            // status and list take no arguments, and an extra word gets a usage reply.
            Assert.Contains("camp status — без аргументов", _world.Run("elralix renegade camp status x"));
            Assert.Contains("camp list — без аргументов", _world.Run("elralix renegade camp list x"));
            Assert.Contains("неизвестное «camp bogus»", _world.Run("elralix renegade camp bogus"));
        }

        [Fact]
        public void StartSearchesTheRingAndStopRemovesTheCamp() => With(() =>
        {
            // Without here, the site is searched around the players. wait 3 lets the search
            // finish, and the camp then reports 40 pieces, the count CampLayout.Build gives in
            // CampRuleTests.
            var built = _world.Run("elralix renegade camp start", "wait 3");
            Assert.Contains("ищу место каскадом вокруг игроков (1)", built);
            Assert.Contains("camp start — место (", built);
            Assert.Contains("деталей 40", built);
            var list = _world.Run("elralix renegade camp list");
            Assert.Contains("лагерей 1:", list);
            Assert.Contains("тир 1 (Луга)", list);
            Assert.Contains("убрано лагерей 1, объектов и существ", _world.Run("elralix renegade camp stop all"));
            Assert.Contains("лагерей нет", _world.Run("elralix renegade camp list"));
            Assert.Contains("лагерей тира 8 (Дальний Север) нет", _world.Run("elralix renegade camp start 8"));
            Assert.Contains("camp start mage — укажите тир 6 или 7", _world.Run("elralix renegade camp start mage"));
        });

        [Fact]
        public void KilledGarrisonLeavesChestAndRewardsTheHitter() => With(() =>
        {
            Assert.Contains("маги — только на тирах 6–8", _world.Run("elralix renegade camp start here 3 mage"));
            // The camp may be built within the start line's own frames when its zones are generated already.
            var seen = _world.Run("elralix renegade camp start here");
            // The expected point assumes the admin is at (0, 0) facing 0, as With's cleanup leaves
            // it. here places the camp 60 m ahead, at (0, 60).
            Assert.Contains("лагерь ставится в (0, 60), тир 1 (Луга)", seen);
            seen += _world.Run("wait 12");
            Assert.Contains("message: Лагерь отступников (Луга). Вожак — ", seen);
            // Tokens are checked as 2 or 3, matching the first ChestTokens range "2-3" that status
            // shows at tier 1. The clan reward comes from Tier1.RewardPool, which is set to
            // OutlawClub below.
            var taken = _world.Run("kill", "wait 2");
            Assert.Contains("сундук piece_chest_wood у костра (", taken);
            Assert.Matches("жетонов [23]\\.", taken);
            Assert.Contains("поставлена награда OutlawClub", taken);
            Assert.Contains("message: Лагерь отступников (Луга) разбит: Admin. У костра — сундук с жетонами клана.", taken);
            Assert.Contains("разбит, уберётся через 30 мин", _world.Run("elralix renegade camp list"));
        }, ("Tier1", "RewardPool", "OutlawClub"));

        [Fact]
        public void StopNeedsAKnownIdOrAll() => With(() =>
        {
            Assert.Contains("camp stop <id|all>", _world.Run("elralix renegade camp stop"));
            Assert.Contains("лагерей нет", _world.Run("elralix renegade camp stop all"));
            _world.Run("elralix renegade camp start here", "wait 2");
            // The id is the first word of the tier 1 line. With only this camp built, it is also
            // the full id list that the refusal names.
            var id = _world.Run("elralix renegade camp list").Split('\n').First(l => l.Contains(" — тир 1")).Split(' ')[0].Trim();
            Assert.Contains("лагеря 123 нет; есть: " + id, _world.Run("elralix renegade camp stop 123"));
            Assert.Contains("лагерь " + id + " убран: объектов и существ", _world.Run("elralix renegade camp stop " + id));
        });

        [Fact]
        public void ProbeSearchesAroundAPointWithoutBuilding()
        {
            // probe takes x, z and an optional tier. Tier 3 is shown as given beside world tier 1,
            // and nothing is built.
            var output = _world.Run("elralix renegade camp probe 100 200 3", "wait 2");
            Assert.Contains("пробный поиск места вокруг точки (100, 200) (Meadows), открытый тир 3 (задан; в мире 1)", output);
            Assert.Contains("camp probe — место (", output);
            Assert.Contains("message: Пробный поиск места: место (", output);
            Assert.Contains("лагерей нет", _world.Run("elralix renegade camp list"));
            Assert.Contains("непонятные координаты «x 5»", _world.Run("elralix renegade camp probe x 5"));
            Assert.Contains("слишком много аргументов", _world.Run("elralix renegade camp probe 1 2 3 4"));
        }

        [Fact]
        public void FileProbeHasNoAdminToSearchAround()
        {
            // A command from the file has no player character, so probe needs an explicit point.
            // wait 6 gives the host time to read the file.
            var output = _world.Run("file camp probe", "wait 6");
            Assert.Contains("вашего персонажа нет в мире (команда из файла?): укажите точку", output);
        }

        [Fact]
        public void ScheduleSetsACampByItself() => With(() =>
        {
            // FirstDelayMinutes 0 lets the schedule fire within wait 12, and the next camp is due
            // 6 hours later.
            var output = _world.Run("wait 12");
            Assert.Contains("место лагеря по расписанию — место (", output);
            Assert.Contains("; следующий через 6 ч.", output);
        }, ("Camps", "FirstDelayMinutes", "0"));
    }

    public class CampRuleTests
    {
        [Fact]
        public void LayoutFirePitIsThePieceBuiltAsTheFire()
        {
            // Tier 7 has exactly one Structure, which is the Fire prefab, one Chest, and 40 pieces
            // with a prefab.
            var layout = CampLayout.Build(7);
            Assert.Equal(new[] { CampLayout.Fire }, layout.Where(p => p.Kind == CampPieceKind.Structure).Select(p => p.Prefab));
            Assert.Single(layout, p => p.Kind == CampPieceKind.Chest);
            Assert.Equal(39 + 1, layout.Count(p => p.Prefab != ""));
        }

        [Fact]
        public void StartWordsComeOnceEach()
        {
            // here and тут count as the same word, so giving both is a duplicate. A second number
            // is refused, and without a number Tier stays 0.
            Assert.False(CampAdmin.TryParseStart(new[] { "here", "тут" }, out _, out var twice));
            Assert.StartsWith("here указано дважды", twice);
            Assert.False(CampAdmin.TryParseStart(new[] { "2", "3" }, out _, out var second));
            Assert.StartsWith("непонятно «3»", second);
            Assert.True(CampAdmin.TryParseStart(new[] { "mage", "here" }, out var r, out _));
            Assert.True(r.Mage && r.Here && r.Tier == 0);
        }

        [Fact]
        public void StateDropsBadCampsAndCapsCounts()
        {
            // Camp a keeps tier 2 and total 5. Its killed 7 is capped to 5, which leaves no room
            // for lost, so lost becomes 0. The repeated camp a, camp b at tier 9, and camp c with
            // total 0 and no end are all dropped.
            var back = CampState.Parse("next 5\ncamp a\ntier 2\ntotal 5\nkilled 7\nlost 2\nend\ncamp a\ntier 3\ntotal 1\nend\ncamp b\ntier 9\ntotal 3\nend\ncamp c\ntier 1\ntotal 0\n");
            var a = Assert.Single(back.Camps);
            Assert.Equal((2, 5, 0), (a.Tier, a.Killed, a.Lost));
            Assert.Equal(5, back.NextAt);
        }

        [Fact]
        public void StepClearsOnlyAFoughtCampAndWaitsForPlayers()
        {
            var n = new CampNumbers { CleanupMinutes = 30 };
            // All killed gives Clear, but a lost member means waiting for players. With
            // CleanupMinutes 30, a camp cleared at 0 is removed at 1801 s and kept at 1799 s.
            Assert.Equal(CampStep.Clear, CampPlanner.Step(new Camp { Total = 3, Killed = 3, ExpiresAt = 1e9 }, 0, 0, true, n));
            Assert.Equal(CampStep.WaitPlayers, CampPlanner.Step(new Camp { Total = 3, Killed = 2, Lost = 1, ExpiresAt = 1e9 }, 0, 0, true, n));
            Assert.Equal(CampStep.Remove, CampPlanner.Step(new Camp { Cleared = true, ClearedAt = 0 }, 1801, 0, false, n));
            Assert.Equal(CampStep.Keep, CampPlanner.Step(new Camp { Cleared = true, ClearedAt = 0 }, 1799, 0, false, n));
        }

        [Fact]
        public void InitialNextReplacesUnsetOrFarTimes()
        {
            var n = new CampNumbers { IntervalHours = 1 };
            // With a one-hour interval, an unset 0 becomes now (100). A saved time 3661 s ahead is
            // replaced by now, while 3660 s ahead (3760) is kept.
            Assert.Equal(100, CampPlanner.InitialNext(0, 100, n));
            Assert.Equal(100, CampPlanner.InitialNext(100 + 3661, 100, n));
            Assert.Equal(3760, CampPlanner.InitialNext(3760, 100, n));
        }
    }
}
