/*
 * Answers ward questions from the game's own PrivateArea list instead of scanning objects. Areas
 * reads the static m_allAreas by reflection, and Inside compares horizontal distance with a ward's
 * radius. Permits accepts the piece creator or the game's IsPermitted, and WardBeds counts beds
 * per ward. Look resolves the field and method once, and every method that needs them calls it
 * first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>
/// Обереги — через игровой статик PrivateArea.m_allAreas, без сканирования объектов.
/// </summary>
/// <remarks>
/// обереги — компоненты PrivateArea, игра ведёт их список сама. Границу смотрим по
/// Utils.DistanceXZ, право — создатель кладки или PrivateArea.IsPermitted.
/// </remarks>
internal static class ResidentWards
{
    private static bool _looked;
    private static FieldInfo _all;
    private static Func<PrivateArea, long, bool> _permitted;

    private static void Look()
    {
        if (_looked) return;
        // Set before resolving, so a failed lookup is logged once and never retried.
        _looked = true;
        _all = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        var method = AccessTools.Method(typeof(PrivateArea), "IsPermitted", new[] { typeof(long) });
        _permitted = method == null ? null : AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(method);
        /// <remarks>
        /// без этого — тихий null, жителей не было бы ни у одной лежанки.
        /// </remarks>
        if (_all == null || _permitted == null)
            Plugin.Log.LogError("Отступники: PrivateArea.m_allAreas/IsPermitted нет в игре — лежанку нельзя поставить, жители не работают.");
    }

    internal static List<PrivateArea> Areas()
    {
        Look();
        // A missing field or a null value yields an empty list, so callers loop over nothing.
        return _all?.GetValue(null) as List<PrivateArea> ?? new List<PrivateArea>();
    }

    internal static bool Inside(PrivateArea area, Vector3 point)
    {
        // Height is ignored, and the comparison is strict: a point exactly at the radius is
        // outside.
        return area != null && Utils.DistanceXZ(area.transform.position, point) < area.m_radius;
    }

    /// <summary>Оберег дает игроку право: создатель кладки или список допущенных.</summary>
    internal static bool Permits(PrivateArea area, long player)
    {
        Look();
        if (area == null || player == 0 || _permitted == null) return false;
        var piece = area.GetComponent<Piece>();
        // && binds tighter than ||, so this is (piece exists and its creator is the player) or
        // IsPermitted.
        return piece != null && piece.GetCreator() == player || _permitted(area, player);
    }

    internal static PrivateArea Permitting(Vector3 point, long player)
    {
        // Returns the first qualifying ward in the game's list order, or null if none.
        foreach (var area in Areas())
            if (area != null && Inside(area, point) && Permits(area, player)) return area;
        return null;
    }

    /// <summary>Сколько других лежанок уже внутри оберегов точки — берётся самый занятый.</summary>
    internal static int WardBeds(Vector3 point, ResidentBed self)
    {
        // Example: a point inside two wards holding 2 and 3 other beds gives 3. The bed passed as
        // self, and beds with invalid views, are not counted.
        var most = 0;
        foreach (var area in Areas())
        {
            if (area == null || !Inside(area, point)) continue;
            var inside = 0;
            foreach (var bed in ResidentBed.All)
                if (bed != null && bed != self && bed.View != null && bed.View.IsValid() && Inside(area, bed.transform.position))
                    inside++;
            most = Math.Max(most, inside);
        }
        return most;
    }
}
