// Stand-in for the game's Player (a Humanoid with a player id and name) and PlayerController; building placement is inert.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, PrivateZone, MoreSpace, NoTeleportArea, ExtensionMissingStation, WrongBiome, NeedCultivated, NeedDirt, NotInDungeon, NoRayHits }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private long m_playerID;
    private string m_playerName = "";
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private readonly List<string> m_messages = new List<string>();

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) players.Add(p);
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (var p in s_players)
            if (Vector3.Distance(p.transform.position, point) < range) return true;
        return false;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (var p in s_players)
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < maxRange) { best = p; maxRange = d; }
        }
        return best;
    }

    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, m_playerName);
        }
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID) : m_playerID;
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;

    /// <summary>Messages shown to this player, oldest first (the screen itself is not drawn).</summary>
    public List<string> GetMessages() => m_messages;

    /// <summary>
    /// Type and amount are ignored; only the text is kept.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0) => m_messages.Add(msg);

    /// <summary>
    /// Always false, so input is never taken; the game's Player returns true when no menu, chat or
    /// console has focus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TakeInput() => false;

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        // Valid whenever a ghost exists; the game's version raycasts and checks zones, space and
        // biome before choosing a status.
        m_placementStatus = m_placementGhost != null ? PlacementStatus.Valid : PlacementStatus.Invalid;
    }

    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        return piece != null && m_placementStatus == PlacementStatus.Valid;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TakeInput() => false;
}
