/*
 * Holds the state of one pirate attack: its leader, tier, position and heading, crew losses, ore
 * and reward, its players, route progress and mage roster. PiratePoint is a plain X/Z pair used
 * for route points. The counts derived from the crew are computed on each read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renegades.Core
{
    public sealed class PiratePoint
    {
        public float X;
        public float Z;

        public PiratePoint()
        {
        }

        public PiratePoint(float x, float z)
        {
            X = x;
            Z = z;
        }
    }

    // One pirate attack.
    public sealed class PirateEvent
    {
        public string Id = "";
        public string Leader = "";
        public double StartedAt;
        public int Tier;
        public float X, Y, Z;
        public float Yaw;
        public float LastX, LastY, LastZ;
        public int Crew;
        /// <summary>
        /// Crew minus one minus the mages, never below 0: a crew of 6 with 2 mages has 3 archers.
        /// </summary>
        public int Archers { get { return Math.Max(0, Crew - 1 - Mages.Members.Count); } }
        public int Killed;
        public int Lost;
        public bool Opened;
        public double OpenedAt;
        public bool HoldSet;
        public bool Sunk;
        public double EndedAt;
        public int OreA;
        public int OreB;
        public string Reward = "";
        public string Label { get { return PiratePlanner.Label(Id); } }
        /// <summary>
        /// Crew still expected alive: crew 8 with 3 killed and 2 lost gives 3, and more losses than
        /// crew give 0.
        /// </summary>
        public int Expected { get { return Math.Max(0, Crew - Killed - Lost); } }

        public readonly List<CampPlayer> Players = new List<CampPlayer>();

        /// <summary>
        /// Returns true only when something changed: either a new player is added, or a known
        /// player with a blank name gets one.
        /// </summary>
        public bool AddPlayer(long id, string name)
        {
            var p = Players.FirstOrDefault(o => o.Id == id);
            if (p != null)
            {
                if (p.Name == "" && !string.IsNullOrEmpty(name))
                {
                    p.Name = CampState.Clean(name);
                    return true;
                }
                return false;
            }
            Players.Add(new CampPlayer(id, name));
            return true;
        }

        public double ExpiresAt;
        public double ExtendedUntil;
        public double SinkAt;
        public readonly List<PiratePoint> Route = new List<PiratePoint>();
        public int RouteIndex;
        public int RouteLoop;
        public string RouteNote = "";
        public MageRoster Mages = new MageRoster();

        public int Warned;
    }
}
