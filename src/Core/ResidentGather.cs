/*
 * Decides which dropped items a resident should pick up as its own loot. ResidentGatherSpots
 * records where loot fell, merging close points and expiring old ones. An item counts as the
 * resident's own when it lies near a recorded spot and spawned no earlier than that spot's tick
 * minus a margin. ResidentGather.Wanted combines that test with the item's flags and free room,
 * Next picks the nearest drop, and Taken reports what a pickup yielded. Add, Prune and Settling
 * must all be given now from the same clock.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Renegades.Core
{
    /// <summary>Точка, где жителю выпала добыча.</summary>
    public sealed class GatherSpot
    {
        public float X;
        public float Y;
        public float Z;
        public long Ticks;        // самый ранний тик спавна в точке
        /// <summary>
        /// The latest time, on the caller's clock, at which loot was recorded here. Prune and
        /// Settling measure the spot's age from it.
        /// </summary>
        public float AddedAt;
    }

    /// <summary>Снимок лежащего предмета.</summary>
    public sealed class GatherDrop
    {
        public int Id;            // порядок при равных расстояниях
        public float X;
        public float Y;
        public float Z;
        /// <summary>
        /// Own compares it with the spot ticks. A value of zero or less is never treated as the
        /// resident's own.
        /// </summary>
        public long SpawnTicks;
        /// <summary>
        /// Wanted rejects any drop where this is false.
        /// </summary>
        public bool Plain;
        public bool ChestHasIt;   // предмет уже есть в сундуках жителя
        public bool Skip;
        public string Item = "";  // имя предмета
        public bool Loose;
    }

    /// <summary>
    /// Набор точек, где жителю выпала добыча: близкие точки сливаются, старые отбрасываются.
    /// Предмет считается своим, если лежит у такой точки и появился не раньше неё.
    /// </summary>
    public sealed class ResidentGatherSpots
    {
        /// <summary>
        /// Own uses Radius horizontally. Height is the vertical tolerance both for merging spots
        /// and for ownership.
        /// </summary>
        public const float Radius = 3.5f;
        public const float Height = 3f;
        public const float MergeDistance = 1f;
        public const float KeepSeconds = 90f;
        public const float SettleSeconds = 3f;
        /// <summary>
        /// When the list is full, the earliest inserted spot is dropped. Merging does not move a
        /// spot, so "earliest" means by insertion, not by last refresh.
        /// </summary>
        public const int MaxSpots = 128;
        /// <summary>
        /// An item whose spawn tick is up to 2 seconds earlier than the spot's tick still counts as
        /// the resident's own.
        /// </summary>
        public const long MarginTicks = 2 * TimeSpan.TicksPerSecond; // запас по времени спавна — 2 с

        public int Count { get { return _spots.Count; } }
        public IList<GatherSpot> Spots { get { return _spots; } }
        public void Clear() { _spots.Clear(); }

        /// <summary>Новая точка или слияние с близкой (тик — самый ранний, время — самое позднее).</summary>
        public void Add(float x, float y, float z, long ticks, float now)
        {
            // The first spot within 1 unit horizontally and 3 vertically absorbs the new point and
            // keeps its position. Keeping the earliest tick widens the ownership window, and the
            // latest time extends the spot's life.
            foreach (var s in _spots)
                if (Dist2(s.X, s.Z, x, z) <= MergeDistance * MergeDistance && Math.Abs(s.Y - y) <= Height)
                {
                    s.Ticks = Math.Min(s.Ticks, ticks);
                    s.AddedAt = Math.Max(s.AddedAt, now);
                    return;
                }
            if (_spots.Count >= MaxSpots)
                _spots.RemoveAt(0);
            _spots.Add(new GatherSpot { X = x, Y = y, Z = z, Ticks = ticks, AddedAt = now });
        }

        /// <summary>Убирает точки старше KeepSeconds и точки из будущего.</summary>
        public void Prune(float now)
        {
            // Also removes any spot stamped more than 1 second after now.
            _spots.RemoveAll(s => now - s.AddedAt > KeepSeconds || s.AddedAt > now + 1);
        }

        /// <summary>Есть ли свежая точка: добыча ещё может падать.</summary>
        public bool Settling(float now)
        {
            // Returns true for 3 seconds after any spot was last refreshed.
            foreach (var s in _spots)
                if (now - s.AddedAt < SettleSeconds && s.AddedAt <= now + 1)
                    return true;
            return false;
        }

        /// <summary>Свой ли предмет: лежит у точки и появился не раньше её тика с запасом MarginTicks.</summary>
        public bool Own(float x, float y, float z, long spawnTicks)
        {
            if (spawnTicks <= 0)
                return false;
            // For a spot at tick T, an item spawned at T minus 1 s within 3.5 units counts as the
            // resident's own. One spawned at T minus 3 s does not.
            foreach (var s in _spots)
                if (Dist2(s.X, s.Z, x, z) <= Radius * Radius && Math.Abs(s.Y - y) <= Height
                    && spawnTicks >= s.Ticks - MarginTicks)
                    return true;
            return false;
        }

        private static float Dist2(float ax, float az, float bx, float bz)
        {
            return (ax - bx) * (ax - bx) + (az - bz) * (az - bz);
        }

        /// <summary>Точки в порядке добавления: старые — в начале.</summary>
        private readonly List<GatherSpot> _spots = new List<GatherSpot>();
    }

    /// <summary>Сбор жителем своей добычи: настройки и решения.</summary>
    public static class ResidentGather
    {
        public const bool DefaultCollect = true;
        public const float DefaultChestRange = 64f;
        public const float MaxChestRange = 200f;
        public const float OwnWaitSeconds = 3f;
        public const float DropSeconds = 15f;
        public const float SkipSeconds = 120f;

        /// <summary>Надо ли нести этот предмет: свой, не пропущенный, не в сундуке и есть место.</summary>
        public static bool Wanted(GatherDrop d, ResidentGatherSpots spots, System.Func<string, int> room)
        {
            if (d == null || spots == null || string.IsNullOrEmpty(d.Item) || !d.Plain || d.ChestHasIt || d.Skip)
                return false;
            if (!spots.Own(d.X, d.Y, d.Z, d.SpawnTicks))
                return false;
            // A null room function means there is always room.
            return room == null || room(d.Item) > 0;
        }

        /// <summary>Индекс следующего предмета: с грузом — только тот же предмет; ближайший, при равенстве — меньший id.</summary>
        public static int Next(IList<GatherDrop> drops, string carryItem, int carry, float x, float z)
        {
            if (drops == null) return -1;
            var best = -1;
            var bestD = float.MaxValue;
            for (var i = 0; i < drops.Count; i++)
            {
                var d = drops[i];
                // While carrying, only drops of the carried item are considered, so a load stays a
                // single item. With carry 0, every drop is considered.
                if (d == null || (carry > 0 && d.Item != carryItem))
                    continue;
                var dist = (d.X - x) * (d.X - x) + (d.Z - z) * (d.Z - z);
                // Equal distances go to the lower Id. The best >= 0 check keeps drops[best] from
                // being read before any drop has been chosen. Returns -1 when no drop qualifies.
                if (dist < bestD || (dist == bestD && best >= 0 && d.Id < drops[best].Id))
                {
                    best = i;
                    bestD = dist;
                }
            }
            return best;
        }

        /// <summary>Сколько взято: весь стек, если предмет убран, иначе ничего.</summary>
        public static int Taken(int stack, bool removed)
        {
            // All-or-nothing: a removed stack of 5 gives 5. A stack that was not removed, or has
            // no positive size, gives 0.
            return !removed || stack <= 0 ? 0 : stack;
        }
    }
}
