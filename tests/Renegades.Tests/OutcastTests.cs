/*
 * Exercises the outcast hunt: one outcast with a retinue, dressed from a tier's RewardPool, that
 * leaves a reward where it dies. OutcastHostTests drive the shared World through commands and read
 * the replies, using With so any hunt is stopped and the admin returns to (0, 0) afterwards.
 * Settings tuples set pools and delays for a single test. OutcastRuleTests call the parser, kit
 * chooser, schedule and step rules, state file and drop placement directly.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    [Collection("world")]
    public class OutcastHostTests
    {
        readonly World _world;
        public OutcastHostTests(World world) { _world = world; }

        // Runs the body with the settings given, then stops any hunt, walks home and puts the settings back.
        void With(Action body, params (string Section, string Key, string Value)[] settings)
            => _world.With(body, new[] { "elralix renegade outcast stop", "go 0 0" }, settings);

        [Fact]
        public void StatusWithoutHuntShowsScheduleAndSettings()
        {
            var output = _world.Run("elralix renegade outcast status");
            Assert.Contains("охоты нет; расписание:", output);
            Assert.Contains("Outcast.Retinue = «2,2»", output);
            Assert.Contains("outcast status — без аргументов", _world.Run("elralix renegade outcast status x"));
        }

        [Fact]
        public void StartPlacesOutcastWithKitFromPoolAndStopClearsIt() => With(() =>
        {
            // Without a tier, the search uses world tier 1 and the players online. wait 2 lets the
            // outcast be placed before status is read.
            Assert.Contains("ищу место изгоя вокруг игроков (1), тир 1 (Луга)", _world.Run("elralix renegade outcast start"));
            var status = _world.Run("wait 2", "elralix renegade outcast status");
            // The kit holds both items of the pool set below. "выпадет Outlaw" is only a prefix,
            // so either item passes as the drop. The retinue of 4 matches 2 + 2 from the Retinue
            // setting.
            Assert.Contains("вещи: OutlawClub, OutlawShield; выпадет Outlaw", status);
            Assert.Contains("свита 4 из 4", status);
            Assert.Contains("охота уже идёт", _world.Run("elralix renegade outcast start"));
            Assert.Contains("outcast stop — без аргументов", _world.Run("elralix renegade outcast stop now"));
            // Stop removes 5 creatures, the outcast and its retinue of 4, and leaves no loot.
            Assert.Contains("остановлена: убрано существ 5, без добычи", _world.Run("elralix renegade outcast stop"));
            Assert.Contains("охоты нет", _world.Run("elralix renegade outcast stop"));
        }, ("Tier1", "RewardPool", "OutlawClub,OutlawShield"));

        [Fact]
        public void MageStartTakesTheMagicRewardOnAMageTier() => With(() =>
        {
            Assert.Contains("маги — только на тирах 6–8", _world.Run("elralix renegade outcast start 3 mage"));
            // At tier 6 the magic reward OutlawStaff becomes the drop. The kit lists OutlawChest
            // first even though the pool names the staff first, the order RewardIds gives in the
            // rule test.
            Assert.Contains("изгой-маг (огонь), выпадет OutlawStaff", _world.Run("elralix renegade outcast start 6 mage"));
            var status = _world.Run("wait 2", "elralix renegade outcast status");
            Assert.Contains("изгой — маг (огонь)", status);
            Assert.Contains("вещи: OutlawChest, OutlawStaff; выпадет OutlawStaff", status);
        }, ("Tier6", "RewardPool", "OutlawStaff,OutlawChest"));

        [Fact]
        public void ProbeSearchesAroundAPointWithoutPlacing()
        {
            // probe reports the point, its biome and the given tier beside world tier 1, and
            // starts no hunt.
            var output = _world.Run("elralix renegade outcast probe 100 200 3", "wait 1");
            Assert.Contains("вокруг точки (100, 200) (Meadows), открытый тир 3 (задан; в мире 1)", output);
            Assert.Contains("outcast probe — место (", output);
            Assert.Contains("охоты нет", _world.Run("elralix renegade outcast status"));
            Assert.Contains("непонятный тир «a»", _world.Run("elralix renegade outcast probe a"));
        }

        [Fact]
        public void ProbeFromTheCommandFileNeedsAPoint()
        {
            Assert.Contains("outcast probe → вашего персонажа нет в мире (команда из файла?): укажите точку", _world.Run("file outcast probe", "wait 6"));
        }

        [Fact]
        public void WrongArgumentsAreRefused()
        {
            Assert.Contains("outcast start [тир 1-8] [mage]", _world.Run("elralix renegade outcast start 99"));
            Assert.Contains("неизвестное «outcast bogus»; есть: status, start, stop, probe", _world.Run("elralix renegade outcast bogus"));
            Assert.Contains("outcast start [тир 6-8] mage|маг", _world.Run("elralix renegade outcast"));
        }

        [Fact]
        public void StartWithoutWearableRewardsIsRefused() => With(() =>
        {
            // A plain stack reward is added to the live catalog for this test only. It is removed
            // in finally, so later tests see the catalog unchanged even if an assertion fails.
            EventRewards.ServerCatalog.Current.Rewards["OutlawCoins"] = new EventRewards.RewardDef { BasePrefab = "Coins", Plain = true };
            try
            {
                // Tier2's pool is empty here. Tier1 holds the plain OutlawCoins, Nothing (which
                // the catalog lacks) and OutlawChest, which is no weapon. With no weapon left, the
                // hunt is refused and each skipped id is named with its reason.
                Assert.Contains("охота не начата: Tier2.RewardPool пуст", _world.Run("elralix renegade outcast start 2"));
                var output = _world.Run("elralix renegade outcast start 1");
                Assert.Contains("охота не начата: в Tier1.RewardPool нет оружия", output);
                Assert.Contains("не берутся в снаряжение — OutlawCoins — простая награда стопкой; Nothing — нет в наборе Event Rewards.", output);
            }
            finally { EventRewards.ServerCatalog.Current.Rewards.Remove("OutlawCoins"); }
        }, ("Tier1", "RewardPool", "OutlawCoins,Nothing,OutlawChest"));

        [Fact]
        public void ScheduleStartsAHuntByItself() => With(() =>
        {
            // With FirstDelayMinutes 0, the scheduler starts a hunt within wait 11 and sets the
            // next one 24 hours ahead.
            var output = _world.Run("wait 11");
            Assert.Contains("Отступники: место изгоя по расписанию", output);
            Assert.Contains("; следующая через 24 ч.", output);
            Assert.Contains("идёт охота", _world.Run("elralix renegade outcast status"));
        }, ("Tier1", "RewardPool", "OutlawClub"), ("Outcast", "FirstDelayMinutes", "0"));

        [Fact]
        public void KilledOutcastDropsItsRewardWhereItFell() => With(() =>
        {
            var status = _world.Run("elralix renegade outcast start", "wait 2", "elralix renegade outcast status");
            // The outcast's position is read from status as the two integers before "(поставлен".
            // The admin walks there before kill, and wait 2 lets the death be handled before drops
            // is listed.
            var at = Regex.Match(status, @"у (-?\d+) (-?\d+) \(поставлен");
            var output = _world.Run($"go {at.Groups[1].Value} {at.Groups[2].Value}", "kill", "wait 2", "drops");
            // The hitter list names Admin with id 1002. The reward is reported by id, while drops
            // shows the item's prefab, Club.
            Assert.Contains("ударившие: Admin (1002); на землю пойдёт OutlawClub", output);
            Assert.Contains("награда OutlawClub на земле", output);
            Assert.Contains("drop: Club x1", output);
            Assert.Contains("окончена (изгой и свита погибли); изгой убит игроками", output);
        }, ("Tier1", "RewardPool", "OutlawClub"));
    }

    public class OutcastRuleTests
    {
        /// <summary>
        /// Builds a candidate whose reward id and prefab are the same string.
        /// </summary>
        static OutcastCandidate C(OutcastSlot slot, string id) => new OutcastCandidate { Slot = slot, RewardId = id, Prefab = id };

        [Fact]
        public void StartWordsComeInAnyOrderOnceEach()
        {
            // маг works like mage, and the words may come in any order. A second number, a
            // repeated mage or a signed "+6" is refused, and mage alone leaves tier 0.
            Assert.True(OutcastAdmin.TryParseStart(new[] { "маг", "7" }, out int tier, out bool mage, out _));
            Assert.Equal((7, true), (tier, mage));
            Assert.False(OutcastAdmin.TryParseStart(new[] { "6", "7" }, out _, out _, out _));
            Assert.False(OutcastAdmin.TryParseStart(new[] { "mage", "mage", "6" }, out _, out _, out _));
            Assert.False(OutcastAdmin.TryParseStart(new[] { "+6" }, out _, out _, out _));
            Assert.True(OutcastAdmin.TryParseStart(new[] { "mage" }, out tier, out mage, out _));
            Assert.Equal((0, true), (tier, mage));
        }

        [Fact]
        public void KitTakesAWeaponFirstAndAShieldOnlyWithOneHanded()
        {
            // With a two-handed weapon, the kit starts t, h, c and holds 4 items. Swapping in a
            // one-handed weapon gives exactly o, s, h, c. With no weapon among the candidates, the
            // kit is empty.
            var all = new List<OutcastCandidate> { C(OutcastSlot.Helmet, "h"), C(OutcastSlot.Shield, "s"), C(OutcastSlot.TwoHanded, "t"),
                C(OutcastSlot.Cape, "c"), C(OutcastSlot.Chest, "b"), C(OutcastSlot.Legs, "l") };
            var kit = OutcastPlanner.ChooseKit(all, 5);
            Assert.Equal(new[] { "t", "h", "c" }, kit.GetRange(0, 3).ConvertAll(k => k.RewardId));
            Assert.Equal(4, kit.Count);
            all[2] = C(OutcastSlot.OneHanded, "o");
            Assert.Equal(new[] { "o", "s", "h", "c" }, OutcastPlanner.ChooseKit(all, 5).ConvertAll(k => k.RewardId));
            all.RemoveAt(2);
            Assert.Empty(OutcastPlanner.ChooseKit(all, 5));
        }

        [Fact]
        public void MageKitOnlyOnMageTiersWithAMagicReward()
        {
            var all = new List<OutcastCandidate> { C(OutcastSlot.Magic, "staff"), C(OutcastSlot.Chest, "chest") };
            // Tier 5 is below the mage tiers, so the kit is empty and magic is null. At tier 6 the
            // staff becomes magic and a school is chosen. WantsMage is false when no magic
            // candidate exists.
            Assert.Empty(OutcastPlanner.ChooseMageKit(all, 5, 1, out var magic, out _));
            Assert.Null(magic);
            var kit = OutcastPlanner.ChooseMageKit(all, 6, 1, out magic, out var school);
            Assert.Equal("staff", magic.RewardId);
            Assert.NotEqual(MageSchool.None, school);
            Assert.Equal(new[] { "chest", "staff" }, OutcastPlanner.RewardIds(kit, magic));
            Assert.False(OutcastPlanner.WantsMage(6, new[] { C(OutcastSlot.Chest, "c") }, 1, 1.0, true));
        }

        [Fact]
        public void ShouldStartGivesTheFirstReasonInOrder()
        {
            var n = new OutcastNumbers { FirstDelayMinutes = 10 };
            var s = new OutcastState { NextAt = 0 };
            // Disabled gives its own reason. At 100 s the 10-minute first delay outranks the named
            // event. At 1000 s a running event outranks having no players. Only when all checks
            // pass is the result true and why null.
            Assert.False(OutcastPlanner.ShouldStart(1000, s, new OutcastNumbers { Enabled = false }, true, 0, "", 1, out var why));
            Assert.Contains("Outcast.Enabled = false", why);
            Assert.False(OutcastPlanner.ShouldStart(100, s, n, true, 0, "x", 1, out why));
            Assert.StartsWith("следующая через", why);
            Assert.False(OutcastPlanner.ShouldStart(1000, s, n, true, 0, "Охота «Пути»", 0, out why));
            Assert.Equal("ждёт конца: Охота «Пути»", why);
            Assert.False(OutcastPlanner.ShouldStart(1000, s, n, true, 0, "", 0, out why));
            Assert.True(OutcastPlanner.ShouldStart(1000, s, n, true, 0, "", 1, out why));
            Assert.Null(why);
        }

        [Fact]
        public void StepsOfAHunt()
        {
            // The hunt expires at 100. Before the kill, a false third argument means Vanished. At
            // 200 it waits for players, and 3600 s after expiry it is removed. Once killed, it
            // keeps while the fourth argument is 1 and is Done at 0.
            var h = new OutcastHunt { ExpiresAt = 100 };
            Assert.Equal(OutcastStep.Vanished, OutcastPlanner.Step(h, 50, false, 2, false));
            Assert.Equal(OutcastStep.Keep, OutcastPlanner.Step(h, 50, true, 2, true));
            Assert.Equal(OutcastStep.WaitPlayers, OutcastPlanner.Step(h, 200, true, 2, true));
            Assert.Equal(OutcastStep.Remove, OutcastPlanner.Step(h, 100 + 3600, true, 2, true));
            h.Killed = true;
            Assert.Equal(OutcastStep.Keep, OutcastPlanner.Step(h, 50, false, 1, false));
            Assert.Equal(OutcastStep.Done, OutcastPlanner.Step(h, 50, false, 0, false));
        }

        [Fact]
        public void BadRetinueFallsBackToTheDefault()
        {
            var errors = new List<string>();
            // "3,0" is accepted as given. "-1,2" and "7,1" each add one error and fall back to the
            // default 2,2.
            OutcastPlanner.ParseRetinue("3,0", errors, out int s, out int b);
            Assert.Equal((3, 0), (s, b));
            OutcastPlanner.ParseRetinue("-1,2", errors, out s, out b);
            OutcastPlanner.ParseRetinue("7,1", errors, out s, out b);
            Assert.Equal((2, 2), (s, b));
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void HuntSurvivesTheStateFile()
        {
            // Serialize then Parse must bring back the float coordinates, the kit order, the mage
            // entry and the players, and DropDue comes back true.
            var h = new OutcastHunt { Id = "77", Tier = 6, X = 1.5f, LastZ = -3.25f, Name = "Бранд Злой", Drop = "OutlawStaff", Retinue = 5,
                Killed = true, KilledAt = 12.5, ByPlayers = true };
            h.Kit.AddRange(new[] { "OutlawChest", "OutlawStaff" });
            h.Mages.Add(true, RenegadeRole.Mage, MageSchool.Fire);
            h.AddPlayer(1002, "Admin");
            var back = OutcastState.Parse(new OutcastState { NextAt = 99.5, Hunt = h }.Serialize()).Hunt;
            Assert.Equal(("77", 6, 1.5f, -3.25f, "Бранд Злой", 5), (back.Id, back.Tier, back.X, back.LastZ, back.Name, back.Retinue));
            Assert.Equal(new[] { "OutlawChest", "OutlawStaff" }, back.Kit);
            Assert.True(back.DropDue);
            Assert.Equal(h.Mages.Format(), back.Mages.Format());
            Assert.Equal("Admin", back.Players[0].Name);
            // A state with no hunt block parses to a null Hunt, without failing on the stray pos
            // line.
            Assert.Null(OutcastState.Parse("next 5\npos 1 2 3\n").Hunt);
        }

        [Fact]
        public void SavedNextTimeIsKeptOnlyWithinOneInterval()
        {
            var n = new OutcastNumbers { IntervalHours = 2 };
            // A two-hour interval keeps a saved time up to 7260 s ahead of now (8260 against
            // 1000). At 7261 s ahead, or when unset (0), the time is replaced by now.
            Assert.Equal(8260, OutcastPlanner.InitialNext(8260, 1000, n));
            Assert.Equal(1000, OutcastPlanner.InitialNext(8261, 1000, n));
            Assert.Equal(1000, OutcastPlanner.InitialNext(0, 1000, n));
        }

        [Fact]
        public void RewardUnderWaterGoesToANearHitterOnLandThenShoreThenSurface()
        {
            // Sea west of x = 0 (ground 20 under water at 30), land east of it.
            Func<float, float, float> height = (x, z) => x < 0 ? 20f : 40f;
            // Falling at x 5 over land (ground 40) leaves the reward on the ground at Y 42. At x
            // -10 the sea is 10 deep (30 - 20), and the hitter on land at x 50 gets it nearby.
            // Once off the surface, it goes to the shore at x >= 0 instead.
            var land = OutcastDropPlanner.Choose(5, 41, 0, 30, height, null);
            Assert.Equal((OutcastDropPlace.Ground, 42f), (land.Place, land.Y));
            var hitter = new OutcastDropPlayer { Name = "A", X = 50, Y = 40, Z = 0 };
            var near = OutcastDropPlanner.Choose(-10, 20, 0, 30, height, new[] { hitter });
            Assert.Equal((OutcastDropPlace.NearPlayer, 10f), (near.Place, near.Depth));
            hitter.OnSurface = false;
            var shore = OutcastDropPlanner.Choose(-10, 20, 0, 30, height, new[] { hitter });
            Assert.Equal(OutcastDropPlace.Shore, shore.Place);
            Assert.True(shore.X >= 0);
            // Far out at x -100 with no hitters, the reward floats at 30.5, which is 0.5 above
            // water level 30.
            var deep = OutcastDropPlanner.Choose(-100, 20, 0, 30, height, null);
            Assert.Equal((OutcastDropPlace.WaterSurface, 30.5f), (deep.Place, deep.Y));
            Assert.Equal("на воде у места гибели", OutcastDropPlanner.Where(deep, true));
        }
    }
}
