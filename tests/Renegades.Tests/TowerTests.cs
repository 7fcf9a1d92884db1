/*
 * Tests the tower event. The rule classes check the wall ring, sentry posts, saved state,
 * garrison, chest, schedule, ring search and start planner directly with fixed numbers.
 * TowerHostTests shares the world fixture and drives the admin tower commands. It matches the
 * replies for placing, checking and removing a tower, searching for a site and giving the terrain
 * back. The host tests that place a tower stop it again, so the next test begins with none.
 */
using System.IO;
using System.Linq;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    public class TowerTests
    {
        /// <summary>
        /// RingCount(6.3, 2) gives 20 places. The 4 posts land on 3, 7, 13 and 17: all odd, with 13
        /// and 17 being 3 and 7 shifted by half the ring, 10.
        /// </summary>
        [Fact]
        public void PostsSitOnOddPlacesOfTheWallRing()
        {
            int ring = TowerWallPlan.RingCount(6.3f, 2f);
            Assert.Equal(20, ring);
            Assert.Equal(new[] { 3, 7, 13, 17 }, TowerPosts.Columns(ring, 4));
            Assert.Equal(4, TowerPosts.Points(6.3f, 2f, 4, 1f, 10f).Count);
        }

        /// <summary>
        /// The ground under column 0 is 3 m lower than elsewhere. The top stays at 4, while the
        /// highest wall grows to 7, which is 4 − (−3). The count expects two blocks for each of the
        /// 20 columns plus 2 more for that deeper column.
        /// </summary>
        [Fact]
        public void WallOnGroundReachesTheGroundUnderEachBlock()
        {
            var plan = TowerWallPlan.BuildOnGround(6.3f, 4f, 2f, Enumerable.Range(0, 20).Select(i => i == 0 ? -3f : 0f).ToArray());
            Assert.Equal(4f, plan.Top);
            Assert.Equal(7f, plan.HighestWall);
            Assert.Equal(20 * 2 + 2, plan.Blocks.Count);
        }
    }
}

namespace Renegades.Tests
{
    public class TowerStateTests
    {
        /// <summary>
        /// The appended "pos x y z" line is not numeric and is skipped, while the fields already
        /// read keep their values. A text holding only a next line gives no tower. The Terrain
        /// entry's Original string is only checked to come back unchanged.
        /// </summary>
        [Fact]
        public void StateSurvivesSaveAndSkipsBrokenLines()
        {
            var s = new TowerState { NextAt = 100.5, Tower = new TowerEvent { Id = "7", X = 1, Y = 2, Z = 3, Garrison = 4, ChestOpen = true } };
            s.Tower.Loot.Add("SwordIron");
            s.Tower.Terrain.Add(new TowerTerrainZone { ZoneX = -1, ZoneY = 2, Created = true, Original = "AQI=" });
            var back = TowerState.Parse(s.Serialize() + "pos x y z\n");
            Assert.Equal(100.5, back.NextAt);
            Assert.Equal(new[] { "7", "SwordIron", "AQI=" }, new[] { back.Tower.Id, back.Tower.Loot[0], back.Tower.Terrain[0].Original });
            Assert.True(back.Tower.ChestOpen);
            Assert.Equal((1f, 3f, 4), (back.Tower.X, back.Tower.Z, back.Tower.Garrison));
            Assert.Null(TowerState.Parse("next 5\n").Tower);
        }
    }
}

namespace Renegades.Tests
{
    [Collection("world")]
    public class TowerHostTests
    {
        readonly World _world;
        public TowerHostTests(World world) { _world = world; }

        /// <summary>
        /// With no tower running, status shows the schedule and the current settings.
        /// </summary>
        [Fact]
        public void StatusWithoutTowerShowsScheduleAndSettings()
        {
            var output = _world.Run("elralix renegade tower status");
            Assert.Contains("башни нет\nрасписание: следующая башня через", output);
            Assert.Contains("Tower.Enabled = True, MinFloors = 3", output);
        }

        /// <summary>
        /// Starting at 300 300 snaps to the zone centre (320, 320), √(320² + 320²) ≈ 452.5 m from
        /// the origin, reported as 453. Without a wall the check says the terrain was not levelled,
        /// and stop finds the same 3 objects it placed.
        /// </summary>
        [Fact]
        public void StartWithoutWallPlacesTheLocationAndStopRemovesIt()
        {
            var output = _world.Run("elralix renegade tower start nowall 300 300");
            Assert.Contains("поставлена: центр зоны (320, 320), от вас 453 м; ярусов ~3 (попыток 1), объектов 3, убрано штатных 5", output);
            Assert.Contains("; без стены и рельефа;", output);
            Assert.Contains("рельеф не выравнивался (башня без стены)", _world.Run("elralix renegade tower check"));
            Assert.Contains("убрана: объектов найдено и убрано 3, было 3 (башня 3, стена 0)", _world.Run("elralix renegade tower stop"));
        }

        /// <summary>
        /// Tier8 RewardPool is replaced by a single entry for the test and restored in finally.
        /// Stop must remove the 3 tower objects and 901 wall blocks, 904 in all, along with the 12
        /// sentries and 4 garrison fighters, without loot.
        /// </summary>
        [Fact]
        public void WalledTowerGetsSentriesGarrisonChestAndPortalBan()
        {
            var pool = Host.Plugin.Config.Bind("Tier8", "RewardPool", "");
            var was = pool.Value;
            pool.Value = "OutlawClub";
            try
            {
                var output = _world.Run("elralix renegade tower start 64 64");
                Assert.Contains("стена на естественном грунте: блоков 901", output);
                Assert.Contains("часовых поставлено 12", output);
                Assert.Contains("гарнизон в башне: 4 (с вожаком)", output);
                Assert.Contains("сундук piece_chest у (68, 32.05, 64)", output);
                Assert.Contains("порталы запрещены в 31 м от центра", output);
                Assert.Contains("рельеф не менялся (Tower.LevelGround = false)", _world.Run("elralix renegade tower check"));
                output = _world.Run("elralix renegade tower stop");
                Assert.Contains("убрано 904, было 904 (башня 3, стена 901); сундук убран (был заперт)", output);
                Assert.Contains("часовых убрано без добычи 12, было поставлено 12; бойцов гарнизона убрано без добычи 4", output);
            }
            finally { pool.Value = was; }
        }

        /// <summary>
        /// With LevelGround on, the pad has a 29 m radius over 5 zones and the wall grows to 984
        /// blocks. Check must find the pad within 0.000 m of height 32, and stop gives the terrain
        /// back in all 5 zones.
        /// </summary>
        [Fact]
        public void LevelledGroundIsCheckedThenGivenBack()
        {
            var level = Host.Plugin.Config.Bind("Tower", "LevelGround", false);
            level.Value = true;
            try
            {
                Assert.Contains("; площадка 29 м (зон 5, сдвиг до 0 м), стена: блоков 984;", _world.Run("elralix renegade tower start 64 64"));
                var output = _world.Run("elralix renegade tower check");
                Assert.Contains("площадка радиусом 29 м на высоте 32;", output);
                Assert.Contains("1,1: ", output);
                Assert.Contains("на площадке 2629, отклонение от расчётной площадки до 0.000 м", output);
                Assert.Contains("рельеф возвращён в 5 зонах из 5", _world.Run("elralix renegade tower stop"));
            }
            finally { level.Value = false; }
        }

        /// <summary>
        /// find nowall 1000 starts a search around the origin that runs over later frames. One wait
        /// is enough for it to place a tower, which stop then removes.
        /// </summary>
        [Fact]
        public void FindSearchesOverFramesThenPlaces()
        {
            var output = _world.Run("elralix renegade tower start find nowall 1000", "wait 1");
            Assert.Contains("поиск площадки начат вокруг (0, 0) в радиусе 1000 м (без стены", output);
            Assert.Contains("башня — поиск: башня ", output);
            Assert.Contains("убрана: объектов найдено и убрано 3", _world.Run("elralix renegade tower stop"));
        }

        /// <summary>
        /// Within 300 m no site fits. The slot file then holds 25 trial slots on a 5 × 5 grid at
        /// zone offsets −26, −13, 0, 13 and 26 on each axis, so the 10000 m search keeps walking. A
        /// second start reports the running search, and stop cancels it. The file is deleted in
        /// finally.
        /// </summary>
        [Fact]
        public void SearchWithNoFitEndsAndARunningOneIsCancelledByStop()
        {
            Assert.Contains("площадка для башни не найдена — вокруг (0, 0), радиус 300 м", _world.Run("elralix renegade tower start find 300"));
            // Mine Portal trial slots every 13 zones: each keeps towers 6 zones off, so the search walks on.
            var slots = "BepInEx/config/elralix.MinePortal/Example.slots.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(slots));
            File.WriteAllLines(slots, Enumerable.Range(0, 25).Select(i => "trial " + (i % 5 * 13 - 26) + " " + (i / 5 * 13 - 26)));
            try
            {
                _world.Run("elralix renegade tower start find 10000");
                Assert.Contains("идёт поиск площадки (вокруг (0, 0), радиус 10000 м", _world.Run("elralix renegade tower start"));
                var output = _world.Run("elralix renegade tower stop");
                Assert.Contains("поиск площадки отменён: вокруг (0, 0), радиус 10000 м", output);
                Assert.Contains("испытание ", output);
                Assert.DoesNotContain("испытание 0", output);
            }
            finally
            {
                File.Delete(slots);
                _world.Run("wait 2");
            }
        }

        /// <summary>
        /// Each argument-free subcommand rejects an extra word. A lone number after start is a
        /// radius and is refused without find. After find, 100 200 300 is refused with the error
        /// naming 100.
        /// </summary>
        [Fact]
        public void WrongWordsGetTheirOwnReplies()
        {
            Assert.Contains("tower status — без аргументов", _world.Run("elralix renegade tower status x"));
            Assert.Contains("tower check — без аргументов", _world.Run("elralix renegade tower check x"));
            Assert.Contains("tower stop — без аргументов", _world.Run("elralix renegade tower stop x"));
            Assert.Contains("неизвестное «tower bogus»; есть: status, start, stop, check", _world.Run("elralix renegade tower bogus"));
            Assert.Contains("не разобрано «радиус без find»", _world.Run("elralix renegade tower start 3000"));
            Assert.Contains("не разобрано «100»", _world.Run("elralix renegade tower start find 100 200 300"));
        }

        /// <summary>
        /// Starting at 0 0 while standing at 0 0 puts the admin inside the 29 m wall, so the start
        /// is refused. While a tower stands, even a search start is refused until stop.
        /// </summary>
        [Fact]
        public void StartIsRefusedInsideTheWallAndWhileATowerStands()
        {
            Assert.Contains("вы стоите в 0 м от центра зоны (0, 0) — внутри будущей стены; отойдите на 29+ м", _world.Run("elralix renegade tower start 0 0"));
            _world.Run("elralix renegade tower start nowall 300 300");
            Assert.Contains("уже стоит у (320, 320) — сначала tower stop", _world.Run("elralix renegade tower start find"));
            _world.Run("elralix renegade tower stop");
        }

        /// <summary>
        /// Commands from the file run without a character. Placing by the admin's position fails,
        /// and a search without a centre asks for one.
        /// </summary>
        [Fact]
        public void CommandFileHasNoCharacterToStandBy()
        {
            Assert.Contains("вашего персонажа нет в мире (команда из файла?)", _world.Run("file tower start nowall", "wait 6"));
            Assert.Contains("вашего персонажа нет на поверхности мира (команда из файла?): укажите середину поиска", _world.Run("file tower start find", "wait 6"));
        }

        /// <summary>
        /// After kill, the leader's fall is reported and status shows no sentry or garrison fighter
        /// alive, so stop removes none. Clan tokens dropped within 40 m of (64, 64) are destroyed
        /// afterwards so they do not stay for later tests.
        /// </summary>
        [Fact]
        public void KilledGarrisonLeavesTheLeaderDown()
        {
            _world.Run("elralix renegade tower start 64 64");
            var output = _world.Run("kill", "wait 1");
            Assert.Contains("вожак пал", output);
            Assert.Contains("часовых живых 0 из 12; гарнизон живых 0 из 4, вожак убит", _world.Run("elralix renegade tower status"));
            Assert.Contains("бойцов гарнизона убрано без добычи 0, было поставлено 4", _world.Run("elralix renegade tower stop"));
            var drops = new System.Collections.Generic.List<ZDO>();
            int index = 0;
            ZDOMan.instance.GetAllZDOsWithPrefabIterative("ElralixClanToken", drops, ref index);
            foreach (var drop in drops.Where(z => Utils.DistanceXZ(z.GetPosition(), new UnityEngine.Vector3(64f, 0f, 64f)) < 40f)) ZDOMan.instance.DestroyZDO(drop);
        }

        /// <summary>
        /// The tower centre is (64, 64). The portal at x 70 is 6 m away, inside the 31 m ban, and
        /// is removed within the 6 waited steps. The one at x 104 is 40 m away and stays until the
        /// test destroys it.
        /// </summary>
        [Fact]
        public void PlayerPortalInsideTheBanIsRemoved()
        {
            _world.Run("elralix renegade tower start 64 64");
            var inside = Portal(70f);
            var outside = Portal(104f);
            var output = _world.Run("wait 6");
            Assert.Contains("портал игрока убран из круга запрета (31 м): у (70, 32, 64)", output);
            Assert.False(inside.IsValid());
            Assert.True(outside.IsValid());
            ZDOMan.instance.DestroyZDO(outside);
            _world.Run("elralix renegade tower stop");
        }

        /// <summary>
        /// Creates a wooden portal ZDO at height 32 on z 64 with creator id 5. The tower's reply
        /// calls it a player's portal.
        /// </summary>
        static ZDO Portal(float x)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(new UnityEngine.Vector3(x, 32f, 64f), "portal_wood".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, 5L);
            return zdo;
        }

        /// <summary>
        /// The plains fortress location is taken out of the zone system's list for one start and
        /// put back in finally, even when the assertion fails. Status afterwards shows nothing was
        /// recorded.
        /// </summary>
        [Fact]
        public void MissingLocationPlacesNothing()
        {
            var location = ZoneSystem.instance.GetLocation("Hildir_plainsfortress");
            ZoneSystem.instance.m_locations.Remove(location);
            try { Assert.Contains("башня не поставлена (центр зоны (320, 320), от вас 453 м): локации Hildir_plainsfortress нет в игре", _world.Run("elralix renegade tower start nowall 300 300")); }
            finally { ZoneSystem.instance.m_locations.Add(location); }
            Assert.Contains("башни нет\n", _world.Run("elralix renegade tower status"));
        }

        /// <summary>
        /// A floor ZDO tagged with tower id 9 stands at (10, 10), about 14 m from the origin, with
        /// no saved record. Stop finds it by its tag near the admin and removes it, and a second
        /// stop finds nothing.
        /// </summary>
        [Fact]
        public void StopWithoutRecordClearsTaggedObjectsNearTheAdmin()
        {
            ZDOMan.instance.CreateNewZDO(new UnityEngine.Vector3(10f, 32f, 10f), "stone_floor_2x2".GetStableHashCode()).Set("elralix.Renegades.tower", "9");
            Assert.Contains("записи не было, убрано 1 объектов башни 9, часовых 0, бойцов гарнизона 0", _world.Run("elralix renegade tower stop"));
            Assert.Contains("башни нет (и рядом с вами нет объектов с меткой башни)", _world.Run("elralix renegade tower stop"));
        }

        /// <summary>
        /// After find, the first number is the radius and the next two are the point: 3000, then
        /// (500, −500). When only two numbers follow find, they are the point, and the radius keeps
        /// its default. A repeated nowall fails, leaves the request null and names the word.
        /// </summary>
        [Fact]
        public void FindReadsRadiusBeforeThePoint()
        {
            Assert.True(TowerAdmin.TryParseStart(new[] { "find", "3000", "500", "-500" }, out var r, out _));
            Assert.Equal((3000f, 500f, -500f), (r.Radius, r.X, r.Z));
            Assert.True(TowerAdmin.TryParseStart(new[] { "nowall", "find", "500", "1000" }, out r, out _));
            Assert.Equal((TowerStartRequest.DefaultRadius, 500f, 1000f, false), (r.Radius, r.X, r.Z, r.Wall));
            Assert.False(TowerAdmin.TryParseStart(new[] { "nowall", "nowall" }, out r, out var error));
            Assert.Null(r);
            Assert.StartsWith("не разобрано «nowall»", error);
        }
    }
}

namespace Renegades.Tests
{
    public class TowerRuleTests
    {
        /// <summary>
        /// Builds a point at the given x and height with z 0. The rule tests compare these points
        /// by reference or by x.
        /// </summary>
        static TowerPoint P(float x, float y) => new TowerPoint { X = x, Y = y, Z = 0f };

        /// <summary>
        /// Three points lie near height 10, and only two of them stay as members; the one at 9.8 is
        /// left out. The point at 26 is highest and becomes the leader, and 18 joins as a member.
        /// Roles for 8 fighters gives 9 entries: the leader first, no melee role, and no other
        /// leader.
        /// </summary>
        [Fact]
        public void GarrisonLeaderTakesTheTopAndFloorsAreCapped()
        {
            var top = P(0, 26);
            var plan = TowerGarrison.Plan(new[] { P(1, 10), P(2, 10.2f), P(3, 9.8f), top, P(4, 18) }, 10f, 2);
            Assert.Same(top, plan.Leader);
            Assert.Equal(new[] { 1f, 2f, 4f }, plan.Members.Select(m => m.X));
            var roles = TowerGarrison.Roles(new System.Random(3), 8, new CampNumbers());
            Assert.True(roles[0].Leader);
            Assert.Equal(9, roles.Count);
            Assert.DoesNotContain(roles, s => s.Role == RenegadeRole.Melee || s.Leader && s != roles[0]);
        }

        /// <summary>
        /// A stock chest point wins outright. Without one, the lowest spawner near height 10 is
        /// used: 9.9 before 10.3, and 18 is not chosen. With no spawner near 10, the chest goes 6 m
        /// east of the centre, to (70, 10, 64), and ChestSpot returns null.
        /// </summary>
        [Fact]
        public void ChestGoesToStockChestThenLowestSpawnerThenBesideTheCentre()
        {
            var stock = P(5, 10);
            Assert.Same(stock, TowerChest.Place(stock, new[] { P(1, 10) }, 0f, 10f, 0f));
            var low = P(2, 9.9f);
            Assert.Same(low, TowerChest.Place(null, new[] { P(1, 10.3f), low, P(3, 18) }, 0f, 10f, 0f));
            var beside = TowerChest.Place(null, new[] { P(3, 18) }, 64f, 10f, 64f);
            Assert.Equal((70f, 10f, 64f), (beside.X, beside.Y, beside.Z));
            Assert.Null(TowerGarrison.ChestSpot(new[] { P(1, 18) }, 10f));
        }

        /// <summary>
        /// The lock name is matched after trimming and ignoring case, as " Leader " shows. A
        /// garrison lock opens at 0 of 4 and stays shut at 1 of 4. For 5 items from 3 names, the
        /// first 3 are each name once and the next 2 differ, so a name repeats only after a whole
        /// round. The portal ban is strict: 31 m on a 31 m radius is outside, 30.9 is inside.
        /// </summary>
        [Fact]
        public void ChestOpensByItsLockAndLootRepeatsOnlyByWholeRounds()
        {
            Assert.True(TowerChest.ShouldOpen("garrison", false, 0, 4));
            Assert.False(TowerChest.ShouldOpen("garrison", true, 1, 4));
            Assert.True(TowerChest.ShouldOpen(" Leader ", true, 3, 4));
            Assert.True(TowerChest.ShouldOpen("leader", false, 3, 0));
            var loot = TowerChest.Loot(new[] { "a", "b", "c" }, 5, new System.Random(1));
            Assert.Equal(new[] { "a", "b", "c" }, loot.Take(3).OrderBy(x => x));
            Assert.Equal(2, loot.Skip(3).Distinct().Count());
            Assert.False(TowerChest.InPortalBan(31f, 0f, 0f, 0f, 31f));
            Assert.True(TowerChest.InPortalBan(30.9f, 0f, 0f, 0f, 31f));
        }

        /// <summary>
        /// A closed tower expires at 100, its duration. Once opened it no longer expires, and it
        /// ends at OpenedAt + 50, 140 here. An emptied chest ends it at EmptiedAt + 10 and wins
        /// over Opened. With EmptiedAt 95 set, an opening at 10 does not end the tower at 100,
        /// because 95 + 10 = 105 is later. RemoveNow turns true at 100 + 30 = 130. InitialNext with
        /// interval 900 from 100 gives 1000.
        /// </summary>
        [Fact]
        public void TowerEndsByEmptiedChestFirstAndExpiresOnlyWhileClosed()
        {
            var t = new TowerTimes { DurationSeconds = 100, AfterOpenSeconds = 50, AfterEmptySeconds = 10, WaitPlayersSeconds = 30 };
            Assert.Equal(TowerEnd.Expired, TowerSchedule.End(t, new TowerEvent { StartedAt = 0 }, 100));
            Assert.Equal(TowerEnd.None, TowerSchedule.End(t, new TowerEvent { StartedAt = 0, ChestOpen = true, OpenedAt = 90 }, 120));
            Assert.Equal(TowerEnd.Opened, TowerSchedule.End(t, new TowerEvent { ChestOpen = true, OpenedAt = 90 }, 140));
            Assert.Equal(TowerEnd.Emptied, TowerSchedule.End(t, new TowerEvent { ChestOpen = true, OpenedAt = 90, EmptiedAt = 95 }, 140));
            Assert.Equal(TowerEnd.None, TowerSchedule.End(t, new TowerEvent { ChestOpen = true, OpenedAt = 10, EmptiedAt = 95 }, 100));
            Assert.False(TowerSchedule.RemoveNow(t, 100, 120, 1));
            Assert.True(TowerSchedule.RemoveNow(t, 100, 130, 1));
            Assert.Equal(1000d, TowerSchedule.InitialNext(new TowerTimes { IntervalSeconds = 900 }, 5000, 100));
        }

        /// <summary>
        /// TowerSearch(2) yields each offset of the 5 × 5 square once, then stops. RingsFor(2000)
        /// is 32, the same as 2000 / 64 = 31.25 rounded up.
        /// </summary>
        [Fact]
        public void SearchWalksEachRingOnceThenStops()
        {
            var search = new TowerSearch(2);
            var seen = new System.Collections.Generic.HashSet<(int, int)>();
            while (search.Next(out int dx, out int dz)) Assert.True(seen.Add((dx, dz)));
            Assert.Equal(25, seen.Count);
            Assert.All(seen, p => Assert.True(System.Math.Abs(p.Item1) <= 2 && System.Math.Abs(p.Item2) <= 2));
            Assert.Equal(32, TowerSearch.RingsFor(2000f));
        }

        /// <summary>
        /// From the origin looking along +z with 29, the start snaps to the zone centre (0, 64).
        /// With 500 in place of 29, none is found. Floors gives 3 for 48 over 32 and 0 for 31. A
        /// garrison label never reads as a sentry label.
        /// </summary>
        [Fact]
        public void AheadSkipsZonesTooCloseAfterSnapping()
        {
            Assert.True(TowerPlanner.Ahead(0f, 0f, 0f, 1f, 32f, 29f, 3, out float cx, out float cz));
            Assert.Equal((0f, 64f), (cx, cz));
            Assert.False(TowerPlanner.Ahead(0f, 0f, 0f, 1f, 32f, 500f, 3, out _, out _));
            Assert.Equal(3, TowerPlanner.Floors(32f, 48f));
            Assert.Equal(0, TowerPlanner.Floors(32f, 31f));
            Assert.False(TowerPlanner.IsSentryLabel(TowerPlanner.GarrisonLabel("7")));
        }
    }
}
