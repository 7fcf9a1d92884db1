/*
 * Holds the mutable record of one outcast hunt: its timing, tier and seed, its position and
 * last-seen position, its kill and drop flags, its kit, drop and mage roster, and the players
 * linked to it. AddPlayer keeps one entry per player id.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    /// One running outcast hunt.
    public sealed class OutcastHunt
    {
        public double StartedAt;
        public double ExpiresAt;
        public int Tier;
        public int Seed;
        public float X;
        public float Y;
        public float Z;
        public float LastX;
        public float LastY;
        public float LastZ;
        public int Retinue;
        public bool Killed;
        public double KilledAt;
        public bool ByPlayers;
        public bool Dropped;
        public string Id = "";
        public string Name = "";
        public readonly List<string> Kit = new List<string>();
        public string Drop = "";
        public MageRoster Mages = new MageRoster();
        public readonly List<CampPlayer> Players = new List<CampPlayer>();

        public string Label => OutcastPlanner.Label(Id);

        /// <summary>
        /// True only after a kill by players, before the drop is marked done, and when a drop is
        /// set. A kill with ByPlayers false, or an empty Drop, never makes the drop due.
        /// </summary>
        public bool DropDue => Killed && ByPlayers && !Dropped && Drop != "";

        /// True when the list changed: a new player, or a name for one known without it.
        public bool AddPlayer(long id, string name)
        {
            // Players are matched by id, so a repeated id is merged into the existing entry and
            // never added twice.
            var known = Players.FirstOrDefault(o => o.Id == id);
            if (known != null)
            {
                // Only a nameless entry takes a name, so the first non-empty name sticks and later
                // names are ignored.
                if (known.Name == "" && !string.IsNullOrEmpty(name))
                {
                    known.Name = CampState.Clean(name);
                    return true;
                }
                return false;
            }
            Players.Add(new CampPlayer(id, name));
            return true;
        }
    }
}
