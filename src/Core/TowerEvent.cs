/*
 * Plain data holders with public fields and no logic. TowerEvent records one tower's position,
 * seed, floors, points, wall, terrain zones, chest and loot, along with its garrison state and
 * timestamps. TowerSchedule.End reads the timing fields.
 */
using System.Collections.Generic;

namespace Renegades.Core
{
    public sealed class TowerPoint
    {
        public float X;
        public float Y;
        public float Z;
    }

    /// Запись зоны рельефа под площадкой: создана ли заново и исходные данные
    public sealed class TowerTerrainZone
    {
        public int ZoneX;
        public int ZoneY;
        public bool Created;
        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        public string Original = "";
    }

    /// Запись одного события башни: место, ярусы, точки, стена, сундук, добыча и сроки
    public sealed class TowerEvent
    {
        public double StartedAt;
        public float X, Y, Z;
        public int Seed;
        public int Floors;
        public int Count;
        public readonly List<TowerPoint> Points = new List<TowerPoint>();
        public readonly List<string> Loot = new List<string>();
        public float WallRadius;
        public int WallCount;
        public readonly List<TowerTerrainZone> Terrain = new List<TowerTerrainZone>();

        public int Sentries;
        public float WalkY;
        public TowerPoint Chest;
        public string Id = "";

        public bool LeaderDown;

        public int Garrison;
        public bool ChestOpen;
        /// <summary>
        /// TowerSchedule.End treats a zero or negative OpenedAt or EmptiedAt as not yet happened.
        /// </summary>
        public double OpenedAt;
        public double EmptiedAt;
        public bool Scheduled;
        public double EndedAt;
    }
}
