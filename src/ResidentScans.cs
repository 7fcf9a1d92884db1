/*
 * Caches scans of the buildings around a resident's home, so repeated questions reuse one
 * Piece.GetAllPiecesInRadius pass. Get drops entries older than 120 s, or stamped later than the
 * current time. It reuses the newest entry that ResidentScanCache.Fits accepts; otherwise it
 * builds a new scan and stores it only when MaxAge allows caching. Build sorts each piece's
 * components into the ResidentScan lists, and crops are fetched from ResidentPickables on the
 * first Crops call. Build and CountPieces share one piece buffer, which is cleared before and
 * after use.
 */
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>Результат обхода зоны — на столько секунд, сколько позволяет план.</summary>
/// <remarks>
/// дом не перемещается, поэтому ключ зоны — она сама: план меньшей зоны берется из
/// записи бОльшей.
/// </remarks>
internal sealed class ResidentScan
{
    internal Vector3 Center;
    internal float Radius;
    /// <summary>
    /// Time.time when the scan was built, used for its age.
    /// </summary>
    internal float At;
    /// <summary>
    /// Count of everything the search returned, before null pieces are skipped.
    /// </summary>
    internal int Pieces;
    private List<Pickable> _crops;

    /// <summary>Посадки зоны — не больше одного поиска по ней за жизнь записи.</summary>
    /// <remarks>
    /// без реестра посадок — null, см. ResidentPickables.
    /// </remarks>
    internal List<Pickable> Crops()
    {
        // Without the registry this returns null on every call rather than caching an empty list.
        if (!ResidentPickables.Active) return null;
        // Filled once; later calls return the same list until the entry is dropped.
        if (_crops == null)
        {
            _crops = new List<Pickable>();
            ResidentPickables.InRadius(Center, Radius, _crops);
        }
        return _crops;
    }

    internal static bool Within(Component c, Vector3 home, float radius)
    {
        // A full 3D distance with a strict comparison.
        return c != null && Vector3.Distance(home, c.transform.position) < radius;
    }

    internal readonly List<Fireplace> Fires = new();
    internal readonly List<CookingStation> Cooks = new();
    internal readonly List<CraftingStation> Cauldrons = new();
    internal readonly List<Fermenter> Fermenters = new();
    internal readonly List<Component> Hives = new();
    internal readonly List<WearNTear> Wears = new();
    internal readonly List<Container> Chests = new();
}

/// <summary>Обход зоны дома: один Piece.GetAllPiecesInRadius, компоненты фигур раскладываются по спискам.</summary>
internal static class ResidentScans
{
    private static readonly List<ResidentScan> s_scans = new();
    internal static readonly ResidentPlanStats Stats = new();
    /// <summary>
    /// 10 с, пока настройки ещё нет.
    /// </summary>
    internal static float CacheSeconds =>
        ResidentConfig.ScanCacheSeconds == null ? ResidentScanCache.DefaultSeconds : ResidentConfig.ScanCacheSeconds.Value;

    internal static ResidentScan Get(Vector3 home, float work, bool cooking)
    {
        var now = Time.time;
        var max = ResidentScanCache.MaxAge(CacheSeconds, cooking);
        ResidentScan find = null;
        // Walking backwards keeps RemoveAt from shifting unvisited entries. New scans are
        // appended, so the first fit found is the newest.
        for (var i = s_scans.Count - 1; i >= 0; i--)
        {
            var scan = s_scans[i];
            // now < At catches Time.time running backwards, for example after a restart of the
            // game clock.
            if (now - scan.At > ResidentScanCache.DropSeconds || now < scan.At)
                s_scans.RemoveAt(i);
            else if (find == null && ResidentScanCache.Fits(scan.Radius, scan.At, Vector3.Distance(scan.Center, home),
                work, now, max))
                find = scan;
        }
        if (find != null)
        {
            Stats.ScansReused++;
            return find;
        }
        // A cached scan is built with ResidentScanCache.Radius(work), so its stored radius can
        // differ from work. With max 0 it is built for exactly work and is not stored.
        find = Build(home, max > 0 ? ResidentScanCache.Radius(work) : work, now);
        if (max > 0) s_scans.Add(find);
        Stats.ScansBuilt++;
        return find;
    }

    private static ResidentScan Build(Vector3 center, float radius, float now)
    {
        var scan = new ResidentScan { Center = center, Radius = radius, At = now };
        s_pieces.Clear();
        Piece.GetAllPiecesInRadius(center, radius, s_pieces);
        scan.Pieces = s_pieces.Count;
        foreach (var piece in s_pieces)
        {
            if (piece == null) continue;
            var fire = piece.GetComponent<Fireplace>();
            if (fire != null) scan.Fires.Add(fire);
            var cook = piece.GetComponent<CookingStation>();
            if (cook != null) scan.Cooks.Add(cook);
            var cauldron = piece.GetComponent<CraftingStation>();
            if (cauldron != null) scan.Cauldrons.Add(cauldron);
            var ferment = piece.GetComponent<Fermenter>();
            if (ferment != null) scan.Fermenters.Add(ferment);
            Component hive = piece.GetComponent<Beehive>();
            // A Beehive is preferred; a SapCollector is taken only when no Beehive is present.
            if (hive == null) hive = piece.GetComponent<SapCollector>();
            if (hive != null) scan.Hives.Add(hive);
            var chest = piece.GetComponentInChildren<Container>();
            // Containers are searched in children, and a resident bed's own container is left out.
            if (chest != null && piece.GetComponent<ResidentBed>() == null) scan.Chests.Add(chest);
            var wear = piece.GetComponent<WearNTear>();
            // Ships, plants and pickables are left out of the WearNTear list.
            if (wear != null && piece.GetComponent<Ship>() == null && piece.GetComponent<Plant>() == null
                && piece.GetComponent<Pickable>() == null) scan.Wears.Add(wear);
        }
        // Cleared after use, so the shared buffer keeps no piece references between calls.
        s_pieces.Clear();
        return scan;
    }

    /// <summary>Общий буфер фигур для обходов.</summary>
    private static readonly List<Piece> s_pieces = new();

    /// <summary>Число фигур в радиусе.</summary>
    internal static int CountPieces(Vector3 home, float radius)
    {
        s_pieces.Clear();
        Piece.GetAllPiecesInRadius(home, radius, s_pieces);
        var count = s_pieces.Count;
        s_pieces.Clear();
        return count;
    }
}
