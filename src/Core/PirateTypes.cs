/*
 * Declares saved-object keys and small enumerations for pirate raids: route shapes, server move
 * states, ship fates, step outcomes and watch kinds.
 */
namespace Renegades.Core
{
    /// <summary>
    /// These keys use a Pirates prefix, unlike the Renegades keys, and Offset is stored as off.
    /// Search by the constant, not the member name.
    /// </summary>
    public static class PirateKeys
    {
        public const string Event = "elralix.Pirates.event";
        public const string Hold = "elralix.Pirates.hold";
        public const string Offset = "elralix.Pirates.off";
        public const string Route = "elralix.Pirates.route";
        public const string Leg = "elralix.Pirates.leg";
        public const string Stuck = "elralix.Pirates.stuck";
        public const string Sink = "elralix.Pirates.sink";
        public const string Tier = "elralix.Pirates.tier";
        public const string Chase = "elralix.Pirates.chase";
        public const string ChaseName = "elralix.Pirates.chaseName";
        public const string ChaseAt = "elralix.Pirates.chaseAt";
        public const string ChaseCool = "elralix.Pirates.chaseCool";
        public const string ChaseWhy = "elralix.Pirates.chaseWhy";
    }

    public enum PirateRouteKind { None, Loop, Shuttle }

    public enum PirateServerMove { Client, Wait, Move }

    public enum PirateShipFate { Copy, Orphan }

    /// <summary>
    /// Keep is the zero member and so the default.
    /// </summary>
    public enum PirateStep
    {
        Keep,
        Open,
        Abandon,
        Sunk,
        ShipGone,
        Leave,
        Extend,
        Leak,
        Sink
    }

    public enum PirateWatchKind { Handover, Remove }
}
