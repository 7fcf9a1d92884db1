/*
 * Reads, changes and writes back the terrain-modification data of a zone, and computes base-world
 * heights for the zone's vertex grid. Level finds the zone's terrain object through Find and
 * Prefab, decodes its bytes with Decode, writes level offsets for the vertices around a centre and
 * encodes them back with Encode, creating the object if the zone has none. The Result it returns
 * keeps the original bytes and the Created flag, which Restore takes to put the zone back. Check
 * decodes the stored grid and measures it against the intended pad, while Look and RingRelief
 * survey base heights before any change. BaseHeight keeps the corner biomes of the last zone in
 * static fields, so calls for one zone share that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Работа с объектом рельефа зоны (TerrainComp) и с высотами базового мира.
    ///
    /// Данные объекта разбираются и записываются в формате игры. Высоты вершин считаются по
    /// базовому миру. Площадка под башню выравнивается записью смещений в вершины зоны, и эту
    /// запись можно проверить и откатить.
    /// </summary>
    internal static class TowerTerrain
    {
        // Зона шириной 64 м, сетка высот — 65 вершин на сторону.
        public const int Width = 64;
        /// <summary>
        /// Pitch is Width + 1 because vertices sit on both edges of the zone (columns 0..64). Grid
        /// index i = row * Pitch + col runs 0..4224.
        /// </summary>
        public const int Pitch = 65;

        /// <summary>
        /// Distances in the XZ plane that bound the ring RingRelief inspects, both ends inclusive.
        /// </summary>
        public const float RingInner = 14f;
        public const float RingOuter = 28f;

        static GameObject _prefab;

        // Биомы углов последней зоны: вершины перебираются зона за зоной, и без кэша углы
        // считались бы заново для каждой вершины.
        static bool _cornersKnown;
        static WorldGenerator _cornersGen;
        static Vector2s _cornersZone;
        static Heightmap.Biome _corner0, _corner1, _corner2, _corner3;

        public static GameObject Prefab
        {
            get
            {
                // Takes the first registered prefab that carries a TerrainComp. If none exists the
                // result stays null and the search repeats on every access.
                if (_prefab == null)
                    _prefab = ZNetScene.instance.m_prefabs.FirstOrDefault(p => p != null && p.GetComponent<TerrainComp>() != null);
                return _prefab;
            }
        }

        public static ZDO Find(Vector2s zone)
        {
            // Matches by the prefab name's stable hash and returns the first such object in the
            // zone, or null when the zone has none.
            var hash = Prefab.name.GetStableHashCode();
            return CampWorld.ZoneObjects(zone).FirstOrDefault(z => z.GetPrefab() == hash);
        }

        public static Data Decode(byte[] bytes, out string warning)
        {
            warning = null;
            var data = new Data();

            // Fields are read in exactly the order Encode writes them: version, operation count,
            // last point, last radius, height grid, paint grid.
            var pkg = new ZPackage(Utils.Decompress(bytes));
            pkg.ReadInt(); // версия формата не проверяется, проверка держится на размере
            data.Operations = pkg.ReadInt();
            data.LastPoint = pkg.ReadVector3();
            data.LastRadius = pkg.ReadSingle();

            int size = pkg.ReadInt();
            // Anything other than 4225 entries throws, since the Data arrays have a fixed size.
            if (size != Pitch * Pitch)
                throw new InvalidOperationException("сетка высот " + size + ", ожидалась " + Pitch * Pitch);

            for (int i = 0; i < size; i++)
            {
                // Unmodified vertices carry no level or smooth values in the stream and stay 0 in
                // Data.
                data.Modified[i] = pkg.ReadBool();
                if (data.Modified[i])
                {
                    data.Level[i] = pkg.ReadSingle();
                    data.Smooth[i] = pkg.ReadSingle();
                }
            }

            // Сетка покраски другого размера дочитывается до конца и отбрасывается.
            int paint = pkg.ReadInt();
            for (int i = 0; i < paint; i++)
            {
                // Each entry's colour floats are read even when the grid is discarded, so the
                // stream stays aligned.
                bool on = pkg.ReadBool();
                var color = on
                    ? new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle())
                    : default(Color);

                // A paint grid of another size leaves Painted all false and Paint at default.
                if (paint == size)
                {
                    data.Painted[i] = on;
                    data.Paint[i] = color;
                }
            }

            // Returned as a warning instead of an exception; Level logs it and continues with the
            // height grid.
            if (paint != size) warning = "старая сетка покраски (" + paint + ") отброшена";
            return data;
        }

        public static byte[] Encode(Data data)
        {
            var pkg = new ZPackage();
            // Format version 1, which Decode reads but ignores.
            pkg.Write(1);
            pkg.Write(data.Operations);
            pkg.Write(data.LastPoint);
            pkg.Write(data.LastRadius);

            // Data arrays are always 4225 long, so Encode output always passes the size check in
            // Decode; a discarded paint grid is written back as 4225 unpainted entries.
            pkg.Write(data.Modified.Length);
            for (int i = 0; i < data.Modified.Length; i++)
            {
                pkg.Write(data.Modified[i]);
                if (data.Modified[i])
                {
                    pkg.Write(data.Level[i]);
                    pkg.Write(data.Smooth[i]);
                }
            }

            pkg.Write(data.Painted.Length);
            for (int i = 0; i < data.Painted.Length; i++)
            {
                pkg.Write(data.Painted[i]);
                if (data.Painted[i])
                {
                    pkg.Write(data.Paint[i].r);
                    pkg.Write(data.Paint[i].g);
                    pkg.Write(data.Paint[i].b);
                    pkg.Write(data.Paint[i].a);
                }
            }

            return Utils.Compress(pkg.GetArray());
        }

        /// <summary>
        /// Высота базового мира в вершине зоны. Биомы берутся в четырёх углах зоны; если они
        /// совпадают, высота считается по одному биому, иначе высоты четырёх биомов смешиваются
        /// по положению вершины внутри зоны.
        /// </summary>
        public static float BaseHeight(Vector2s zone, int col, int row)
        {
            var wg = WorldGenerator.instance;
            // GetZonePos gives the zone centre; minX/minZ is its lower corner, and vertex col sits
            // at minX + col, one metre apart.
            var origin = ZoneSystem.GetZonePos(zone);
            float minX = origin.x - Width * 0.5f, minZ = origin.z - Width * 0.5f;

            // The cache holds one zone only: it is rebuilt when the zone or the WorldGenerator
            // instance changes, so alternating between two zones recomputes the corners each time.
            if (!_cornersKnown || !ReferenceEquals(_cornersGen, wg) || _cornersZone.x != zone.x || _cornersZone.y != zone.y)
            {
                _corner0 = wg.GetBiome(minX,             minZ,             0.02f, false);
                _corner1 = wg.GetBiome(minX + Width,     minZ,             0.02f, false);
                _corner2 = wg.GetBiome(minX,             minZ + Width,     0.02f, false);
                _corner3 = wg.GetBiome(minX + Width,     minZ + Width,     0.02f, false);
                _cornersZone = zone;
                _cornersGen = wg;
                _cornersKnown = true;
            }

            var b00 = _corner0;
            var b10 = _corner1;
            var b01 = _corner2;
            var b11 = _corner3;

            float x = minX + col, z = minZ + row;

            // With all four corners in one biome, a single GetBiomeHeight call is enough.
            if (b10 == b00 && b01 == b00 && b11 == b00)
                return wg.GetBiomeHeight(b00, x, z, out _, false, true);

            // Смешение по положению вершины в зоне: на границах зон оно даёт одну и ту же высоту
            // с обеих сторон, без уступа.
            float sx = DUtils.SmoothStep(0f, 1f, col / (float)Width);
            // The weights come from col / 64 and row / 64, from 0 at the lower edge to 1 at the
            // upper edge; at col 0 only the b00/b01 heights count, at col 64 only b10/b11.
            float sz = DUtils.SmoothStep(0f, 1f, row / (float)Width);

            float h00 = wg.GetBiomeHeight(b00, x, z, out _, false, true);
            float h10 = wg.GetBiomeHeight(b10, x, z, out _, false, true);
            float h01 = wg.GetBiomeHeight(b01, x, z, out _, false, true);
            float h11 = wg.GetBiomeHeight(b11, x, z, out _, false, true);

            // Blends along X on the lower and upper edges first, then between those two along Z.
            return DUtils.Lerp(DUtils.Lerp(h00, h10, sx), DUtils.Lerp(h01, h11, sx), sz);
        }

        /// <summary>Высота базового мира в ближайшей вершине сетки той зоны, куда попадает точка</summary>
        public static float VertexHeight(int x, int z)
        {
            var z00 = ZoneSystem.GetZone(new Vector3(x, 0f, z));
            var zoneOrigin = ZoneSystem.GetZonePos(z00);

            // Offset from the zone's lower corner, rounded to the nearest metre and clamped to
            // 0..64. Example: a point 10.4 m past the corner gives col 10.
            int col = Mathf.Clamp(Mathf.RoundToInt(x - (zoneOrigin.x - Width * 0.5f)), 0, Width);
            int row = Mathf.Clamp(Mathf.RoundToInt(z - (zoneOrigin.z - Width * 0.5f)), 0, Width);

            return BaseHeight(z00, col, row);
        }

        public static Vector3 VertexPos(Vector2s zone, int col, int row)
        {
            var origin = ZoneSystem.GetZonePos(zone);
            // Y is left at 0; callers only measure XZ distance from it.
            return new Vector3(origin.x - Width * 0.5f + col, 0f, origin.z - Width * 0.5f + row);
        }

        public static Survey Look(Vector3 center, float radius)
        {
            var heights = new List<float>();
            // The loops run to Width - 1, so the last row and column of each 65-vertex grid are
            // not visited here.
            foreach (var zone in CampWorld.ZonesAround(center, radius))
                for (int row = 0; row < Width; row++)
                    for (int col = 0; col < Width; col++)
                        if (Utils.DistanceXZ(VertexPos(zone, col, row), center) <= radius)
                            heights.Add(BaseHeight(zone, col, row));

            // Flat is the median of the collected heights. With no vertices in range Lowest stays
            // float.MaxValue and MaxDelta 0.
            var res = new Survey { Vertices = heights.Count, Flat = TowerShape.Median(heights), Lowest = float.MaxValue };
            foreach (var h in heights)
            {
                // MaxDelta is the largest absolute distance of any height from the median.
                res.MaxDelta = Mathf.Max(res.MaxDelta, Mathf.Abs(h - res.Flat));
                res.Lowest = Mathf.Min(res.Lowest, h);
            }
            return res;
        }

        /// <summary>Наибольшее отклонение базовой высоты от площадки в кольце между RingInner и RingOuter</summary>
        public static float RingRelief(Vector3 center, float flat)
        {
            float worst = 0f;
            foreach (var zone in CampWorld.ZonesAround(center, RingOuter))
                for (int row = 0; row < Width; row++)
                    for (int col = 0; col < Width; col++)
                    {
                        float distance = Utils.DistanceXZ(VertexPos(zone, col, row), center);
                        if (distance >= RingInner && distance <= RingOuter)
                            worst = Mathf.Max(worst, Mathf.Abs(BaseHeight(zone, col, row) - flat));
                    }

            return worst;
        }

        public static Result Level(Vector2s zone, Vector3 center, float radius, float skirt, float flat)
        {
            var res = new Result();
            var existing = Find(zone);

            // Null when the zone has no terrain object or the object has no data; Restore tells
            // these apart through Created.
            res.Original = existing?.GetByteArray(ZDOVars.s_TCData);
            var data = new Data();
            // Without stored data the work starts from an empty grid with no vertex modified.
            if (res.Original != null)
            {
                data = Decode(res.Original, out var warning);
                if (warning != null) Plugin.Log.LogWarning("Отступники: башня — зона " + zone.x + "," + zone.y + ": " + warning + ".");
            }

            for (int row = 0; row < Pitch; row++)
            for (int col = 0; col < Pitch; col++)
            {
                float distance = Utils.DistanceXZ(VertexPos(zone, col, row), center);
                // Vertices at or beyond radius + skirt keep whatever offset they already had.
                if (distance >= radius + skirt) continue;

                float baseH = BaseHeight(zone, col, row);
                float target = TowerShape.Target(distance, radius, skirt, flat, baseH);
                float location = TowerShape.LocationHeight(distance, flat, target);
                // The offset is the gap between the shaped target and the base height, both passed
                // through LocationHeight, so it is what the vertex must move by.
                float delta = location - TowerShape.LocationHeight(distance, flat, baseH);

                // Clamped counts vertices where the clamp changed the value.
                float stored = TowerShape.ClampDelta(delta);
                if (stored != delta) res.Clamped++;

                res.MaxDelta = Mathf.Max(res.MaxDelta, Mathf.Abs(stored));

                int i = row * Pitch + col;
                data.Modified[i] = true;
                data.Level[i] = stored;
                // Smooth is zeroed so the vertex offset is the level value alone.
                data.Smooth[i] = 0f;

                res.Vertices++;
            }

            // With no vertex in range nothing is written or created, and Created stays false.
            if (res.Vertices == 0) return res;

            data.Operations++;
            data.LastPoint = center;
            // LastRadius records the outer edge of the change, radius plus skirt.
            data.LastRadius = radius + skirt;
            var bytes = Encode(data);

            if (existing == null)
            {
                var prefab = Prefab;
                var view = prefab.GetComponent<ZNetView>();
                int hash = prefab.name.GetStableHashCode();

                // A new object is placed at the zone centre and copies its persistence, type and
                // distant flags from the prefab's ZNetView.
                existing = CampWorld.CreateRaw(ZoneSystem.GetZonePos(zone), hash);
                res.Created = true;

                existing.Persistent = view.m_persistent;
                existing.Type = view.m_type;
                existing.Distant = view.m_distant;
                existing.SetPrefab(hash);
                existing.SetRotation(Quaternion.identity);
            }
            else
            {
                // Ownership is taken before writing so the change comes from this session.
                existing.SetOwner(ZDOMan.GetSessionID());
            }

            existing.Set(ZDOVars.s_TCData, bytes);
            return res;
        }

        public static string Check(Vector2s zone, Vector3 center, float radius, float flat)
        {
            var bytes = Find(zone)?.GetByteArray(ZDOVars.s_TCData);
            // Returns a text report instead of throwing when the zone has no data.
            if (bytes == null) return zone.x + "," + zone.y + ": нет данных рельефа";

            var data = Decode(bytes, out _);
            float worst = 0f, skew = 0f;
            int mod = 0, on = 0;

            for (int row = 0; row < Pitch; row++)
            for (int col = 0; col < Pitch; col++)
            {
                int i = row * Pitch + col;
                // The modified count covers the whole grid, while the deviation below uses only
                // vertices within radius.
                if (data.Modified[i]) mod++;

                var point = VertexPos(zone, col, row);
                float distance = Utils.DistanceXZ(point, center);
                if (distance > radius) continue;

                // Базовая высота вершины и её расхождение с WorldGenerator.GetHeight.
                float norm = BaseHeight(zone, col, row);
                // skew shows how far BaseHeight differs from WorldGenerator.GetHeight at the same
                // point.
                skew = Mathf.Max(skew, Mathf.Abs(norm - WorldGenerator.instance.GetHeight(point.x, point.z)));

                // Итоговая высота вершины: смещение зажато в пределах 8 м.
                float y = TowerShape.LocationHeight(distance, flat, norm);
                float height = data.Modified[i] ? Mathf.Clamp(y + data.Level[i] + data.Smooth[i], y - TowerShape.MaxDelta, y + TowerShape.MaxDelta) : y;
                // worst measures the stored result against the pad height LocationHeight gives for
                // flat.
                worst = Mathf.Max(worst, Mathf.Abs(height - TowerShape.LocationHeight(distance, flat, flat)));
                on++;
            }

            return zone.x + "," + zone.y + ": " + bytes.Length + " байт, операций " + data.Operations + ", изменено вершин " + mod +
                   ", на площадке " + on + ", отклонение от расчётной площадки до " +
                   worst.ToString("0.000") + " м (база зоны отличается от GetHeight до " +
                   skew.ToString("0.000") + " м)";
        }

        public static bool Restore(Vector2s zone, bool created, byte[] original)
        {
            var existing = Find(zone);
            // Returns false when the zone's terrain object no longer exists.
            if (existing == null) return false;

            byte[] value;
            if (!created && original != null)
            {
                // The object existed before leveling and had data, so its original bytes go back
                // unchanged.
                value = original;
            }
            else
            {
                // For an object Level created, or one that had no data, an empty grid is written
                // instead; the object itself remains, with Operations raised by one and the last
                // point and radius kept.
                var data = new Data();
                var bytes = existing.GetByteArray(ZDOVars.s_TCData);
                if (bytes != null)
                {
                    var old = Decode(bytes, out _);
                    data.Operations = old.Operations + 1;
                    data.LastPoint = old.LastPoint;
                    data.LastRadius = old.LastRadius;
                }
                value = Encode(data);
            }

            existing.SetOwner(ZDOMan.GetSessionID());
            existing.Set(ZDOVars.s_TCData, value);
            return true;
        }

        /// <summary>Содержимое объекта рельефа после разбора</summary>
        public sealed class Data
        {
            public int Operations;
            public Vector3 LastPoint;
            public float LastRadius;
            // Порядок сетки: строка за строкой, внутри строки по столбцам
            public readonly bool[] Modified = new bool[Pitch * Pitch];
            public readonly float[] Level = new float[Pitch * Pitch];
            public readonly float[] Smooth = new float[Pitch * Pitch];
            public readonly bool[] Painted = new bool[Pitch * Pitch];
            public readonly Color[] Paint = new Color[Pitch * Pitch];
        }

        public sealed class Result
        {
            /// <summary>
            /// Original and Created are the values Restore takes to undo Level.
            /// </summary>
            public byte[] Original;
            public bool Created;
            public int Vertices;
            public int Clamped;
            public float MaxDelta;
        }

        public sealed class Survey
        {
            /// <summary>
            /// Flat is the median base height, MaxDelta the largest deviation from it, Lowest the
            /// minimum height, Vertices the number of heights used.
            /// </summary>
            public float Flat;
            public float MaxDelta;
            public float Lowest;
            public int Vertices;
        }
    }
}
