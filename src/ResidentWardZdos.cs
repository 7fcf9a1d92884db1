/*
 * Finds the wards whose area covers a point, and whether a player has rights there, by reading
 * ward objects' ZDOs instead of live components. Look builds a per-scene table of ward prefabs
 * keyed by the stable hash of the prefab name. WardsAt and Permitting both take the largest prefab
 * radius from that table, walk the zones around the point within that radius, and test each ward
 * ZDO against its own prefab's radius. Both entry points call Look themselves, so the table is
 * ready before either reads it.
 */
using System.Collections.Generic;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>Резидентские обереги ЧЕРЕЗ ZDO — один способ для узлов с модом и без.</summary>
/// <remarks>
/// ZDO оберега есть у каждого узла, в том числе у того, где нет компонента PrivateArea:
/// зона и список допущенных читаются из него одинаково.
/// </remarks>
internal static class ResidentWardZdos
{
    /// <summary>
    /// Keys are stable name hashes, compared against zdo.GetPrefab() during the search; values give
    /// each prefab's radius.
    /// </summary>
    private static readonly Dictionary<int, PrivateArea> Wards = new();
    /// <summary>
    /// The scene the table was built for; a different ZNetScene instance forces a rebuild.
    /// </summary>
    private static ZNetScene _scene;

    /// <summary>Префабы оберегов — по хешу имени, кеш на сцену.</summary>
    private static void Look()
    {
        // The same scene instance returns at once, so the prefab walk happens once per scene.
        if (_scene == ZNetScene.instance) return;
        _scene = ZNetScene.instance;
        Wards.Clear();
        var names = new List<string>();
        foreach (var prefab in _scene.m_prefabs)
            if (prefab != null && prefab.GetComponent<PrivateArea>() is { } area)
            {
                Wards[prefab.name.GetStableHashCode()] = area;
                names.Add($"{prefab.name} ({area.m_radius:0.#} м)");
            }

        /// <remarks>
        /// если префабов нет — житель не может получить права, значит держать это надо в логе.
        /// </remarks>
        if (names.Count == 0)
            Plugin.Log.LogWarning(
                "Отступники: префабов оберега (PrivateArea) нет — жителей не будет ни у одной лежанки.");
        else
            Plugin.Log.LogInfo($"Отступники: обереги для жителей — {string.Join(", ", names)}.");
    }

    /// <summary>UID оберегов, чья зона покрывает точку. по ZDO — у узла без PrivateArea тоже.</summary>
    internal static List<string> WardsAt(Vector3 pos)
    {
        var uids = new List<string>();
        if (ZNetScene.instance == null || ZDOMan.instance == null) return uids;
        Look();
        // The largest ward radius bounds the zone search, so that no ward whose area reaches the
        // point is missed.
        var radius = 0f;
        foreach (var area in Wards.Values)
            if (area != null) radius = Mathf.Max(radius, area.m_radius);
        // With no ward prefab of positive radius, nothing can cover the point and the list stays
        // empty.
        if (radius <= 0f) return uids;
        foreach (var sector in CampWorld.ZonesAround(pos, radius))
            foreach (var zdo in CampWorld.ZoneObjects(sector))
            {
                if (zdo == null || !Wards.TryGetValue(zdo.GetPrefab(), out var area) || area == null) continue;
                var at = zdo.GetPosition();
                if (ResidentWardRules.Inside(at.x, at.z, area.m_radius, pos.x, pos.z))
                    uids.Add(zdo.m_uid.ToString());
            }
        return uids;
    }

    /// <summary>Игрок имеет право на этой точке — по ZDO оберегов.</summary>
    internal static bool Permitting(Vector3 pos, long player)
    {
        // Player id 0 is never permitted.
        if (player == 0 || ZNetScene.instance == null || ZDOMan.instance == null) return false;
        Look();
        var radius = 0f;
        foreach (var area in Wards.Values)
            if (area != null) radius = Mathf.Max(radius, area.m_radius);
        if (radius <= 0f) return false;
        foreach (var sector in CampWorld.ZonesAround(pos, radius))
            foreach (var zdo in CampWorld.ZoneObjects(sector))
            {
                if (zdo == null || !Wards.TryGetValue(zdo.GetPrefab(), out var area) || area == null) continue;
                var at = zdo.GetPosition();
                if (!ResidentWardRules.Inside(at.x, at.z, area.m_radius, pos.x, pos.z)) continue;
                // The permitted list is rebuilt from a count stored under s_permitted plus one
                // long per index under "pu_id" + i.
                var list = ResidentWardRules.Permitted(zdo.GetInt(ZDOVars.s_permitted, 0),
                    i => zdo.GetLong("pu_id" + i, 0L));
                // Among overlapping wards, the first that permits the player is enough.
                if (ResidentWardRules.Permits(zdo.GetLong(ZDOVars.s_creator, 0L), list, player)) return true;
            }
        return false;
    }
}
