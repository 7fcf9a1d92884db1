/*
 * Keeps a pirate crew member on the deck of the ship whose ZDO holds the same event string as the
 * pirate's ZDO. Awake reads the event, deck offset and leader flag from the pirate's ZDO and adds
 * the component to shared static collections. Update runs Check about once a second: Check finds
 * the ship, measures a seat on its deck with a downward raycast and holds the body there. Only the
 * ZDO owner moves or removes the pirate. If it cannot be seated, it is put back during a grace
 * period, and after that PiratePlanner.DeckAction decides between putting it back and destroying
 * it as overboard.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Пират на палубе своего корабля: пока корабль найден, пират стоит на замеренном месте палубы.
    // Если его снесло в первые секунды, он возвращается на место. Если он дольше положенного в воде
    // или далеко от корабля не на палубе, владелец его ZDO удаляет пирата.
    internal sealed class PirateCrewman : MonoBehaviour
    {
        /// <summary>
        /// Characters of every live pirate; OnDestroy removes each entry again.
        /// </summary>
        internal static readonly HashSet<Character> Crew = new HashSet<Character>();
        internal static readonly List<PirateCrewman> All = new List<PirateCrewman>();
        /// <summary>
        /// Pirates whose deck is currently held, keyed by character; filled in Seat and emptied in
        /// Release and OnDestroy.
        /// </summary>
        internal static readonly Dictionary<Character, PirateCrewman> Held = new Dictionary<Character, PirateCrewman>();

        const float ShipStableSeconds = 3f; // столько секунд после находки корабля пирата не проверяют за бортом
        /// <summary>
        /// One static buffer shared by all pirates for Seat's raycast; a ray that passes more than
        /// 16 colliders is cut off at 16 hits.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[16];

        Character _character;
        ZNetView _view;
        Rigidbody _body;
        Vector3 _offset;
        string _event = "";
        Ship _ship;
        /// <summary>
        /// The ship for which the per-ship state (_shipFoundAt, _boarded, the hold) was last reset,
        /// as opposed to _ship, which caches FindShip.
        /// </summary>
        Ship _seenShip;
        /// <summary>
        /// Time.time when the current ship was first found; -1 means no ship yet.
        /// </summary>
        float _shipFoundAt = -1f;
        bool _boarded;
        float _swim;
        float _off;   // сколько секунд подряд не на палубе своего корабля
        /// <summary>
        /// Time.time of the next Check; Update does nothing before it.
        /// </summary>
        float _next;
        bool _gone;

        bool _leader;

        bool _held;                  // палубу пирата на корабле ведут
        Transform _shipTransform;    // его корабль, пока палуба ведётся
        Rigidbody _shipBody;         // его тело, чтобы палуба пирата не отставала от своего корабля
        Vector3 _seat;               // его место на палубе, в координатах корабля
        Ship _seatShip;              // корабль, чью палубу он мерил
        Ship _loggedShip;            // корабль, о посадке на который уже записано в лог
        bool _seatMeasured;

        internal string Event { get { return _event; } }
        internal bool IsLeader { get { return _leader; } }
        internal Character Character { get { return _character; } }
        /// <summary>
        /// False once the pirate has gone overboard, died or lost a valid network view.
        /// </summary>
        internal bool CanTalk { get { return !_gone && _character != null && _view != null && _view.IsValid() && !_character.IsDead(); } }
        internal ZDOID Id { get { return _view != null && _view.IsValid() ? _view.GetZDO().m_uid : ZDOID.None; } }

        void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            ZDO zdo = _view != null ? _view.GetZDO() : null;
            if (zdo != null)
            {
                _event = zdo.GetString("elralix.Pirates.event", "") ?? "";
                _offset = zdo.GetVec3("elralix.Pirates.off", Vector3.zero);
                _leader = zdo.GetInt("elralix.Renegades.leader", 0) == 1;
            }
            if (_character != null)
                Crew.Add(_character);
            All.Add(this);
            // Spreads first checks between 1 and 2 seconds so pirates spawned together do not all
            // check in the same frame; for example, an instance ID whose low byte is 128 waits
            // about 1.5 s.
            _next = Time.time + 1f + (GetInstanceID() & 255) / 255f;
        }

        void OnDestroy()
        {
            if (_character != null)
            {
                Crew.Remove(_character);
                Held.Remove(_character);
            }
            All.Remove(this);
        }

        // Ставит пирата на его место на палубе и даёт ему скорость корабля в этой точке
        internal void Hold()
        {
            // Nothing to hold, or this client is not the owner: setting _next to 0 makes the next
            // Update run Check at once.
            if (_shipTransform == null || _shipBody == null || _body == null || !_view.IsOwner() || _character.IsDead())
            {
                _next = 0f;
                return;
            }

            // The seat is stored in ship space, so the rest point moves with the ship as it
            // pitches and turns.
            Vector3 rest = _shipTransform.TransformPoint(_seat);
            _body.position = rest;
            if (!_body.isKinematic)
                _body.linearVelocity = _shipBody.GetPointVelocity(rest);
        }

        // Перестаёт вести палубу пирата
        void Release()
        {
            // Safe to call repeatedly; Check calls it on every path that gives up the hold.
            if (!_held)
                return;

            _held = false;
            Held.Remove(_character);
        }

        // Замеряет лучом сверху вниз палубу корабля под местом пирата (один раз на корабль)
        // и ставит его туда
        bool Seat(Ship ship)
        {
            Rigidbody body = ship.GetComponent<Rigidbody>();
            // Returns false only when the ship or the pirate has no Rigidbody; in every other case
            // it seats and returns true.
            if (body == null || _body == null)
                return false;

            Transform t = ship.transform;
            bool measured = true;
            // The deck is measured only once per ship; later calls reuse the stored _seat.
            if (_seatShip != ship)
            {
                _seatShip = ship;

                // The ray starts 2.6 m above the ship root at the pirate's offset and runs along
                // the ship's down direction, so it still hits the deck when the ship is tilted.
                var from = t.TransformPoint(new Vector3(_offset.x, 2.6f, _offset.z));
                int hits = Physics.RaycastNonAlloc(from, -t.up, Hits, PirateDeck.RayLength, ~0, QueryTriggerInteraction.Ignore);

                bool any = false;
                float best = float.MaxValue;
                Vector3 point = Vector3.zero;
                for (int i = 0; i < hits; i++)
                {
                    Collider c = Hits[i].collider;
                    // Hits on the pirate itself, the water or other objects are skipped; only the
                    // nearest hull hit counts.
                    if (c == null || c.attachedRigidbody != body) // только корпус его корабля
                        continue;
                    if (Hits[i].distance < best)
                    {
                        best = Hits[i].distance;
                        point = Hits[i].point;
                        any = true;
                    }
                }
                // The hit point is turned into ship space and only its height is passed on; when
                // nothing was hit, measured reports it and the log line below names the DeckY
                // fallback.
                float deck = PirateDeck.SeatY(any, any ? t.InverseTransformPoint(point).y : 0f, out measured);

                _seat = new Vector3(_offset.x, deck, _offset.z);
                _seatMeasured = measured;
            }

            _shipTransform = t;
            _shipBody = body;
            _held = true;
            Held[_character] = this;
            Hold();

            // Logs the seat once per ship, not on every check.
            if (_loggedShip != ship)
            {
                _loggedShip = ship;

                ZNetView view = ship.GetComponent<ZNetView>();
                string id = view != null && view.IsValid() ? view.GetZDO().m_uid.ToString() : "?";
                Plugin.Log.LogInfo("Отступники: пират " + _character.GetHoverName() + " (" + Id + ") держится на месте палубы корабля " + _event + " (" + id + "): "
                    + "смещение (" + _seat.x.ToString("0.##") + ", " + _seat.z.ToString("0.##") + "), палуба на " + _seat.y.ToString("0.##") + " м над корнем корабля "
                    + "(" + (_seatMeasured ? "по лучу" : "луч не нашёл палубу — по DeckY " + PiratePlanner.DeckY.ToString("0.##")) + ").");
            }
            return true;
        }

        void Update()
        {
            if (Time.time < _next)
                return;
            _next = Time.time + 1f;

            try
            {
                Check();
            }
            catch (System.Exception e)
            {
                // An exception postpones the next check by a minute, so a persistent error is
                // logged at most once a minute.
                _next = Time.time + 60f; // внутренняя ошибка - не чаще раза в минуту
                Plugin.Log.LogError("Отступники: пират на палубе: " + e);
            }
        }

        void Check()
        {
            // A pirate with no event has no ship to look for.
            if (_gone || _event == "" || _character == null || _view == null || !_view.IsValid())
            {
                Release();
                return;
            }

            Ship ship = FindShip();
            // A different ship starts a fresh grace period and a new seat.
            if (ship != null && ship != _seenShip)
            {
                _seenShip = ship;
                _shipFoundAt = -1f;
                _boarded = false;
                Release();
            }
            if (ship == null)
            {
                Release();
                // A ship that was found and is now lost counts as not boarded, so it gets a new
                // grace period when it comes back.
                if (_shipFoundAt >= 0f)
                    _boarded = false;
                _shipFoundAt = -1f;
                _swim = 0f;
                _off = 0f;
                return;
            }
            if (_shipFoundAt < 0f)
            {
                _shipFoundAt = Time.time;
                _swim = 0f;
                _off = 0f;
            }
            // Only the ZDO owner moves the pirate; other clients just keep their counters at zero.
            if (!_view.IsOwner() || _character.IsDead())
            {
                Release();
                _swim = 0f;
                _off = 0f;
                return;
            }

            // Палуба уже ведётся на этом корабле или её удалось замерить
            if (_held && _shipTransform == ship.transform || Seat(ship))
            {
                _boarded = true;
                _swim = 0f;
                _off = 0f;
                return;
            }

            if (!_boarded)
            {
                if (_character.GetStandingOnShip() == ship)
                {
                    _boarded = true;
                    return;
                }

                // For 10 s after the ship is found, a pirate that is swimming or more than 3 m
                // from its place is moved back.
                if (Time.time - _shipFoundAt < 10f)
                {
                    // Первые секунды возвращает его на место, если снесло
                    if (_character.IsSwimming() || Vector3.Distance(transform.position, Place(ship)) > 3f)
                        PutBack(Place(ship));
                    return;
                }
                _boarded = true;

            }

            ZNetView shipView = ship.GetComponent<ZNetView>();
            ZDO shipZdo = shipView != null && shipView.IsValid() ? shipView.GetZDO() : null;
            // No checks until the ship's ZDO has an owner and has been found for at least
            // ShipStableSeconds.
            if (shipZdo == null || !shipZdo.HasOwner() || Time.time - _shipFoundAt < ShipStableSeconds)
            {
                _swim = 0f;
                _off = 0f;
                return;
            }

            bool standing = _character.GetStandingOnShip() == ship;
            bool inWater = !standing && _character.IsSwimming();
            // Each check adds about one second; three checks in a row in the water give _swim = 3,
            // and any check on the deck resets both counters.
            _swim = inWater ? _swim + 1f : 0f;
            _off = standing || inWater ? 0f : _off + 1f;

            // The position in ship space lets InHull test whether the pirate is over the hull
            // outline.
            Vector3 local = ship.transform.InverseTransformPoint(transform.position);
            float shipDistance = Utils.DistanceXZ(transform.position, ship.transform.position);

            switch (PiratePlanner.DeckAction(standing, inWater, PiratePlanner.InHull(local.x, local.z),
                shipDistance, _off, _swim,
                PirateConfig.OverboardDistance.Value, PirateConfig.OverboardSeconds.Value))
            {
                case PirateDeckAction.PutBack:
                    _off = 0f;
                    PutBack(Place(ship));
                    return;

                case PirateDeckAction.Overboard:
                    Overboard(inWater
                        ? "в воде " + _swim.ToString("0") + " с, в " + shipDistance.ToString("0") + " м от корабля"
                        : "в " + shipDistance.ToString("0") + " м от корабля не на палубе " + _off.ToString("0") + " с");
                    return;
            }
        }

        // Точка места пирата на своём корабле, в мировых координатах
        Vector3 Place(Ship ship)
        {
            // 1.6 m above the ship root, lower than the 2.6 m ray start in Seat, at the stored
            // deck offset.
            return ship.transform.TransformPoint(new Vector3(_offset.x, 1.6f, _offset.z));
        }

        // Возвращает на место и обнуляет скорость тела
        void PutBack(Vector3 place)
        {
            // Both the transform and the Rigidbody are set so the physics step does not pull the
            // pirate back to its old position.
            transform.position = place;
            if (_body != null)
            {
                _body.position = place;
                _body.linearVelocity = Vector3.zero;
            }
        }

        // Выбыл за борт без добычи: владелец удаляет пирата
        void Overboard(string where)
        {
            // Setting _gone first makes any later Check release the hold and stop.
            _gone = true;

            string name = _character.GetHoverName();
            Plugin.Log.LogInfo("Отступники: пират " + name + " (" + Id + ") выбыл за борт без добычи — " + where + "; ZDO удаляется владельцем (сервер увидит гибель).");
            ZNetScene.instance.Destroy(gameObject);
        }

        Ship FindShip()
        {
            // A destroyed ship compares equal to null in Unity, so the search runs again after the
            // cached ship is gone.
            if (_ship != null)
                return _ship;

            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                    continue;

                ZDO zdo = view.GetZDO();
                // The first ship whose ZDO event matches is cached and kept until it is destroyed.
                if (zdo != null && zdo.GetString(PirateShips.EventHash, "") == _event)
                {
                    _ship = ship;
                    return ship;
                }
            }
            return null;
        }
    }
}
