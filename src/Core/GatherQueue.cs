/*
 * Plain data for ground pickup: a spot where drops were left, with tick and time stamps, and one
 * lying item with its id, position, spawn ticks and flags.
 */
namespace Renegades.Core
{
    // A spot where drops were left on the ground.
    public sealed class GatherSpot
    {
        public float X, Y, Z;
        public long Ticks;
        public float AddedAt;
    }

    // An item lying on the ground.
    public sealed class GatherDrop
    {
        public int Id;
        public string Item = "";
        public float X, Y, Z;
        public long SpawnTicks;
        public bool Plain;
        public bool ChestHasIt;
        public bool Skip;
        public bool Loose;
    }
}
