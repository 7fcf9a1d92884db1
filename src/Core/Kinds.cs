/*
 * Holds the small enums that planner results and states are expressed in. Each member's value is
 * its position counted from zero unless it is an alias. So the first member is what an unset field
 * or default holds, and inserting or reordering members renumbers the ones after it.
 */
namespace Renegades.Core
{
    // Steps, states and kinds the planners hand back; values as the code names them.
    public enum CampPieceKind { Piece, Structure, Chest, Post, LeaderPost, Fire = Structure }
    public enum CampSiteState { Searching, Found, Failed }
    public enum CampStep { Keep, WaitPlayers, Clear, Remove }
    public enum CookKind { Single, Recipe, Convert, Bake, Ferment }
    public enum CookOutcome { Off, Started, Pending, Missing, NoSlot, NoStation, ChestWait, SourceWait, StationBusy, StationSkip, StepWait }
    public enum CropKind { None, Grown, Placed }
    public enum DoorClose { Wait, Close, Leave }
    public enum FermenterState { Empty, Fermenting, Ready }
    public enum GuardAnimal { None, No, Peaceful, Tameable, Taming }
    public enum GuardReason { None, Friend, Near, Piece }
    public enum HandsAction { None, Draw, Sheathe, TakeTool, PutToolAway }
    public enum HandsGoal { Armed, Sheathed, Tool }
    public enum KitchenStep { Idle, Cook, TakeDone, Fire, Brew, Cauldron, Harvest, Hives, Herd, Guard, Patrol, Repair, Watch }
    public enum MageSchool { None, Fire, Ice, Support }
    public enum MercStep { Keep, CatchUp, Dismiss, Expire, Dead }
    public enum ObstacleKind { Player, PlayerPiece, Tamed, Tombstone, ItemStand }
    public enum OutcastDropPlace { Ground, NearPlayer, Shore, WaterSurface }
    public enum OutcastSlot { None, Helmet, Chest, Legs, Cape, OneHanded, TwoHanded, Shield, Magic }
    public enum OutcastStep { Keep, WaitPlayers, Done, Vanished, Remove }
    public enum PassageMode { Direct, Path, GaveUp }
    public enum PirateArmorStep { Wait, Write, Ready }
    /// <summary>
    /// Busy aliases Running at 0, so Done is 1 and Failed is 2.
    /// </summary>
    public enum PirateBuild { Running, Busy = Running, Done, Failed }
    public enum PirateDeckAction { None, Overboard, PutBack }
    public enum ResidentSpecialty { Worker, Cook, Farmer, Guard, Herdsman, Master }
}
