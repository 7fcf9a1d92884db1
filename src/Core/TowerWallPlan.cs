/*
 * Lays out the tower's ring wall: blocks around a circle, flat with a foundation or following
 * the ground under each block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// <summary>Стена на естественном грунте: блоки и высоты относительно центра.</summary>
    public sealed class WallOnGround
    {
        public List<WallBlock> Blocks = new List<WallBlock>();
        public float Top, MinGround, MaxGround;
        public float Relief => MaxGround - MinGround;
        /// <summary>Высота стены над самой высокой точкой грунта.</summary>
        public float LowestWall => Top - MaxGround;
        /// <summary>Высота стены над самой низкой точкой грунта.</summary>
        public float HighestWall => Top - MinGround;
    }

    public static class TowerWallPlan
    {
        /// <summary>Блоков в кольце, чтобы замкнуть окружность радиуса radius.</summary>
        public static int RingCount(float radius, float block)
            => Math.Max(1, (int)Math.Ceiling(2 * Math.PI * radius / block));

        /// <summary>Высота боевого хода: целые блоки, не ниже height.</summary>
        public static float Top(float height, float block) => (float)Math.Ceiling(height / block) * block;

        /// <summary>Ровная стена: рядов до Top и foundation рядов ниже нуля.</summary>
        public static List<WallBlock> Build(float radius, float height, float block, int foundation)
        {
            int rows = (int)Math.Round(Top(height, block) / block);
            var blocks = new List<WallBlock>();
            int count = RingCount(radius, block);
            for (int i = 0; i < count; i++)
                for (int row = -foundation; row < rows; row++)
                    blocks.Add(At(radius, i, count, row * block));
            return blocks;
        }

        /// <summary>
        /// Стена по грунту: ground[i] под блоком i; ход на height над самой высокой точкой,
        /// каждый столб спускается, пока его нижний блок не дойдёт до грунта.
        /// </summary>
        public static WallOnGround BuildOnGround(float radius, float height, float block, float[] ground)
        {
            var plan = new WallOnGround { MinGround = ground.Min(), MaxGround = ground.Max() };
            plan.Top = plan.MaxGround + Top(height, block);
            for (int i = 0; i < ground.Length; i++)
                for (float y = plan.Top - block; ; y -= block)
                {
                    plan.Blocks.Add(At(radius, i, ground.Length, y));
                    if (y <= ground[i]) break;
                }
            return plan;
        }

        // Block i sits at angle 2πi/count from +z toward +x and faces along that angle.
        private static WallBlock At(float radius, int i, int count, float y)
        {
            double angle = 2 * Math.PI * i / count;
            return new WallBlock
            {
                X = (float)(radius * Math.Sin(angle)), Y = y, Z = (float)(radius * Math.Cos(angle)),
                Yaw = (float)(angle * 180 / Math.PI)
            };
        }
    }
}
