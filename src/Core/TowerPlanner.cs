using System;
using Elralix.Pings;

namespace Renegades.Core
{
    /// Расчёты ставки башни: сетка зон, ярусы, метки гарнизона, выбор зоны перед игроком.
    public static class TowerPlanner
    {
        public const string Location = "Hildir_plainsfortress";
        public const float ZoneSize = 64f;
        public const float FloorHeight = 8f;

        /// пробуждение поста с меткой башенной стражи
        public const int SentryTier = 8;
        public const string SentryLabelPrefix = "tower:";

        /// меченый гарнизон башни
        public const string GarrisonLabelPrefix = "towerg:";
        public const int GarrisonTier = 8;

        public static string SentryLabel(string id) => SentryLabelPrefix + id;

        /// <summary>
        /// The colon keeps the kinds apart. towerg: does not start with tower:, so a garrison label
        /// never reads as a sentry label.
        /// </summary>
        public static bool IsSentryLabel(string camp) =>
            camp != null && camp.StartsWith(SentryLabelPrefix, StringComparison.Ordinal);

        public static string GarrisonLabel(string id) => GarrisonLabelPrefix + id;

        public static bool IsGarrisonLabel(string camp) =>
            camp != null && camp.StartsWith(GarrisonLabelPrefix, StringComparison.Ordinal);

        public static void ZoneCentre(float x, float z, out float cx, out float cz)
        {
            // Adding half a zone (32, tied to ZoneSize 64) rounds to the nearest zone centre: x
            // 31.9 gives 0, x 32 gives 64 and x -32.1 gives -64.
            cx = (float)Math.Floor((x + 32f) / ZoneSize) * ZoneSize;
            cz = (float)Math.Floor((z + 32f) / ZoneSize) * ZoneSize;
        }

        /// расстояние от точки до квадрата зоны; внутри зоны — 0
        public static double ZoneGap(double x, double z, int zoneX, int zoneY)
        {
            // zoneX times ZoneSize is the zone centre. Half the size is subtracted so any point
            // inside gives 0; x 100 against zone 1 is 4 m out.
            double dx = Math.Max(0, Math.Abs(x - zoneX * (double)ZoneSize) - ZoneSize / 2);
            double dz = Math.Max(0, Math.Abs(z - zoneY * (double)ZoneSize) - ZoneSize / 2);
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// готовые объекты локации: порождатели и сундуки
        public static bool IsStock(string prefab) =>
            !string.IsNullOrEmpty(prefab) && (prefab.StartsWith("Spawner_", StringComparison.Ordinal) || prefab.StartsWith("TreasureChest_", StringComparison.Ordinal));

        /// сколько полных ярусов укладывается между полом и крышей
        public static int Floors(float baseY, float topY) =>
            topY < baseY ? 0 : (int)Math.Floor((topY - baseY) / FloorHeight) + 1;

        /// повторить обмер ярусов: менее min ярусов и есть ещё попытки
        public static bool Retry(int floors, int minFloors, int attempt, int retries) =>
            floors < minFloors && attempt < retries;

        /// первая зона по взгляду, центр которой не ближе minDistance; шаг — одна зона
        public static bool Ahead(
            float px, float pz, float fx, float fz, float ahead,
            float minDistance, int steps, out float cx, out float cz)
        {
            cx = 0f;
            cz = 0f;
            // steps is inclusive, so steps + 1 zones are tried, each 64 m further along the look.
            // On failure cx and cz hold the last zone tried.
            for (int step = 0; step <= steps; step++)
            {
                float distance = ahead + ZoneSize * step;
                ZoneCentre(px + fx * distance, pz + fz * distance, out cx, out cz);
                double dx = cx - px;
                double dz = cz - pz;
                // Snapping to a zone centre can pull the point back toward the player, so the
                // distance is checked after snapping.
                if (Math.Sqrt(dx * dx + dz * dz) >= minDistance)
                {
                    return true;
                }
            }
            return false;
        }

        /// биом в списке через запятую; пустой список — не подходит ни один
        public static bool BiomeFits(string list, string biome)
        {
            foreach (string token in (list ?? "").Split(new[] { ',' }))
            {
                string want = token.Trim();
                // Blank entries never match, and the comparison ignores case.
                if (want.Length > 0 && string.Equals(want, biome, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// восемь сторон: восток = +x, север = +z
        public static string Compass(float dx, float dz)
        {
            if (Math.Abs(dx) < 0.5f && Math.Abs(dz) < 0.5f)
            {
                return "здесь";
            }
            string[] sides = { "север", "северо-восток", "восток", "юго-восток", "юг", "юго-запад", "запад", "северо-запад" };
            // Atan2(dx, dz) measures clockwise from north (+z), and adding 22.5 centres each 45°
            // sector. dx 1, dz 1 gives 45°, index 9 % 8 = 1, northeast.
            double bearing = Math.Atan2(dx, dz) * (180.0 / Math.PI);
            int q = (int)Math.Floor((bearing + 360.0 + 22.5) / 45.0) % 8;
            return sides[q];
        }

        /// опоздавшие не должны навсегда запереть старт башни: после таймаута
        /// башня ставится без них
        public static TowerWait Wait(int missing, double waitedSeconds, double timeoutSeconds) =>
            missing <= 0
                ? TowerWait.Ready
                : waitedSeconds > timeoutSeconds ? TowerWait.TimedOut : TowerWait.Waiting;
    }
}
