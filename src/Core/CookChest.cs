/*
 * Describes one chest that ingredients can be drawn from: an id, a distance used to order chests,
 * and a lookup for how much of an item it holds.
 */
using System;

namespace Renegades.Core
{
    // A chest the kitchen may draw ingredients from.
    public sealed class CookChest
    {
        public int Id;
        public float Distance;   // sorted nearest first
        // How many of an item this chest holds.
        public Func<string, int> Count;
    }
}
