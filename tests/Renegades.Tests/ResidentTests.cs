/*
 * Exercises the resident feature in two ways. ResidentHostTests drives the shared world through
 * text commands. Each of its tests goes through WithBed, which switches residents on and places a
 * ward and a bed. WithBed then hands the bed id to the test body, and afterwards it clears
 * residents, destroys the objects the tests may have created and resets the settings. The
 * assertions look for log lines and command replies in the text the world returns.
 * ResidentRuleTests calls the planners and parsers directly with hand-built records, so each
 * expected value can be traced by hand.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    /// <summary>
    /// Classes in the "world" collection share the World fixture, and xUnit runs them one at a
    /// time, so one test's config changes and placed objects cannot overlap another's.
    /// </summary>
    [Collection("world")]
    public class ResidentHostTests
    {
        readonly World _world;
        public ResidentHostTests(World world) { _world = world; }

        /// <summary>A ward and a bed placed by the admin at 40 40, residents switched on; all removed again afterwards.</summary>
        string WithBed(System.Func<string, string> body)
        {
            // BepInEx's Bind returns the existing entry when the section and key are already
            // bound, so setting Value changes the running plugin's setting. The defaults given
            // here are also the values written back in the finally block.
            var enabled = Host.Plugin.Config.Bind("Resident", "Enabled", false);
            var debug = Host.Plugin.Config.Bind("Resident", "Debug", false);
            var patrol = Host.Plugin.Config.Bind("Resident", "Patrol", true);
            enabled.Value = debug.Value = true;
            patrol.Value = false;
            try
            {
                // The bed stands 3 m from the ward stone on each axis. The 32 waited steps let the
                // bed be accepted and its resident spawned before the body runs. Single fails the
                // test unless exactly one bed ZDO exists.
                var placed = _world.Run("place guard_stone 40 40", "place Elralix_ResidentBed 43 43", "wait 32");
                var bed = ZDOs("Elralix_ResidentBed").Single().GetString(ResidentKeys.Bed, "");
                // The placement output goes in front of the body's output, so assertions can also
                // match acceptance and spawn messages produced before the body ran.
                return placed + body(bed);
            }
            finally
            {
                // Residents are cleared first, while the bed still stands. Each listed prefab is
                // then removed through its scene view when the object is loaded, otherwise by
                // destroying just its ZDO.
                _world.Run("elralix renegade resident clear all");
                foreach (var z in new[] { "Elralix_ResidentBed", "guard_stone", "fire_pit", "piece_cookingstation", "Boar", "RawMeat", "Goblin", "blackmarble_2x2x2", "piece_beehive", "Honey", "fermenter", "wood_roof" }.SelectMany(ZDOs))
                    if (ZNetScene.instance.FindInstance(z) is ZNetView view) ZNetScene.instance.Destroy(view.gameObject);
                    else ZDOMan.instance.DestroyZDO(z);
                // Settings go back to fixed values, not to whatever they held before the test. The
                // final wait lets the world process the removals before the next test starts.
                enabled.Value = debug.Value = false;
                patrol.Value = true;
                _world.Run("wait 32");
            }
        }

        /// <summary>
        /// Collects the ZDOs of one prefab into a new list, starting the iteration index at zero.
        /// </summary>
        static List<ZDO> ZDOs(string prefab)
        {
            var found = new List<ZDO>();
            int at = 0;
            ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, found, ref at);
            return found;
        }

        /// <summary>
        /// The 20 Wood put while standing at the bed and the fire pit at 48 48 give the worker a
        /// job, traced by the ToFire -&gt; Feeding task line. The list line must name Admin and the
        /// bed position 43 43.
        /// </summary>
        [Fact]
        public void PlacedBedGetsAResidentWhoFeedsTheFire()
        {
            var output = WithBed(bed => _world.Run("place fire_pit 48 48", "go 43 43", "put Wood 20", "go 0 0", "wait 40",
                "elralix renegade resident list"));
            Assert.Contains("игрока 1002 принята (у 43 43)", output);
            Assert.Contains("создан у лежанки", output);
            Assert.Contains("задача ToFire -> Feeding, несёт", output);
            Assert.Matches("Admin, у 43 43: житель .+, здоровье", output);
        }

        /// <summary>
        /// Changes nothing in the world. Both the bed prefab's build cost and the saved config file
        /// must show 5 ElralixClanToken.
        /// </summary>
        [Fact]
        public void FreshSettingsPriceTheBedInClanTokens()
        {
            var resources = ZNetScene.instance.GetPrefab("Elralix_ResidentBed").GetComponent<Piece>().m_resources;
            Assert.Contains(resources, r => r.m_resItem.name == "ElralixClanToken" && r.m_amount == 5);
            Assert.Contains("Recipe = ElralixClanToken:5", File.ReadAllText("BepInEx/config/elralix.Renegades.cfg"));
        }

        /// <summary>
        /// A Tankard among the bed items makes the worker a cook. Of the 4 RawMeat, the expected
        /// message loads 2 onto the station placed over the fire pit.
        /// </summary>
        [Fact]
        public void CookWithATankardPutsRawMeatOnTheStationOverTheFire()
        {
            var output = WithBed(bed => _world.Run("place fire_pit 48 48", "place piece_cookingstation 48 48", "go 43 43", "put Wood 20",
                "put Tankard 1", "put RawMeat 4", "go 0 0", "wait 60"));
            Assert.Contains("специальность: работник → повар", output);
            Assert.Contains("положил 2 RawMeat в piece_cookingstation", output);
        }

        /// <summary>
        /// The fermenter has a wood roof 3 m above it. The cook is expected to put 1 of the 2
        /// MeadBaseTasty into it.
        /// </summary>
        [Fact]
        public void CookFillsAnEmptyFermenterUnderARoof()
        {
            var output = WithBed(bed => _world.Run("place fermenter 48 48", "place wood_roof 48 48 3", "go 43 43", "put Tankard 1",
                "put MeadBaseTasty 2", "go 0 0", "wait 60"));
            Assert.Contains("положил 1 MeadBaseTasty в fermenter", output);
        }

        /// <summary>
        /// HerdMax is 2 and five boars are tamed, so the expected cull is 5 − 2 = 3. All 3 RawMeat
        /// come back in one Returning trip. HerdMax is put back to 10 even when an assertion fails.
        /// </summary>
        [Fact]
        public void HerdsmanCullsTheTameHerdDownToItsLimitAndCarriesTheMeatHome()
        {
            var max = Host.Plugin.Config.Bind("Specialties", "HerdMax", 10);
            max.Value = 2;
            try
            {
                var output = WithBed(bed => _world.Run("go 43 43", "put KnifeButcher 1", "tame Boar 50 50", "tame Boar 50 52", "tame Boar 52 50",
                    "tame Boar 52 52", "tame Boar 54 52", "go 0 0", "wait 40"));
                Assert.Contains("специальность: работник → скотник", output);
                Assert.Contains("забой: забито 3 из 3", output);
                Assert.Contains("задача Gather -> Returning, несёт 3 RawMeat", output);
            }
            finally { max.Value = 10; }
        }

        /// <summary>
        /// The goblin count is read inside the body because WithBed's cleanup destroys every Goblin
        /// ZDO before returning; -1 is left only if the body never ran. The tame boar sits in a
        /// second ward at -17 -17, away from the bed's ward at 40 40. The regex accepts either the
        /// ended call-out or the ended fight.
        /// </summary>
        [Fact]
        public void GuardWithABowKillsAGoblinAttackingATameBoarInAnotherWard()
        {
            // Called to it by the guard rule, or seeing it himself on his round, the guard shoots it.
            var goblins = -1;
            var output = WithBed(bed =>
            {
                var run = _world.Run("go 43 43", "put Bow 1", "go -17 -17", "place guard_stone", "tame Boar", "go 0 0", "wait 20", "place Goblin -15 -13", "wait 30");
                goblins = ZDOs("Goblin").Count;
                return run;
            });
            Assert.Contains("специальность: работник → страж", output);
            Assert.Matches("охрана: вызов окончен — цели нет|бой окончен", output);
            Assert.Equal(0, goblins);
        }

        /// <summary>
        /// The piece's health is written straight into its ZDO after placement and before the wait,
        /// so the master finds it damaged. The expected repair message goes from 30 % to 100 %.
        /// </summary>
        [Fact]
        public void MasterWithAHammerRepairsADamagedPieceInTheWard()
        {
            var output = WithBed(bed =>
            {
                var placed = _world.Run("place blackmarble_2x2x2 47 40", "go 43 43", "put Hammer 1", "go 0 0");
                ZDOs("blackmarble_2x2x2").Single().Set(ZDOVars.s_health, 30f);
                return placed + _world.Run("wait 40");
            });
            Assert.Contains("специальность: работник → мастер", output);
            Assert.Contains("починка: blackmarble_2x2x2(Clone) 30 % → 100 %", output);
        }

        /// <summary>
        /// The regex accepts 1 or 2 Honey taken from the level 1 beehive.
        /// </summary>
        [Fact]
        public void FarmerWithACultivatorTakesTheHoneyHome()
        {
            var output = WithBed(bed => _world.Run("go 43 43", "put Cultivator 1", "place piece_beehive 50 50", "go 0 0", "wait 40"));
            Assert.Contains("специальность: работник → земледелец", output);
            Assert.Contains("StepToHive: piece_beehive(Clone) уровень 1 — RPC_Extract", output);
            Assert.Matches("задача Gather -> Returning, несёт [12] Honey", output);
        }

        /// <summary>
        /// Respawn removes the one resident without loot, to be recreated on the next server step.
        /// Clear all removes it and sets a 6-hour return. An unknown bed name points to resident
        /// list, and list then reports the empty bed waiting out those 6 hours.
        /// </summary>
        [Fact]
        public void RespawnClearAndUnknownBed()
        {
            var output = WithBed(bed => _world.Run("elralix renegade resident respawn " + bed, "wait 3",
                "elralix renegade resident clear all", "elralix renegade resident clear nope", "elralix renegade resident list"));
            Assert.Contains("жители будут созданы заново на следующем шаге сервера (убрано 1, без добычи)", output);
            Assert.Contains("жители убраны, вернутся через 6 ч (убрано 1, без добычи)", output);
            Assert.Contains("лежанки «nope» нет (resident list)", output);
            Assert.Contains("жителя нет, вернётся через 6 ч", output);
        }

        /// <summary>
        /// The state file is read inside the body, while the bed still exists. The record must be
        /// accepted and spawned at 43 43, with creator 1002, the same player id the acceptance
        /// message in the first test names.
        /// </summary>
        [Fact]
        public void StateFileKeepsTheBedForTheNextStart()
        {
            WithBed(bed =>
            {
                var back = ResidentState.Parse(File.ReadAllText("BepInEx/config/elralix.Renegades/Example.residents")).Find(bed);
                Assert.True(back.Accepted && back.Spawned);
                Assert.Equal((43f, 43f, 1002L), (back.X, back.Z, back.Creator));
                return "";
            });
        }
    }

    public class ResidentRuleTests
    {
        /// <summary>
        /// Every bed reports the same ward. Bed a is already accepted for player 1, so b gets
        /// LimitReached even though its ward is also taken. Bed c from player 2 takes the ward,
        /// which leaves d with WardTaken. Only newly accepted beds are returned, so a is absent
        /// from the result.
        /// </summary>
        [Fact]
        public void AcceptHoldsThePlayerCapBeforeTheWardCap()
        {
            var beds = new List<ResidentRecord>
            {
                new ResidentRecord { Bed = "a", Creator = 1, Accepted = true },
                new ResidentRecord { Bed = "b", Creator = 1 },
                new ResidentRecord { Bed = "c", Creator = 2 },
                new ResidentRecord { Bed = "d", Creator = 3 },
            };
            var refused = new Dictionary<string, ResidentPlaceCheck>();
            var accepted = ResidentPlanner.Accept(beds, 1, 2, r => new[] { "ward" }, refused);
            Assert.Equal(new[] { "c" }, accepted.Select(r => r.Bed));
            Assert.Equal(ResidentPlaceCheck.LimitReached, refused["b"]);
            Assert.Equal(ResidentPlaceCheck.WardTaken, refused["d"]);
        }

        /// <summary>
        /// Among the data lines, the second repeats bed x, y has a non-numeric field and z has too
        /// few fields. Only the first x line survives, as its 12.5 respawn time shows. That time
        /// must also survive Serialize and a second Parse.
        /// </summary>
        [Fact]
        public void StateDropsBrokenAndRepeatedLines()
        {
            var s = ResidentState.Parse(ResidentState.Header + "\nx\t5\t1\t0\t12.5\t1\t2\nx\t6\t1\t1\t0\t0\t0\ny\tbad\t1\t1\t0\t0\t0\nz\t7\t1\n");
            Assert.Equal(new[] { "x" }, s.Beds.Select(r => r.Bed));
            Assert.Equal(12.5, ResidentState.Parse(s.Serialize()).Find("x").RespawnAt);
        }

        /// <summary>
        /// Wood is not a tool, so the bow, which comes before the Hammer, decides the specialty. A
        /// guard's order holds only Fire, Guard and Patrol. A herdsman herds right after guarding,
        /// and a plain worker never herds.
        /// </summary>
        [Fact]
        public void SpecialtyComesFromTheFirstBedItemAndGuardsDoNothingElse()
        {
            var tools = ResidentSpecialties.ParseTools(ResidentSpecialties.DefaultTools);
            var bed = new[] { new BedItem { Prefab = "Wood" }, new BedItem { Prefab = "BowFineWood", ItemType = "bow" }, new BedItem { Prefab = "Hammer" } };
            Assert.Equal(ResidentSpecialty.Guard, ResidentSpecialties.FromItems(bed, tools));
            Assert.Equal(new[] { KitchenStep.Fire, KitchenStep.Guard, KitchenStep.Patrol }, ResidentSpecialties.Order(ResidentSpecialty.Guard, true, false, null));
            var herd = ResidentSpecialties.Order(ResidentSpecialty.Herdsman, false, false, null);
            Assert.Equal(herd.IndexOf(KitchenStep.Guard) + 1, herd.IndexOf(KitchenStep.Herd));
            Assert.DoesNotContain(KitchenStep.Herd, ResidentSpecialties.Order(ResidentSpecialty.Worker, false, false, null));
        }

        /// <summary>
        /// The named boar 0 and the young boar 1 are never picked; the two picks are adults 2 and
        /// 3. Raising the last argument from 2 to 3 shrinks the pick to one boar, and a second
        /// argument of 5 picks none.
        /// </summary>
        [Fact]
        public void CullsSpareNamedAndYoungAnimalsAndTheAdultsKept()
        {
            HerdAnimal Boar(int id, float x, bool named = false, bool young = false) => new HerdAnimal { Id = id, Species = "Boar", X = x, InWard = true, Named = named, Young = young };
            var herd = new[] { Boar(0, 1, named: true), Boar(1, 2, young: true), Boar(2, 3), Boar(3, 4), Boar(4, 5), Boar(5, 6) };
            Assert.Equal(new[] { 2, 3 }, ResidentHerd.PickCulls(herd, 2, 3, 0, 0, 2));
            Assert.Equal(new[] { 2 }, ResidentHerd.PickCulls(herd, 2, 3, 0, 0, 3));
            Assert.Empty(ResidentHerd.PickCulls(herd, 5, 3, 0, 0, 0));
        }

        /// <summary>
        /// The other arguments are fixed, with 90 and 30 last. A foe at x 60 aiming at a ward piece
        /// gives Piece. A peaceful deer in the ward gives None until it turns aggressive. A foe at
        /// x 120 attacking a friend gives None. Pick returns the aggressive deer, id 1, ahead of
        /// the piece attacker.
        /// </summary>
        [Fact]
        public void GuardAnswersAssaultsAndLeavesPeacefulAnimalsAlone()
        {
            var piece = new GuardFoe { Id = 0, X = 60, TargetsWardPiece = true, Animal = GuardAnimal.No };
            var deer = new GuardFoe { Id = 1, X = 5, InWard = true, Animal = GuardAnimal.Peaceful };
            var outside = new GuardFoe { Id = 2, X = 120, AttacksFriend = true, Animal = GuardAnimal.No };
            GuardReason Reason(GuardFoe f) => ResidentGuard.Reason(f, null, 0, 0, 0, 0, 0, 90, 30);
            Assert.Equal(GuardReason.Piece, Reason(piece));
            Assert.Equal(GuardReason.None, Reason(deer));
            deer.Aggressive = true;
            Assert.Equal(GuardReason.Near, Reason(deer));
            Assert.Equal(GuardReason.None, Reason(outside));
            Assert.Equal(1, ResidentGuard.Pick(new[] { piece, deer, outside }, null, 0, 0, 0, 0, 0, 90, 30).Id);
        }

        /// <summary>
        /// Station 0 is not ready and station 1 is outside the ward, so both are skipped. Station 2
        /// has one free slot and station 3 has two, so the trip takes 3 RawMeat although 8 are in
        /// stock. With no stock the planner returns null.
        /// </summary>
        [Fact]
        public void CookLoadsOnlyHotStationsInTheWardUpToTheirFreeSlots()
        {
            CookStationInfo Spit(int id, float x, bool ready, bool inWard, params string[] slots) => new CookStationInfo
            {
                Id = id, X = x, Ready = ready, InWard = inWard,
                Conversions = { new CookConversion { From = "RawMeat", To = "CookedMeat", CookTime = 25 } },
                Slots = slots.Select(i => new CookSlot { Item = i }).ToList(),
            };
            var stations = new[] { Spit(0, 1, false, true, "", ""), Spit(1, 2, true, false, "", ""), Spit(2, 30, true, true, "RawMeat", ""), Spit(3, 40, true, true, "", "") };
            var trip = ResidentKitchen.PlanCook(stations, 0, 0, 90, 10, item => item == "RawMeat" ? 8 : 0);
            Assert.Equal(("RawMeat", 3), (trip.Item, trip.Take));
            Assert.Equal(new[] { 2, 3 }, trip.Stations);
            Assert.Null(ResidentKitchen.PlanCook(stations, 0, 0, 90, 10, item => 0));
        }

        /// <summary>
        /// Piece 2 has an enemy near and is never planned. Without the last flag the plan goes by
        /// distance, x 1 before x 9. With the flag, the attacked piece at x 9 comes first.
        /// </summary>
        [Fact]
        public void RepairTakesAttackedPiecesFirstOnlyWhenAsked()
        {
            var pieces = new[]
            {
                new RepairInfo { Id = 0, X = 1, Health = 0.5f, InWard = true },
                new RepairInfo { Id = 1, X = 9, Health = 0.5f, InWard = true, Attacked = true },
                new RepairInfo { Id = 2, X = 2, Health = 0.5f, InWard = true, EnemyNear = true },
            };
            Assert.Equal(new[] { 0, 1 }, ResidentRepair.Plan(pieces, 0, 0, 0, 0, 50, 0.6f, 5, false));
            Assert.Equal(new[] { 1, 0 }, ResidentRepair.Plan(pieces, 0, 0, 0, 0, 50, 0.6f, 5, true));
        }
    }
}
