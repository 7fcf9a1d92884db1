/*
 * Drives a settler's own work in the base: an archer rolling away from the nearest foe and then
 * shooting, harvesting ripe crops with optional replanting, and emptying hives and sap collectors.
 * Each task is planned once and then stepped each tick. DodgeTick starts a roll and DodgeMotion
 * moves it and fires at its end. PlanHarvest fills _crops and starts a leg, and StepToCrop,
 * StepPlant and NextCrop work through that list until EndTrip. PlanHives fills _hives for
 * StepToHive in the same way. Every pick or extraction records a drop spot through MarkDrops.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Renegades;

internal sealed partial class Resident : MonoBehaviour
{
    /// <summary>Только лучник уворачивается от подошедших врагов.</summary>
    private bool IsArcher()
    {
        // The tag is looked up lazily and cached. If the component is missing, the lookup runs
        // again on each call.
        if (_tag == null)
        {
            _tag = GetComponent<RenegadeTag>();
        }

        // A missing tag counts as not an archer.
        return _tag != null && _tag.Role == Core.RenegadeRole.Archer;
    }

    /// <summary>С луком в руках, и это не инструмент.</summary>
    private bool BowInHand()
    {
        // With no Humanoid there is no weapon, so the answer is false. A bow is also rejected
        // while HoldsTool is set.
        ItemDrop.ItemData weapon = _humanoid != null ? _humanoid.GetCurrentWeapon() : null;
        return weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow && !HoldsTool;
    }

    /// <summary>Перекат от ближайшего врага: направление выбирается среди свободных.</summary>
    private void DodgeTick(float now)
    {
        // One roll at a time: a roll in progress, the dodge switch being off, or a non-archer all
        // end the tick here.
        if (_dodging || !DodgeOn || !IsArcher())
        {
            return;
        }
        // Fetched here because BowInHand below and the StartAttack call at the end of the roll
        // both read _humanoid.
        if (_humanoid == null)
        {
            _humanoid = GetComponent<Humanoid>();
        }

        float range = ResidentConfig.DodgeRange.Value;
        Vector3 pos = transform.position;
        Character threat = null;
        float threatDist = float.MaxValue;
        // Keeps the foe nearest on the horizontal plane, because DistanceXZ ignores height. For
        // example, with foes at 3.2 m and 5.0 m, the 3.2 m one becomes the threat and threatDist
        // is 3.2.
        foreach (Character c in FoesNear(pos, range))
        {
            float d = Utils.DistanceXZ(c.transform.position, pos);
            if (d < threatDist)
            {
                threatDist = d;
                threat = c;
            }
        }

        // В атаке, в воздухе, в оглушении или уже в перекате увернуться нельзя.
        bool busy = _character.InAttack() || !_character.IsOnGround() || _character.IsStaggering() || _character.InDodge();
        // With no foe in range nothing happens. Otherwise the decision is left to Should, which
        // gets the bow and busy flags, the distance, the range, the time and the cooldown moment.
        if (threat == null || !Core.ResidentDodge.Should(true, true, BowInHand(), busy, threatDist, range, now, _dodgeReady))
        {
            return;
        }

        Vector3 aim = transform.forward;
        Vector3 outAt = threat.transform.position;
        // Pick is given the resident's position, the threat's position and the facing. For each
        // candidate heading it calls CanRoll from the current position, and it returns null when
        // no candidate passes.
        Core.DodgeDir dir = Core.ResidentDodge.Pick(pos.x, pos.z, outAt.x, outAt.z, aim.x, aim.z,
            (x, z) => CanRoll(pos, new Vector3(x, 0f, z)));
        // The full cooldown is set before the direction is known. When nothing is free, it is cut
        // to one second so a cornered archer checks again soon.
        _dodgeReady = now + ResidentConfig.DodgeCooldown.Value;
        if (dir == null)
        {
            Diag("перекат: некуда (враг " + threat.m_name + " в " + threatDist.ToString("0.0") + " м)");
            _dodgeReady = now + 1f;
            return;
        }

        Vector3 head = new Vector3(dir.X, 0f, dir.Z);
        Character victim = _ai.GetTargetCreature();
        // The shot after the roll goes to the AI's current target if that target is alive,
        // otherwise to the foe it rolled from.
        _dodgeTarget = victim != null && !victim.IsDead() ? victim : threat;
        _dodgeFrom = pos;
        // The end point is 4.5 times the picked direction vector. This matches Length in CanRoll,
        // so the path that was checked is the path that is travelled.
        _dodgeTo = pos + head * Core.ResidentDodge.Distance;
        _dodgeStart = now;
        // Marks a window that ends 0.5 s after the roll starts.
        _dodgeInvincibleUntil = now + Core.ResidentDodge.InvincibleSeconds;
        _dodging = true;
        // The body faces the roll direction before the "dodge" trigger fires.
        transform.rotation = Quaternion.LookRotation(head);
        Trigger("dodge");
        Diag("перекат от " + threat.m_name + " (" + threatDist.ToString("0.0") + " м) на " + Core.ResidentDodge.Distance.ToString("0.0")
            + " м (" + (dir.Degrees == 0 ? "назад" : dir.Degrees + "°") + "), затем выстрел по " + _dodgeTarget.m_name);
    }

    /// <summary>
    /// Runs each tick during a roll. It slides the resident from _dodgeFrom to _dodgeTo over
    /// ResidentDodge.RollSeconds, then turns and attacks.
    /// </summary>
    private void DodgeMotion(float now)
    {
        if (!_dodging)
        {
            return;
        }
        // Only the owner of a live, valid network object moves it. In any other case the roll is
        // dropped, so DodgeTick can start a new one later.
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || _character == null || _character.IsDead())
        {
            _dodging = false;
            return;
        }

        // Progress runs from 0 to 1 and is clamped. If half of RollSeconds has passed, t is 0.5,
        // SmoothStep gives 0.5, and the body sits halfway along the path.
        float t = Mathf.Clamp01((now - _dodgeStart) / Core.ResidentDodge.RollSeconds);
        Vector3 head = _dodgeTo - _dodgeFrom;
        if (head.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(new Vector3(head.x, 0f, head.z));
        }

        // SmoothStep: плавно трогается с места и плавно останавливается в точке.
        float eased = Mathf.SmoothStep(0f, 1f, t);
        // Only X and Z are moved. Height comes from the Rigidbody, or from the transform if there
        // is no body, so the resident keeps its current ground height.
        Vector3 pos = Vector3.Lerp(_dodgeFrom, _dodgeTo, eased);
        Rigidbody body = _character.GetComponent<Rigidbody>();
        Vector3 feet = body != null ? body.position : transform.position;
        Vector3 step = new Vector3(pos.x, feet.y, pos.z);
        // The body and the transform are both set, so they hold the same spot for this tick.
        if (body != null)
        {
            body.position = step;
        }
        transform.position = step;

        // Until the clamped progress reaches exactly 1, the roll keeps moving and nothing is
        // fired.
        if (t < 1f)
        {
            return;
        }

        // Перекат окончен — теперь стреляем.
        _dodging = false;
        // The roll state and the target are cleared before the attack, so every path below ends
        // the roll exactly once.
        Character target = _dodgeTarget;
        _dodgeTarget = null;
        // No shot is made if the target died or vanished during the roll, or if the bow is no
        // longer in hand.
        if (target == null || target.IsDead() || !BowInHand())
        {
            Diag("перекат: выстрела нет (" + (target == null || target.IsDead() ? "цели нет" : "лука в руках нет") + ")");
            return;
        }

        // The resident turns toward the target on the horizontal plane only.
        Vector3 turn = target.transform.position - transform.position;
        turn.y = 0f;
        if (turn.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.LookRotation(turn);
        }

        // The result of StartAttack is only logged. False means the game did not begin the attack.
        bool started = _humanoid.StartAttack(target, false);
        Diag("перекат окончен — выстрел по " + target.m_name + (started ? "" : " не начат (игра отказала)"));
    }

    /// <summary>
    /// Куда можно откатиться: на пути нет препятствия, под ногами по всей длине — твёрдая земля
    /// не над водой, и опора безопасна.
    /// </summary>
    private bool CanRoll(Vector3 from, Vector3 heading)
    {
        // The layer mask is static and built on first use, then shared by every resident.
        if (s_dodgeMask == 0)
        {
            s_dodgeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }

        const float Length = 4.5f;
        // A ray at 0.9 m height along the heading, reaching 0.5 beyond the roll length, rejects
        // any heading that hits something.
        if (Physics.Raycast(from + Vector3.up * 0.9f, heading, Length + 0.5f, s_dodgeMask))
        {
            return false;
        }

        // Земля перед ногами: три пробы вдоль пути.
        float ground = from.y;
        // Probes at one, two and three thirds of the length, which is 1.5, 3 and 4.5 for a unit
        // heading. Each ray starts 1.8 above the last ground hit and reaches 3.3 down, so it finds
        // ground from 1.8 above to 1.5 below the previous probe.
        for (int i = 1; i <= 3; i++)
        {
            Vector3 at = from + heading * (Length * i / 3f);
            if (!Physics.Raycast(new Vector3(at.x, ground + 1.5f + 0.3f, at.z), Vector3.down, out RaycastHit hit,
                3.3f, s_dodgeMask) || !AboveWater(hit.point))
            {
                // No ground hit, or ground over water, rules out the heading.
                return false;
            }

            // The probe height follows the ground, so a gentle slope passes step by step.
            ground = hit.point.y;
            // Each probe point is also checked by GroundSafe against the starting height. The out
            // value is not used.
            if (!GroundSafe(at, from.y, out _))
            {
                return false;
            }
        }

        // The last check is at a point RollMargin beyond the end of the roll.
        return GroundSafe(from + heading * (Length + RollMargin), from.y, out _);
    }

    /// <summary>
    /// Таблица «предмет культиватора → что сажается»: строится из культиватора и
    /// кэшируется на время, чтобы не обходить его на каждом ходу.
    /// </summary>
    private static Core.CropTable Crops()
    {
        // The cached table is reused while less than TableSeconds old. The now >= s_tableAt test
        // forces a rebuild if the stored time lies ahead of the clock.
        float now = Time.time;
        if (s_table != null && now >= s_tableAt && now - s_tableAt < TableSeconds)
        {
            return s_table;
        }

        // The time is stamped before the build, so even an empty result (no cultivator) is kept
        // for TableSeconds.
        s_tableAt = now;
        List<Core.CultivatorPiece> pieces = [];
        // Each step tolerates a missing link. If the cultivator or its piece table is absent, the
        // list stays empty and Build gets nothing.
        GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Cultivator") : null;
        ItemDrop toolItem = tool != null ? tool.GetComponent<ItemDrop>() : null;
        PieceTable build = toolItem != null ? toolItem.m_itemData.m_shared.m_buildPieces : null;
        if (build != null && build.m_pieces != null)
        {
            foreach (GameObject prefab in build.m_pieces)
            {
                if (prefab == null)
                {
                    continue;
                }
                Piece piece = prefab.GetComponent<Piece>();
                Plant plant = prefab.GetComponent<Plant>();
                // One entry per cultivator piece. NeedCultivated is set if either the plant or the
                // piece asks for tilled soil, and Attached is set when the plant has a positive
                // attach distance.
                Core.CultivatorPiece entry = new()
                {
                    Name = prefab.name,
                    IsPickable = prefab.GetComponent<Pickable>() != null,
                    IsPlant = plant != null,
                    Harvest = piece != null && piece.m_harvest,
                    NeedCultivated = (plant != null && plant.m_needCultivatedGround)
                        || (piece != null && piece.m_cultivatedGroundOnly),
                    Attached = plant != null && plant.m_attachDistance > 0f,
                };
                // Only grown forms that carry a Pickable are listed, because those are what a
                // resident can pick.
                if (plant != null && plant.m_grownPrefabs != null)
                {
                    foreach (GameObject grown in plant.m_grownPrefabs)
                    {
                        if (grown != null && grown.GetComponent<Pickable>() != null)
                        {
                            entry.Grown.Add(grown.name);
                        }
                    }
                }

                if (piece != null && piece.m_resources != null)
                {
                    // Records each resource's prefab name and amount. Entries without a resource
                    // item are skipped.
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        if (requirement != null && requirement.m_resItem != null)
                        {
                            entry.Cost.Add(new Core.FarmCost
                            {
                                Item = requirement.m_resItem.gameObject.name,
                                Amount = requirement.m_amount,
                            });
                        }
                    }
                }

                pieces.Add(entry);
            }
        }

        // Grown is keyed by prefab name and Placed is a set of names, which PlanHarvest checks for
        // each found pickable.
        s_table = Core.ResidentFarm.Build(pieces);
        // В журнал — только когда размер таблицы изменился.
        if (s_table.Count != s_tableLogged)
        {
            // The summary is logged only when the table's size changes from the last logged size,
            // so periodic rebuilds stay quiet.
            s_tableLogged = s_table.Count;
            int regrow = 0;
            // Counts the grown crops that have a sapling to replant.
            foreach (Core.CropEntry entry in s_table.Grown.Values)
            {
                if (entry.Sapling.Length > 0)
                {
                    regrow++;
                }
            }

            Plugin.Log.LogInfo("Отступники: житель — таблица культур из культиватора: выращиваемых " +
                s_table.Grown.Count + " (перепосадка у " + regrow + "), сажаемых напрямую " + s_table.Placed.Count +
                (build == null ? " (культиватора нет в ObjectDB)" : ""));
        }

        return s_table;
    }

    /// <summary>Вспаханная ли земля под точкой.</summary>
    private static bool Cultivated(Vector3 at)
    {
        Heightmap hmap = Heightmap.FindHeightmap(at);
        return hmap != null && hmap.IsCultivated(at);
    }

    /// <summary>
    /// Урожай в радиусе работ: спелые посадки из таблицы культур, план похода и,
    /// если нужно, сперва за семенами для перепосадки.
    /// </summary>
    private bool PlanHarvest(Vector3 home, StringBuilder why)
    {
        // With harvesting switched off, this returns false without adding a reason.
        if (!ResidentConfig.Harvest.Value)
        {
            return false;
        }

        // Picking goes through RPC_Pick, which needs a local player, so without one no trip is
        // planned.
        if (Player.m_localPlayer == null)
        {
            why.Append("; урожай: нет локального игрока (RPC_Pick его требует)");
            return false;
        }

        // An empty table means nothing can be recognized as a crop.
        Core.CropTable table = Crops();
        if (table.Count == 0)
        {
            why.Append("; урожай: таблица культур пуста");
            return false;
        }

        float radius = ResidentConfig.WorkRadius.Value;
        // Посадки — из сканера, если он есть, иначе из физического сферического запроса.
        List<Pickable> scanned = _scan != null ? _scan.Crops() : null;
        // Candidates come from the scanner list when there is one. Otherwise they come from a
        // sphere query into the shared s_hits buffer, whose count is capped at the buffer's
        // length.
        int count;
        if (scanned != null)
        {
            count = scanned.Count;
        }
        else
        {
            if (s_cropMask == 0)
            {
                s_cropMask = LayerMask.GetMask("Default", "Default_small", "piece", "piece_nonsolid", "item");
            }
            count = Physics.OverlapSphereNonAlloc(home, radius, s_hits, s_cropMask);
        }

        HashSet<Pickable> seen = [];
        List<Pickable> all = [];
        List<Core.CropInfo> spots = [];
        // Стопка на руках — тоже запас.
        System.Func<string, int> stockOf = item => InStock(item) + (item == _carryItem ? _carry : 0);
        // A missing config entry counts as false. stockOf above adds the carried stack when it is
        // the same item, so seeds in hand count as stock.
        bool needSeeds = ResidentConfig.HarvestNeedsSeeds != null && ResidentConfig.HarvestNeedsSeeds.Value;
        for (int i = 0; i < count; i++)
        {
            Pickable pick;
            if (scanned != null)
            {
                // Scanner entries are filtered by radius here, while sphere hits are already
                // within the radius.
                if (!ResidentScan.Within(scanned[i], home, radius))
                {
                    continue;
                }
                pick = scanned[i];
            }
            else
            {
                Collider hit = s_hits[i];
                // A single plant can have several colliders, so the Pickable is found in the
                // parents and deduplicated through seen.
                pick = hit != null ? hit.GetComponentInParent<Pickable>() : null;
            }
            if (pick == null || !seen.Add(pick))
            {
                continue;
            }
            GameObject go = pick.gameObject;
            string prefab = Utils.GetPrefabName(go);
            // Only prefabs listed in the crop table are harvested.
            if (!table.Grown.ContainsKey(prefab) && !table.Placed.Contains(prefab))
            {
                continue;
            }
            ZNetView nview = go.GetComponent<ZNetView>();
            // Skips crops without a valid network view and crops that cannot be picked right now.
            // Every crop that passes is ripe, so Ripe is always true.
            if (nview == null || !nview.IsValid() || !pick.CanBePicked())
            {
                continue;
            }
            Vector3 at = go.transform.position;
            Piece piece = go.GetComponent<Piece>();
            // Id is the crop's index in all, which lets the plan's crop ids be mapped back to
            // Pickable objects later.
            spots.Add(new Core.CropInfo
            {
                Id = all.Count,
                X = at.x,
                Z = at.z,
                Prefab = prefab,
                Ripe = true,
                InWard = ResidentWards.Permitting(at, _creator) != null,
                Cultivated = Cultivated(at),
                Creator = piece != null ? piece.GetCreator() : 0L,
            });
            all.Add(pick);
        }

        // Returns the trip, or null. It also reports in missed any seed that could not be found in
        // stock.
        Core.HarvestTrip plan = Core.ResidentFarm.PlanHarvest(table, spots, home.x, home.z, ResidentConfig.WorkRadius.Value,
            HarvestPerTripNow, ResidentConfig.Replant.Value, stockOf, _taken, _workers, needSeeds, out string missed);
        // A seed shortage always raises a remark. The planning note is added only when no trip was
        // planned at all.
        if (missed != null)
        {
            RaiseRemark(Core.ResidentRemark.WaitSeeds, missed);
            if (plan == null)
            {
                // Только на пустой вылазке.
                PlanNote("seedwait", missed);
            }

            if (Dbg)
            {
                why.Append("; урожай: семян ").Append(missed).Append(" нет в лежанках — грядку не трогаю");
            }
        }

        // The debug list shows at most 8 spots and then an ellipsis.
        if (Dbg)
        {
            why.Append(scanned != null ? "; урожай: посадок в скане " : "; урожай: коллайдеров ")
                .Append(count).Append(scanned == null && count >= s_hits.Length ? " (буфер полон)" : "")
                .Append(", спелых из таблицы культур ").Append(spots.Count).Append(':');
            int shown = 0;
            foreach (Core.CropInfo spot in spots)
            {
                if (shown++ >= 8)
                {
                    why.Append(" …");
                    break;
                }

                why.Append(" {").Append(spot.Prefab).Append(" ward=").Append(spot.InWard)
                    .Append(" вспахано=").Append(spot.Cultivated)
                    .Append(" создатель=").Append(spot.Creator)
                    .Append(" вид=").Append(Core.ResidentFarm.Classify(table, spot.Prefab, spot.Cultivated, spot.Creator)).Append('}');
            }

            why.Append("; поход за урожаем=").Append(plan == null ? "нет" : plan.Prefab + " ×" + plan.Crops.Count
                + " клеток " + plan.Cells.Count + (plan.SeedTake > 0
                    ? ", росток " + plan.Sapling + ", семян " + plan.SeedItem + " " + plan.SeedTake
                    : ", без перепосадки"));
        }

        if (plan == null)
        {
            return false;
        }

        // A null result becomes an empty string, so an empty _noSeeds means nothing is missing.
        _noSeeds = Core.ResidentStatus.MissingSeeds(table, plan, ResidentConfig.Replant.Value) ?? "";
        if (_noSeeds.Length > 0)
        {
            RaiseRemark(Core.ResidentRemark.NoSeeds, _noSeeds);
        }

        _harvest = plan;
        _crops.Clear();
        // Plan ids are indexes into all, taken in the plan's order.
        foreach (int id in plan.Crops)
        {
            _crops.Add(all[id]);
        }

        // The per-trip counters start from zero, and NextCrop reports them when the trip ends.
        _cropIndex = 0;
        _picked = 0;
        _planted = 0;
        // The plan's cells are claimed before walking.
        ClaimTargets(plan.Cells, "урожай " + plan.Prefab + " ×" + plan.Crops.Count + ", клеток " + plan.Cells.Count);
        // When the plan needs seeds taken from stock, the first leg goes to the bed to take that
        // item and count, and the crop leg follows.
        if (plan.SeedTake > 0)
        {
            // Сперва к лежанке за семенами, потом к грядке.
            _takeItem = plan.SeedItem;
            // SeedTake is how many seeds to take from the bed.
            _takeCount = plan.SeedTake;
            _afterBed = Job.ToCrop;
            StartLeg(Job.ToBed);
        }
        else
        {
            StartLeg(Job.ToCrop);
        }

        return true;
    }

    /// <summary>Текущая посадка — такая, у которой ещё можно сорвать, и в обереге.</summary>
    private Pickable CurrentCrop()
    {
        // Moves past crops that are gone, no longer pickable, lack a valid view, or are no longer
        // in a permitting ward. The index stays on the first usable crop, so repeated calls do not
        // skip it.
        while (_cropIndex < _crops.Count)
        {
            Pickable crop = _crops[_cropIndex];
            if (crop != null && crop.CanBePicked())
            {
                ZNetView nview = crop.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && ResidentWards.Permitting(crop.transform.position, _creator) != null)
                {
                    return crop;
                }
            }

            _cropIndex++;
        }

        return null;
    }

    /// <summary>
    /// Moves to the next crop. If one is usable, a new leg starts. Otherwise the trip totals are
    /// logged and the trip ends.
    /// </summary>
    private void NextCrop()
    {
        _cropIndex++;
        if (CurrentCrop() != null)
        {
            StartLeg(Job.ToCrop);
            return;
        }

        Diag("урожай: собрано " + _picked + ", посажено " + _planted + (_harvest != null ? " (" + _harvest.Prefab + ")" : "") +
            ", несёт " + _carry + " " + _carryItem);
        EndTrip(CheckSeconds());
    }

    /// <summary>Перепосадка этой вылазки: росток задуман и семян в стопке хватает на посадку.</summary>
    private bool Replanting => _harvest != null && _harvest.SeedAmount > 0 && _harvest.Sapling.Length > 0 &&
        _carryItem == _harvest.SeedItem && _carry >= _harvest.SeedAmount;

    /// <summary>
    /// Runs each tick of the crop leg. The target point follows the current crop until the resident
    /// is near it.
    /// </summary>
    private void StepToCrop()
    {
        Pickable crop = CurrentCrop();
        if (crop == null || _harvest == null)
        {
            // Setting the index to the last slot lets NextCrop push it past the end, which drops
            // every remaining crop and ends the trip. With 5 crops, the index becomes 4, then 5,
            // and CurrentCrop returns null.
            _cropIndex = _crops.Count - 1;
            NextCrop();
            return;
        }

        _point = crop.transform.position;
        if (!Near(transform.position, _point))
        {
            return;
        }

        DiagLeg("StepToCrop: дошёл до " + crop.gameObject.name + ", несёт " + _carry + " " + _carryItem);
        // RPC_Pick требует локального игрока.
        if (Player.m_localPlayer == null)
        {
            // The pick RPC cannot run without a local player, so the rest of the trip is dropped.
            _cropIndex = _crops.Count - 1;
            NextCrop();
            return;
        }

        // When the trip must replant and the carried seeds cannot cover even one more planting,
        // the remaining crops are left alone.
        if (_harvest.SeedsRequired && Core.ResidentFarm.Replantable(_harvest, _carryItem, _carry) <= 0)
        {
            // Семена для перепосадки кончились — остальное не трогаем.
            Diag("урожай: семена " + _harvest.SeedItem + " кончились — остальное не трогаю");
            _cropIndex = _crops.Count - 1;
            NextCrop();
            return;
        }

        ZNetView nview = crop.GetComponent<ZNetView>();
        // Ownership is claimed first. If another peer keeps it, this crop is skipped and the trip
        // moves on.
        nview.ClaimOwnership();
        if (!nview.IsOwner())
        {
            NextCrop();
            return;
        }

        // Replanting is allowed only when this crop is the trip's own prefab and Classify, called
        // with creator 0, calls it Grown.
        bool grown = Utils.GetPrefabName(crop.gameObject) == _harvest.Prefab;
        // Перепосаживается только выращенная культура.
        bool replanted = grown &&
            Core.ResidentFarm.Classify(Crops(), _harvest.Prefab, Cultivated(crop.transform.position), 0L) == Core.CropKind.Grown;
        // The spot is stored for TryPlant. The crop's item prefab is read before the pick and is
        // used for the farmer bonus.
        _plantAt = crop.transform.position;
        GameObject sown = crop.m_itemPrefab;
        Swing(_plantAt);
        nview.InvokeRPC("RPC_Pick", 0);
        // The spot where the pick drops its items is recorded so it can be collected later.
        MarkDrops(_plantAt);
        if (Bonus(Core.ResidentSpecialty.Farmer, ResidentConfig.FarmerBonusChance))
        {
            // Фермер иногда получает лишний урожай.
            SpawnBonus(sown, _plantAt, "урожай");
        }

        // Picks count toward the trip total whether or not a replant follows.
        _picked++;
        // Перепосадка — после задержки, когда снятие уже дошло.
        if (replanted && Replanting)
        {
            // Replanting, which needs the planned sapling and at least SeedAmount of the seed in
            // the carried stack, is delayed by PlantDelay so the pick has gone through before the
            // sapling is placed.
            _plantDue = Time.time + PlantDelay;
            SetJob(Job.Planting);
            return;
        }

        NextCrop();
    }

    /// <summary>По истечении — перепосадка лунки и следующая посадка.</summary>
    private void StepPlant(float now)
    {
        // StepPlant waits here until the delay has run out.
        if (now < _plantDue)
        {
            return;
        }

        // Replanting is checked again at planting time, and finally makes sure NextCrop runs even
        // if TryPlant throws, so the trip keeps moving.
        try
        {
            if (Replanting)
            {
                TryPlant();
            }
        }
        finally
        {
            NextCrop();
        }
    }

    /// <summary>Почему росток здесь не примется (null — можно).</summary>
    private static string PlantBlocked(Plant plant, Piece piece, Vector3 at)
    {
        // Returns a short reason, or null when planting is allowed. The checks run in order:
        // tilled soil, biome, heat, cold, roof and crowding.
        Heightmap hmap = Heightmap.FindHeightmap(at);
        if (plant.m_needCultivatedGround || piece.m_cultivatedGroundOnly)
        {
            if (hmap == null || !hmap.IsCultivated(at))
            {
                return "земля не вспахана";
            }
        }

        Heightmap.Biome biome = hmap != null ? hmap.GetBiome(at, 0.02f, false) : Heightmap.FindBiome(at);
        // The plant's biome mask must include the local biome. A piece biome limit of zero means
        // no limit from the piece.
        if ((biome & plant.m_biome) == 0 || (piece.m_onlyInBiome != 0 && (biome & piece.m_onlyInBiome) == 0))
        {
            return "чужой биом " + biome;
        }

        // Жара и холод не мешают под куполом щита.
        if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(at))
        {
            // AshLands needs heat tolerance, unless the spot is inside a shield.
            return "жарко";
        }

        // DeepNorth and Mountain need cold tolerance, unless the spot is inside a shield.
        if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)
            && !ShieldGenerator.IsInsideShield(at))
        {
            return "холодно";
        }

        // Крыша над лункой или что-то рядом в радиусе роста — росток не примется.
        if (s_roofMask == 0)
        {
            // Both masks are built together, so testing s_roofMask is enough to know that both
            // exist.
            s_roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            s_spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        // Any hit straight up within 100 units counts as a roof.
        if (Physics.Raycast(at, Vector3.up, 100f, s_roofMask))
        {
            return "крыша";
        }

        // Within the grow radius, any collider with no Plant blocks planting, and so does a
        // healthy Plant. Other plants are ignored, and hits beyond the s_space buffer are not
        // seen.
        int found = Physics.OverlapSphereNonAlloc(at, plant.m_growRadius, s_space, s_spaceMask);
        for (int i = 0; i < found; i++)
        {
            Collider hit = s_space[i];
            if (hit == null)
            {
                continue;
            }

            Plant beside = hit.GetComponent<Plant>();
            if (beside == null || beside.GetStatus() == Plant.Status.Healthy)
            {
                return "тесно (" + hit.gameObject.name + ")";
            }
        }

        return null;
    }

    private void TryPlant()
    {
        // The sapling prefab is looked up by name. Without a Piece and a Plant on it, nothing is
        // planted and no seed is spent.
        GameObject sapling = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_harvest.Sapling) : null;
        Piece piece = sapling != null ? sapling.GetComponent<Piece>() : null;
        Plant plant = sapling != null ? sapling.GetComponent<Plant>() : null;
        if (piece == null || plant == null)
        {
            Diag("посадка: префаба ростка " + _harvest.Sapling + " нет");
            return;
        }

        // The ward is checked again at planting time, because the spot may have left a permitting
        // ward since the pick.
        if (ResidentWards.Permitting(_plantAt, _creator) == null)
        {
            Diag("посадка: место вне оберега");
            return;
        }

        string blocked = PlantBlocked(plant, piece, _plantAt);
        if (blocked != null)
        {
            Diag("посадка " + _harvest.Sapling + " не сделана: " + blocked);
            return;
        }

        Quaternion rot = Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f);
        // Как при постановке игроком: модификаторы земли срабатывают при установке.
        TerrainModifier.SetTriggerOnPlaced(true);
        // Terrain modifiers fire only while this instance is created, and finally switches them
        // off even if Instantiate throws.
        GameObject created;
        try
        {
            created = Instantiate(sapling, _plantAt, rot);
        }
        finally
        {
            TerrainModifier.SetTriggerOnPlaced(false);
        }

        // One planting's worth of seed leaves the carried stack, and WriteCarry follows the
        // change.
        _carry -= _harvest.SeedAmount;
        WriteCarry();
        _planted++;
        Piece placed = created.GetComponent<Piece>();
        ZNetView pnview = created.GetComponent<ZNetView>();
        // Creator data is written only when this peer owns the new object's ZDO.
        if (placed != null && pnview != null && pnview.IsValid() && pnview.IsOwner())
        {
            // Создатель посадки — хозяин жителя, и лежанка-источник.
            ZDO zdo = pnview.GetZDO();
            // The resident's creator id goes into the ZDO. The bed's creator index follows, or -1
            // when the bed is missing or invalid.
            zdo.Set(ZDOVars.s_creator, _creator);
            ResidentBed owner = ResidentBed.Find(_bed);
            int creatorIndex = owner != null && owner.View != null && owner.View.IsValid()
                ? owner.View.GetZDO().GetInt(ZDOVars.s_creatorIndex, -1) : -1;
            zdo.Set(ZDOVars.s_creatorIndex, creatorIndex, false);
            // И поле создателя в самом Piece.
            if (s_pieceCreator == null)
            {
                // A field accessor for the private Piece.m_creator is built once and kept static,
                // so the in-memory Piece matches the ZDO.
                s_pieceCreator = AccessTools.FieldRefAccess<Piece, long>("m_creator");
            }
            s_pieceCreator(placed) = _creator;
        }

        // OnPlaced is called on WearNTear, if present. The IPlaced hooks run only when there is no
        // Piece or the Piece is not flagged for harvest.
        created.GetComponent<WearNTear>()?.OnPlaced();
        if (placed == null || !placed.m_harvest)
        {
            foreach (IPlaced hook in created.GetComponents<IPlaced>())
            {
                hook.OnPlaced();
            }
        }

        // Эффекты постановки из префаба.
        piece.m_placeEffect.Create(_plantAt, rot, created.transform, 1f, -1, new ZDOID());
        // The placement effects from the prefab have already run. The debug line shows how many
        // seeds remain.
        if (Dbg)
        {
            Diag("посажен " + _harvest.Sapling + " (семя " + _harvest.SeedItem + " −" + _harvest.SeedAmount + ", осталось " + _carry + ")");
        }
    }

    /// <summary>Уровень продукта в ZDO — 0, если ZDO ещё нет.</summary>
    private static int Level(Component c)
    {
        // Reads the product level from the ZDO. A null component or an invalid view gives 0.
        ZNetView nview = c != null ? c.GetComponent<ZNetView>() : null;
        return nview != null && nview.IsValid() ? nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    /// <summary>
    /// Ульи (мёд) и сокосборники (сок) в радиусе работ: каждый с готовым продуктом
    /// в обереге — своя работа.
    /// </summary>
    private bool PlanHives(Vector3 home, StringBuilder why)
    {
        // With both honey and sap switched off, there is nothing to plan.
        bool bees = ResidentConfig.Bees.Value;
        bool sap = ResidentConfig.Sap.Value;
        if (!bees && !sap)
        {
            return false;
        }

        List<Component> found = [];
        List<Core.HiveInfo> infos = [];
        float radius = ResidentConfig.WorkRadius.Value;
        // Without a scanner the list is empty and no hive trip is planned.
        foreach (Component hive in _scan != null ? _scan.Hives : new List<Component>())
        {
            if (!ResidentScan.Within(hive, home, radius))
            {
                continue;
            }

            // A Beehive is governed by the honey switch and every other component by the sap
            // switch. Hives already taken are skipped.
            if ((hive is Beehive ? !bees : !sap) || Taken(hive))
            {
                continue;
            }

            Vector3 at = hive.transform.position;
            // Id is the index in found, which the returned ids point back into.
            infos.Add(new Core.HiveInfo
            {
                Id = found.Count,
                X = at.x,
                Z = at.z,
                Level = Level(hive),
                InWard = ResidentWards.Permitting(at, _creator) != null,
            });
            found.Add(hive);
        }

        // PlanHives selects and orders the candidates. Share then divides them among workers by
        // key, using _taken and _workers.
        List<int> ids = Core.ResidentQueue.Share(
            Core.ResidentFarm.PlanHives(infos, home.x, home.z, ResidentConfig.WorkRadius.Value),
            id => KeyOf(found[id]), _taken, _workers);
        if (Dbg)
        {
            why.Append("; ульи и сокосборники: ").Append(found.Count).Append(", с продуктом в обереге ").Append(ids.Count);
        }

        if (ids.Count == 0)
        {
            return false;
        }

        _hives.Clear();
        foreach (int id in ids)
        {
            // Each returned id is mapped back to its component in found.
            _hives.Add(found[id]);
        }

        _hiveIndex = 0;
        // The chosen hives are claimed before the first leg starts.
        ClaimTargets(KeysOf(_hives), "ульи и сокосборники (" + _hives.Count + ")");
        StartLeg(Job.ToHive);
        return true;
    }

    private Component CurrentHive()
    {
        // Skips hives that were emptied since planning, or that are no longer in a permitting
        // ward.
        while (_hiveIndex < _hives.Count)
        {
            Component hive = _hives[_hiveIndex];
            if (hive != null && Level(hive) > 0 && ResidentWards.Permitting(hive.transform.position, _creator) != null)
            {
                return hive;
            }

            _hiveIndex++;
        }

        return null;
    }

    /// <summary>
    /// Runs each tick of the hive leg. It walks to the current hive, extracts, then moves to the
    /// next one or ends the trip.
    /// </summary>
    private void StepToHive()
    {
        Component hive = CurrentHive();
        if (hive == null)
        {
            EndTrip(CheckSeconds());
            return;
        }

        _point = hive.transform.position;
        if (!Near(transform.position, _point))
        {
            return;
        }

        if (Dbg)
        {
            Diag("StepToHive: " + hive.gameObject.name + " уровень " + Level(hive) + " — RPC_Extract");
        }

        ZNetView nview = hive.GetComponent<ZNetView>();
        // Ownership is claimed before RPC_Extract is invoked on the hive's view.
        nview.ClaimOwnership();
        nview.InvokeRPC("RPC_Extract");
        MarkDrops(hive.transform.position);
        if (Bonus(Core.ResidentSpecialty.Farmer, ResidentConfig.FarmerBonusChance))
        {
            // The bonus item is honey for a beehive or the spawn item for a sap collector. It
            // appears at the component's spawn point, or at the hive itself when there is none. A
            // null product is passed when neither is set.
            Beehive beehive = hive as Beehive;
            SapCollector collector = hive as SapCollector;
            GameObject product = beehive != null && beehive.m_honeyItem != null ? beehive.m_honeyItem.gameObject
                : collector != null && collector.m_spawnItem != null ? collector.m_spawnItem.gameObject : null;
            Transform spawn = beehive != null ? beehive.m_spawnPoint : collector != null ? collector.m_spawnPoint : null;
            SpawnBonus(product, spawn != null ? spawn.position : hive.transform.position, "улей/сок");
        }

        // Moves past the hive just emptied. The next usable hive gets a new leg.
        _hiveIndex++;
        if (CurrentHive() != null)
        {
            StartLeg(Job.ToHive);
            return;
        }

        EndTrip(CheckSeconds());
    }

    /// <summary>
    /// A missing config entry means drops are collected. A missing range entry falls back to 64.
    /// </summary>
    private static bool CollectOn => ResidentConfig.CollectDrops == null || ResidentConfig.CollectDrops.Value;
    private static float ChestRange => ResidentConfig.CollectChestRange != null ? ResidentConfig.CollectChestRange.Value : Core.ResidentGather.DefaultChestRange;

    /// <summary>Сетевое время в тиках; 0, когда ZNet ещё нет.</summary>
    private static long NetTicks() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L;

    /// <summary>Запоминает место, где выпала добыча, чтобы потом её собрать.</summary>
    private void MarkDrops(Vector3 at)
    {
        // Nothing is recorded while drop collection is off.
        if (!CollectOn)
        {
            return;
        }

        // A spot is recorded only once network time exists. Each spot stores its position, the
        // network ticks and the local Time.time.
        long now = NetTicks();
        if (now > 0)
        {
            _spots.Add(at.x, at.y, at.z, now, Time.time);
        }
    }
}
