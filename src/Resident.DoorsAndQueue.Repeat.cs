/*
 * Drives a resident's movement and target bookkeeping: jumping over obstacles, detouring through
 * and opening or closing doors, climbing to another floor along a navmesh path, waiting behind
 * others, and sharing target claims with other residents. Door handling is split across calls:
 * OpenDoor records the opened door in _door, then CheckDoor is called later to close it once the
 * resident has crossed to the other side, and LeaveDoor drops it early. Claims go through
 * ResidentQueue: ReadQueue rebuilds _taken from every other resident's ZDO listed in the static
 * s_residentZdos, ClaimTargets and WriteClaim publish this resident's own claim, and QueueTick
 * renews or drops it once a second. Targets that could not be reached are kept in _unreachable and
 * merged into _taken, so they are skipped until their time runs out. FailLeg ties these together
 * when a leg ends without arriving, choosing between counting home failures, marking a target
 * unreachable, heading home with the load, or going idle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    // Житель: собственный цикл ИИ.
    internal sealed partial class Resident : MonoBehaviour
    {
        private void Jump(Vector3 dir, RaycastHit hit, float facing)
        {
            // The direction is saved before jumping so the rest of the movement code can read
            // which way this jump went.
            _jumpDir = dir;
            _character.Jump(false);
            // Импульс вперёд: после прыжка добавляем горизонтальный толчок по направлению хода.
            float boost = 0f;
            var rb = _character.GetComponent<Rigidbody>();
            // Only when the body is already rising faster than 1 m/s, meaning the jump has
            // actually started, is a forward push added; otherwise boost stays 0 and is logged as
            // such.
            if (rb != null && rb.linearVelocity.y > 1f)
            {
                var velocity = rb.linearVelocity;
                // The dot product of the flat velocity with dir is the current forward speed along
                // the walking direction, and LaunchBoost turns that speed into the extra speed to
                // add.
                boost = ResidentPassage.LaunchBoost(Vector3.Dot(new Vector3(velocity.x, 0f, velocity.z), dir));
                if (boost > 0f) rb.linearVelocity = velocity + dir * boost;
            }
            if (Dbg) Diag("ход: прыжок через " + (hit.collider != null ? hit.collider.transform.root.name : "?") + " (до препятствия " + hit.distance.ToString("0.00") + " м, лицом " + facing.ToString("0.00") + ", толчок вперёд +" + boost.ToString("0.0") + " м/с, прыжок №" + _passage.Jumps + ")");
        }

        // Дверь у цели, через которую путь выгоднее прямого: идём через неё.
        private void FindVia(Vector3 pos, float straight)
        {
            // Doors are gathered within 16 m of the target point, not of the resident, because a
            // detour only pays off through a door near where the resident is going.
            int n = Physics.OverlapSphereNonAlloc(_point, 16f, s_viaHits, SolidMask);
            // s_viaHits and s_viaDoors are static buffers shared by every resident, so the list is
            // cleared before use and again after, and nothing is kept in it between calls.
            s_viaDoors.Clear();
            for (int i = 0; i < n; i++)
            {
                var d = s_viaHits[i] != null ? s_viaHits[i].GetComponentInParent<Door>() : null;
                // A door with several colliders is hit several times, and the Contains check keeps
                // each door once.
                if (d != null && !s_viaDoors.Contains(d)) s_viaDoors.Add(d);
            }
            Door best = null;
            Vector3 between = Vector3.zero;
            float remaining = float.MaxValue;
            foreach (var d in s_viaDoors)
            {
                // Doors this resident already failed to pass within the time limit are in _viaSkip
                // and are never picked again.
                if (_viaSkip.Contains(d.GetInstanceID())) continue;
                var dz = d.GetComponent<ZNetView>();
                if (dz == null || !dz.IsValid()) continue;
                bool passage = ResidentDoors.IsPassage(Utils.GetPrefabName(d.gameObject));
                bool owned = ResidentWards.Permitting(d.transform.position, _creator) != null;
                if (!ResidentDoors.Usable(passage, d.m_keyItem != null, d.m_canNotBeClosed, owned)) continue;
                var doorPoint = DoorCenter(d, dz);
                var fromHere = Utils.DistanceXZ(pos, doorPoint);
                var fromThere = Utils.DistanceXZ(doorPoint, _point);
                // Out of the doors WorthVia accepts, the one with the smallest two-leg sum wins: a
                // door 4 m away and 3 m from the target gives 7, and it beats a door giving 9.
                if (!ResidentDoors.WorthVia(fromHere, fromThere, straight)) continue;
                if (fromHere + fromThere < remaining)
                {
                    best = d; between = doorPoint; remaining = fromHere + fromThere;
                }
            }
            s_viaDoors.Clear();
            if (best == null) return;
            _via = best;
            _viaCenter = between;
            _viaNormal = Flat(best.transform.forward);
            // The signed distance along the door's forward direction records which side the
            // resident starts on, and MoveVia later compares it with the current side.
            _viaSide = Vector3.Dot(_viaNormal, pos - between);
            // A start almost on the door plane is pushed to -0.05 so that the side always has a
            // definite sign, which MoveVia uses to pick the standing and crossing points.
            if (Mathf.Abs(_viaSide) < 0.05f) _viaSide = -0.05f;
            // The detour gets TalkCull seconds, and after that MoveVia gives up on this door.
            _viaUntil = Time.time + TalkCull;
            Diag("ход: иду через дверь " + best.gameObject.name + " (до неё " + Utils.DistanceXZ(pos, between).ToString("0.0") + " м, путь " + remaining.ToString("0.0") + " м против " + straight.ToString("0.0") + " м напрямую)");
        }

        // Центр закрытой двери по её коллайдерам, на высоте самой двери.
        private static Vector3 DoorCenter(Door d, ZNetView view)
        {
            // A nonzero state means the door is open, and then the pivot position is used because
            // the open leaf's colliders have swung away from the doorway.
            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) != 0) return d.transform.position; // открыта
            bool any = false;
            Bounds box = new Bounds();
            foreach (var c in d.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || c.isTrigger) continue;
                // The first enabled, non-trigger collider seeds the box, because a default Bounds
                // would pull the world origin into the union.
                if (!any) { box = c.bounds; any = true; }
                else box.Encapsulate(c.bounds);
            }
            if (!any) return d.transform.position;
            var center = box.center;
            // Only the horizontal center comes from the colliders, and the height is the door's
            // own, so later flat distances and side tests match the door plane.
            center.y = d.transform.position.y;
            return center;
        }

        // Ход через выбранную дверь. false — двери больше нет, дальше обычный ход.
        private bool MoveVia(Vector3 pos, float now, float dt)
        {
            var view = _via != null ? _via.GetComponent<ZNetView>() : null;
            // If the chosen door is gone, the detour is dropped and the caller goes back to
            // ordinary movement in the same update.
            if (view == null || !view.IsValid()) { _via = null; return false; }

            float side = Vector3.Dot(_viaNormal, pos - _viaCenter);
            if (ResidentDoors.PassedThrough(_viaSide, side))
            {
                Diag("ход: прошёл через дверь " + _via.gameObject.name + " — дальше обычным путём");
                _via = null;
                var at = _point;
                // After crossing, the passage state is reset and _passagePoint is set to the
                // current target, so ordinary movement starts fresh from this side of the door.
                _passage.Reset();
                _passagePoint = at;
                return false;
            }
            if (now > _viaUntil)
            {
                Diag("ход: через дверь " + _via.gameObject.name + " не прошёл за " + TalkCull + " с — иду напрямую");
                _viaSkip.Add(_via.GetInstanceID());   // не выбираю эту дверь снова
                _via = null;
                // On timeout the passage is only paused, not reset, because the resident is still
                // on the starting side.
                _passage.Pause();
                return false;
            }
            // Example with sign -1 (approached from the back side): a closed door has the resident
            // stand at 1.2 m on the back side, and once it is open it walks to 1.5 m on the front
            // side.
            float sign = _viaSide < 0 ? -1f : 1f;   // сторона, с которой подошёл
            if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
            {
                // дверь закрыта: встаю перед ней на своей стороне и открываю
                var standOff = _viaCenter + _viaNormal * (sign * 1.2f);
                if (Utils.DistanceXZ(pos, standOff) > 1f)
                {
                    // MoveTo is called first, and the move is forced toward the stand-off point
                    // only when MoveTo returns true.
                    if (MoveTo(_ai, dt, standOff, 0.5f, false)) _ai.MoveTowards(Flat(standOff - pos), false);
                    return true;
                }
                // Facing against the side sign turns the resident toward the door before it stops
                // and opens it.
                _ai.LookTowards(-_viaNormal * sign);
                _ai.StopMoving();
                // The door is opened only if the resident is not already tracking a different
                // opened door, because _door holds a single door to close later.
                if (_door == null || _door == _via) OpenDoor(_via, view, pos, now, Utils.DistanceXZ(pos, _viaCenter));
                return true;
            }
            // дверь открыта: иду на другую сторону
            var target = _viaCenter - _viaNormal * (sign * 1.5f);
            _ai.MoveTowards(Flat(target - pos), false);
            return true;
        }

        // Дверь прямо перед жителем: открыть.
        private bool TryOpenDoor(Vector3 pos, Vector3 dir, float now)
        {
            // The probe sphere sits 1 m ahead and 1 m up, with a 1.5 m radius, so it catches door
            // leaves at body height in the walking direction.
            int found = Physics.OverlapSphereNonAlloc(pos + dir * 1f + Vector3.up * 1f, 1.5f, s_doorHits, SolidMask);
            Door best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < found; i++)
            {
                var c = s_doorHits[i];
                var d = c != null ? c.GetComponentInParent<Door>() : null;
                if (d == null) continue;
                if (!ResidentDoors.IsPassage(Utils.GetPrefabName(d.gameObject))) continue;
                // The distance is measured from the nearest point of the hit collider, not the
                // door pivot, so a wide door counts as close when any part of it is.
                var dist = Utils.DistanceXZ(c.bounds.ClosestPoint(pos), pos);
                if (dist > 1.5f) continue;
                if (dist < bestDist) { best = d; bestDist = dist; }
            }
            if (best == null) return false;
            var znet = best.GetComponent<ZNetView>();
            if (znet == null || !znet.IsValid()) return false;
            return OpenDoor(best, znet, pos, now, bestDist);
        }

        // Открыть дверь от себя или к себе — по стороне, с которой подошёл; запомнить, чтобы закрыть за собой.
        private bool OpenDoor(Door best, ZNetView view, Vector3 pos, float now, float distance)
        {
            bool locked = best.m_keyItem != null;
            var permit = ResidentWards.Permitting(best.transform.position, _creator);
            int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
            int id = best.GetInstanceID();
            float last;
            // A door never used before gets -1000 as its last-use time, so the pause check in
            // CanOpen treats it as long past.
            if (!_doorUse.TryGetValue(id, out last)) last = -1000f;
            // The first argument to CanOpen is passed as a literal true.
            if (!ResidentDoors.CanOpen(true, state, locked, best.m_canNotBeClosed, permit != null, now, last))
            {
                // «не открываю» — один раз на дверь
                if (Dbg && _diagDoor != id) { _diagDoor = id; Diag("ход: дверь " + best.gameObject.name + " не открываю (state=" + state + ", ключ=" + locked + ", не закрывается=" + best.m_canNotBeClosed + ", оберег=" + (permit != null) + ", пауза=" + ((now - last) < 3f) + ")"); }
                return false;
            }
            var side = (pos - best.transform.position).normalized;
            // The sign of the resident's side along the door's forward direction decides whether
            // the door swings forward or back, so it opens away from the resident.
            bool forward = ResidentDoors.OpenForward(Vector3.Dot(best.transform.forward, side));
            view.InvokeRPC("UseDoor", new object[] { forward });
            _door = best;
            // The signed side at opening time is what ShouldClose in CheckDoor compares against to
            // tell that the resident has crossed.
            _doorSide = Vector3.Dot(best.transform.forward, pos - best.transform.position);
            _doorClosing = false;
            _doorTries = 0;
            _doorAt = now;
            // -1 means no wait for a player has started; CheckDoor sets it the first time a player
            // blocks the closing.
            _doorWaitSince = -1f;
            // Storing the use time lets CanOpen hold off reopening a door this resident just used.
            _doorUse[id] = now;
            _diagDoor = 0;
            Diag("ход: открыл дверь " + best.gameObject.name + " (forward=" + forward + ", до неё " + distance.ToString("0.0") + " м)");
            return true;
        }

        // Открытая жителем дверь: прошёл — закрыть за собой; у двери игрок — подождать или оставить.
        private void CheckDoor(float now)
        {
            // The cast to object tests for a real null only, so a destroyed door still passes here
            // and is cleared by Unity's null check below.
            if ((object)_door == null) return;
            var view = _door != null ? _door.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) { _door = null; return; }
            int state = view.GetZDO().GetInt(ZDOVars.s_state, 0);
            // Forget decides when the door no longer needs tracking, and it is logged as closed by
            // someone else only if the resident was not closing it.
            if (ResidentDoors.Forget(true, state))
            {
                if (!_doorClosing) Diag("ход: дверь " + _door.gameObject.name + " закрыл кто-то другой");
                _door = null;
                return;
            }
            int id = _door.GetInstanceID();
            if (_doorClosing)
            {
                // Closing is retried every second: the first close is sent at t=0, resends follow
                // at t=1 and t=2, and at t=3 the third try makes the resident give up and keep the
                // door open.
                if (now - _doorAt >= 1f)
                {
                    if (++_doorTries >= 3) { Diag("ход: дверь " + _door.gameObject.name + " не закрылась за " + 3 + " попытки — оставляю"); _door = null; }
                    else { _doorAt = now; _doorUse[id] = now; view.InvokeRPC("UseDoor", new object[] { false }); }
                }
                return;
            }
            var pos = transform.position;
            var sign = Vector3.Dot(_door.transform.forward, pos - _door.transform.position);
            var distance = Utils.DistanceXZ(pos, _door.transform.position);
            // Nothing happens until ShouldClose, given the side at opening, the current side and
            // the distance, says the door should be closed behind the resident.
            if (!ResidentDoors.ShouldClose(true, state, _doorSide, sign, distance)) return;
            // CloseAction takes whether a player is at the door and when waiting began, and
            // returns Wait, Leave or another value that falls through to closing.
            switch (ResidentDoors.CloseAction(PlayerAtDoor(_door), _doorWaitSince, now))
            {
                case DoorClose.Wait:
                    // Only the start of the wait is recorded and logged, and later calls keep the
                    // first time so the wait can run out.
                    if (_doorWaitSince < 0) { _doorWaitSince = now; Diag("ход: у двери " + _door.gameObject.name + " игрок — не закрываю, жду"); }
                    return;
                case DoorClose.Leave:
                    Diag("ход: у двери " + _door.gameObject.name + " игрок " + 10 + " с — оставляю открытой");
                    _door = null;
                    return;
            }
            view.InvokeRPC("UseDoor", new object[] { false });
            _doorClosing = true;
            _doorAt = now;
            // Recording the use time here also holds off OpenDoor, through CanOpen, from opening
            // the same door again right away.
            _doorUse[id] = now;
            Diag("ход: закрыл дверь " + _door.gameObject.name + " (до неё " + distance.ToString("0.0") + " м)");
        }

        // Игрок у этой двери: при нём не закрываем.
        private static bool PlayerAtDoor(Door door)
        {
            var at = door.transform.position;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                // A living player within 2.5 m horizontally and 2 m vertically of the door pivot
                // counts as being at the door.
                if (Utils.DistanceXZ(player.transform.position, at) <= 2.5f && Mathf.Abs(player.transform.position.y - at.y) <= 2f) return true;
            }
            return false;
        }

        // Житель бросает дверь: закрыть её, если она открыта и рядом нет игрока.
        private void LeaveDoor(string why)
        {
            if ((object)_door == null) return;
            var door = _door;
            // The field is cleared before any checks, so the door is dropped even if the close
            // below returns early or throws.
            _door = null;
            try
            {
                var view = door != null ? door.GetComponent<ZNetView>() : null;
                // Without a valid view or the scene and routed RPC instances, no RPC can be sent,
                // so the door is only forgotten.
                if (view == null || !view.IsValid() || ZNetScene.instance == null || ZRoutedRpc.instance == null) return;
                if (view.GetZDO().GetInt(ZDOVars.s_state, 0) == 0 || PlayerAtDoor(door)) return; // уже закрыта или рядом игрок
                view.InvokeRPC("UseDoor", new object[] { false });
                Diag("ход: закрыл дверь " + door.gameObject.name + " — " + why);
            }
            catch (Exception) { }
        }

        // Время мира: сетевое, а без сети — время сцены.
        private static double WorldNow => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

        // Ключ цели для очереди: идентификатор её ZDO.
        private static string KeyOf(Component c)
        {
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return null;
            // The ZDO id is the same for every client, so two residents name the same target with
            // the same string.
            return view.GetZDO().m_uid.ToString();
        }

        private bool Taken(Component c)
        {
            var key = KeyOf(c);
            // A target with no valid view has no key and is never counted as taken.
            return key != null && _taken.Contains(key);
        }

        private void RegisterZdo()
        {
            var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
            // s_residentZdos is static and shared by all residents, and ReadQueue and QueueTick
            // read the other residents' claims from it.
            if (zdo != null) s_residentZdos.Add(zdo.m_uid);
        }

        // Цели, занятые другими жителями, и число жителей в оберегах дома.
        private void ReadQueue(Vector3 home)
        {
            _taken = new HashSet<string>(StringComparer.Ordinal);
            // The count starts at 1 for this resident itself.
            _workers = 1;
            // Unreachable targets are added right away, so even if the early return below is taken
            // they are still skipped.
            _skippedNow = _unreachable.AddTo(_taken, Time.time);
            if (ZDOMan.instance == null || _view == null || !_view.IsValid()) return;
            var self = _view.GetZDO().m_uid;
            var areas = new List<PrivateArea>();
            foreach (var area in ResidentWards.Areas())
            {
                if (area != null && ResidentWards.Inside(area, home)) areas.Add(area);
            }
            var now = WorldNow;
            var claims = new List<ResidentClaim>();
            // Ids whose ZDO no longer exists are pruned first, so the loop below always gets a ZDO
            // back from GetZDO.
            s_residentZdos.RemoveWhere(id => ZDOMan.instance.GetZDO(id) == null);
            foreach (var id in s_residentZdos)
            {
                if (id == self) continue;
                var zdo = ZDOMan.instance.GetZDO(id);
                var bedName = zdo.GetString("elralix.Renegades.resident", "");
                // ZDOs without a bed name are skipped, and neither their claim nor their count is
                // used.
                if (string.IsNullOrEmpty(bedName)) continue;
                claims.Add(ResidentQueue.Parse(zdo.GetString("elralix.Renegades.residentClaim", "")));
                var bed = ResidentBed.Find(bedName);
                // A resident is counted at its bed, or at its own position when the bed cannot be
                // found, and counts once if that point is inside any ward covering this home.
                var at = bed != null ? bed.transform.position : zdo.GetPosition();
                foreach (var area in areas)
                {
                    if (ResidentWards.Inside(area, at)) { _workers++; break; }
                }
            }
            // The taken set is rebuilt from the live claims, which replaces the early set, so the
            // unreachable targets have to be merged in again.
            _taken = ResidentQueue.Taken(claims, now);
            _skippedNow = _unreachable.AddTo(_taken, Time.time);
        }

        // Занять цели; если среди них уже занятая — сохранить прежнее место в очереди.
        private void ClaimTargets(IEnumerable<string> keys, string what)
        {
            var now = WorldNow;
            var claim = ResidentQueue.Make(keys, now);
            _claimedNow = true;
            _holdClaim = false;
            // An empty key list sets only the flags and leaves the old claim in place.
            if (claim.Keys.Count == 0) return;
            if (_claim != null && _claim.Active(now))
            {
                foreach (var key in claim.Keys)
                {
                    // If the new targets overlap the active old claim, the old start time is kept,
                    // so switching between overlapping targets does not lose this resident's
                    // earlier place in the queue.
                    if (_claim.Keys.Contains(key)) { claim.Start = _claim.Start; break; }
                }
            }
            // The 1e-6 tolerance compares the double start times; fresh only decides whether the
            // claim gets logged.
            bool fresh = _claim == null || !_claim.Active(now) || Math.Abs(claim.Start - _claim.Start) > 1e-6;
            _claim = claim;
            WriteClaim();
            if (fresh) Diag("очередь: занял " + what + " — целей " + claim.Keys.Count + "; жителей в обереге " + _workers + ", занято другими " + _taken.Count);
        }

        private static IEnumerable<string> KeysOf<T>(IEnumerable<T> targets) where T : Component
        {
            foreach (var target in targets)
            {
                var key = KeyOf(target);
                if (key != null) yield return key;
            }
        }

        private void ReleaseClaim()
        {
            _holdClaim = false;
            if (_claim == null) return;
            _claim = null;
            WriteClaim();
        }

        // Записать заявку в ZDO жителя, только если она изменилась.
        private void WriteClaim()
        {
            // Only the owner of the resident's ZDO writes, because only the owner's writes to it
            // should go over the network.
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return;
            var text = ResidentQueue.Format(_claim);
            // Repeating the last written text is skipped, which avoids a ZDO write on every renew
            // check that changes nothing.
            if (text == _claimWritten) return;
            _claimWritten = text;
            _view.GetZDO().Set("elralix.Renegades.residentClaim", text);
        }

        private void ResetClaim()
        {
            _claim = null;
            _holdClaim = false;
            // The cached text is forgotten, so WriteClaim compares against null rather than
            // against what was last written.
            _claimWritten = null;
            WriteClaim();
        }

        // Раз в секунду: заявка истекла, задачи нет, цель раньше занял другой — отпустить; иначе продлить.
        private void QueueTick(float now)
        {
            // The check runs at most once a second, and only while a claim exists.
            if (now < _nextQueueCheck || _claim == null) return;
            _nextQueueCheck = now + 1f;
            var world = WorldNow;
            if (!_claim.Active(world))
            {
                _claim = null;
                WriteClaim();
                return;
            }
            // With no job the claim is dropped unless _holdClaim asks to keep it; ClaimTargets and
            // ReleaseClaim set that flag back to false.
            if (_job == Job.Idle && !_holdClaim)
            {
                ReleaseClaim();
                return;
            }
            if (ZDOMan.instance != null)
            {
                var self = _view.GetZDO().m_uid.ToString();
                foreach (var id in s_residentZdos)
                {
                    if (id == _view.GetZDO().m_uid) continue;
                    var zdo = ZDOMan.instance.GetZDO(id);
                    var other = zdo != null ? ResidentQueue.Parse(zdo.GetString("elralix.Renegades.residentClaim", "")) : null;
                    // Yields compares this claim with each other resident's, keyed by ZDO id
                    // strings, and true means this resident must give way.
                    if (!ResidentQueue.Yields(_claim, self, other, id.ToString(), world)) continue;
                    Diag("очередь: цель заняла раньше другая (" + zdo.GetString(ZDOVars.s_overrideHoverName, "") + ") — бросаю задачу " + _job);
                    ReleaseClaim();
                    // A resident carrying a load takes it home, and otherwise goes idle.
                    if (_carry > 0) StartLeg(Job.Returning);
                    else SetJob(Job.Idle);
                    // The next work attempt waits 0.5 to 1.5 s, a random amount, so residents that
                    // yielded at once do not retry at the same moment.
                    _nextWork = now + 0.5f + (float)_rng.NextDouble();
                    return;
                }
            }
            // NeedsRenew decides when, and the claim is then extended to 60 s of world time from
            // now.
            if (ResidentQueue.NeedsRenew(_claim, world))
            {
                _claim.Until = world + 60d;
                WriteClaim();
            }
        }

        private static float UnreachableSeconds => ResidentConfig.UnreachableMinutes != null
            ? ResidentConfig.UnreachableMinutes.Value * TableSeconds
            : 600f;

        private static int HomeFailsLimit => ResidentConfig.RescueHomeFails != null
            ? ResidentConfig.RescueHomeFails.Value
            : 3;

        // Дошёл ли до цели: по расстоянию и высоте, при нужде — с проверкой прямой видимости.
        private static bool Near(Vector3 feet, Vector3 target)
        {
            float flat = Utils.DistanceXZ(feet, target);
            float rise = target.y - feet.y;
            // The line-of-sight test runs only when NeedsLine asks for it, from 1.5 m above the
            // feet to just under the target, ignoring triggers, so a target behind a floor or wall
            // does not count as reached.
            bool clear = ResidentReach.NeedsLine(flat, rise) && !Physics.Linecast(feet + Vector3.up * 1.5f, target + Vector3.down * 0.25f, SolidMask, QueryTriggerInteraction.Ignore);
            return ResidentReach.Reached(flat, rise, clear);
        }

        /// <summary>
        /// These are the jobs that walk to a target and so may need to change floors.
        /// </summary>
        private bool ClimbJob =>
            _job == Job.ToBed || _job == Job.Returning || _job == Job.ToFire || _job == Job.ToCrop ||
            _job == Job.ToHive || _job == Job.ToStation || _job == Job.ToCollect || _job == Job.Gather;

        private void ResetClimb()
        {
            // A negative start time marks that no climb is in progress, so the next Climb restarts
            // the timer and logs once.
            _climbSince = -1f;
            _climbPath.Clear();
            _climbCorner = 0;
        }

        // Цель на другом этаже: идём сами по точкам полного пути навмеша, обновляя его раз в секунду.
        private void Climb(Vector3 pos, float now)
        {
            // Ordinary passage handling is paused while the navmesh path is followed by hand.
            _passage.Pause();
            if (_climbSince < 0f)
            {
                _climbSince = now;
                _climbPathAt = now;
                Diag("ход: цель " + (_point.y > pos.y ? "выше" : "ниже") + " на " + Mathf.Abs(_point.y - pos.y).ToString("0.0") + " м, рядом по горизонтали — иду по пути навмеша сам (задача " + _job + ")");
            }
            // A climb that lasts longer than TalkCull seconds is given up.
            if (now - _climbSince > TalkCull)
            {
                GiveUpClimb("не добрался до этажа цели за " + TalkCull.ToString("0") + " с");
                return;
            }
            if (now >= _climbPathAt)
            {
                // The path is recomputed once a second from the current position, and the corner
                // index goes back to 0 because the corner list is new.
                _climbPathAt = now + 1f;
                _climbCorner = 0;
                if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(pos, _point, _climbPath, _ai.m_pathAgentType, true, true, false) || _climbPath.Count == 0)
                {
                    GiveUpClimb("полного пути к цели на её этаж нет");
                    return;
                }
                var end = _climbPath[_climbPath.Count - 1];
                // A path that ends too far from the target, or at the wrong height, counts as
                // failing, because following it would leave the resident on the wrong floor.
                if (!ResidentReach.PathEndReaches(Utils.DistanceXZ(end, _point), _point.y - end.y))
                {
                    GiveUpClimb("путь кончается не у цели (до неё " + Utils.DistanceXZ(end, _point).ToString("0.0") + " м, по высоте " + (_point.y - end.y).ToString("0.0") + " м)");
                    return;
                }
            }
            // Corners nearer than PlantDelay, or straight above or below, are skipped, because the
            // flattened direction to them would be zero and give MoveTowards no heading.
            while (_climbCorner < _climbPath.Count && (Vector3.Distance(_climbPath[_climbCorner], pos) < PlantDelay || Flat(_climbPath[_climbCorner] - pos) == Vector3.zero))
                _climbCorner++;
            if (_climbCorner >= _climbPath.Count)
            {
                // Once every corner is used, the resident stops and waits for the next path
                // refresh.
                _ai.StopMoving();
                return;
            }
            _ai.MoveTowards(Flat(_climbPath[_climbCorner] - pos), false);
        }

        private void GiveUpClimb(string why)
        {
            _ai.StopMoving();
            // GiveUp decides whether this ends the trip, and only then is the reason logged.
            if (_passage.GiveUp()) Diag("ход: " + why + " — поход окончен");
        }

        // Кто-то стоит впереди: держим паузу ещё BlockHoldSeconds после последней встречи.
        private bool Blocked(Vector3 pos, float now)
        {
            if (now >= _nextBlockCheck)
            {
                // The costly scan over all characters runs at most four times a second.
                _nextBlockCheck = now + 0.25f;
                // Each sighting moves the end of the hold forward, so the pause lasts
                // BlockHoldSeconds after the last time someone was seen ahead.
                if (SomebodyAhead(pos)) _blockedUntil = now + BlockHoldSeconds;
            }
            return now < _blockedUntil;
        }

        private bool SomebodyAhead(Vector3 pos)
        {
            var ahead = Flat(_point - pos);
            // With the target straight above or below there is no heading, so nobody counts as
            // ahead.
            if (ahead == Vector3.zero) return false;
            foreach (var other in Character.GetAllCharacters())
            {
                if (other == null || other == _character || other.IsDead()) continue;
                var offset = other.transform.position - pos;
                if (Mathf.Abs(offset.y) > 2f) continue;
                offset.y = 0f;
                float dist = offset.magnitude;
                // Only characters within 1.5 m and 2 m of height count, and only when their unit
                // offset dotted with the flat heading to the target is at least 0.3; the 0.01
                // floor keeps a character at the same spot from dividing by zero.
                if (dist <= 1.5f && dist > 0.01f && Vector3.Dot(offset / dist, ahead) >= 0.3f) return true;
            }
            return false;
        }

        private void DiagWaiting()
        {
            // The message is logged only when waiting starts, not on every update while it lasts.
            if (_passage.Waiting && !_diagWaiting) Diag("ход: на пути кто-то стоит — жду, путь не бросаю");
            _diagWaiting = _passage.Waiting;
        }

        // Текущая цель задачи: ключ очереди, место и имя.
        private bool CurrentTarget(out string key, out Vector3 at, out string name)
        {
            key = null;
            at = Vector3.zero;
            name = "";
            Component target = null;
            switch (_job)
            {
                case Job.ToFire:
                    target = CurrentFire();
                    break;
                case Job.ToHive:
                    target = CurrentHive();
                    break;
                case Job.ToStation:
                    target = CurrentStation();
                    break;
                case Job.ToCollect:
                    target = CurrentCollect();
                    break;
                case Job.ToCrop:
                    var crop = CurrentCrop();
                    if (crop == null) return false;
                    at = crop.transform.position;
                    // Crops are keyed by a cell built from their x and z position, not by a ZDO
                    // id, so a crop in the same cell shares one claim key.
                    key = ResidentQueue.Cell(at.x, at.z);
                    name = crop.gameObject.name;
                    return true;
            }
            if (target == null) return false;
            key = KeyOf(target);
            at = target.transform.position;
            name = target.gameObject.name;
            // A non-crop target counts only if it has a ZDO key, because without one it cannot be
            // queued or marked.
            return key != null;
        }

        // Пометить текущую цель недостижимой на время из настроек.
        private bool MarkUnreachable(string why)
        {
            string key;
            Vector3 at;
            string name;
            // A target the resident already stands at is not marked, so a leg that failed only at
            // the last step does not block a target it has reached.
            if (!CurrentTarget(out key, out at, out name) || Near(transform.position, at)) return false;
            float seconds = UnreachableSeconds;
            // Mark returning false means nothing new was stored, and then nothing is logged or
            // reported.
            if (!_unreachable.Mark(key, Time.time, seconds)) return false;
            // Dividing the seconds by TableSeconds turns them back into the minutes that were
            // configured.
            Diag("цель " + name + " у (" + at.x.ToString("0") + ", " + at.z.ToString("0") + ") недостижима (" + why + ") — пропуск на " + (seconds / TableSeconds).ToString("0.#") + " мин; в памяти " + _unreachable.Count);
            EventNote("skip", ResidentStatus.MinutesDetail(seconds));
            return true;
        }

        private void ForgetUnreachable(string why)
        {
            if (_unreachable.Count > 0)
            {
                Diag("память о недостижимых целях сброшена (" + why + ")");
                // All skips are dropped at once, so every target becomes eligible again on the
                // next ReadQueue.
                _unreachable.Clear();
            }
        }

        // Не дошёл: к лежанке — считаем неудачи подряд, к цели — помечаем недостижимой.
        private void FailLeg(float now, string why)
        {
            // ToBed and Returning are both legs home, and failing them is counted differently from
            // failing a work target.
            bool home = _job == Job.ToBed || _job == Job.Returning;
            if (home && LegToOtherBed)
            {
                FailOtherBed(now, why);
                return;
            }
            if (home)
            {
                var bed = ResidentBed.Find(_bed);
                // A home failure is counted only if the resident is not already near the bed.
                if (bed != null && !Near(transform.position, bed.transform.position))
                {
                    // Count moves the consecutive-failure counter and returns true when it reaches
                    // the limit; PutHome then moves the resident home instead of letting it keep
                    // walking.
                    if (ResidentHome.Count(ref _homeFails, HomeFailsLimit))
                    {
                        PutHome("не может дойти до лежанки (" + _homeFails + " раз подряд, " + why + ")", true);
                        return;
                    }
                    Diag("не дошёл до лежанки (" + why + "), неудач подряд " + _homeFails);
                }
            }
            // Only work targets are marked unreachable, never the bed.
            bool skipped = !home && MarkUnreachable(why);
            if (_carry > 0 && _job != Job.Returning)
            {
                // When the target was just skipped, the resident goes idle to pick another target
                // within at most 2 s instead of walking the load home.
                if (skipped)
                {
                    SetJob(Job.Idle);
                    _nextWork = now + Mathf.Min(2f, CheckSeconds());
                    return;
                }
                StartLeg(Job.Returning);
                return;
            }
            SetJob(Job.Idle);
            // After a skip the next attempt comes within 2 s, because other targets may still be
            // open, and otherwise after the usual check interval.
            _nextWork = now + (skipped ? Mathf.Min(2f, CheckSeconds()) : CheckSeconds());
        }
    }
}
