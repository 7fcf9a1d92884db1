using System.Linq;
using Renegades.Core;
using Xunit;

namespace Renegades.Tests
{
    public class TowerTests
    {
        [Fact]
        public void PostsSitOnOddPlacesOfTheWallRing()
        {
            int ring = TowerWallPlan.RingCount(6.3f, 2f);
            Assert.Equal(20, ring);
            Assert.Equal(new[] { 3, 7, 13, 17 }, TowerPosts.Columns(ring, 4));
            Assert.Equal(4, TowerPosts.Points(6.3f, 2f, 4, 1f, 10f).Count);
        }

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
