/*
 * Moves a resident toward its current point `_point` and keeps its work targets from clashing with
 * other residents. MoveWithPassage runs each step. It either hands movement to the game's pathing
 * through MoveTo or walks straight, and it asks the `_passage` state object when it is stuck, when
 * to give up and when to jump. GroundSafe, StepSafe and LandingSafe guard against ledges and
 * water, while FindVia, MoveVia, TryOpenDoor, OpenDoor, CheckDoor and LeaveDoor open doors and
 * later close the one held in `_door`. The second half publishes a claim in the resident's own ZDO
 * and reads the others' claims through the shared static `s_residentZdos` set, so ReadQueue,
 * ClaimTargets and QueueTick decide who works which target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Renegades.Core;

namespace Renegades;

internal sealed partial class Resident : MonoBehaviour
{
    /// <summary>Walks toward the current point, either along the game's own path or straight ahead, jumping low obstacles and opening doors on the way.</summary>
    private bool MoveWithPassage(float dt)
    {
        Vector3 pos = base.transform.position;
        // `_passagePoint` is the point the passage state was built for; if the target has moved
        // more than 1 m across, the stuck and jump counters belong to an old goal and are cleared.
        if (Utils.DistanceXZ(_point, _passagePoint) > 1f)
        {
            ResetPassage();
        }
        float distance = Utils.DistanceXZ(_point, pos);
        float now = Time.time;

        // A target within 1.5 m across that still fails Near, for example one 1.2 m away but
        // several metres up, is climbed to rather than walked to, unless the passage has already
        // given up.
        if (distance < 1.5f && ClimbJob && _passage.Mode != PassageMode.GaveUp && !Near(pos, _point))
        {
            Climb(pos, now);
            return true;
        }
        // Close range, both jumping and doors switched off, or a given-up passage all fall back to
        // the game's pathing; Pause keeps the stuck timers from running meanwhile.
        if (distance < 1.5f || (!JumpOn && !DoorsOn) || _passage.Mode == PassageMode.GaveUp)
        {
            _passage.Pause();
            MoveTo(_ai, dt, _point, MoveStopDistance, false);
            return true;
        }

        // In Path mode the game's pathing steers, and Observe watches progress; MoveTo's
        // result goes in as the no-path flag, and a true return from Observe means the mode
        // changed, which is only logged here.
        if (_passage.Mode == PassageMode.Path)
        {
            bool none = MoveTo(_ai, dt, _point, MoveStopDistance, false);
            if (_passage.Observe(now, pos.x, pos.z, distance, none, Blocked(pos, now)))
            {
                Diag("ход: застрял ("
                     + (none ? "пути нет" : "нет продвижения за " + ResidentPassage.PathWindowSeconds + " с")
                     + "), до точки " + distance.ToString("0.0") + " м, задача " + _job + " — иду напрямую");
            }
            DiagWaiting();
            return true;
        }

        // While a jump is committed the resident keeps moving along `_jumpDir` without new probes,
        // so the launch is not steered off mid-air.
        if (_passage.Committed(now))
        {
            _ai.MoveTowards(_jumpDir, true);
            return true;
        }

        // The door search is throttled to once every 2 s and only runs while no detour door is
        // chosen.
        if (DoorsOn && _via is null && now >= _nextViaSearch)
        {
            _nextViaSearch = now + ResidentDoors.ViaSearchSeconds;
            FindVia(pos, distance);
        }
        // MoveVia returns false when the detour door is dropped or passed, so the straight walk
        // below still runs in the same step.
        if (_via is not null && MoveVia(pos, now, dt)) return true;

        // A blocked resident stands still but still feeds Observe with the blocked flag, so lack
        // of progress keeps being counted.
        if (Blocked(pos, now))
        {
            _ai.StopMoving();
            _passage.Observe(now, pos.x, pos.z, distance, false, true);
            DiagWaiting();
            return true;
        }

        // Straight walk: `steer` starts as the flat direction to the point and is only bent when a
        // low obstacle is found.
        Vector3 direct = Flat(_point - pos);
        Vector3 steer = direct;
        bool ahead = false;
        bool wall = false;
        RaycastHit hit = default;
        if (JumpOn)
        {
            // A ray at 0.4 m height finds anything within 1.5 m ahead; a second ray at 1.8 m tells
            // a jumpable low obstacle (first hits, second misses) from a wall above head height
            // (both hit).
            ahead = Physics.Raycast(pos + Vector3.up * KneeHeight, direct, out hit, ProbeAhead, SolidMask);
            wall = ahead && Physics.Raycast(pos + Vector3.up * HeadHeight, direct, ProbeAhead, SolidMask);
            if (ahead && !wall)
            {
                // For a low obstacle the heading is turned using the hit surface's normal, as
                // ResidentPassage.CrossDirection computes it.
                ResidentPassage.CrossDirection(direct.x, direct.z, hit.normal.x, hit.normal.z,
                    out float ax, out float az);
                steer = new Vector3(ax, 0f, az);
            }
        }
        // Ledge and water checks run only on the ground, so a resident already in the air is not
        // stopped by them; the message is logged only when GiveUp reports true.
        if (_character.IsOnGround() && !StepSafe(pos, steer, out string stepWhy))
        {
            _ai.StopMoving();
            if (_passage.GiveUp())
            {
                Diag("ход: впереди " + stepWhy + ", до точки " + distance.ToString("0.0")
                     + " м — напрямую не иду, поход окончен");
            }
            return true;
        }
        // A high hit that belongs to a door is not counted as a wall, so a tall shut door does not
        // end the trip through Wall.
        Door doorAhead = ahead && wall && hit.collider != null
            ? hit.collider.GetComponentInParent<Door>()
            : null;
        // Wall decides from repeated calls whether a head-high wall has blocked long enough; a
        // true result ends the trip here.
        if (_passage.Wall(now, ahead && wall && doorAhead == null))
        {
            Diag("ход: впереди стена выше головы (" +
                (hit.collider != null
                    ? hit.collider.transform.root.name
                    : "?") + ") " + ResidentPassage.WallSeconds
                 + " с, до точки " + distance.ToString("0.0") + " м — поход окончен");
            _ai.StopMoving();
            return true;
        }

        _ai.MoveTowards(steer, true);
        DiagWaiting();
        // After a straight move, Observe may switch mode: GaveUp stops the resident, and Path
        // means straight progress was made so the game's pathing takes over again.
        if (_passage.Observe(now, pos.x, pos.z, distance, false, false))
        {
            if (_passage.Mode == PassageMode.GaveUp)
            {
                Diag("ход: напрямую не продвинулся "
                     + ResidentPassage.MaxFails * ResidentPassage.WindowSeconds + " с подряд (прыжков " + _passage.Jumps
                     + "), до точки " + distance.ToString("0.0") + " м — поход окончен");
                _ai.StopMoving();
                return true;
            }
            if (_passage.Mode == PassageMode.Path)
            {
                Diag("ход: напрямую продвигаюсь (прыжков " + _passage.Jumps
                     + "), до точки " + distance.ToString("0.0") + " м — снова путём игры");
                return true;
            }
        }

        // Doors ahead are probed only while no door is held, at once when something is hit ahead
        // and otherwise every ProbeSeconds.
        if (DoorsOn && _door == null)
        {
            if (ahead || now >= _nextProbe)
            {
                _nextProbe = now + ProbeSeconds;
                if (TryOpenDoor(pos, direct, now)) return true;
            }
        }
        // The door we hold open or the chosen detour door is never treated as something to jump
        // over.
        Door aheadDoor = ahead && hit.collider != null
            ? hit.collider.GetComponentInParent<Door>()
            : null;
        if (ahead && !wall
            && (aheadDoor == null || (aheadDoor != _door && aheadDoor != _via)))
        {
            // The landing is only checked when the resident nearly faces the steer direction and
            // the obstacle is within 0.8 m, i.e. when a jump is about to happen.
            float facing = Vector3.Dot(Flat(transform.forward), steer);
            if (facing >= ResidentPassage.FacingDot && hit.distance <= ResidentPassage.JumpDistance
                && !LandingSafe(pos, steer, hit, out string why))
            {
                _ai.StopMoving();
                if (_passage.GiveUp())
                {
                    Diag("ход: за препятствием " + (hit.collider != null ? hit.collider.transform.root.name : "?")
                         + " " + why + " — не прыгаю, поход окончен");
                }
                return true;
            }
            // ShouldJump makes the final call from grounding, facing, distance and whether a door
            // is ahead.
            if (_passage.ShouldJump(now, JumpOn, _character.IsOnGround(), facing,
                    ahead, hit.distance, aheadDoor != null))
            {
                Jump(steer, hit, facing);
            }
        }
        return true;
    }

    /// <summary>How far we will allow ourselves to fall.</summary>
    private static float MaxDrop => ResidentConfig.MaxDrop != null ? ResidentConfig.MaxDrop.Value : ResidentLedge.DefaultMaxDrop;

    /// <summary>
    /// Without a ZoneSystem the water level is taken as -10000, so in practice no spot counts as
    /// water.
    /// </summary>
    private static float WaterLevel =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;

    /// <summary>Whether a step onto <paramref name="at"/> is safe rather than a ledge or the water - the rule itself is <see cref="ResidentLedge"/>'s.</summary>
    private static bool GroundSafe(Vector3 at, float feetY, out string why)
    {
        // The ray is cast straight down from 1.8 m above the given feet height, not from the
        // ground at the spot, so drops are measured against where we stand now.
        float limit = MaxDrop;
        float water = WaterLevel;
        bool ground = Physics.Raycast(new Vector3(at.x, feetY + ResidentLedge.ProbeUp, at.z), Vector3.down,
            out RaycastHit hit, ResidentLedge.ProbeLength(limit), SolidMask);
        // When the ray finds nothing, the terrain height is passed on so ResidentLedge can still
        // judge the spot; without a ZoneSystem float.MinValue is passed instead.
        float terrain = !ground && ZoneSystem.instance != null
            ? ZoneSystem.instance.GetGroundHeight(at)
            : float.MinValue;
        if (ResidentLedge.SafeGround(ground, ground ? hit.point.y : 0f, feetY, water, limit, terrain))
        {
            why = "";
            return true;
        }
        // The reason text names, in order, a miss deeper than the allowed drop, ground at or below
        // the water level, or a measured drop.
        why = !ground ? "обрыв глубже " + limit.ToString("0.0") + " м"
            : hit.point.y <= water ? "вода"
            : "обрыв " + (feetY - hit.point.y).ToString("0.0") + " м";
        return false;
    }

    /// <summary>Whether every spot a stride along <paramref name="steer"/> will carry us through is walkable.</summary>
    private static bool StepSafe(Vector3 pos, Vector3 steer, out string why)
    {
        // Each fraction marks a spot along a 1.5 m stride; a fraction of 0.5 tests the point 0.75
        // m ahead, at our current feet height. The first unsafe spot ends the check with its
        // reason.
        foreach (float fraction in ResidentLedge.StepFractions)
        {
            if (!GroundSafe(
                pos + steer * (MaxStep * fraction), pos.y, out why))
                return false;
        }
        why = "";
        return true;
    }

    /// <summary>Whether the ground just past the thing ahead of us is safe to land on.</summary>
    private static bool LandingSafe(Vector3 pos, Vector3 steer, RaycastHit hit, out string why)
        => GroundSafe(hit.point + steer * ResidentLedge.JumpLanding, pos.y, out why);

    /// <summary>Starts a jump in <paramref name="dir"/>, adding a forward boost to the speed we already have.</summary>
    private void Jump(Vector3 dir, RaycastHit hit, float facing)
    {
        // `_jumpDir` is what the committed-jump branch of MoveWithPassage keeps moving along.
        _jumpDir = dir;
        _character.Jump(false);

        float boost = 0f;
        Rigidbody body = _character.GetComponent<Rigidbody>();
        // The boost is only added when the body is already rising faster than 1 m/s, i.e. the jump
        // took effect; LaunchBoost gets the current speed along `dir`.
        if (body != null && body.linearVelocity.y > 1f)
        {
            Vector3 v = body.linearVelocity;
            boost = ResidentPassage.LaunchBoost(Vector3.Dot(new Vector3(v.x, 0f, v.z), dir));
            if (boost > 0f)
            {
                body.linearVelocity = v + dir * boost;
            }
        }

        if (Dbg)
        {
            Diag("ход: прыжок через " + (hit.collider != null
                     ? hit.collider.transform.root.name
                     : "?") + " (до препятствия " + hit.distance.ToString("0.00") + " м, лицом "
                 + facing.ToString("0.00") + ", толчок вперёд +" + boost.ToString("0.0")
                 + " м/с, прыжок №" + _passage.Jumps + ")");
        }
    }

    /// <summary>
    /// Looks for a usable door near the point we are heading for whose detour is worth taking, and heads for the shortest one.
    /// The side we stand on is kept so that passing through can be told.
    /// </summary>
    private void FindVia(Vector3 pos, float straight)
    {
        // Doors are searched within 16 m of the target point rather than of the resident, using
        // the shared static buffer.
        int hits = Physics.OverlapSphereNonAlloc(_point, ResidentDoors.SearchRadius,
            s_viaHits, SolidMask);
        s_viaDoors.Clear();
        for (int i = 0; i < hits; i++)
        {
            Door d = s_viaHits[i] != null ? s_viaHits[i].GetComponentInParent<Door>() : null;
            // A door often has several colliders, so each door is kept only once.
            if (d != null && !s_viaDoors.Contains(d)) s_viaDoors.Add(d);
        }
        Door via = null;
        Vector3 viaCenter = Vector3.zero;
        float best = float.MaxValue;
        foreach (Door d in s_viaDoors)
        {
            // Doors that timed out before in MoveVia are in `_viaSkip` and are never picked again.
            if (_viaSkip.Contains(d.GetInstanceID())) continue;
            ZNetView view = d.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            // The ward result and the door's key, passage and cannot-close flags are all left to
            // ResidentDoors.Usable to weigh.
            bool permitted = ResidentWards.Permitting(d.transform.position, _creator) != null;
            if (!ResidentDoors.Usable(ResidentDoors.IsPassage(Utils.GetPrefabName(d.gameObject)),
                    d.m_keyItem != null, d.m_canNotBeClosed, permitted)) continue;
            Vector3 center = DoorCenter(d, view);
            float across = Utils.DistanceXZ(pos, center);
            float beyond = Utils.DistanceXZ(center, _point);
            // WorthVia compares the detour (to the door, then on to the point) with the straight
            // distance; among doors that pass, the shortest detour wins.
            if (!ResidentDoors.WorthVia(across, beyond, straight)) continue;
            if (across + beyond < best)
            {
                via = d;
                viaCenter = center;
                best = across + beyond;
            }
        }
        s_viaDoors.Clear();
        if (via == null) return;

        _via = via;
        _viaCenter = viaCenter;
        _viaNormal = Flat(via.transform.forward);
        // The sign of `_viaSide` records which side of the door's plane we start on; a value too
        // close to zero is forced to -0.05 so PassedThrough always has a definite side to compare
        // with.
        _viaSide = Vector3.Dot(_viaNormal, pos - viaCenter);
        if (Mathf.Abs(_viaSide) < 0.05f) _viaSide = -0.05f;
        // `_viaUntil` is the deadline after which MoveVia abandons this door.
        _viaUntil = Time.time + ResidentDoors.ViaSeconds;
        Diag("ход: иду через дверь " + via.gameObject.name + " (до неё "
             + Utils.DistanceXZ(pos, viaCenter).ToString("0.0") + " м, путь "
             + best.ToString("0.0") + " м против " + straight.ToString("0.0") + " м напрямую)");
    }

    /// <summary>Where the door is: its own place when open, and when shut the middle of its solid colliders at the door's height.</summary>
    private static Vector3 DoorCenter(Door d, ZNetView view)
    {
        // A nonzero state is treated as open, and then the door's own position is used.
        if (view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return d.transform.position;

        bool any = false;
        Bounds b = new Bounds();
        foreach (Collider c in d.GetComponentsInChildren<Collider>())
        {
            if (c == null || !c.enabled || c.isTrigger) continue;
            // The centre comes from the union of all enabled, non-trigger colliders, with its
            // height put back to the door's own height.
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        if (!any) return d.transform.position;
        Vector3 center = b.center;
        center.y = d.transform.position.y;
        return center;
    }

    /// <summary>Walks to the spot on our side of the door, opens it, and goes through; gives the door up if that takes too long.</summary>
    private bool MoveVia(Vector3 pos, float now, float dt)
    {
        // A destroyed or invalid door is dropped and control goes back to the straight walk.
        ZNetView view = _via != null ? _via.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            _via = null;
            return false;
        }
        float beyond = Vector3.Dot(_viaNormal, pos - _viaCenter);
        // Once we are on the other side of the door's plane, the passage state is reset and
        // re-anchored to the current point so the check at the top of MoveWithPassage does not
        // reset it again.
        if (ResidentDoors.PassedThrough(_viaSide, beyond))
        {
            Diag("ход: прошёл через дверь " + _via.gameObject.name + " — дальше обычным путём");
            _via = null;
            Vector3 goal = _point;
            _passage.Reset();
            _passagePoint = goal;
            return false;
        }
        if (now > _viaUntil)
        {
            Diag("ход: через дверь " + _via.gameObject.name + " не прошёл за " + ResidentDoors.ViaSeconds
                 + " с — иду напрямую");
            // A door not passed in time is remembered in `_viaSkip` and the passage is paused
            // rather than reset.
            _viaSkip.Add(_via.GetInstanceID());
            _via = null;
            _passage.Pause();
            return false;
        }
        // `outSide` is +1 or -1 for the side we started on; the approach spot is 1.2 m out on that
        // side and the exit spot 1.5 m out on the far side.
        float outSide = _viaSide < 0f ? -1f : 1f;
        if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
        {
            Vector3 start = _viaCenter + _viaNormal * (outSide * ResidentDoors.ApproachDistance);
            if (Utils.DistanceXZ(pos, start) > ResidentDoors.ApproachReach)
            {
                // When MoveTo returns true, the resident steers straight at the approach spot
                // instead.
                if (MoveTo(_ai, dt, start, 0.5f, false))
                {
                    _ai.MoveTowards(Flat(start - pos), false);
                }
                return true;
            }
            _ai.LookTowards(-_viaNormal * outSide);
            _ai.StopMoving();
            // The door is only opened if no other door is being held, since `_door` tracks a
            // single door.
            if (_door == null || _door == _via)
            {
                OpenDoor(_via, view, pos, now, Utils.DistanceXZ(pos, _viaCenter));
            }
        }
        else
        {
            // Open: walk through, onto the spot on the other side.
            Vector3 through = _viaCenter - _viaNormal * (outSide * 1.5f);
            _ai.MoveTowards(Flat(through - pos), false);
        }
        return true;
    }

    /// <summary>Opens the nearest passable door just ahead of us, if there is one in reach.</summary>
    private bool TryOpenDoor(Vector3 pos, Vector3 dir, float now)
    {
        // The probe sphere of radius 1.5 m is centred 1 m ahead and 1 m up; among passage doors,
        // the one whose collider's closest point is nearest across, and within 1.5 m, is chosen.
        int hits = Physics.OverlapSphereNonAlloc(
            pos + dir * DoorAhead + Vector3.up * 1f, ResidentDoors.Reach, s_doorHits, SolidMask);
        Door best = null;
        float bestDist = float.MaxValue;
        for (int i = 0; i < hits; i++)
        {
            Collider c = s_doorHits[i];
            Door d = c != null ? c.GetComponentInParent<Door>() : null;
            if (d == null || !ResidentDoors.IsPassage(Utils.GetPrefabName(d.gameObject))) continue;
            float d2 = Utils.DistanceXZ(c.bounds.ClosestPoint(pos), pos);
            if (d2 <= ResidentDoors.Reach && d2 < bestDist)
            {
                best = d;
                bestDist = d2;
            }
        }

        if (best == null) return false;
        ZNetView view = best.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        return OpenDoor(best, view, pos, now, bestDist);
    }

    /// <summary>Opens <paramref name="best"/> from the side we are on, if it is one we are allowed and one we have not just opened.</summary>
    private bool OpenDoor(Door best, ZNetView view, Vector3 pos, float now, float distance)
    {
        int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
        int id = best.GetInstanceID();
        // A door never used gets -1000 as its last-use time, so it always clears the reuse pause.
        float last = _doorUse.TryGetValue(id, out float used) ? used : -1000f;
        bool permitted = ResidentWards.Permitting(best.transform.position, _creator) != null;
        bool keyed = best.m_keyItem != null;
        if (!ResidentDoors.CanOpen(true, state, keyed, best.m_canNotBeClosed, permitted, now, last))
        {
            // The refusal is logged once per door; `_diagDoor` is cleared after a successful open
            // so a later refusal logs again.
            if (Dbg && _diagDoor != id)
            {
                _diagDoor = id;
                Diag("ход: дверь " + best.gameObject.name + " не открываю (state=" + state
                     + ", ключ=" + keyed + ", не закрывается=" + best.m_canNotBeClosed
                     + ", оберег=" + permitted + ", пауза=" + (now - last < ResidentDoors.PauseSeconds) + ")");
            }
            return false;
        }

        Vector3 fromCenter = (pos - best.transform.position).normalized;
        // The open direction depends on which side of the door's forward axis we stand.
        bool forward = ResidentDoors.OpenForward(Vector3.Dot(best.transform.forward, fromCenter));
        view.InvokeRPC("UseDoor", forward);
        _door = best;
        // `_doorSide` stores our starting side so CheckDoor can tell when we have crossed; the
        // closing state and retry counters start fresh for the new door.
        _doorSide = Vector3.Dot(best.transform.forward, pos - best.transform.position);
        _doorClosing = false;
        _doorTries = 0;
        _doorAt = now;
        _doorWaitSince = -1f;
        _doorUse[id] = now;
        _diagDoor = 0;
        Diag("ход: открыл дверь " + best.gameObject.name + " (forward=" + forward + ", до неё "
             + distance.ToString("0.0") + " м)");
        return true;
    }

    /// <summary>Closes a door we opened once we are on the other side of it, waiting while a player is at it - the decision is <see cref="ResidentDoors"/>'s.</summary>
    private void CheckDoor(float now)
    {
        if (_door is null) return;
        // `is null` above only tests the reference, while Unity's `!=` also treats a destroyed
        // door as null, so a destroyed door gets past the first test and is cleared here.
        ZNetView view = _door != null ? _door.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            _door = null;
            return;
        }
        int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
        // If ResidentDoors.Forget says so from the door's state, the door is let go; this is only
        // logged as someone else's doing when we were not the one closing it.
        if (ResidentDoors.Forget(true, state))
        {
            if (!_doorClosing)
            {
                Diag("ход: дверь " + _door.gameObject.name + " закрыл кто-то другой");
            }
            _door = null;
            return;
        }
        int id = _door.GetInstanceID();

        if (_doorClosing)
        {
            // While closing, the close is re-sent every 1 s; the counter reaches 1 and 2 with a
            // re-send each time and at 3 the door is left, so at most two re-sends follow the
            // first close.
            if (now - _doorAt >= DoorRetrySeconds)
            {
                if (++_doorTries >= DoorCloseTries)
                {
                    Diag("ход: дверь " + _door.gameObject.name + " не закрылась за " + _doorTries
                         + " попытки — оставляю");
                    _door = null;
                    return;
                }
                _doorAt = now;
                _doorUse[id] = now;
                view.InvokeRPC("UseDoor", false);
            }
            return;
        }

        Vector3 me = transform.position;
        float side = Vector3.Dot(
            _door.transform.forward, me - _door.transform.position);
        float away = Utils.DistanceXZ(me, _door.transform.position);
        // ShouldClose compares our current side and distance with the side we opened from.
        if (ResidentDoors.ShouldClose(true, state, _doorSide, side, away))
        {
            // Wait sets `_doorWaitSince` only on the first wait, and CloseAction uses that time to
            // decide when to Leave the door open; any other result falls through to closing it.
            switch (ResidentDoors.CloseAction(PlayerAtDoor(_door), _doorWaitSince, now))
            {
                case DoorClose.Wait:
                    if (_doorWaitSince < 0f)
                    {
                        _doorWaitSince = now;
                        Diag("ход: у двери " + _door.gameObject.name + " игрок — не закрываю, жду");
                    }
                    return;
                case DoorClose.Leave:
                    Diag("ход: у двери " + _door.gameObject.name + " игрок "
                         + ResidentDoors.PlayerWaitSeconds + " с — оставляю открытой");
                    _door = null;
                    return;
            }
            view.InvokeRPC("UseDoor", false);
            _doorClosing = true;
            _doorAt = now;
            _doorUse[id] = now;
            Diag("ход: закрыл дверь " + _door.gameObject.name + " (до неё "
                 + away.ToString("0.0") + " м)");
        }
    }

    /// <summary>Whether a living player is standing at <paramref name="door"/>.</summary>
    private static bool PlayerAtDoor(Door door)
    {
        // A player counts as at the door within 2.5 m across and 2 m vertically, and only if
        // alive.
        Vector3 c = door.transform.position;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p != null && !p.IsDead()
                && Utils.DistanceXZ(p.transform.position, c) <= ResidentDoors.PlayerNear
                && Mathf.Abs(p.transform.position.y - c.y) <= ResidentDoors.PlayerNearHeight)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Closes the door we opened as we step away from it, unless a player is at it.</summary>
    private void LeaveDoor(string why)
    {
        if (_door is null) return;
        Door door = _door;
        // `_door` is cleared before anything else, so the door is dropped even if the close below
        // fails or throws.
        _door = null;
        try
        {
            ZNetView view = door != null ? door.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || ZNetScene.instance == null
                || ZRoutedRpc.instance == null) return;
            // A shut door or one with a player at it is left as it is.
            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0 || PlayerAtDoor(door)) return;
            view.InvokeRPC("UseDoor", false);
            Diag("ход: закрыл дверь " + door.gameObject.name + " — " + why);
        }
        catch (Exception)
        {
        }
    }

    /// <summary><see cref="ZNet.GetTimeSeconds"/>; Time.time while there is no ZNet.</summary>
    private static double WorldNow =>
        ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>ZDO id, and <c>null</c> for anything without a valid ZNetView.</summary>
    private static string KeyOf(Component c)
    {
        ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
        return v != null && v.IsValid() ? v.GetZDO().m_uid.ToString() : null;
    }

    private bool Taken(Component c)
    {
        string key = KeyOf(c);
        // Anything without a valid ZDO key is never treated as taken.
        return key != null && _taken.Contains(key);
    }

    /// <summary>Lists our ZDO so that the other residents read our claim.</summary>
    private void RegisterZdo()
    {
        ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
        // The set is static, so every resident instance reads the same list of resident ZDOs.
        if (zdo != null) s_residentZdos.Add(zdo.m_uid);
    }

    /// <summary>Reads which keys the other residents hold and how many of us are in the ward.</summary>
    private void ReadQueue(Vector3 home)
    {
        // `_taken` first holds only the unreachable targets, so an early return still skips them;
        // `_workers` starts at 1 to count ourselves.
        _taken = new HashSet<string>(StringComparer.Ordinal);
        _workers = 1;
        _wardSpecialties.Clear();
        _skippedNow = _unreachable.AddTo(_taken, Time.time);
        if (ZDOMan.instance == null || _view == null || !_view.IsValid()) return;
        ZDOID mine = _view.GetZDO().m_uid;

        // Only the wards our home is inside count.
        List<PrivateArea> wards = new List<PrivateArea>();
        foreach (PrivateArea a in ResidentWards.Areas())
        {
            if (a != null && ResidentWards.Inside(a, home)) wards.Add(a);
        }
        double now = WorldNow;
        List<ResidentClaim> claims = new List<ResidentClaim>();
        // ZDOs that no longer exist are pruned first, so GetZDO below does not return null for
        // listed ids.
        s_residentZdos.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
        foreach (ZDOID other in s_residentZdos)
        {
            if (other == mine) continue;
            ZDO z = ZDOMan.instance.GetZDO(other);
            string otherBed = z.GetString("elralix.Renegades.resident", "");
            // Entries without a bed id are skipped; claims are read from every listed resident,
            // but only those whose bed is in one of our home's wards are counted as workers.
            if (string.IsNullOrEmpty(otherBed)) continue;
            claims.Add(ResidentQueue.Parse(z.GetString("elralix.Renegades.residentClaim", "")));
            ResidentBed theirs = ResidentBed.Find(otherBed);
            // The bed's position is used when that bed can be found, otherwise the resident's own
            // ZDO position.
            Vector3 place = theirs != null ? theirs.transform.position : z.GetPosition();
            foreach (PrivateArea ward in wards)
            {
                if (ResidentWards.Inside(ward, place))
                {
                    _workers++;
                    _wardSpecialties.Add(ResidentSpecialties.FromId(
                        z.GetString("elralix.Renegades.residentSpecialty", "")));
                    // Counting stops at the first matching ward, so a resident is counted once
                    // even where wards overlap.
                    break;
                }
            }
        }
        // The taken set is rebuilt from active claims, and unreachable targets are added to it
        // again.
        _taken = ResidentQueue.Taken(claims, now);
        _skippedNow = _unreachable.AddTo(_taken, Time.time);
    }

    /// <summary>Writes these as what we seek; the start time is kept while the claim already contains one of them.</summary>
    private void ClaimTargets(IEnumerable<string> keys, string what)
    {
        double now = WorldNow;
        ResidentClaim made = ResidentQueue.Make(keys, now);
        // `_claimedNow` is set even for an empty key list, which returns early and leaves the
        // previous claim in place.
        _claimedNow = true;
        _holdClaim = false;
        if (made.Keys.Count == 0) return;
        // If any new key was already claimed, the old start time is kept; for example, an active
        // claim on A and B from 100 s, replaced by B and C, keeps its start of 100 and is not
        // logged as new.
        if (_claim != null && _claim.Active(now))
        {
            foreach (string k in made.Keys)
            {
                if (_claim.Keys.Contains(k))
                {
                    made.Start = _claim.Start;
                    break;
                }
            }
        }
        bool fresh = _claim == null || !_claim.Active(now)
                     || Math.Abs(made.Start - _claim.Start) > 1e-6;
        _claim = made;
        WriteClaim();
        if (fresh)
        {
            Diag("очередь: занял " + what + " — целей " + made.Keys.Count + "; жителей в обереге "
                 + _workers + ", занято другими " + _taken.Count);
        }
    }

    /// <summary>Every key the targets have, skipping anything with no ZDO.</summary>
    private static IEnumerable<string> KeysOf<T>(IEnumerable<T> targets) where T : Component
    {
        // Keys are produced lazily, only as the caller enumerates them.
        foreach (T c in targets)
        {
            string key = KeyOf(c);
            if (key != null) yield return key;
        }
    }

    /// <summary>Drops our claim so that it does not stay on the list for others to block on.</summary>
    private void ReleaseClaim()
    {
        _holdClaim = false;
        if (_claim == null) return;
        _claim = null;
        WriteClaim();
    }

    private void WriteClaim()
    {
        // Only the ZDO owner writes, and unchanged text is not written again.
        if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;
        string text = ResidentQueue.Format(_claim);
        if (text == _claimWritten) return;
        _claimWritten = text;
        _view.GetZDO().Set("elralix.Renegades.residentClaim", text);
    }

    /// <summary>Drops our claim and forces it to be written again.</summary>
    private void ResetClaim()
    {
        _claim = null;
        _holdClaim = false;
        // Clearing `_claimWritten` makes the write go through even if the formatted text is
        // unchanged.
        _claimWritten = null;
        WriteClaim();
    }

    /// <summary>
    /// Once a second: drops an expired claim or one we no longer need, gives up a target another resident claimed first, and renews the claim when it runs low.
    /// </summary>
    private void QueueTick(float now)
    {
        // QueueTick does nothing more often than once per second, and nothing at all when there is
        // no claim.
        if (now < _nextQueueCheck || _claim == null) return;
        _nextQueueCheck = now + QueueCheckSeconds;
        double worldNow = WorldNow;
        if (!_claim.Active(worldNow))
        {
            _claim = null;
            WriteClaim();
            return;
        }
        if (_job == Job.Idle && !_holdClaim)
        {
            ReleaseClaim();
            return;
        }
        if (ZDOMan.instance != null)
        {
            string mine = _view.GetZDO().m_uid.ToString();
            foreach (ZDOID other in s_residentZdos)
            {
                if (other == _view.GetZDO().m_uid) continue;
                ZDO z = ZDOMan.instance.GetZDO(other);
                ResidentClaim theirs = z != null
                    ? ResidentQueue.Parse(z.GetString("elralix.Renegades.residentClaim", ""))
                    : null;
                // ResidentQueue.Yields decides from both claims and both ids whether we give way;
                // on the first such resident we drop the claim and either head home with what we
                // carry or go idle.
                if (!ResidentQueue.Yields(_claim, mine, theirs, other.ToString(), worldNow))
                {
                    continue;
                }
                Diag("очередь: цель заняла раньше другая (" + z.GetString(ZDOVars.s_overrideHoverName, "")
                     + ") — бросаю задачу " + _job);
                ReleaseClaim();
                if (_carry > 0) StartLeg(Job.Returning);
                else SetJob(Job.Idle);
                // The next work attempt is put off by a random 0.5 to 1.5 s.
                _nextWork = now + 0.5f + (float)_rng.NextDouble();
                return;
            }
        }
        if (ResidentQueue.NeedsRenew(_claim, worldNow))
        {
            // A renewed claim runs until 60 s of world time from now.
            _claim.Until = worldNow + ResidentQueue.ClaimSeconds;
            WriteClaim();
        }
    }

    /// <summary>How long a target we cannot get to stays off the list, in seconds.</summary>
    private static float UnreachableSeconds =>
        ResidentConfig.UnreachableMinutes != null
            ? ResidentConfig.UnreachableMinutes.Value * 60f
            : 10f * 60f;

    private static int HomeFailsLimit =>
        ResidentConfig.RescueHomeFails != null ? ResidentConfig.RescueHomeFails.Value : ResidentHome.DefaultFails;

    /// <summary>
    /// Whether <paramref name="feet"/> are close enough to <paramref name="target"/> to work it, with a clear line to it when the reach needs one.
    /// </summary>
    private static bool Near(Vector3 feet, Vector3 target)
    {
        float across = Utils.DistanceXZ(feet, target);
        float rise = target.y - feet.y;
        // The line of sight, from 1.5 m above the feet to 0.25 m below the target with triggers
        // ignored, is only cast when ResidentReach says this reach needs one; otherwise `clear`
        // stays false and Reached decides alone.
        bool clear = ResidentReach.NeedsLine(across, rise)
            && !Physics.Linecast(feet + Vector3.up * ResidentReach.EyeHeight,
                target + Vector3.down * ResidentReach.LineBelowTarget, SolidMask, QueryTriggerInteraction.Ignore);
        return ResidentReach.Reached(across, rise, clear);
    }
}
