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
