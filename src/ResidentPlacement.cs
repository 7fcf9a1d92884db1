/*
 * Enforces the ward and bed limits on the client while a bed is being placed. GhostFinalizer runs
 * after each ghost update, checks a bed ghost at its position, and turns a Valid status Invalid
 * with the red highlight when the check fails, keeping the result in _check. PlacePrefix checks
 * again when the player places a bed and blocks it with a message. PlacePostfix explains refusals
 * the game made itself and counts a successful bed. The per-player count comes from the server:
 * KnownBeds sends an ask RPC at most every AskSeconds, and OnBeds stores the reply. HoverPostfix
 * adds a no-ward warning to a bed's container hover text.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>Лимит и обереги — при постановке и в подсказке.</summary>
/// <remarks>
/// Player.UpdatePlacementGhost и Player.TryPlacePiece ищутся по имени.
/// </remarks>
internal static class ResidentPlacement
{
    /// <summary>Через сколько заново спрашивать счёт лежанок у сервера.</summary>
    private const float AskSeconds = 5f;

    /// <summary>Ответ свежее этого годится, пока сервер молчит.</summary>
    /// <remarks>
    /// если бы ответ устаревал через те же AskSeconds, что и новый запрос, задержка ответа
    /// делала бы его всегда просроченным. отбрасывать ответ можно только устарелый.
    /// </remarks>
    private const float KnownSeconds = 60f;

    /// <summary>
    /// Field refs into Player's private ghost and placement status, set in Apply and used as plain
    /// reads and writes.
    /// </summary>
    private static AccessTools.FieldRef<Player, GameObject> _ghost;
    private static AccessTools.FieldRef<Player, Player.PlacementStatus> _status;
    /// <summary>
    /// Each flag turns its own patch off for the rest of the session after that patch's first
    /// exception.
    /// </summary>
    private static bool _failed, _hoverFailed;
    /// <summary>
    /// Result of the last ghost check; PlacePostfix reads it to explain why the game refused.
    /// </summary>
    private static ResidentPlaceCheck _check;
    /// <summary>
    /// Set when PlacePrefix refused, so PlacePostfix does not show the message a second time.
    /// </summary>
    private static bool _refused;
    /// <summary>
    /// Instance id and answer cached by IsBed.
    /// </summary>
    private static int _ghostId;
    private static bool _ghostBed;
    /// <summary>
    /// Other beds in the busiest ward around the last checked point, written by Evaluate and read
    /// by Text.
    /// </summary>
    private static int _wardBeds;
    private static int _max;

    internal static void Apply(Harmony harmony)
    {
        // A headless process has no ghost or hover text to patch.
        if (GUIManager.IsHeadless()) return;
        try
        {
            _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
            _status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
            var update = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            var place = AccessTools.Method(typeof(Player), "TryPlacePiece", new[] { typeof(Piece) });
            if (update == null || place == null)
            {
                Plugin.Log.LogError("Отступники: Player.UpdatePlacementGhost/TryPlacePiece нет в игре — место лежанки не проверяется (сервер не даст жителя лежанке без оберега и сверх лимита).");
                return;
            }
            // A finalizer with last priority runs after the other patches of the ghost update, so
            // it sees the final status.
            harmony.Patch(update, finalizer: new HarmonyMethod(typeof(ResidentPlacement), "GhostFinalizer") { priority = Priority.Last });
            harmony.Patch(place, prefix: new HarmonyMethod(typeof(ResidentPlacement), "PlacePrefix") { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(ResidentPlacement), "PlacePostfix"));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Отступники: патч места лежанки не применён: " + ex);
        }
        // An exception in the placement block is caught above, so the hover patch is still
        // attempted.
        try
        {
            var hover = AccessTools.Method(typeof(Container), "GetHoverText");
            if (hover == null)
            {
                Plugin.Log.LogWarning("Отступники: Container.GetHoverText нет в игре — у лежанки нет подсказки «нет оберега».");
                return;
            }
            harmony.Patch(hover, postfix: new HarmonyMethod(typeof(ResidentPlacement), "HoverPostfix"));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Отступники: подсказка лежанки не применена: " + ex);
        }
    }

    internal static void RegisterServer(ZRpc rpc)
    {
        // Clears the count, and the -999 timestamp makes the first KnownBeds call send its ask at
        // once.
        _beds = -1;
        _askedAt = -999f;
        // The server's reply carries the bed count and the per-player limit.
        rpc.Register<int, int>("elralix.Renegades.ResidentBeds", OnBeds);
    }

    private static void OnBeds(ZRpc rpc, int beds, int max)
    {
        _beds = beds;
        _max = max;
        // A real-time stamp, so the freshness check against KnownSeconds works independently of
        // the game clock.
        _bedsAt = Time.realtimeSinceStartup;
    }

    /// <summary>Какой счёт знает клиент — спросив сервер, а не по раскладке мира.</summary>
    /// <remarks>
    /// чужие лежанки клиент может не видеть. истина у сервера — спрашиваем его.
    /// </remarks>
    private static int KnownBeds()
    {
        var time = Time.realtimeSinceStartup;
        // Example: an ask at 10 s and a reply at 11 s. The next ask goes out at 15 s, and the 11 s
        // reply stays usable until 71 s if no newer reply arrives; after that the method returns
        // -1.
        if (time - _askedAt >= AskSeconds && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            _askedAt = time;
            ZNet.instance.GetServerRPC()?.Invoke("elralix.Renegades.ResidentAsk");
        }
        // On the server no ask is sent and the known count is 0.
        if (ZNet.instance != null && ZNet.instance.IsServer()) return 0;
        if (time - _bedsAt > KnownSeconds) return -1;
        return _beds;
    }

    private static ResidentPlaceCheck Evaluate(Player player, Vector3 pos)
    {
        var enabled = Plugin.Enabled.Value && ResidentConfig.Enabled.Value;
        var warded = ResidentWards.Permitting(pos, player.GetPlayerID()) != null;
        // Null excludes no bed from the count, since the ghost is not a placed bed.
        _wardBeds = warded ? ResidentWards.WardBeds(pos, null) : 0;
        // The server is asked only when the other checks already pass; otherwise -1 is passed on
        // and no RPC is sent.
        var known = enabled && warded && _wardBeds < ResidentConfig.MaxPerWard.Value
            ? KnownBeds() : -1;
        return ResidentRules.CheckPlace(enabled, warded, _wardBeds, ResidentConfig.MaxPerWard.Value,
            known, ResidentConfig.MaxPerPlayer.Value);
    }

    private static string Text(ResidentPlaceCheck check)
    {
        return ResidentRules.PlaceText(check, ResidentConfig.MaxPerPlayer.Value,
            _wardBeds, ResidentConfig.MaxPerWard.Value);
    }

    /// <remarks>
    /// Финализатор — после остального кода призрака; лежанка проверяется в точке призрака.
    /// </remarks>
    private static void GhostFinalizer(Player __instance)
    {
        // Reset on every update, so an old failure is not reported once the ghost is no longer a
        // bed.
        _check = ResidentPlaceCheck.Ok;
        if (_failed || __instance == null || __instance != Player.m_localPlayer) return;
        try
        {
            var ghost = _ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;
            // Only a status the game already found Valid is overridden, so the game's own reasons
            // stay visible.
            if (!IsBed(ghost) || _status(__instance) != Player.PlacementStatus.Valid) return;
            _check = Evaluate(__instance, ghost.transform.position);
            if (_check == ResidentPlaceCheck.Ok) return;
            _status(__instance) = Player.PlacementStatus.Invalid;
            var piece = ghost.GetComponent<Piece>();
            if (piece != null) piece.SetInvalidPlacementHeightlight(true);
        }
        catch (Exception ex)
        {
            _failed = true;
            Plugin.Log.LogError("Отступники: проверка места лежанки (выключена до перезапуска): " + ex);
        }
    }

    private static bool PlacePrefix(Player __instance, Piece piece, ref bool __result)
    {
        _refused = false;
        // Only the local player placing the bed piece, matched by object name, is checked here.
        if (__instance == null || __instance != Player.m_localPlayer || piece == null
            || piece.gameObject.name != "Elralix_ResidentBed") return true;
        try
        {
            var ghost = _ghost(__instance);
            if (ghost == null) return true;
            // The check is made again at the ghost's position at the moment of placing.
            var check = Evaluate(__instance, ghost.transform.position);
            if (check == ResidentPlaceCheck.Ok) return true;
            _refused = true;
            __instance.Message(MessageHud.MessageType.Center, Text(check));
            __result = false;
            // Returning false skips the game's TryPlacePiece, and the result is false.
            return false;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Отступники: проверка лежанки перед постройкой: " + ex);
            // On an error the bed is not placed.
            __result = false;
            return false;
        }
    }

    /// <summary>Сообщение при отказе игры, если место лежанки не прошло проверку; поставленная лежанка сразу идёт в счёт.</summary>
    private static void PlacePostfix(Player __instance, Piece piece, bool __result)
    {
        if (__instance != Player.m_localPlayer || piece == null) return;
        if (_refused) { _refused = false; return; }
        if (!__result && _check != ResidentPlaceCheck.Ok)
        {
            __instance.Message(MessageHud.MessageType.Center, Text(_check));
            return;
        }
        // The new bed is counted locally right away, and only when a count is already known, so
        // the next check sees it before the server replies.
        if (__result && piece.gameObject.name == "Elralix_ResidentBed" && _beds >= 0) _beds++;
    }

    /// <summary>Лежанка в подсказке: создатель не имеет права ни в одном обереге точки.</summary>
    /// <remarks>
    /// Присутствие жителя — в ResidentHover, общем постфиксе Character.GetHoverText.
    /// </remarks>
    private static void HoverPostfix(Container __instance, ref string __result)
    {
        if (_hoverFailed || __instance == null) return;
        try
        {
            var bed = __instance.GetComponent<ResidentBed>();
            if (bed == null || bed.View == null || !bed.View.IsValid()) return;
            var creator = bed.Creator;
            // A creator of 0, or a creator permitted by some ward at the bed, adds no warning.
            if (creator == 0 || ResidentWards.Permitting(bed.transform.position, creator) != null) return;
            __result = __result + "\n<color=orange>Нет оберега — житель не придёт / не работает</color>";
        }
        catch (Exception ex)
        {
            _hoverFailed = true;
            Plugin.Log.LogError("Отступники: подсказка лежанки (выключена до перезапуска): " + ex);
        }
    }

    private static int _beds = -1;
    private static bool IsBed(GameObject ghost)
    {
        var id = ghost.GetInstanceID();
        // GetComponent runs only when the ghost object changes.
        if (id != _ghostId)
        {
            _ghostId = id;
            _ghostBed = ghost.GetComponent<ResidentBed>() != null;
        }
        return _ghostBed;
    }

    /// <summary>
    /// -999 keeps any stored count stale until the first reply arrives.
    /// </summary>
    private static float _bedsAt = -999f;
    private static float _askedAt = -999f;
}
