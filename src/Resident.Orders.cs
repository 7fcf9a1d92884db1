/*
 * Lets a resident with the cook specialty work through food orders kept in its bed storage.
 * CookGraphNow turns game recipes and cooking-station and fermenter conversions into a cached
 * producer graph. PlanCauldron reads the bed's orders and subtracts output already cooking. It
 * then gathers usable and waiting chests and asks the planner for a chain, either starting the
 * first step or recording why the order is held. Per-item staged counts and a matching seen total
 * live in the bed's ZDO. Only the view owner writes them, through WriteStaged, which also
 * refreshes the per-frame bed cache. Reserved and Avail use those counts to keep ordered and
 * staged items out of ordinary stock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Math = System.Math;

namespace Renegades;

internal sealed partial class Resident : MonoBehaviour
{
    /// <summary>
    /// Returns the cached graph or rebuilds it. A graph of any size is reused for at least 5
    /// seconds, and a non-empty one for up to TableSeconds. So an empty graph, built before recipes
    /// exist, is retried after 5 seconds instead of being kept for the full table period. If
    /// Time.time is below the stored stamp, the cache is treated as stale and rebuilt.
    /// </summary>
    private static Dictionary<string, List<Core.CookProducer>> CookGraphNow()
    {
        var t = Time.time;
        if (t >= s_cookGraphAt)
        {
            var age = t - s_cookGraphAt;
            if (age < TableSeconds && s_cookGraph.Count > 0) return s_cookGraph;
            if (age < 5f) return s_cookGraph;
        }
        s_cookGraphAt = t;
        // Each producer's Id is its index in this list, so ids stay dense across recipes,
        // conversions and ferments.
        var list = new List<Core.CookProducer>();
        var rs = ObjectDB.instance != null ? ObjectDB.instance.m_recipes : null;
        if (rs != null)
            foreach (var r in rs)
            {
                // Only recipes whose station passes CookGraph.RecipeStation enter the graph;
                // disabled recipes are kept with Enabled false.
                if (r == null || r.m_item == null || r.m_craftingStation == null || !Core.CookGraph.RecipeStation(r.m_craftingStation.m_name)) continue;
                var p = new Core.CookProducer { Id = list.Count, Kind = Core.CookKind.Recipe, Station = r.m_craftingStation.m_name, MinLevel = r.m_minStationLevel, Item = r.m_item.gameObject.name, Amount = r.m_amount, Enabled = r.m_enabled, OnlyOneIngredient = r.m_requireOnlyOneIngredient };
                if (r.m_resources != null)
                    foreach (var req in r.m_resources)
                    {
                        // Requirements with no amount at quality 1 are left out, so they never
                        // become planner inputs.
                        if (req == null || req.m_resItem == null || req.GetAmount(1) <= 0) continue;
                        p.Inputs.Add(new Core.CauldronIngredient { Item = req.m_resItem.gameObject.name, Amount = req.GetAmount(1) });
                    }
                list.Add(p);
            }
        var ps = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
        if (ps != null)
            foreach (var prefab in ps)
            {
                if (prefab == null) continue;
                // Cooking stations with m_recordCrafter set are skipped; each remaining conversion
                // yields one output per input.
                if (prefab.GetComponent<CookingStation>() is { } cs && cs.m_conversion != null && !cs.m_recordCrafter)
                    foreach (var c in cs.m_conversion)
                    {
                        if (c == null || c.m_from == null || c.m_to == null) continue;
                        list.Add(Single(list.Count, Core.CookKind.Convert, prefab.name, c.m_from.gameObject.name, c.m_to.gameObject.name, 1));
                    }
                if (prefab.GetComponent<Fermenter>() is { } fr && fr.m_conversion != null)
                    foreach (var c in fr.m_conversion)
                    {
                        if (c == null || c.m_from == null || c.m_to == null) continue;
                        // Fermenter output is at least 1, so a conversion with zero
                        // m_producedItems still counts as producing one item.
                        list.Add(Single(list.Count, Core.CookKind.Ferment, prefab.name, c.m_from.gameObject.name, c.m_to.gameObject.name, Math.Max(1, c.m_producedItems)));
                    }
            }
        s_cookProducers = list;
        s_cookGraph = Core.CookGraph.Build(list);
        return s_cookGraph;
    }
    /// <summary>
    /// Builds a one-input producer that consumes exactly one 'from' item for 'amount' of the 'to'
    /// item.
    /// </summary>
    private static Core.CookProducer Single(int id, Core.CookKind kind, string station, string from, string to, int amount)
    {
        return new Core.CookProducer { Id = id, Kind = kind, Station = station, Item = to, Amount = amount, Inputs = { new Core.CauldronIngredient { Item = from, Amount = 1 } } };
    }
    /// <summary>
    /// True when the item is a key of the current cook graph, which may trigger a rebuild.
    /// </summary>
    private static bool IsProduct(string item)
    {
        return !string.IsNullOrEmpty(item) && CookGraphNow().ContainsKey(item);
    }
    private static bool IsTool(string item)
    {
        // Only tool entries with a non-empty Prefab can match, so an empty item name never matches
        // a tool.
        return !string.IsNullOrEmpty(item) && ToolTable().Any((Core.SpecialtyTool t) => t != null && t.Prefab.Length > 0 && t.Prefab == item);
    }
    /// <summary>
    /// 0 when there is no local player, which matches chests whose creator is 0 in the privacy
    /// check.
    /// </summary>
    private static long LocalPlayerId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
    internal static bool IsCookBed(ResidentBed b)
    {
        var inv = b != null && b.Container != null ? b.Container.GetInventory() : null;
        var info = CookBed(b, inv);
        return info is { Cook: true };
    }
    /// <summary>
    /// Maximum stack size of a prefab, never below 1; 1 when the prefab or its ItemDrop cannot be
    /// found.
    /// </summary>
    private static int StackOf(string prefab)
    {
        var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var item = go != null ? go.GetComponent<ItemDrop>() : null;
        return item != null ? Math.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
    }
    /// <summary>
    /// Returns null for a missing bed, inventory or invalid view. A cached entry is reused only
    /// within the same frame and ZDO data revision, so any change to the bed's data forces a fresh
    /// read.
    /// </summary>
    private static CookBedInfo CookBed(ResidentBed b, Inventory inv)
    {
        if (b == null || inv == null || b.View == null || !b.View.IsValid()) return null;
        var zdo = b.View.GetZDO();
        if (s_cookBeds.TryGetValue(b, out var cached) && cached.Revision == zdo.DataRevision && cached.Frame == Time.frameCount) return cached;
        // The cache is dropped whole once it passes 256 entries, keeping it small when many beds
        // are seen.
        if (s_cookBeds.Count > 256) s_cookBeds.Clear();
        cached = new CookBedInfo { Revision = zdo.DataRevision, Frame = Time.frameCount };
        // Sorting by row and then column gives a stable stack order. For example, an item at (2,0)
        // comes before one at (0,1).
        var items = inv.GetAllItems().Where((i) => i != null).OrderBy((i) => i.m_gridPos.y).ThenBy((i) => i.m_gridPos.x).ToList();
        cached.Cook = Core.ResidentSpecialties.FromItems(items.Select((ItemDrop.ItemData i) => new Core.BedItem { Prefab = PrefabOf(i), ItemType = i.m_shared.m_itemType.ToString() }), ToolTable()) == Core.ResidentSpecialty.Cook;
        // Stacks and staged data are parsed only for cook beds; other beds keep just the Cook
        // flag.
        if (cached.Cook)
        {
            cached.Stacks = items.Select((ItemDrop.ItemData i) => new Core.CookStack { Item = PrefabOf(i), Stack = i.m_stack, Max = i.m_shared.m_maxStackSize }).ToList();
            cached.Staged = Core.CookOrders.ParseStaged(zdo.GetString(StagedKey, ""));
            cached.Seen = Core.CookOrders.ParseStaged(zdo.GetString(SeenKey, ""));
        }
        s_cookBeds[b] = cached;
        return cached;
    }
    private static int RawStaged(CookBedInfo info, string item)
    {
        return info != null && info.Staged.TryGetValue(item, out var v) ? v : 0;
    }
    /// <summary>
    /// With no seen record, the current total is used as the seen value, so Reconcile compares the
    /// raw staged count against that total.
    /// </summary>
    private static int StagedAt(CookBedInfo info, string item, int total)
    {
        var raw = RawStaged(info, item);
        if (raw <= 0) return 0;
        var seen = info.Seen.TryGetValue(item, out var seenValue) ? seenValue : total;
        return Core.CookOrders.Reconcile(raw, seen, total);
    }
    private static int StagedOf(CookBedInfo info, string item)
    {
        return info != null ? StagedAt(info, item, Core.CookOrders.Total(info.Stacks, item)) : 0;
    }
    /// <summary>
    /// Returns 0 when orders or cooking are off or the bed is not a cook bed; otherwise
    /// CookOrders.Reserved decides from the stacks and the staged amount.
    /// </summary>
    private static int Reserved(ResidentBed b, Inventory inv, string prefab)
    {
        if (!OrdersOn || !CookOn) return 0;
        var info = CookBed(b, inv);
        if (info is not { Cook: true }) return 0;
        return Core.CookOrders.Reserved(info.Stacks, prefab, IsProduct, IsTool, StagedOf(info, prefab));
    }
    /// <summary>
    /// Clamped at zero. For example, 10 in bed with 4 reserved gives 6, and 3 in bed with 5
    /// reserved gives 0.
    /// </summary>
    private int Avail(ResidentBed b, Inventory inv, string prefab)
    {
        return Math.Max(0, InBed(inv, prefab) - Reserved(b, inv, prefab));
    }
    /// <summary>
    /// Records cook products put into the bed. Staged is reconciled against the count before the
    /// put and then written with the total after it. For example, 2 before and 3 put are written
    /// with a total of 5.
    /// </summary>
    private static void NotePut(ResidentBed b, Inventory inv, string prefab, int totalBefore, int put)
    {
        if (put <= 0 || !IsProduct(prefab)) return;
        var info = CookBed(b, inv);
        if (info is not { Cook: true } || !b.View.IsOwner()) return;
        var value = Core.CookOrders.StagedAfterPut(StagedAt(info, prefab, totalBefore), totalBefore, put);
        WriteStaged(b, info, prefab, value, totalBefore + put);
    }
    /// <summary>
    /// Called after items leave the bed, so the current count is the total after the take. Staged
    /// is reconciled against that count plus the taken amount. Items with nothing staged are left
    /// untouched.
    /// </summary>
    private void NoteTake(ResidentBed b, Inventory inv, string prefab, int taken)
    {
        if (taken <= 0 || !IsProduct(prefab)) return;
        var info = CookBed(b, inv);
        if (info is not { Cook: true } || !b.View.IsOwner()) return;
        if (RawStaged(info, prefab) <= 0) return;
        var total = InBed(inv, prefab);
        var value = Core.CookOrders.StagedAfterTake(StagedAt(info, prefab, total + taken), total, taken);
        WriteStaged(b, info, prefab, value, total);
    }
    /// <summary>
    /// Works on copies of both maps and swaps them into the cached info after the ZDO write, so
    /// later reads in the same frame agree with the stored text. A positive value sets seen to the
    /// larger of value and total: value 3 with total 5 stores seen 5, and value 6 with total 4
    /// stores seen 6. Zero or less removes the item from both maps.
    /// </summary>
    private static void WriteStaged(ResidentBed b, CookBedInfo info, string prefab, int value, int total)
    {
        var staged = new Dictionary<string, int>(info.Staged, StringComparer.Ordinal);
        var seen = new Dictionary<string, int>(info.Seen, StringComparer.Ordinal);
        if (value > 0)
        {
            staged[prefab] = value;
            seen[prefab] = Math.Max(value, total);
        }
        else
        {
            staged.Remove(prefab);
            seen.Remove(prefab);
        }
        var zdo = b.View.GetZDO();
        zdo.Set(StagedKey, Core.CookOrders.StagedText(staged));
        zdo.Set(SeenKey, Core.CookOrders.StagedText(seen));
        info.Staged = staged;
        info.Seen = seen;
    }
    /// <summary>
    /// Owner-only pass that rewrites any staged item whose reconciled value changed or whose seen
    /// total no longer equals the bed count. The key list is snapshotted because WriteStaged
    /// replaces info.Staged.
    /// </summary>
    private static void SyncStaged(ResidentBed b, CookBedInfo info)
    {
        if (b == null || info == null || !info.Cook || info.Staged.Count == 0 || b.View == null || !b.View.IsValid() || !b.View.IsOwner()) return;
        foreach (var item in info.Staged.Keys.ToList())
        {
            var total = Core.CookOrders.Total(info.Stacks, item);
            var value = StagedAt(info, item, total);
            var syncedSeen = info.Seen.TryGetValue(item, out var seen) && seen == total;
            if (value != RawStaged(info, item) || !syncedSeen) WriteStaged(b, info, item, value, total);
        }
    }
    /// <summary>
    /// InUse is also true when the view is invalid, so a chest without valid network data is never
    /// treated as free. Creator is 0 when the container has no Piece.
    /// </summary>
    private Core.CookStore StoreOf(Container c, Vector3 home, float work)
    {
        var nview = c.GetComponentInParent<ZNetView>();
        var valid = nview != null && nview.IsValid();
        var p = c.GetComponentInParent<Piece>();
        return new Core.CookStore
        {
            Valid = valid,
            InUse = !valid || nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 || c.IsInUse(),
            OnShip = c.GetComponentInParent<Ship>() != null,
            OnCart = c.GetComponentInParent<Vagon>() != null,
            Tomb = c.GetComponentInParent<TombStone>() != null,
            Private = c.m_privacy == Container.PrivacySetting.Private,
            Creator = p != null ? p.GetCreator() : 0L,
            InWard = ResidentWards.Permitting(c.transform.position, _creator) != null,
            InRange = ResidentScan.Within(c, home, work),
        };
    }
    /// <summary>
    /// Rebuilds two lists: chests usable now and chests that may become usable later. Both stay
    /// empty when chest drawing is off or there is no scan.
    /// </summary>
    private void CollectCookChests(Vector3 home)
    {
        _cookChests.Clear();
        _cookWaitChests.Clear();
        if (!FromChestsOn || _scan == null) return;
        var work = ResidentConfig.WorkRadius.Value;
        var now = Time.time;
        foreach (var c in _scan.Chests)
        {
            // Containers that belong to a resident bed are excluded, so bed storage is never drawn
            // from as chest stock.
            var store = c != null && c.GetComponentInParent<ResidentBed>() == null ? StoreOf(c, home, work) : null;
            // Private chests are dropped entirely unless the local player created them.
            if (store == null || store.Private && store.Creator != LocalPlayerId) continue;
            var usable = Core.CookStores.Usable(store, _creator);
            var key = ChestKey(c);
            // A usable chest still goes to the waiting list while its busy time has not passed. A
            // chest without a ZDO key goes there only if UsableLater allows it.
            if (!usable || key == null || (_chestBusy.TryGetValue(key, out var dp) && dp > now))
            {
                if ((usable && key != null) || Core.CookStores.UsableLater(store, _creator)) _cookWaitChests.Add(c);
                continue;
            }
            _cookChests.Add(c);
        }
    }
    private int WaitChestStock(string prefab)
    {
        var n = 0;
        foreach (var c in _cookWaitChests) n += ChestCount(c, prefab);
        return n;
    }
    /// <summary>
    /// Returns the chest's ZDO id as text, or null when it has no valid network view; null keys are
    /// never marked busy.
    /// </summary>
    private static string ChestKey(Container c)
    {
        var nview = c != null ? c.GetComponentInParent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO().m_uid.ToString() : null;
    }
    internal static bool PlainItem(ItemDrop.ItemData i)
    {
        // Items with custom data, quality, a crafter or a stack size are judged by
        // CookStores.Plain; only items it passes are counted from chests.
        return i != null && Core.CookStores.Plain(i.m_customData != null && i.m_customData.Count > 0, i.m_quality, i.m_crafterID, i.m_shared.m_maxStackSize);
    }
    private static int ChestCount(Container c, string prefab)
    {
        var inv = c != null ? c.GetInventory() : null;
        if (inv == null) return 0;
        var n = 0;
        foreach (var i in inv.GetAllItems())
            if (PlainItem(i) && PrefabOf(i) == prefab) n += i.m_stack;
        return n;
    }
    private int ChestStock(string prefab)
    {
        if (!FromChestsOn) return 0;
        var n = 0;
        foreach (var c in _cookChests) n += ChestCount(c, prefab);
        return n;
    }
    private void BusyChest(Container c, string why)
    {
        BusyChest(ChestKey(c), why);
    }
    /// <summary>
    /// Marks the chest busy for 30 seconds; CollectCookChests moves it to the waiting list until
    /// then. A null key is only logged.
    /// </summary>
    private void BusyChest(string key, string why)
    {
        if (key != null) _chestBusy[key] = Time.time + Core.CookOrders.ChestBusySeconds;
        Diag("повар: сундук " + (key ?? "?") + " пропускается " + Core.CookOrders.ChestBusySeconds.ToString("0") + " с — " + why);
    }
    /// <summary>
    /// Picks the usable chest nearest to the resident's current position, not its home, among those
    /// holding at least one plain item of that kind; null when none do.
    /// </summary>
    private Container NearestChest(string item)
    {
        Container best = null;
        var bestDist = float.MaxValue;
        foreach (var c in _cookChests)
        {
            if (c == null || ChestCount(c, item) <= 0) continue;
            var d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }
    /// <summary>
    /// Counts output already on its way. Each raw slot on a cooking station adds one of its
    /// conversion result. Each loaded fermenter adds the produced count of the conversion whose
    /// input name hash matches the stored content.
    /// </summary>
    private void CollectPending()
    {
        _cookPending.Clear();
        foreach (var info in _cookInfos)
            foreach (var s in info.Slots)
                if (Core.ResidentKitchen.Classify(info, s) == Core.SlotKind.Raw)
                {
                    var c = Core.ResidentKitchen.Conversion(info, s.Item);
                    if (c is { To.Length: > 0 }) AddPending(c.To, 1);
                }
        foreach (var fr in _fermenters)
        {
            var nview = fr != null ? fr.GetComponent<ZNetView>() : null;
            var content = nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_content, 0) : 0;
            if (content == 0 || fr.m_conversion == null) continue;
            foreach (var c in fr.m_conversion)
            {
                // Fermenter content is stored as the stable hash of the input prefab name, so
                // conversions are matched by hashing m_from's name; the first match is used.
                if (c == null || c.m_from == null || c.m_to == null || c.m_from.gameObject.name.GetStableHashCode() != content) continue;
                AddPending(c.m_to.gameObject.name, Math.Max(1, c.m_producedItems));
                break;
            }
        }
    }
    private void AddPending(string item, int n)
    {
        _cookPending.TryGetValue(item, out var v);
        _cookPending[item] = v + n;
    }
    private int CookPending(string item)
    {
        return _cookPending.TryGetValue(item, out var v) ? v : 0;
    }
    /// <summary>
    /// Station levels are cached per planning pass; PlanCauldron clears this map before planning.
    /// </summary>
    private int LevelOf(CraftingStation cs)
    {
        if (!_stationLevels.TryGetValue(cs, out var l)) _stationLevels[cs] = l = cs.GetLevel();
        return l;
    }
    /// <summary>
    /// Recipe producers take the cauldron nearest home that matches the station name without regard
    /// to case, is in range, is not taken, has a permitting ward and meets the minimum level.
    /// Convert and ferment producers take the first listed station whose prefab name matches
    /// exactly and that has a permitting ward, with no range check here.
    /// </summary>
    private Component CookStationFor(Core.CookProducer p, Vector3 home)
    {
        if (p == null || _scan == null) return null;
        var work = ResidentConfig.WorkRadius.Value;
        switch (p.Kind)
        {
            case Core.CookKind.Recipe:
                CraftingStation best = null;
                var dist = float.MaxValue;
                foreach (var c in _scan.Cauldrons)
                    if (c != null && string.Equals(c.m_name, p.Station, StringComparison.OrdinalIgnoreCase)
                        && ResidentScan.Within(c, home, work) && !Taken(c) && InWard(c.transform.position) && LevelOf(c) >= p.MinLevel)
                    {
                        var d = Vector3.Distance(c.transform.position, home);
                        if (d < dist)
                        {
                            dist = d;
                            best = c;
                        }
                    }
                return best;
            case Core.CookKind.Convert:
                foreach (var s in _cookStations)
                    if (s != null && Utils.GetPrefabName(s.gameObject) == p.Station && InWard(s.transform.position)) return s;
                return null;
            default:
                foreach (var f in _fermenters)
                    if (f != null && Utils.GetPrefabName(f.gameObject) == p.Station && InWard(f.transform.position)) return f;
                return null;
        }
    }
    /// <summary>
    /// Explains a missing recipe station among cauldrons that otherwise qualify. Returns
    /// "stationskip" at once if any is in its unreachable skip window, then "stationbusy" if any is
    /// taken, else null.
    /// </summary>
    private string CookStationMiss(Core.CookProducer p, Vector3 home)
    {
        if (p == null || p.Kind != Core.CookKind.Recipe || _scan == null) return null;
        var work = ResidentConfig.WorkRadius.Value;
        var now = Time.time;
        string busy = null;
        foreach (var c in _scan.Cauldrons)
        {
            if (c == null || !string.Equals(c.m_name, p.Station, StringComparison.OrdinalIgnoreCase)) continue;
            if (!ResidentScan.Within(c, home, work) || !InWard(c.transform.position) || LevelOf(c) < p.MinLevel) continue;
            var key = KeyOf(c);
            if (key != null && _unreachable.Skipped(key, now)) return "stationskip";
            if (key != null && _taken.Contains(key)) busy = "stationbusy";
        }
        return busy;
    }
    /// <summary>
    /// Only the first holding outcome of a planning pass is kept; later ones are ignored while a
    /// hold is set.
    /// </summary>
    private void HoldFor(Core.CookOutcome outcome, string detail)
    {
        if (OrderHeld || !Core.CookHold.Holds(outcome)) return;
        _orderHold = outcome;
        _orderHoldDetail = detail ?? "";
    }
    private void ClearOrderHold()
    {
        _orderHold = Core.CookOutcome.Started;
        _orderHoldDetail = "";
    }
    /// <summary>
    /// Returns true only when a cooking step has started. Otherwise it leaves _order null and notes
    /// why the resident waits.
    /// </summary>
    private bool PlanCauldron(Vector3 home, StringBuilder why)
    {
        _order = null;
        ClearOrderHold();
        if (!CookOn || !OrdersOn || _specialty != Core.ResidentSpecialty.Cook || _scan == null) return false;
        var bed = ResidentBed.Find(_bed);
        var inv = bed != null && bed.Container != null ? bed.Container.GetInventory() : null;
        var info = CookBed(bed, inv);
        var graph = CookGraphNow();
        if (info == null || graph.Count == 0) return false;
        SyncStaged(bed, info);
        var orders = Core.CookOrders.Orders(info.Stacks, IsProduct, IsTool, (string item) => StagedOf(info, item));
        if (orders.Count == 0)
        {
            if (Dbg) why.Append("; заказов в лежанке нет");
            return false;
        }
        CollectCookChests(home);
        CollectPending();
        _stationLevels.Clear();
        // Stock counts the resident's own items plus usable chests; Reach also adds waiting
        // chests, to test whether waiting could complete the plan.
        int stock(string item) => InStock(item) + ChestStock(item);
        int Reach(string item) => stock(item) + WaitChestStock(item);
        var miss = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The first miss reason found for a station name is cached, so later producers at the same
        // station reuse it.
        bool reachable(Core.CookProducer p)
        {
            if (CookStationFor(p, home) != null) return true;
            if (!miss.ContainsKey(p.Station)) miss[p.Station] = CookStationMiss(p, home);
            return false;
        }
        var left = new Dictionary<string, int>(StringComparer.Ordinal);
        string heldCode = null, heldDetail = "";
        if (Dbg) why.Append("; заказов ").Append(orders.Count).Append(", сундуков ").Append(_cookChests.Count);
        foreach (var o in orders)
        {
            // Output already cooking is shared across orders for the same item. For example, with
            // 4 pending and orders of 3 and 5, the first order is fully fed and waits, and the
            // second plans for 4.
            if (!left.TryGetValue(o.Item, out var pending)) pending = CookPending(o.Item);
            var fed = Math.Min(pending, o.Want);
            left[o.Item] = pending - fed;
            var want = o.Want - fed;
            if (want <= 0)
            {
                Note(ref heldCode, ref heldDetail, "orderwait", Core.CookOrders.Detail(o.Item, o.Have, o.Max));
                continue;
            }
            var plan = Core.CookPlanner.PlanOrder(graph, o.Item, want, stock, CookPending, reachable, ChainDepth);
            if (Dbg)
                why.Append("; заказ ").Append(o.Item).Append(' ').Append(o.Have).Append('/').Append(o.Max)
                    .Append(": план на ").Append(plan.Units)
                    .Append(" — ").Append(string.Join(" > ", plan.Steps.Select(s => s.Producer.Item + "@" + s.Producer.Station + "×" + s.Batches + (s.FromStock ? "" : "*"))))
                    .Append(plan.NoStation.Length > 0 ? " нет станции " + plan.NoStation : "")
                    .Append(plan.Missing.Count > 0 ? " не хватает " + string.Join(",", plan.Missing.Select(kv => kv.Key + "×" + kv.Value)) : "");
            if (!plan.Complete)
            {
                if (plan.NoStation.Length > 0)
                {
                    // Maps the station miss reason to a hold outcome; with no reason it falls back
                    // to nostation.
                    string code = miss.TryGetValue(plan.NoStation, out var c) && c != null ? c : "nostation";
                    Note(ref heldCode, ref heldDetail, code, plan.NoStation);
                    HoldFor(code == "stationskip" ? Core.CookOutcome.StationSkip : code == "stationbusy" ? Core.CookOutcome.StationBusy : Core.CookOutcome.NoStation, plan.NoStation);
                    continue;
                }
                Note(ref heldCode, ref heldDetail, "missing", plan.FirstMissing);
                // When items are missing, a second plan that also counts waiting chests decides
                // whether to hold for those chests.
                if (!OrderHeld && _cookWaitChests.Count > 0)
                {
                    var reach = Core.CookPlanner.PlanOrder(graph, o.Item, want, Reach, CookPending, reachable, ChainDepth);
                    if (reach.Complete) HoldFor(Core.CookOutcome.ChestWait, plan.FirstMissing);
                }
                continue;
            }
            var step = plan.Next;
            // _order is set before StartCookStep and cleared again if the step does not start.
            _order = o;
            var outcome = Core.CookOutcome.Off;
            if (step != null)
            {
                outcome = StartCookStep(step, home, out var detail);
                if (outcome == Core.CookOutcome.Started) return true;
                HoldFor(outcome, detail);
            }
            _order = null;
            if (Dbg) why.Append("; шаг заказа ").Append(o.Item).Append(" не начат: ").Append(Core.CookHold.Text(outcome));
            Note(ref heldCode, ref heldDetail, "orderwait", Core.CookOrders.Detail(o.Item, o.Have, o.Max));
        }
        // A recorded hold takes precedence in the plan note over the first code collected in the
        // loop.
        if (OrderHeld)
        {
            PlanNote(Core.CookHold.Code(_orderHold), _orderHoldDetail);
            if (Dbg) why.Append("; заказ держит у кухни: ").Append(Core.CookHold.Text(_orderHold)).Append(_orderHoldDetail.Length > 0 ? " (" + _orderHoldDetail + ")" : "");
        }
        else if (heldCode != null) PlanNote(heldCode, heldDetail);
        return false;
    }
    /// <summary>
    /// Keeps only the first code and detail; later calls do nothing once a code is set.
    /// </summary>
    private static void Note(ref string code, ref string detail, string newCode, string newDetail)
    {
        if (code != null) return;
        code = newCode;
        detail = newDetail ?? "";
    }
    /// <summary>
    /// Sets up a trip that takes n items from a bed and then returns. It fails and clears the
    /// delivery flag when there is no bed to take from or the started leg has no bed name; the
    /// second case also sets the job to idle.
    /// </summary>
    private bool StartDeliver(string item, int n)
    {
        if (n <= 0 || !SharedStock) return false;
        _takeItem = item;
        _takeCount = n;
        _afterBed = Job.Returning;
        _deliver = true;
        if (NextTakeBed() == null)
        {
            _deliver = false;
            return false;
        }
        StartLeg(Job.ToBed);
        _deliver = _legBed.Length > 0;
        if (!_deliver)
        {
            SetJob(Job.Idle);
            return false;
        }
        Diag("повар: заказ " + item + " — несу ×" + n.ToString() + " из лежанки оберега " + _legBed);
        return true;
    }
}
