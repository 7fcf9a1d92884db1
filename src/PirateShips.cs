/*
 * Reads pirate, smuggler, hold, lock and sink markers from the ZDO behind a ZNetView and writes
 * nothing. Every check treats a null or invalid view, or a missing ZDO, as false. A pirate is any
 * ZDO whose event string is not empty.
 */
using UnityEngine;

namespace Renegades;

// Только чтение ZDO: пиратский ли ZNetView и закрыт ли у него трюм.
internal static class PirateShips
{
    /// <summary>
    /// These hashes are the ZDO keys shared with the code that writes the markers, and
    /// PiratePatches also reads EventHash directly.
    /// </summary>
    internal static readonly int EventHash = "elralix.Pirates.event".GetStableHashCode();
    internal static readonly int HoldHash = "elralix.Pirates.hold".GetStableHashCode();
    internal static readonly int SmugglerHash = "elralix.Smuggler.event".GetStableHashCode();
    // Запертый трюм рассказывает, когда откроется.
    internal static readonly int LockedHash = "elralix.Renegades.locked".GetStableHashCode();
    internal static readonly int LockedLeftHash = "elralix.Renegades.lockedLeft".GetStableHashCode();

    internal static bool IsSmuggler(ZNetView view)
    {
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && !string.IsNullOrEmpty(zdo.GetString(SmugglerHash, ""));
    }

    internal static bool IsPirate(ZNetView view)
    {
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && !string.IsNullOrEmpty(zdo.GetString(EventHash, ""));
    }

    /// <summary>
    /// A pirate ZDO with no hold value reads 0 and counts as closed; only a stored 1 opens it.
    /// </summary>
    internal static bool HoldClosed(ZNetView view)
    {
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null
            && !string.IsNullOrEmpty(zdo.GetString(EventHash, ""))
            && zdo.GetInt(HoldHash, 0) != 1;
    }

    // Запертый трюм: свой отсчёт до открытия, не пиратский.
    internal static bool Locked(ZNetView view)
    {
        // Unlike the other checks, this does not require the pirate marker, so any container with
        // a positive locked value counts.
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null && zdo.GetInt(LockedHash, 0) > 0;
    }

    internal static string LockedText(ZNetView view)
    {
        // No null checks here; the only caller in PiratePatches reaches this after Locked has
        // returned true, which needs a valid ZDO.
        var zdo = view.GetZDO();
        return Core.TowerTexts.Locked(zdo.GetInt(LockedHash, 0), zdo.GetInt(LockedLeftHash, 0));
    }

    // Корабль уходит ко дну (PirateShip.SinkHash).
    internal static bool Sinking(ZNetView view)
    {
        // Both the sink value 1 and the pirate marker are needed, so a sink value on a ZDO without
        // the pirate marker is ignored.
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        return zdo != null
            && zdo.GetInt(PirateShip.SinkHash, 0) == 1
            && !string.IsNullOrEmpty(zdo.GetString(EventHash, ""));
    }
}
