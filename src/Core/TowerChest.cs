using System;
using System.Collections.Generic;

namespace Renegades.Core
{
    /// Где стоит сундук башни: готовый сундук локации, иначе самый нижний порождатель
    /// первого этажа (индекс 0), иначе — рядом с центром зоны.
    public static class TowerChest
    {
        public const float CentreOffset = 6f;

        public const string OpensGarrison = "garrison";
        public const string OpensLeader = "leader";

        /// chest.param: 1 — запирается, пока жив вожак
        public const int LockLeader = 1;
        /// chest.param: 2 — запирается, пока жив любой защитник башни
        public const int LockGarrison = 2;

        /// <summary>
        /// A stock chest wins outright. Otherwise the lowest floor-0 spawner is used, and failing
        /// that a point CentreOffset metres along +x from the zone centre at base height.
        /// </summary>
        public static TowerPoint Place(TowerPoint stockChest, IList<TowerPoint> spawners, float cx, float baseY, float cz)
        {
            if (stockChest != null)
            {
                return stockChest;
            }
            TowerPoint lowest = null;
            foreach (TowerPoint s in spawners ?? new List<TowerPoint>())
            {
                // Among equal heights the first spawner in the list stays.
                if (TowerGarrison.Floor(s.Y, baseY) == 0 && (lowest == null || s.Y < lowest.Y))
                {
                    lowest = s;
                }
            }
            return lowest ?? new TowerPoint { X = cx + CentreOffset, Y = baseY, Z = cz };
        }

        /// count предметов из пула: по очереди, без повторов внутри круга; пул короче —
        /// круги повторяются целиком, пул пуст или count <= 0 — ничего.
        public static List<string> Loot(IList<string> pool, int count, Random rng)
        {
            var loot = new List<string>();
            if (pool == null || pool.Count == 0 || count <= 0)
            {
                return loot;
            }
            // Each round draws every pool item once. With a pool of 3 and count 5, all three come,
            // then two different ones of the three.
            var round = new List<string>(pool);
            while (loot.Count < count)
            {
                if (round.Count == 0)
                {
                    round.AddRange(pool);
                }
                int pick = rng.Next(round.Count);
                loot.Add(round[pick]);
                round.RemoveAt(pick);
            }
            return loot;
        }

        /// <summary>
        /// Only leader (trimmed, any case) locks by the leader. Null or any other text means the
        /// garrison.
        /// </summary>
        public static bool ByLeader(string opens) =>
            string.Equals((opens ?? "").Trim(), OpensLeader, StringComparison.OrdinalIgnoreCase);

        public static int LockValue(string opens) => ByLeader(opens) ? LockLeader : LockGarrison;

        /// Открывать ли сундук: ничего не положено — сразу; по вожаку — когда вожак пал,
        /// по гарнизону — когда живых не осталось.
        public static bool ShouldOpen(string opens, bool leaderDown, int alive, int put)
        {
            // With nothing put in, the chest opens at once whatever the lock.
            if (put <= 0)
            {
                return true;
            }
            return ByLeader(opens) ? leaderDown : alive <= 0;
        }

        /// Точка под запретом портала вокруг башни; radius 0 — запрета нет.
        public static bool InPortalBan(float x, float z, float cx, float cz, float radius)
        {
            if (radius <= 0f)
            {
                return false;
            }
            float dx = x - cx;
            float dz = z - cz;
            // Compares squared distances, so a point exactly on the radius is outside the ban.
            return dx * dx + dz * dz < radius * radius;
        }

    }
}
