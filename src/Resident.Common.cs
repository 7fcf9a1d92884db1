/*
 * Gives each resident a specialty read from its bed's items and keeps it in the network object, so
 * other code can read it through the static helpers. Per-specialty config multipliers then change
 * trip sizes, repair reach, patrol time and guard health and damage. A status line combines the
 * current job with a plan note or a timed event note and writes it to the network object. Raised
 * remarks are spoken only when other residents of the same ward have been quiet long enough. With
 * shared stock, each take or put trip can go to another bed under a ward that admits the owner,
 * and beds that fail are skipped for 20 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Renegades.Core;

namespace Renegades;

// Житель: специальность по вещам лежанки, строка состояния, реплики и общий запас лежанок оберега.
internal sealed partial class Resident : MonoBehaviour
{
    /// <summary>
    /// Runs only on the owner of a valid view. Items are sorted by grid row and then column, so
    /// FromItems always sees the same order for the same layout. _specialty is set locally on every
    /// call, but the network object is written only when the stored id differs.
    /// </summary>
    private void UpdateSpecialty(Inventory inventory)
    {
        if (inventory == null || _view == null || !_view.IsValid() || !_view.IsOwner())
            return;
        ResidentSpecialty now = ResidentSpecialties.FromItems(
            inventory.GetAllItems()
                .Where(i => i != null)
                .OrderBy(i => i.m_gridPos.y)
                .ThenBy(i => i.m_gridPos.x)
                .Select(i => new BedItem { Prefab = PrefabOf(i), ItemType = i.m_shared.m_itemType.ToString() }),
            ToolTable());
        ZDO zdo = _view.GetZDO();
        string stored = zdo.GetString("elralix.Renegades.residentSpecialty", "") ?? "";
        ResidentSpecialty was = ResidentSpecialties.FromId(stored);
        _specialty = now;
        // Stopping here avoids a network write on every inventory change that leaves the specialty
        // as it was.
        if (stored == ResidentSpecialties.Id(now))
            return;
        zdo.Set("elralix.Renegades.residentSpecialty", ResidentSpecialties.Id(now));
        Diag("специальность: " + ResidentSpecialties.Name(was) + " → " + ResidentSpecialties.Name(now));
        // Max health is recomputed only when Guard is gained or lost, because the other
        // specialties in this file change no health factor.
        if (was != now && (was == ResidentSpecialty.Guard || now == ResidentSpecialty.Guard))
            UpdateMaxHealth(was, now);
    }

    /// <summary>
    /// Keeps the fraction of health the resident had. For example, max 100 and health 50 give a
    /// share of 0.5; a base of 80 at level 2 gives a target of 160, so health becomes 80. Changes
    /// under 0.5 are skipped.
    /// </summary>
    private void UpdateMaxHealth(ResidentSpecialty was, ResidentSpecialty now)
    {
        if (_character == null || _character.IsDead())
            return;
        float max = _character.GetMaxHealth();
        float health = _character.GetHealth();
        float share = max > 0f ? Mathf.Clamp01(health / max) : 1f;
        // The target is the current base times the level (at least 1), not a value derived from
        // the specialty, so it follows whatever GetMaxHealthBase returns now.
        float target = _character.GetMaxHealthBase() * Math.Max(1, _character.GetLevel());
        if (target <= 0f || Mathf.Abs(target - max) < 0.5f)
            return;
        _character.SetMaxHealth(target);
        // Health never drops below 1 here, so a resize cannot kill the resident.
        _character.SetHealth(Math.Max(1f, share * target));
        Diag("здоровье: " + ResidentSpecialties.Name(was) + " → " + ResidentSpecialties.Name(now) + ", максимум " + max.ToString("0") + " → " + target.ToString("0"));
    }

    private List<KitchenStep> JobOrder() =>
        ResidentSpecialties.Order(_specialty, _cooking, ExclusiveOn, _wardSpecialties);

    /// <summary>
    /// Rolls only when this resident has the given specialty and the config entry exists; in every
    /// other case it returns false without drawing a random number.
    /// </summary>
    private bool Bonus(ResidentSpecialty who, ConfigEntry<float> chance)
    {
        if (_specialty == who && chance != null)
            return ResidentSpecialties.Roll(chance.Value, _rng.NextDouble);
        return false;
    }

    /// <summary>
    /// Spawns a single item half a unit above the point, within 0.2 units sideways and with a
    /// random yaw. Any exception is logged as a warning instead of being passed on to the caller.
    /// </summary>
    private void SpawnBonus(GameObject prefab, Vector3 at, string why)
    {
        if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
            return;
        try
        {
            Vector2 scatter = UnityEngine.Random.insideUnitCircle * 0.2f;
            ItemDrop drop = Instantiate(prefab, at + new Vector3(scatter.x, 0.5f, scatter.y),
                Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f)).GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.SetStack(1);
                ItemDrop.OnCreateNew(drop, false);
            }
            Diag("бонус (" + why + "): +1 " + prefab.name);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Отступники: житель — бонусный " + prefab.name + " не создан: " + e.Message);
        }
    }

    /// <summary>
    /// Each of these properties falls back to the plain config value when the resident lacks the
    /// specialty or the multiplier entry is missing.
    /// </summary>
    private int HarvestPerTripNow =>
        _specialty != ResidentSpecialty.Farmer || ResidentConfig.FarmerTripMultiplier == null
            ? ResidentConfig.HarvestPerTrip.Value
            : ResidentSpecialties.Times(ResidentConfig.HarvestPerTrip.Value, ResidentConfig.FarmerTripMultiplier.Value);

    private int RepairPerTripNow =>
        _specialty != ResidentSpecialty.Master || ResidentConfig.MasterTripMultiplier == null
            ? ResidentConfig.RepairPerTrip.Value
            : ResidentSpecialties.Times(ResidentConfig.RepairPerTrip.Value, ResidentConfig.MasterTripMultiplier.Value);

    private float RepairReachNow =>
        _specialty != ResidentSpecialty.Master || ResidentConfig.MasterReachMultiplier == null
            ? ResidentConfig.RepairReach.Value
            : ResidentConfig.RepairReach.Value * ResidentConfig.MasterReachMultiplier.Value;

    private bool AttackedFirst =>
        _specialty == ResidentSpecialty.Master
        && ResidentConfig.MasterUnderAttackFirst != null
        && ResidentConfig.MasterUnderAttackFirst.Value;

    /// <summary>
    /// The result is never below 1 second; for example, 30 s with a multiplier of 0.01 gives 1 s,
    /// not 0.3 s.
    /// </summary>
    private float PatrolSecondsNow =>
        _specialty != ResidentSpecialty.Guard || ResidentConfig.GuardPatrolMultiplier == null
            ? ResidentConfig.PatrolSeconds.Value
            : Math.Max(1f, ResidentConfig.PatrolSeconds.Value * ResidentConfig.GuardPatrolMultiplier.Value);

    /// <summary>
    /// Reads the specialty stored on any character's network object, so it also works for residents
    /// this client does not own. Worker is the result when there is no valid view.
    /// </summary>
    internal static ResidentSpecialty SpecialtyOf(Character c)
    {
        ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo != null)
            return ResidentSpecialties.FromId(zdo.GetString("elralix.Renegades.residentSpecialty", ""));
        return ResidentSpecialty.Worker;
    }

    internal static float HealthFactor(Character c)
    {
        if (ResidentConfig.GuardHealthMultiplier == null || SpecialtyOf(c) != ResidentSpecialty.Guard)
            return 1f;
        // The health factor is never below 1 and the damage factor never below 0, whatever is
        // configured.
        return Math.Max(1f, ResidentConfig.GuardHealthMultiplier.Value);
    }

    internal static float DamageFactor(Character c)
    {
        if (ResidentConfig.GuardDamageMultiplier == null || SpecialtyOf(c) != ResidentSpecialty.Guard)
            return 1f;
        return Math.Max(0f, ResidentConfig.GuardDamageMultiplier.Value);
    }

    /// <summary>
    /// Status publishing is on when the config entry is missing, the remark interval defaults to
    /// 600 s and the ward gap to 60 s.
    /// </summary>
    private static bool StatusOn => ResidentConfig.Status == null || ResidentConfig.Status.Value;

    private static float RemarkSeconds =>
        ResidentConfig.RemarkMinutes == null ? 600f : ResidentConfig.RemarkMinutes.Value * 60f;

    private static float WardTalkGap =>
        ResidentConfig.WardTalkSeconds == null ? ResidentTalk.DefaultWardGapSeconds : ResidentConfig.WardTalkSeconds.Value;

    /// <summary>
    /// A plan note stays until ClearPlanNotes removes it.
    /// </summary>
    private void PlanNote(string code, string detail)
    {
        _note = code;
        _noteDetail = detail ?? "";
        _notePlan = true;
        _noteUntil = float.PositiveInfinity;
    }

    /// <summary>
    /// An event note replaces any current note and expires 60 seconds later in StatusTick.
    /// </summary>
    private void EventNote(string code, string detail)
    {
        _note = code;
        _noteDetail = detail ?? "";
        _notePlan = false;
        _noteUntil = Time.time + ResidentStatus.NoteSeconds;
    }

    /// <summary>
    /// Event notes are left alone, so they outlive the plan that was cleared.
    /// </summary>
    private void ClearPlanNotes()
    {
        if (!_notePlan)
            return;
        _note = "";
        _noteDetail = "";
        _notePlan = false;
    }

    /// <summary>
    /// A second raise of the same remark overwrites its time and item.
    /// </summary>
    private void RaiseRemark(ResidentRemark remark, string item)
    {
        _remarkRaised[remark] = Time.time;
        _remarkItem[remark] = item ?? "";
    }

    /// <summary>
    /// Priority goes to off, then a pending guard call, then an AI target, and only after that to
    /// the current job. Detail is the item or text shown with the code, and it is empty for the
    /// plain codes.
    /// </summary>
    private string JobStatus(out string detail)
    {
        detail = "";
        if (!On)
            return "off";
        if (_call != null)
            return "guard";
        if (_ai != null && _ai.GetTargetCreature() != null)
            return "fight";
        switch (_job)
        {
            case Job.ToBed:
                detail = _takeItem;
                return "tobed";
            case Job.ToFire:
                detail = _carryItem;
                return "fire";
            case Job.Feeding:
                detail = _carryItem;
                return "feed";
            case Job.Returning:
                detail = _carryItem;
                return "back";
            case Job.ToCrop:
            case Job.Planting:
                // While crop jobs lack seeds, a separate code carries the names of the missing
                // seeds.
                if (_noSeeds.Length > 0)
                {
                    detail = _noSeeds;
                    return "harvest0";
                }
                return "harvest";
            case Job.ToHive:
                return "hives";
            case Job.Gather:
                detail = _gatherTarget != null ? _gatherItem : "";
                return "gather";
            case Job.ToStation:
                detail = _carryItem;
                return "load";
            case Job.ToCollect:
                return "collect";
            case Job.Watching:
                return "watch";
            case Job.ToRepair:
                return "repair";
            case Job.Patrol:
                return "patrol";
            case Job.ToCauldron:
            case Job.Cauldron:
                // An active cook order is shown before the dish, with its item and have/max
                // counts.
                if (_order != null)
                {
                    detail = CookOrders.Detail(_order.Item, _order.Have, _order.Max);
                    return "order";
                }
                detail = _dish != null ? _dish.Item : _carryItem;
                return "cauldron";
            case Job.ToChest:
            case Job.ChestWait:
                detail = _chestItem;
                return "chest";
            case Job.ToCull:
            case Job.Culling:
                return "cull";
            default:
                return "rest";
        }
    }

    private void StatusTick(float now)
    {
        if (!StatusOn)
            return;
        // Plan notes have an infinite end time, so only event notes expire here.
        if (!_notePlan && _note.Length > 0 && now > _noteUntil)
        {
            _note = "";
            _noteDetail = "";
        }
        string job = JobStatus(out string detail);
        string shown = ResidentStatus.Pick(job, _note.Length > 0 ? _note : null);
        // When Pick shows the note rather than the job, the note's own detail replaces the job
        // detail.
        if (shown != job)
            detail = _noteDetail;
        string encoded = ResidentStatus.Encode(shown, detail);
        // _statusGate decides, with a 2-second parameter, whether this encoded value is written
        // now. Otherwise the tick ends without a network write.
        if (!_statusGate.Due(encoded, now, ResidentStatus.WriteGapSeconds))
            return;
        _statusGate.Wrote(encoded, now);
        _view.GetZDO().Set("elralix.Renegades.residentStatus", encoded);
    }

    // Когда в последний раз говорили другие жители того же оберега.
    private List<double> WardSpoke()
    {
        // Wards are looked up around the bed, or around the resident when its bed is not found.
        // The list stays empty when the home lies in no ward.
        List<double> spoke = new List<double>();
        if (ZDOMan.instance == null || _view == null || !_view.IsValid())
            return spoke;
        ResidentBed bed = ResidentBed.Find(_bed);
        Vector3 home = bed != null ? bed.transform.position : transform.position;
        List<PrivateArea> wards = new List<PrivateArea>();
        foreach (PrivateArea area in ResidentWards.Areas())
        {
            if (area != null && ResidentWards.Inside(area, home))
                wards.Add(area);
        }
        if (wards.Count == 0)
            return spoke;
        ZDOID self = _view.GetZDO().m_uid;
        foreach (ZDOID id in s_residentZdos)
        {
            if (id == self)
                continue;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null)
                continue;
            // A value of 0 or less means this resident has never spoken, so it does not count.
            long at = zdo.GetLong("elralix.Renegades.residentSpoke", 0L);
            if (at <= 0L)
                continue;
            ResidentBed other = ResidentBed.Find(zdo.GetString("elralix.Renegades.resident", ""));
            // Each other resident counts at most once, even when it lies in several of the shared
            // wards.
            Vector3 where = other != null ? other.transform.position : zdo.GetPosition();
            foreach (PrivateArea area in wards)
            {
                if (ResidentWards.Inside(area, where))
                {
                    spoke.Add(at);
                    break;
                }
            }
        }
        return spoke;
    }

    private bool WardQuiet() => ResidentTalk.WardQuiet(WorldNow, WardSpoke(), WardTalkGap);

    /// <summary>
    /// Only the owner writes. The world time is rounded up, so any time after zero is stored as a
    /// positive value that WardSpoke will count.
    /// </summary>
    private void Spoke()
    {
        if (_view != null && _view.IsValid() && _view.IsOwner())
            _view.GetZDO().Set("elralix.Renegades.residentSpoke", (long)Math.Ceiling(WorldNow));
    }

    /// <summary>
    /// A remark must be both due and allowed by a quiet ward. If it is due but the ward is busy, it
    /// stays raised and is tried again on a later call.
    /// </summary>
    private bool TryRemark(float now)
    {
        ResidentRemark remark = ResidentTalk.Due(_remarkRaised, _remarkSaid, now, RemarkSeconds);
        if (remark == ResidentRemark.None || !WardQuiet())
            return false;
        // The remark is marked as said and removed before speaking, so it cannot repeat until it
        // is raised again.
        _remarkSaid[remark] = now;
        _remarkRaised.Remove(remark);
        _remarkItem.TryGetValue(remark, out string item);
        Say(ResidentTalk.Text(remark, ResidentStatus.Item(item, ItemName)));
        Spoke();
        return true;
    }

    /// <summary>
    /// Returns an empty string when the prefab, the item database or localization is unavailable.
    /// </summary>
    internal static string ItemName(string prefab)
    {
        GameObject go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || Localization.instance == null)
            return "";
        return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
    }

    /// <summary>
    /// Plan is timed only in debug mode. The finally block records the time even when Plan throws,
    /// and the stats are logged and reset once they report Ready.
    /// </summary>
    private void TimedPlan()
    {
        if (!Dbg)
        {
            Plan();
            return;
        }
        Stopwatch watch = Stopwatch.StartNew();
        try
        {
            Plan();
        }
        finally
        {
            watch.Stop();
            ResidentPlanStats stats = ResidentScans.Stats;
            stats.Add(watch.Elapsed.TotalMilliseconds);
            if (stats.Ready)
            {
                Plugin.Log.LogInfo("Отступники: житель [диаг] " + stats.Text() + " (ScanCacheSeconds " + ResidentScans.CacheSeconds.ToString("0.#") + ")");
                stats.Reset();
            }
        }
    }

    private static bool SharedStock => ResidentConfig.SharedStock == null || ResidentConfig.SharedStock.Value;

    /// <summary>
    /// Sharing counts as active only when at least one bed besides the resident's own qualifies.
    /// </summary>
    private bool StockShared => SharedStock && _stockBeds.Count > 1;

    // Своя лежанка первой, затем лежанки, делящие с ней оберег, пускающий владельца.
    private void CollectStockBeds(ResidentBed own)
    {
        // Only wards that contain the resident's own bed and admit _creator are used. Beds with no
        // valid view, no container or an empty id are skipped, and so is any bed carrying the
        // resident's own id.
        _stockBeds.Clear();
        if (own == null || own.Container == null)
            return;
        _stockBeds.Add(own);
        if (!SharedStock)
            return;
        Vector3 at = own.transform.position;
        List<StockWard> wards = new List<StockWard>();
        foreach (PrivateArea area in ResidentWards.Areas())
        {
            if (area != null && ResidentWards.Inside(area, at) && ResidentWards.Permits(area, _creator))
            {
                Vector3 center = area.transform.position;
                wards.Add(new StockWard { X = center.x, Z = center.z, Radius = area.m_radius, PermitsOwner = true });
            }
        }
        if (wards.Count == 0)
            return;
        foreach (ResidentBed bed in ResidentBed.All)
        {
            if (bed == null || bed == own || bed.View == null || !bed.View.IsValid() || bed.Container == null
                || bed.Id.Length == 0 || bed.Id == _bed)
                continue;
            Vector3 other = bed.transform.position;
            if (ResidentStock.WardsShared(wards, at.x, at.z, other.x, other.z))
                _stockBeds.Add(bed);
        }
    }

    private void CollectStockBeds() => CollectStockBeds(ResidentBed.Find(_bed));

    /// <summary>
    /// Adds up what Avail reports for every stock bed; a bed without a container passes a null
    /// inventory to Avail.
    /// </summary>
    private int InStock(string prefab)
    {
        int total = 0;
        foreach (ResidentBed bed in _stockBeds)
        {
            Inventory inventory = bed != null && bed.Container != null ? bed.Container.GetInventory() : null;
            total += Avail(bed, inventory, prefab);
        }
        return total;
    }

    /// <summary>
    /// Free room is the space left in partial stacks plus the empty slots times the max stack. For
    /// example, 10 free in a stack plus 2 empty slots at 50 gives 110.
    /// </summary>
    private static int RoomFor(Inventory inventory, string prefab)
    {
        GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (inventory == null || drop == null)
            return 0;
        int stack = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        return inventory.FindFreeStackSpace(drop.m_itemData.m_shared.m_name, Game.m_worldLevel) + inventory.GetEmptySlots() * stack;
    }

    /// <summary>
    /// A bed with no valid view counts as busy, as does one whose in-use flag is set or one this
    /// resident marked until a later time.
    /// </summary>
    private bool BedBusy(ResidentBed bed, float now)
    {
        if (bed == null || bed.View == null || !bed.View.IsValid())
            return true;
        if (bed.View.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            return true;
        return _bedBusy.TryGetValue(bed.Id, out float until) && until > now;
    }

    /// <summary>
    /// Each call pushes the skip 20 seconds forward, but only the first mark in a row is logged.
    /// </summary>
    private void MarkBusy(ResidentBed bed, string why)
    {
        if (bed == null || bed.Id.Length == 0)
            return;
        float now = Time.time;
        bool already = _bedBusy.TryGetValue(bed.Id, out float until) && until > now;
        _bedBusy[bed.Id] = now + ResidentStock.BusySeconds;
        if (already)
            return;
        Diag("запас: лежанка " + bed.Id + (bed.Id == _bed ? " (своя)" : "") + " пропускается " + ResidentStock.BusySeconds.ToString("0") + " с — " + why);
    }

    private List<StockBed> StockInfos(string prefab, bool put)
    {
        float now = Time.time;
        List<StockBed> infos = new List<StockBed>();
        foreach (ResidentBed bed in _stockBeds)
        {
            if (bed == null || bed.Container == null)
                continue;
            Inventory inventory = bed.Container.GetInventory();
            Vector3 at = bed.transform.position;
            infos.Add(new StockBed
            {
                Id = bed.Id,
                X = at.x,
                Z = at.z,
                Own = bed.Id == _bed,
                Have = _deliver && bed.Id == _bed ? 0 : Avail(bed, inventory, prefab),
                Room = put ? RoomFor(inventory, prefab) : 0,
                Busy = BedBusy(bed, now),
            });
        }
        return infos;
    }

    /// <summary>
    /// The bed list is rebuilt on every call. Null comes back when sharing is off or there is no
    /// item to take (for the put variant, nothing carried).
    /// </summary>
    private string NextTakeBed()
    {
        CollectStockBeds();
        if (!SharedStock || _takeItem.Length == 0)
            return null;
        Vector3 at = transform.position;
        return ResidentStock.NextTake(StockInfos(_takeItem, false), at.x, at.z);
    }

    private string NextPutBed()
    {
        CollectStockBeds();
        if (!SharedStock || _carry <= 0 || _carryItem.Length == 0)
            return null;
        Vector3 at = transform.position;
        return ResidentStock.NextPut(StockInfos(_carryItem, true), at.x, at.z);
    }

    private void ChooseLegBed(Job job)
    {
        string next = job switch
        {
            Job.Returning => NextPutBed(),
            Job.ToBed => NextTakeBed(),
            _ => null,
        };
        // An empty _legBed means the trip goes to the resident's own bed.
        _legBed = next == null || next == _bed ? "" : next;
        if (_legBed.Length > 0)
            Diag("запас: " + (job == Job.ToBed ? "взять " + _takeItem + " из" : "положить " + _carryItem + " в") + " лежанку оберега " + _legBed);
    }

    /// <summary>
    /// If the chosen bed has vanished or lost its container, the leg is cleared and the own bed is
    /// used.
    /// </summary>
    private ResidentBed LegBed()
    {
        if (_legBed.Length > 0)
        {
            ResidentBed bed = ResidentBed.Find(_legBed);
            if (bed != null && bed.Container != null)
                return bed;
            _legBed = "";
        }
        return ResidentBed.Find(_bed);
    }

    private bool LegToOtherBed => _legBed.Length > 0 && _legBed != _bed;

    /// <summary>
    /// Returns true only when sharing is on and a different bed was found. In that case _legBed is
    /// replaced and the leg gets a new deadline of LegSeconds.
    /// </summary>
    private bool Retarget(ResidentBed bed, Job job)
    {
        if (!SharedStock)
            return false;
        string next = job == Job.ToBed ? NextTakeBed() : NextPutBed();
        if (next == null || bed != null && next == bed.Id)
            return false;
        _legBed = next == _bed ? "" : next;
        _legUntil = Time.time + LegSeconds;
        Diag("запас: лежанка " + (bed != null ? bed.Id : "?") + " занята — иду к " + (next == _bed ? "своей" : "лежанке " + next));
        return true;
    }

    /// <summary>
    /// The failed bed is marked busy even when it cannot be found, directly by its id. A resident
    /// still carrying items starts a return leg; otherwise it goes idle and tries again after at
    /// most 2 seconds.
    /// </summary>
    private void FailOtherBed(float now, string why)
    {
        ResidentBed bed = ResidentBed.Find(_legBed);
        if (bed != null)
            MarkBusy(bed, "не дошёл (" + why + ")");
        else
            _bedBusy[_legBed] = now + ResidentStock.BusySeconds;
        _legBed = "";
        if (_carry > 0)
        {
            StartLeg(Job.Returning);
            return;
        }
        SetJob(Job.Idle);
        _nextWork = now + Mathf.Min(FailReplanSeconds, CheckSeconds());
    }

    /// <summary>
    /// Drops the current leg target together with all busy and asked marks.
    /// </summary>
    private void ResetStock()
    {
        _legBed = "";
        _bedBusy.Clear();
        _bedAsked.Clear();
    }
}
