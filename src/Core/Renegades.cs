/*
 * Defines the keys under which renegade bands, towers and resident workers store values on saved
 * objects, the short status strings residents report, and enumerations for roles, squads, tower
 * outcomes and placement checks. These are plain compile-time constants with no behaviour.
 */
namespace Renegades.Core
{
/// <summary>
/// Each key begins with the same prefix. Const values are copied into callers at compile time, so
/// changing a string stops reads from matching values saved under the old one.
/// </summary>
public static class RenegadeKeys
{
    public const string Seed = "elralix.Renegades.seed";
    public const string Dressed = "elralix.Renegades.dressed";
    public const string Role = "elralix.Renegades.role";
    public const string School = "elralix.Renegades.school";
    public const string Leader = "elralix.Renegades.leader";
    public const string Camp = "elralix.Renegades.camp";
    public const string Tower = "elralix.Renegades.tower";
    public const string TowerPart = "elralix.Renegades.towerPart";
    public const string Post = "elralix.Renegades.post";
    public const string PostLoose = "elralix.Renegades.postLoose";
    public const string Locked = "elralix.Renegades.locked";
    public const string LockedLeft = "elralix.Renegades.lockedLeft";
    public const string PortalBan = "elralix.Renegades.portalBan";
    public const string Kit = "elralix.Renegades.kit";
    public const string Outcast = "elralix.Renegades.outcast";
    /// <summary>
    /// This is the only member here without the shared prefix.
    /// </summary>
    public const string AdminCamp = "admin";
}

/// <summary>
/// None is the zero member, so an unset role reads as None; the rest follow as 1 to 4.
/// </summary>
public enum RenegadeRole { None, Shield, Berserk, Archer, Mage, Any = None, Melee = Shield, Bruiser = Berserk, Marksman = Archer }

public enum SquadKind { Pair, Trio, MageTrio }

public enum TowerWait { Waiting, Ready, TimedOut }

public enum TowerEnd { None, Expired, Opened, Emptied }

/// <summary>
/// Each member takes the next integer in declared order, so inserting or reordering members shifts
/// any stored or compared number.
/// </summary>
public enum TowerReject
{
    None,
    Water,
    Biome,
    Relief,
    Ring,
    Location,
    PlayerThings,
    Trial,
    PlayerNear,
    EventNear,
    PlayerBase
}

public enum PlaceMode { Here, Schedule }

public enum SlotKind { Empty, Raw, Done, Burnt, Unknown }

/// <summary>
/// Every key here starts with the shared prefix followed by resident, so none can equal a key in
/// RenegadeKeys.
/// </summary>
public static class ResidentKeys
{
    public const string Bed = "elralix.Renegades.residentBed";
    public const string Resident = "elralix.Renegades.resident";
    public const string Creator = "elralix.Renegades.residentCreator";
    public const string Carry = "elralix.Renegades.residentCarry";
    public const string CarryItem = "elralix.Renegades.residentCarryItem";
    public const string Claim = "elralix.Renegades.residentClaim";
    public const string Outfit = "elralix.Renegades.residentOutfit";
    public const string PlaceCheck = "elralix.Renegades.residentPlaceCheck";
    public const string Status = "elralix.Renegades.residentStatus";
    public const string Spoke = "elralix.Renegades.residentSpoke";
}

/// <summary>
/// Ok is the zero member and therefore the default value.
/// </summary>
public enum ResidentPlaceCheck
{
    Ok,
    Disabled,
    NoWard,
    WardTaken,
    LimitUnknown,
    LimitReached
}

/// <summary>
/// BedFull, BedsFull, NoFuel, NoFuelWard and WaitSeeds share names with constants in
/// ResidentStatusCode.
/// </summary>
public enum ResidentRemark
{
    None,
    NoFuel,
    NoSeeds,
    BedFull,
    NoFuelWard,
    BedsFull,
    WaitSeeds
}

/// <summary>
/// Several codes differ from their constant names: HarvestNoSeeds is harvest0 and WaitSeeds is
/// seedwait. Compare through the constants rather than retyping names.
/// </summary>
public static class ResidentStatusCode
{
    public const string Rest = "rest";
    public const string Off = "off";
    public const string NoBed = "nobed";
    public const string NoWard = "noward";
    public const string NoFuel = "nofuel";
    public const string Skip = "skip";
    public const string BedFull = "bedfull";
    public const string NoFuelWard = "nofuelw";
    public const string BedsFull = "bedsfull";
    public const string ToBed = "tobed";
    public const string Fire = "fire";
    public const string Feed = "feed";
    public const string Back = "back";
    public const string Harvest = "harvest";
    public const string HarvestNoSeeds = "harvest0";
    public const string Hives = "hives";
    public const string Load = "load";
    public const string Collect = "collect";
    public const string Watch = "watch";
    public const string Repair = "repair";
    public const string Patrol = "patrol";
    public const string Guard = "guard";
    public const string Fight = "fight";
    public const string WaitSeeds = "seedwait";
    public const string Gather = "gather";
    public const string DropsLeft = "dropsleft";
}
}
