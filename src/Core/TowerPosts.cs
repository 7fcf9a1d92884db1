/*
 * Places guard posts on the wall ring. Columns spreads the requested count evenly over the
 * odd-numbered places of a ring whose size comes from TowerWallPlan.RingCount. Points turns each
 * chosen place into a position relative to the ring's centre, at radius plus outwards and height
 * walkY, with a yaw equal to the place's angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// Столбы башенной стражи: на кольце стены, между блоками, глядя наружу.
    public static class TowerPosts
    {
        /// count столбов на нечётных местах кольца, поровну по кругу
        public static List<int> Columns(int ringCount, int count)
        {
            var columns = new List<int>();
            int oddPlaces = ringCount / 2;
            if (count <= 0 || oddPlaces <= 0)
            {
                return columns;
            }
            // The number of posts is capped at the number of odd places.
            int n = Math.Min(count, oddPlaces);
            for (int k = 0; k < n; k++)
            {
                // For ringCount 20 and count 3: there are 10 odd places, j takes the values 1, 5
                // and 8, and the columns are 3, 11 and 17.
                int j = (int)Math.Floor((k + 0.5) * oddPlaces / n);
                columns.Add(2 * j + 1);
            }
            return columns;
        }

        public static List<WallBlock> Points(float radius, float block, int count, float outwards, float walkY)
        {
            int ringCount = TowerWallPlan.RingCount(radius, block);
            var posts = new List<WallBlock>();
            foreach (int col in Columns(ringCount, count))
            {
                // The angle runs from +z toward +x (sin gives x, cos gives z), and the yaw is that
                // same angle in degrees.
                double angle = 2 * Math.PI * col / ringCount;
                double ring = radius + outwards;
                posts.Add(new WallBlock
                {
                    X = (float)(ring * Math.Sin(angle)),
                    Y = walkY,
                    Z = (float)(ring * Math.Cos(angle)),
                    Yaw = (float)(angle * 180.0 / Math.PI),
                });
            }
            return posts;
        }
    }
}
