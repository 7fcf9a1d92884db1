using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using Renegades.Core;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Клиентская половина запрета на порталы вокруг башни во время осады.
    ///
    /// Сервер убирает портал, поставленный рядом с генератором осады. Этот патч проверяет то же
    /// на клиенте. Если рядом есть генератор с отметкой запрета, тень портала получает
    /// недопустимый статус и подсветку. При неудачной попытке поставить портал игрок видит
    /// сообщение.
    ///
    /// Тень портала определяется по TeleportWorld в её дереве. Отметки запрета читаются прямо
    /// из секторов ZDOMan в зоне тени и вокруг неё.
    /// </summary>
    internal static class TowerPortalPatch
    {
        const float RefreshSeconds = 1f;
        const float Reach = 64f;

        static readonly int GeneratorHash = "DG_Hildir_PlainsFortress".GetStableHashCode();
        static readonly int BanHash = "elralix.Renegades.portalBan".GetStableHashCode();

        static AccessTools.FieldRef<Player, GameObject> _ghost;
        static AccessTools.FieldRef<Player, Player.PlacementStatus> _status;
        static FieldInfo _bySectorField;

        static ZDOMan _bySectorOf;
        static List<ZDO>[] _bySector;

        // Кэш отметок запрета. Они перечитываются раз в RefreshSeconds или сразу после
        // перехода тени в другую зону.
        static int _ghostId;
        static bool _ghostPortal;
        static float _readAt = float.MinValue;
        static Vector2s _readZone;
        static readonly List<Vector3> Bans = new List<Vector3>();

        static bool _banned;
        static bool _failed;

        internal static void Apply(Harmony harmony)
        {
            // A headless instance has no placement ghost, so nothing is patched there.
            if (GUIManager.IsHeadless()) return;

            try
            {
                _ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
                _status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
                _bySectorField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");

                var update = AccessTools.Method(typeof(Player), "UpdatePlacementGhost",
                    new Type[] { typeof(bool) });
                var place = AccessTools.Method(typeof(Player), "TryPlacePiece",
                    new Type[] { typeof(Piece) });

                // If any member is missing, neither patch is applied, and only the server still
                // removes a portal placed near the tower.
                if (update == null || place == null || _bySectorField == null)
                {
                    Plugin.Log.LogError("Отступники: Player.UpdatePlacementGhost/TryPlacePiece или ZDOMan.m_objectsBySector нет в игре " +
                        "— клиент не запрещает порталы у башни (сервер уберёт поставленный).");
                    return;
                }

                harmony.Patch(update, postfix: new HarmonyMethod(typeof(TowerPortalPatch), nameof(GhostPostfix)));
                harmony.Patch(place, postfix: new HarmonyMethod(typeof(TowerPortalPatch), nameof(PlacePostfix)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: патч запрета порталов у башни не применён (сервер уберёт поставленный): " + e);
            }
        }

        static void GhostPostfix(Player __instance)
        {
            // This is cleared before any early return, so PlacePostfix only sees the verdict of
            // the latest ghost update.
            _banned = false;
            // After one exception the check stays off until restart instead of logging on every
            // frame.
            if (_failed || __instance != Player.m_localPlayer) return;

            try
            {
                var ghost = _ghost(__instance);
                if (ghost == null || !IsPortal(ghost)) return;

                var pos = ghost.transform.position;
                if (!CampWorld.OnSurface(pos) || !Banned(pos)) return;

                _banned = true;
                // This postfix runs after the game has set its own status, so it overrides that
                // status.
                _status(__instance) = Player.PlacementStatus.NoTeleportArea;

                var piece = ghost.GetComponent<Piece>();
                if (piece != null) piece.SetInvalidPlacementHeightlight(true);
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogError("Отступники: запрет порталов у башни (выключен до перезапуска): " + e);
            }
        }

        static void PlacePostfix(Player __instance, bool __result)
        {
            // The message shows only when placing failed and the latest ghost update found the
            // ghost inside a ban.
            if (!__result && _banned && __instance == Player.m_localPlayer)
                __instance.Message(MessageHud.MessageType.Center,
                    "Здесь нельзя ставить портал: идёт осада башни.");
        }

        /// <summary>Портал ли тень. Ключ — instance id: без него GetComponentInChildren
        /// проходил бы по дереву тени на каждом кадре</summary>
        static bool IsPortal(GameObject ghost)
        {
            var id = ghost.GetInstanceID();
            if (id != _ghostId)
            {
                _ghostId = id;
                _ghostPortal = ghost.GetComponentInChildren<TeleportWorld>(true) != null;
            }

            return _ghostPortal;
        }

        /// <summary>Попадает ли точка в запрет хотя бы одного генератора осады</summary>
        static bool Banned(Vector3 pos)
        {
            var zone = ZoneSystem.GetZone(pos);
            // _readAt starts at float.MinValue, so the first call always reads the marks.
            if (Time.realtimeSinceStartup - _readAt >= RefreshSeconds || zone != _readZone)
            {
                _readAt = Time.realtimeSinceStartup;
                _readZone = zone;
                Read(pos);
            }

            foreach (var b in Bans)
                if (TowerChest.InPortalBan(pos.x, pos.z, b.x, b.z, b.y)) return true;

            return false;
        }

        /// <summary>Отметки запрета генераторов в зонах в пределах Reach от точки</summary>
        static void Read(Vector3 pos)
        {
            Bans.Clear();

            var zdoMan = ZDOMan.instance;
            if (zdoMan == null) return;

            if (!ReferenceEquals(zdoMan, _bySectorOf))
            {
                // Массив пересоздаётся вместе с ZDOMan — иначе кэшированная ссылка
                // указывала бы на прежние секторы
                _bySector = (List<ZDO>[])_bySectorField.GetValue(zdoMan);
                _bySectorOf = zdoMan;
            }

            // Reach equals the 64 m zone width, so neighbouring zones are read too.
            foreach (var zone in CampWorld.ZonesAround(pos, Reach))
            {
                var index = ZoneSystem.SectorToIndex(zone).Sector;
                // Comparing as uint also rejects a negative index. A sector outside the array or
                // without a list is skipped.
                var list = _bySector != null && index < (uint)_bySector.Length ? _bySector[index] : null;
                if (list == null) continue;

                for (var i = 0; i < list.Count; i++)
                {
                    var zdo = list[i];
                    if (zdo.GetPrefab() != GeneratorHash) continue;

                    var b = zdo.GetVec3(BanHash, Vector3.zero);
                    // The y component is passed to InPortalBan as its last argument. A generator
                    // without a mark reads as the zero vector and is skipped, as is any y not
                    // above zero.
                    if (b.y > 0f) Bans.Add(b);
                }
            }
        }
    }
}
