/*
 * Pure helper functions for pirate ships: how many zones around a player stay loaded, whether the
 * server should move an unowned ship, which owner id to keep, how to classify an owner, and deck
 * seating height and speed ramping.
 */
using System;

namespace Renegades.Core
{
    public static class PirateOwnership
    {
        public const float UnloadGraceSeconds = 10f;
        public const long AttachOwner = 1L;

        public static int LoadZones(int nearZones, int totalZones, bool distant)
        {
            // Never below 3: nearZones 1, totalZones 3 gives 4 when distant and 3 when not.
            return Math.Max(distant ? Math.Max(nearZones, totalZones) : nearZones, 2) + 1;
        }

        public static int ZoneDistance(int ax, int ay, int bx, int by)
        {
            // Chebyshev distance, so a diagonal neighbour counts as one zone.
            return Math.Max(Math.Abs(ax - bx), Math.Abs(ay - by));
        }

        public static bool InLoadArea(int shipX, int shipY, int playerX, int playerY, int loadZones)
        {
            return ZoneDistance(shipX, shipY, playerX, playerY) <= loadZones;
        }

        public static PirateServerMove Decide(bool clientOwns, bool loaded, float unloadedFor, float grace)
        {
            if (clientOwns) return PirateServerMove.Client;
            // The server waits while the ship is loaded and for the grace period after it unloads.
            if (loaded || unloadedFor < grace) return PirateServerMove.Wait;
            return PirateServerMove.Move;
        }

        public static long KeepOwner(long wanted, long given, bool pirate)
        {
            // Ignores a pirate being handed AttachOwner when a different owner was wanted.
            return pirate && given == AttachOwner && wanted != AttachOwner ? wanted : given;
        }

        public static int OwnerKind(long owner, long server, bool connected)
        {
            // Codes: 0 no owner, 1 the server, 2 a connected owner, 3 a disconnected one.
            if (owner == 0) return 0;
            if (owner == server) return 1;
            return connected ? 2 : 3;
        }
    }

    public static class PirateDeck
    {
        public const float RayAbove = 2f;
        public const float RayLength = 4f;
        public const float MinSeatY = -0.2f;
        public const float MaxSeatY = 1.8f;

        public static float SeatY(bool hit, float hitLocalY, out bool measured)
        {
            measured = hit && hitLocalY >= MinSeatY && hitLocalY <= MaxSeatY;
            // Outside the seat range or with no hit, falls back to PiratePlanner.DeckY.
            return measured ? hitLocalY : PiratePlanner.DeckY;
        }

        public static float Ramp(float current, float target, float full, float accelSeconds, float dt)
        {
            // A non-positive accelSeconds jumps straight to target; full 10, accelSeconds 2, dt
            // 0.1 moves 0.5 per call without overshooting.
            float rate = accelSeconds <= 0 ? float.MaxValue : full / accelSeconds * dt;
            if (current < target) return current + rate >= target ? target : current + rate;
            return current - rate <= target ? target : current - rate;
        }
    }
}
