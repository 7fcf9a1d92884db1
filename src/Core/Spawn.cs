/*
 * Plain data holders: SpawnRequest describes the renegades to create, with Count copies and a
 * level derived from stars, and RenegadeInfo describes one spawned renegade.
 */
namespace Renegades.Core
{
    /// <summary>What a single renegade spawn request looks like.</summary>
    public sealed class SpawnRequest
    {
        public int Tier;
        public int Stars = 0;
        /// <summary>
        /// Stars are offset by one, so Stars 0 gives Level 1 and Stars 2 gives Level 3.
        /// </summary>
        public int Level { get { return Stars + 1; } }
        public RenegadeRole Role;
        public MageSchool School;
        public bool Leader = false;
        public int Count = 1;
    }

    /// <summary>
    /// What one spawned renegade is.
    /// </summary>
    public sealed class RenegadeInfo
    {
        public int Tier;
        public float X, Z;
        public float Health = -1f;
        public float MaxHealth = -1f;
        public RenegadeRole Role;
        public bool Leader = false;
        public MageSchool School;
        public string Uid = "";
        public int Level = 1;
        public string Name = "";
        public bool Outcast = false;
        public string Camp = "";
    }
}
