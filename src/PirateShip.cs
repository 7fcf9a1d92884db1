/*
 * Steers a ship marked as a pirate event, but only on the client that owns its network view. It
 * follows a route stored in the ship's ZDO, stops near players, chases players aboard other ships,
 * detects when it is stuck, and shows crew taunts. Of maps each Ship to its PirateShip component
 * and caches the result. Before sets the game's own speed and rudder fields, while After
 * overwrites the rigidbody's velocities directly. Read runs twice a second from Update and also on
 * Refresh; it copies route, leg, hold, stuck, sink, tier and chase values from the ZDO into the
 * fields the physics step uses. Chase start and end write the chase keys back so other clients'
 * Read sees them, and an exception in the physics step sets _failed, which stops all further
 * steering of that ship.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

/// <summary>
/// Added to a ship's GameObject by Of; it holds both the steering state and the values last read
/// from the ship's ZDO.
/// </summary>
internal sealed class PirateShip : MonoBehaviour
{
    // ---- вождение -------------------------------------------------------------

    /// <summary>Самый быстрый поворот пирата на маршруте, градусы в секунду.</summary>
    internal const float MaxTurn = 9f;

    /// <summary>
    /// Height above the zone water level beyond which the ship counts as out of water: route and
    /// chase driving then return without touching velocity, and Mode reports it as standing.
    /// </summary>
    internal const float WaterLift = 3f;

    /// <summary>
    /// CheckProgress samples position every StuckWindow seconds; StuckSeconds of consecutive slow
    /// windows (four windows of 5 s) make one strike, and GoodReset of consecutive good windows
    /// (twelve) clear the strikes.
    /// </summary>
    private const float StuckWindow = 5f;
    private const float StuckSeconds = 20f;
    private const float GoodReset = 60f;

    private Ship _ship;
    private ZNetView _view;
    private Rigidbody _body;
    private string _event = "";

    /// <summary>
    /// Accessors to the game Ship's private fields, looked up by name: the network view, the speed
    /// setting, the rudder value and the rigidbody.
    /// </summary>
    private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedField = AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
    private static readonly AccessTools.FieldRef<Ship, float> RudderField = AccessTools.FieldRefAccess<Ship, float>("m_rudderValue");
    private static readonly AccessTools.FieldRef<Ship, Rigidbody> BodyField = AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");

    /// <summary>
    /// Holds null for ships without an event id, so their ZDO is not checked again; OnDestroy
    /// removes entries, and destroyed keys are pruned once there are more than 256.
    /// </summary>
    private static readonly Dictionary<Ship, PirateShip> Known = new Dictionary<Ship, PirateShip>();

    /// <summary>
    /// Null until the first Read, which lets Read tell the first parse apart from a later route
    /// change.
    /// </summary>
    private string _routeText;
    /// <summary>
    /// Set through PirateRoute.Parse's out parameter and passed to NextLeg, Describe, RouteDistance
    /// and ReturnLeg.
    /// </summary>
    private int _loop;
    private readonly List<PiratePoint> _route = new List<PiratePoint>();
    private int _leg;
    /// <summary>
    /// Smallest distance reached so far to the current leg's point; _closestLeg = -1 forces a reset
    /// to the current distance on the next drive step.
    /// </summary>
    private int _closestLeg = -1;
    private float _closest = float.MaxValue;

    /// <summary>
    /// ZDO keys read by Read and shared with other clients: route text, current leg index, and the
    /// stuck, sink and tier values.
    /// </summary>
    internal static readonly int RouteHash = "elralix.Pirates.route".GetStableHashCode();
    internal static readonly int LegHash = "elralix.Pirates.leg".GetStableHashCode();
    internal static readonly int StuckHash = "elralix.Pirates.stuck".GetStableHashCode();
    internal static readonly int SinkHash = "elralix.Pirates.sink".GetStableHashCode();
    internal static readonly int TierHash = "elralix.Pirates.tier".GetStableHashCode();

    // == ПОГОНЯ ==

    /// <summary>Игрок, за которым идёт корабль; 0 — погони нет.</summary>
    internal static readonly int ChaseHash = "elralix.Pirates.chase".GetStableHashCode();

    /// <summary>Имя игрока, за которым идёт корабль.</summary>
    internal static readonly int ChaseNameHash = "elralix.Pirates.chaseName".GetStableHashCode();

    /// <summary>Время ZNet, с какого ведётся погоня.</summary>
    internal static readonly int ChaseAtHash = "elralix.Pirates.chaseAt".GetStableHashCode();

    /// <summary>До какого времени корабль не начинает новую погоню после конца прежней.</summary>
    internal static readonly int ChaseCoolHash = "elralix.Pirates.chaseCool".GetStableHashCode();

    /// <summary>Почему погоня кончилась.</summary>
    internal static readonly int ChaseWhyHash = "elralix.Pirates.chaseWhy".GetStableHashCode();
    /// <summary>
    /// One delegate over SeaAt, passed to PirateChase.Pick, Continue and ReturnLeg to judge water
    /// at a point.
    /// </summary>
    private static readonly Func<float, float, string> ChaseSea = SeaAt;

    /// <summary>
    /// Rebuilt by Gather on each chase tick from all living players with a nonzero id.
    /// </summary>
    private readonly List<PirateChaseTarget> _cands = new List<PirateChaseTarget>();

    /// <summary>
    /// Update re-reads the ZDO and tries a taunt at most once per this many seconds.
    /// </summary>
    private const float ReadSeconds = 0.5f;
    private float _nextRead;
    /// <summary>
    /// Forward speed in m/s that Ramp moves toward the wanted value; it is written straight into
    /// the body's horizontal velocity.
    /// </summary>
    private float _speed;
    /// <summary>
    /// False makes the next route step re-seed the progress sample and take _speed from the body's
    /// real forward velocity, so speed does not jump.
    /// </summary>
    private bool _driving;
    private Vector3 _samplePos;
    private float _sampleAt;
    private float _slowFor;
    private float _goodFor;
    private int _strikes;

    // ---- поведение --------------------------------------------------------------
    private const float NearSeconds = 0.3f;
    /// <summary>
    /// Set by UpdateNear, with hysteresis between stop and resume distances; _nearAt keeps the
    /// distance at the moment of stopping for Mode's text.
    /// </summary>
    private bool _nearStop;
    private float _nearAt;
    private float _nextNear;

    /// <summary>
    /// Copies of the ZDO hold, stuck and sink flags and the tier, refreshed by Read.
    /// </summary>
    private bool _open;
    private bool _stuck;
    private bool _sink;
    private int _tier;

    /// <summary>
    /// Chased player id (0 when none), the chase start time and the cooldown end, in ZNet seconds
    /// converted from the stored milliseconds.
    /// </summary>
    private long _chase;
    private double _chaseAt;
    private double _chaseCool;

    /// <summary>
    /// True only while UpdateChase, on the owner, keeps a chase alive for this tick; _nextChase
    /// limits that check to every NearSeconds.
    /// </summary>
    private bool _chasing;
    private float _nextChase;

    /// <summary>
    /// _side comes from PirateChase.Side, and 0 means not chosen yet; Steer fills the heading,
    /// wanted speed and _alongside, which drops the rudder-side speed to Half.
    /// </summary>
    private int _side;
    private float _headX, _headZ;
    private float _chaseWant;
    private bool _alongside;

    // Скорость цели между снимками, по смещению с прошлого снимка.
    private long _targetId;
    private Vector3 _targetPrev;
    private Vector3 _targetVel;
    /// <summary>
    /// -1 means no earlier snapshot, so the next Target call starts the velocity estimate from
    /// zero.
    /// </summary>
    private float _targetAt = -1f;

    /// <summary>
    /// Set after any exception in the physics step; Before and After then skip this ship for its
    /// lifetime.
    /// </summary>
    private bool _failed;

    private string _modeText = "";
    private string _tauntsText;
    private List<string> _taunts = new List<string>();
    /// <summary>
    /// Index of the last taunt time window handled, so each window is tried at most once on this
    /// client.
    /// </summary>
    private long _lastWindow = long.MinValue;

    private string _chaseName = "";
    private bool _moving;
    /// <summary>
    /// True while the hold is open, the ship is stuck or it is sinking; BeforeFixed then forces
    /// Stop and a centred rudder.
    /// </summary>
    private bool _held;

    private bool _talks;
    /// <summary>
    /// Read once in Init; smuggler ships never taunt.
    /// </summary>
    private bool _smuggler;

    /// <summary>
    /// Height offset, cull distance and duration of a taunt's chat bubble.
    /// </summary>
    private const float TalkHeight = 2.3f;
    private const float TalkCull = 40f;
    private const float TalkSeconds = 6f;

    /// <summary>
    /// Used only for pirate ships that have not failed: it sets the game's speed and rudder fields
    /// for route or chase steering.
    /// </summary>
    internal static void Before(Ship ship)
    {
        var pirate = Of(ship);
        if (pirate != null && !pirate._failed)
        {
            pirate.Guarded(true, 0f);
        }
    }

    /// <summary>
    /// Counterpart of Before, given the step length: it overwrites rigidbody velocity, angular
    /// velocity and chase state.
    /// </summary>
    internal static void After(Ship ship, float dt)
    {
        var pirate = Of(ship);
        if (pirate != null && !pirate._failed)
        {
            pirate.Guarded(false, dt);
        }
    }

    /// <summary>
    /// Resolves a Ship to its PirateShip, creating and initialising the component the first time a
    /// ship with a nonempty event id is seen.
    /// </summary>
    private static PirateShip Of(Ship ship)
    {
        if (Known.TryGetValue(ship, out var known))
        {
            return known;
        }
        var view = ShipView(ship);
        var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        // Nothing is cached here, so a ship whose view is not valid yet is checked again on the
        // next call.
        if (zdo == null)
        {
            return null;
        }
        if (Known.Count > 256)
        {
            Prune();
        }
        // An empty event id means not a pirate; the null result is cached below for this ship.
        string id = zdo.GetString(PirateShips.EventHash, "");
        PirateShip pirate = null;
        if (!string.IsNullOrEmpty(id))
        {
            // Reuses a component already on the object so a second one is never added.
            pirate = ship.gameObject.GetComponent<PirateShip>();
            if (pirate == null)
            {
                pirate = ship.gameObject.AddComponent<PirateShip>();
            }
            pirate.Init(ship, view, id);
        }
        Known[ship] = pirate;
        return pirate;
    }

    /// <summary>
    /// Forces an immediate Read for the ship with this ZDO id, outside the half-second schedule.
    /// </summary>
    internal static void Refresh(ZDOID id)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var pirate = go != null ? go.GetComponent<PirateShip>() : null;
        if (pirate != null && !pirate._failed)
        {
            pirate.Read();
        }
    }

    /// <summary>
    /// Unity's == reports destroyed ships as null; keys are collected first because removing from a
    /// dictionary during enumeration throws.
    /// </summary>
    private static void Prune()
    {
        var dead = new List<Ship>();
        foreach (var ship in Known.Keys)
        {
            if (ship == null)
            {
                dead.Add(ship);
            }
        }
        foreach (var ship in dead)
        {
            Known.Remove(ship);
        }
    }

    /// <summary>
    /// Takes the body through the field accessor, so _body may be null; AfterFixed checks it before
    /// driving.
    /// </summary>
    private void Init(Ship ship, ZNetView view, string id)
    {
        _ship = ship;
        _view = view;
        _body = BodyField(ship);
        _event = id;
        _smuggler = PirateShips.IsSmuggler(view);
        Read();
        Plugin.Log.LogInfo(
            $"Отступники: пиратский корабль {_event} ({_view.GetZDO().m_uid}) распознан: точек маршрута {_route.Count} "
            + $"({PirateRoute.Describe(_route, _loop)}), leg {_leg}, "
            + (_view.IsOwner() ? "владелец — я" : $"владелец {_view.GetZDO().GetOwner()}")
            + "; " + _modeText + ".");
    }

    private void Update()
    {
        if (Time.time < _nextRead)
        {
            return;
        }
        _nextRead = Time.time + ReadSeconds;
        try
        {
            Read();
            Taunt();
        }
        catch (Exception e)
        {
            // After an error, reading and taunting pause for a minute rather than failing every
            // half second.
            _nextRead = Time.time + 60f;
            Plugin.Log.LogError("Отступники: пиратский корабль: " + e);
        }
    }

    // == РЕЧЬ КОМАНДЫ ==
    private void Taunt()
    {
        // Runs only for a local player within TauntDistance, and at most once per time window from
        // PirateTaunts.Window.
        var me = Player.m_localPlayer;
        if (!_talks || me == null || Chat.instance == null || ZNet.instance == null)
        {
            return;
        }
        if (Utils.DistanceXZ(me.transform.position, transform.position) > PirateConfig.TauntDistance.Value)
        {
            return;
        }
        long window = PirateTaunts.Window(ZNet.instance.GetTimeSeconds(), PirateConfig.TauntSeconds.Value);
        if (window == _lastWindow)
        {
            return;
        }
        _lastWindow = window;
        string text = PirateConfig.Taunts.Value;
        // The taunt list is parsed again only when the config text changes.
        if (text != _tauntsText)
        {
            _tauntsText = text;
            _taunts = PirateTaunts.Parse(text);
        }
        var live = new List<PirateCrewman>();
        foreach (var crewman in PirateCrewman.All)
        {
            if (crewman != null && crewman.Event == _event && crewman.CanTalk)
            {
                live.Add(crewman);
            }
        }
        // Sorting by ZDOID user id and then id gives a fixed order that does not depend on the
        // enumeration order of PirateCrewman.All, so Pick's member index always names the same
        // crewman for the same list.
        live.Sort((a, b) => a.Id.UserID.CompareTo(b.Id.UserID) != 0
            ? a.Id.UserID.CompareTo(b.Id.UserID)
            : a.Id.ID.CompareTo(b.Id.ID));
        int leaderAt = live.FindIndex(c => c.IsLeader);
        // Pick returning false, for example with no crew or no lines, means nothing is said this
        // window.
        if (!PirateTaunts.Pick(_event, window, live.Count, leaderAt, _taunts.Count, out int member, out int line))
        {
            return;
        }
        var speaker = live[member].Character;
        Chat.instance.SetNpcText(
            speaker.gameObject,
            Vector3.up * TalkHeight,
            TalkCull,
            TalkSeconds,
            speaker.GetHoverName(),
            _taunts[line],
            false);
    }

    /// <summary>
    /// Any exception from either step marks the ship failed instead of being thrown into the game's
    /// physics loop.
    /// </summary>
    private void Guarded(bool before, float dt)
    {
        try
        {
            if (before)
            {
                BeforeFixed();
            }
            else
            {
                AfterFixed(dt);
            }
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogError("Отступники: пиратский корабль (ход): " + e);
        }
    }

    /// <summary>
    /// The rudder is the heading error divided by 60 and clamped: a 30° error gives 0.5, and 90° or
    /// more gives full rudder.
    /// </summary>
    private void BeforeFixed()
    {
        if (!_view.IsValid() || !_view.IsOwner())
        {
            return;
        }
        if (_chasing && _moving)
        {
            var fwd = transform.forward;
            float delta = PirateRoute.DeltaAngle(PirateRoute.Yaw(fwd.x, fwd.z), PirateRoute.Yaw(_headX, _headZ));
            // Chasing uses Full speed but drops to Half once alongside the target.
            SpeedField(_ship) = _alongside ? Ship.Speed.Half : Ship.Speed.Full;
            RudderField(_ship) = Mathf.Clamp(delta / 60f, -1f, 1f);
            return;
        }
        // Route driving aims at the current leg's point at Half speed; AfterFixed then overrides
        // the body's motion.
        if (_moving && _route.Count >= 2 && !_nearStop)
        {
            var point = _route[PirateRoute.Wrap(_leg, _route.Count)];
            var fwd = transform.forward;
            var pos = transform.position;
            float delta = PirateRoute.DeltaAngle(PirateRoute.Yaw(fwd.x, fwd.z), PirateRoute.Yaw(point.X - pos.x, point.Z - pos.z));
            SpeedField(_ship) = Ship.Speed.Half;
            RudderField(_ship) = Mathf.Clamp(delta / 60f, -1f, 1f);
            return;
        }
        // A held or near-stopped ship is set to Stop with the rudder centred.
        if (_held || _nearStop)
        {
            SpeedField(_ship) = Ship.Speed.Stop;
            RudderField(_ship) = 0f;
        }
    }

    /// <summary>
    /// Owner-only motion step; a client that loses ownership clears its driving and chase state so
    /// it starts fresh if it becomes owner again.
    /// </summary>
    private void AfterFixed(float dt)
    {
        if (_body == null || !_view.IsValid() || !_view.IsOwner())
        {
            _driving = false;
            _nearStop = false;
            _chasing = false;
            _speed = 0f;
            return;
        }
        if (!_moving || _route.Count < 2)
        {
            _driving = false;
            _nearStop = false;
            _chasing = false;
            if (_chase != 0L)
            {
                // The first true condition gives the reason: open hold, then sinking, then stuck,
                // otherwise no route; false means no return to the route.
                EndChase(_open ? "трюм вскрыт" : _sink ? "тонет" : _stuck ? "застрял" : "маршрута нет", false);
            }
            Brake(dt);
            return;
        }
        // The chase is checked before the near-player stop, so a ship in pursuit ignores the stop
        // distance.
        UpdateChase();
        if (_chasing)
        {
            _nearStop = false;
            DriveChase(dt);
            return;
        }
        UpdateNear();
        if (_nearStop)
        {
            _driving = false;
            Brake(dt);
            return;
        }
        var pos = transform.position;
        if (ZoneSystem.instance == null || pos.y > ZoneSystem.instance.m_waterLevel + WaterLift)
        {
            return;
        }
        if (!_driving)
        {
            _driving = true;
            _samplePos = pos;
            _sampleAt = Time.time;
            _slowFor = 0f;
            _closestLeg = -1;
            var ahead = transform.forward;
            // Seeds _speed from the body's velocity along the flattened bow and ignores backward
            // motion.
            _speed = Mathf.Max(0f, Vector3.Dot(_body.linearVelocity, new Vector3(ahead.x, 0f, ahead.z).normalized));
        }
        int count = _route.Count;
        _leg = PirateRoute.Wrap(_leg, count);
        var point = _route[_leg];
        float dist = PirateRoute.Distance(pos.x, pos.z, point.X, point.Z);
        if (_closestLeg != _leg)
        {
            _closestLeg = _leg;
            _closest = dist;
        }
        else if (dist < _closest)
        {
            _closest = dist;
        }
        // Arrived takes both the current and the closest distance for this leg; on arrival SetLeg
        // advances the leg, and the point is re-read so steering aims at the new one.
        if (PirateRoute.Arrived(dist, _closest, PirateRoute.ArriveRadius))
        {
            SetLeg(PirateRoute.NextLeg(_leg, count, _loop));
            point = _route[_leg];
        }
        // The bow is flattened to the water plane; an almost vertical bow gives no usable heading,
        // so the step is skipped.
        var fwd = transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.0001f)
        {
            return;
        }
        fwd.Normalize();
        float delta = PirateRoute.DeltaAngle(PirateRoute.Yaw(fwd.x, fwd.z), PirateRoute.Yaw(point.X - pos.x, point.Z - pos.z));
        var av = _body.angularVelocity;
        // Yaw is set directly from TurnRate, capped by MaxTurn, converted from degrees to radians.
        av.y = PirateRoute.TurnRate(delta, MaxTurn) * Mathf.Deg2Rad;
        _body.angularVelocity = av;
        float speed = PirateConfig.Speed.Value;
        // The wanted speed is the configured Speed scaled by ForwardFactor of the heading error.
        _speed = PirateDeck.Ramp(_speed, speed * PirateRoute.ForwardFactor(delta), speed, PirateConfig.AccelSeconds.Value, dt);
        var vel = _body.linearVelocity;
        // Only x and z are overwritten, so vertical velocity from buoyancy is kept.
        vel.x = fwd.x * _speed;
        vel.z = fwd.z * _speed;
        _body.linearVelocity = vel;
        CheckProgress(pos);
    }

    /// <summary>
    /// A StopDistance of zero or less turns the near stop off. Otherwise, every NearSeconds, it
    /// takes the smallest keel distance to any living player; Decide gets the previous state plus
    /// the stop and resume distances.
    /// </summary>
    private void UpdateNear()
    {
        float stop = PirateConfig.StopDistance.Value;
        if (stop <= 0f)
        {
            _nearStop = false;
            return;
        }
        if (Time.time < _nextNear)
        {
            return;
        }
        _nextNear = Time.time + NearSeconds;
        var pos = transform.position;
        var forward = transform.forward;
        float nearest = float.MaxValue;
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead())
            {
                continue;
            }
            var q = player.transform.position;
            nearest = Mathf.Min(nearest, PirateStop.KeelDistance(
                q.x, q.z, pos.x, pos.z, forward.x, forward.z, PirateStop.HalfKeel));
        }
        bool stopped = PirateStop.Decide(_nearStop, nearest, stop, PirateConfig.ResumeDistance.Value);
        if (stopped && !_nearStop)
        {
            _nearAt = nearest;
        }
        _nearStop = stopped;
    }

    // ==== ПОГОНЯ: СОСТОЯНИЕ И ДВИЖЕНИЕ =======================================
    private static string SeaAt(float x, float z)
    {
        // Returns null for open water at least PursuitDepth deep, otherwise a reason. For example,
        // water level 30 over ground at 28 gives depth 2; with PursuitDepth 4 that is "мелко, 2
        // м".
        string forbidden = PirateHost.Forbidden(x, z);
        if (forbidden != null)
        {
            return forbidden;
        }
        float depth = CampWorld.WaterLevel - CampWorld.Height(x, z);
        if (depth <= 0f)
        {
            return "суша";
        }
        if (depth < PirateConfig.PursuitDepth.Value)
        {
            return $"мелко, {depth:0.#} м";
        }
        return null;
    }

    /// <summary>
    /// With no chase, Blocked or Pick can decline, and a pick starts one. An existing chase,
    /// whether started here or read from the ZDO, is checked by Continue each tick, and any reason
    /// it returns ends the chase with a return to the route.
    /// </summary>
    private void UpdateChase()
    {
        if (Time.time < _nextChase)
        {
            return;
        }
        _nextChase = Time.time + NearSeconds;
        if (ZNet.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null)
        {
            _chasing = false;
            return;
        }
        var settings = PirateConfig.Chase();
        double now = ZNet.instance.GetTimeSeconds();
        var pos = transform.position;

        if (_chase == 0L)
        {
            _chasing = false;
            if (PirateChase.Blocked(_tier, _open, _sink, _stuck, _route.Count >= 2, now, _chaseCool, settings) != null)
            {
                return;
            }
            Gather();
            int pick = PirateChase.Pick(_cands, pos.x, pos.z, settings, ChaseSea);
            if (pick < 0)
            {
                return;
            }
            StartChase(_cands[pick], now, pos);
        }
        else
        {
            // A chase already running only refreshes the candidates so Target can find its player.
            Gather();
        }

        var target = Target();
        // A tier that does not chase ends a running chase with a fixed reason instead of calling
        // Continue.
        string why = PirateChase.TierChases(_tier, settings)
            ? PirateChase.Continue(target, pos.x, pos.z, now, _chaseAt, PirateChase.RouteDistance(_route, _loop, pos.x, pos.z), settings, ChaseSea)
            : "погоня выключена";
        if (why != null)
        {
            EndChase(why, true);
            return;
        }
        // The side is chosen once per chase and kept, so the approach does not switch sides.
        if (_side == 0)
        {
            _side = PirateChase.Side(pos.x, pos.z, target);
        }
        PirateChase.Steer(
            pos.x, pos.z, target, _side, settings,
            out _headX, out _headZ, out _chaseWant, out _alongside);
        _chasing = true;
    }

    /// <summary>
    /// A player counts as aboard a ship only if it is not this one and Of finds it is not a pirate;
    /// the first such ship gives the position and bow.
    /// </summary>
    private void Gather()
    {
        _cands.Clear();
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead())
            {
                continue;
            }
            long id = player.GetPlayerID();
            if (id == 0L)
            {
                continue;
            }
            Ship theirs = null;
            foreach (var found in Ship.Instances)
            {
                if (found is Ship other && other != null && other != _ship && other.IsPlayerInBoat(player)
                    && Of(other) == null)
                {
                    theirs = other;
                    break;
                }
            }
            var target = new PirateChaseTarget { PlayerId = id, Name = player.GetPlayerName(), OnShip = theirs != null };
            if (theirs != null)
            {
                var at = theirs.transform.position;
                var bow = theirs.transform.forward;
                target.ShipX = at.x;
                target.ShipZ = at.z;
                target.BowX = bow.x;
                target.BowZ = bow.z;
            }
            _cands.Add(target);
        }
    }

    /// <summary>
    /// Estimates the target ship's velocity from successive snapshots. Example: 0.5 s apart, x
    /// moves from 100 to 104, giving 8 m/s; blended halfway with an earlier 6 m/s, that yields 7
    /// m/s.
    /// </summary>
    private Renegades.Core.PirateChaseTarget Target()
    {
        PirateChaseTarget target = null;
        foreach (var cand in _cands)
        {
            if (cand.PlayerId == _chase)
            {
                target = cand;
                break;
            }
        }
        if (target == null || !target.OnShip)
        {
            _targetAt = -1f;
            return target;
        }
        var at = new Vector3(target.ShipX, 0f, target.ShipZ);
        float since = Time.time - _targetAt;
        // The estimate restarts for a new target, no snapshot, a gap over 3 s or a jump over 30 m
        // (900 is 30 squared); gaps of 0.05 s or less keep the old estimate.
        if (_targetId != _chase || _targetAt < 0f || since > 3f || (at - _targetPrev).sqrMagnitude > 900f)
        {
            _targetVel = Vector3.zero;
        }
        else if (since > 0.05f)
        {
            _targetVel = Vector3.Lerp(_targetVel, (at - _targetPrev) / since, 0.5f);
        }
        _targetId = _chase;
        _targetPrev = at;
        _targetAt = Time.time;
        target.VX = _targetVel.x;
        target.VZ = _targetVel.z;
        return target;
    }

    /// <summary>
    /// Writes the chase keys to the ZDO so other clients show the chase, and clears _driving so
    /// route driving re-seeds when the chase ends.
    /// </summary>
    private void StartChase(PirateChaseTarget t, double now, Vector3 pos)
    {
        var view = _view.GetZDO();
        _chase = t.PlayerId;
        _chaseName = t.Name ?? "";
        _chaseAt = now;
        _side = PirateChase.Side(pos.x, pos.z, t);
        _targetAt = -1f;
        _driving = false;
        view.Set(ChaseHash, _chase);
        view.Set(ChaseNameHash, _chaseName);
        view.Set(ChaseAtHash, PirateChase.ToMs(now));
        view.Set(ChaseWhyHash, "");
        float dist = PirateRoute.Distance(pos.x, pos.z, t.ShipX, t.ShipZ);
        Plugin.Log.LogInfo(
            $"Отступники: пиратский корабль {_event} у ({pos.x:0}, {pos.z:0}) "
            + $"начал погоню за {_chaseName} ({_chase}): его корабль в {dist:0} м, "
            + $"сторона {(_side > 0 ? "правая" : "левая")}; "
            + $"скорость {PirateConfig.PursuitSpeed.Value:0.#} м/с, не дольше {PirateConfig.PursuitSeconds.Value:0} с.");
        Tell(_chase, "Пиратский корабль погнался за вами! Уходите под полным парусом по ветру — или к берегу.");
    }

    /// <summary>
    /// Clears the chase in the ZDO and stores the cooldown end. With back set, it points the leg at
    /// the route point from ReturnLeg, or keeps the current leg if that returns a negative value.
    /// </summary>
    private void EndChase(string why, bool back)
    {
        var view = _view.GetZDO();
        double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        long was = _chase;
        string who = _chaseName;
        double cool = now + PirateConfig.PursuitCooldown.Value;
        view.Set(ChaseHash, 0L);
        view.Set(ChaseCoolHash, PirateChase.ToMs(cool));
        view.Set(ChaseWhyHash, why ?? "");
        _chase = 0L;
        _chasing = false;
        _side = 0;
        _chaseCool = cool;
        _driving = false;
        var pos = transform.position;
        string to = "";
        if (back && _route.Count >= 2 && WorldGenerator.instance != null)
        {
            int checks = 0;
            // ReturnLeg counts its checks in checks, and only the log uses them.
            int leg = PirateChase.ReturnLeg(_route, _loop, pos.x, pos.z, ChaseSea, ref checks);
            if (leg >= 0)
            {
                SetLeg(leg);
                to = $"; к точке маршрута {leg} в {PirateRoute.Distance(pos.x, pos.z, _route[leg].X, _route[leg].Z):0} м (проверок {checks})";
            }
        }
        Plugin.Log.LogInfo(
            $"Отступники: пиратский корабль {_event} у ({pos.x:0}, {pos.z:0}) "
            + $"прекратил погоню за {who} ({was}): {why}{to}; "
            + $"новая не раньше чем через {PirateConfig.PursuitCooldown.Value:0} с.");
        Tell(was, PirateTexts.ChaseEnded(why));
    }

    /// <summary>
    /// Sends text to the first player with this id: on screen if it is the local player, otherwise
    /// by routed RPC to the peer that owns that player.
    /// </summary>
    private static void Tell(long playerId, string text)
    {
        if (playerId == 0L)
        {
            return;
        }
        foreach (var player in Player.GetAllPlayers())
        {
            if (player == null || player.GetPlayerID() != playerId)
            {
                continue;
            }
            if (player == Player.m_localPlayer)
            {
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
            else if (ZRoutedRpc.instance != null && player.GetOwner() != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(player.GetOwner(), "ShowMessage", (int)MessageHud.MessageType.Center, text);
            }
            return;
        }
    }

    /// <summary>
    /// Like route driving but aims at Steer's heading, turns at PirateChaseSettings.Turn, and ramps
    /// using the larger of pursuit and normal speed; it never runs CheckProgress.
    /// </summary>
    private void DriveChase(float dt)
    {
        var pos = transform.position;
        if (ZoneSystem.instance == null || pos.y > ZoneSystem.instance.m_waterLevel + WaterLift)
        {
            return;
        }
        var fwd = transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.0001f)
        {
            return;
        }
        fwd.Normalize();
        float delta = PirateRoute.DeltaAngle(PirateRoute.Yaw(fwd.x, fwd.z), PirateRoute.Yaw(_headX, _headZ));
        var av = _body.angularVelocity;
        av.y = PirateRoute.TurnRate(delta, PirateChaseSettings.Turn) * Mathf.Deg2Rad;
        _body.angularVelocity = av;
        float speed = Mathf.Max(PirateConfig.PursuitSpeed.Value, PirateConfig.Speed.Value);
        _speed = PirateDeck.Ramp(_speed, _chaseWant * PirateRoute.ForwardFactor(delta), speed, PirateConfig.AccelSeconds.Value, dt);
        var vel = _body.linearVelocity;
        vel.x = fwd.x * _speed;
        vel.z = fwd.z * _speed;
        _body.linearVelocity = vel;
    }

    /// <summary>
    /// Ramps _speed toward zero using the normal Speed as the ramp scale; below 0.01 it snaps to
    /// zero and leaves the body alone.
    /// </summary>
    private void Brake(float dt)
    {
        if (_speed <= 0.01f)
        {
            _speed = 0f;
            return;
        }
        var fwd = transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.0001f)
        {
            _speed = 0f;
            return;
        }
        fwd.Normalize();
        float speed = PirateConfig.Speed.Value;
        _speed = PirateDeck.Ramp(_speed, 0f, speed, PirateConfig.AccelSeconds.Value, dt);
        var vel = _body.linearVelocity;
        vel.x = fwd.x * _speed;
        vel.z = fwd.z * _speed;
        _body.linearVelocity = vel;
    }

    /// <summary>
    /// Resetting _closestLeg makes arrival tracking start over for the new point; the ZDO is
    /// written only when the stored leg differs.
    /// </summary>
    private void SetLeg(int leg)
    {
        _leg = PirateRoute.Wrap(leg, _route.Count);
        _closestLeg = -1;
        var zdo = _view.GetZDO();
        if (zdo.GetInt(LegHash, 0) != _leg)
        {
            zdo.Set(LegHash, _leg, false);
        }
    }

    /// <summary>
    /// Compares distance moved with the distance at full Speed. With Speed 5 over a 5 s window, the
    /// expectation is 25 m, and under 6.25 m counts as slow. The first strike skips to the next
    /// leg; the second sets stuck in the ZDO and stops the ship.
    /// </summary>
    private void CheckProgress(Vector3 pos)
    {
        if (Time.time < _sampleAt + StuckWindow)
        {
            return;
        }
        float moved = Utils.DistanceXZ(pos, _samplePos);
        float expected = PirateConfig.Speed.Value * (Time.time - _sampleAt);
        _samplePos = pos;
        _sampleAt = Time.time;
        if (moved >= 0.25f * expected)
        {
            _slowFor = 0f;
            _goodFor += StuckWindow;
            if (_goodFor >= GoodReset)
            {
                _strikes = 0;
            }
            return;
        }
        _goodFor = 0f;
        _slowFor += StuckWindow;
        if (_slowFor < StuckSeconds)
        {
            return;
        }
        _slowFor = 0f;
        _strikes++;
        if (_strikes < 2)
        {
            Plugin.Log.LogInfo($"Отступники: пиратский корабль {_event} не продвигается к точке {_leg} у ({pos.x:0}, {pos.z:0}) — идёт к следующей.");
            SetLeg(PirateRoute.NextLeg(_leg, _route.Count, _loop));
            return;
        }
        _view.GetZDO().Set(StuckHash, 1, false);
        _moving = false;
        _held = true;
        Plugin.Log.LogInfo($"Отступники: пиратский корабль {_event} застрял у ({pos.x:0}, {pos.z:0}) — стоит (stuck = 1), сервер уведёт его, когда рядом никого.");
    }

    /// <summary>
    /// ReferenceEquals is a quick check before comparing strings; a changed route resets the leg
    /// from the ZDO, the strikes and the arrival tracking.
    /// </summary>
    private void Read()
    {
        if (_view == null || !_view.IsValid())
        {
            return;
        }
        var view = _view.GetZDO();
        string route = view.GetString(RouteHash, "");
        bool changed = false;
        if (!ReferenceEquals(route, _routeText) && route != _routeText)
        {
            changed = _routeText != null;
            _routeText = route;
            _route.Clear();
            _route.AddRange(PirateRoute.Parse(route, out _loop));
            _leg = view.GetInt(LegHash, 0);
            _driving = false;
            _strikes = 0;
            _closestLeg = -1;
        }
        if (changed)
        {
            Plugin.Log.LogInfo($"Отступники: пиратский корабль {_event} — новый маршрут: "
                               + $"{PirateRoute.Describe(_route, _loop)}, leg {_leg}.");
        }
        // The owner keeps its own leg while driving, since it writes changes through SetLeg;
        // otherwise the ZDO's leg is used.
        if (!_view.IsOwner() || !_driving)
        {
            _leg = view.GetInt(LegHash, 0);
        }
        bool open = view.GetInt(PirateShips.HoldHash, 0) == 1;
        bool stuck = view.GetInt(StuckHash, 0) == 1;
        bool sink = view.GetInt(SinkHash, 0) == 1;
        _open = open;
        _stuck = stuck;
        _sink = sink;
        _tier = view.GetInt(TierHash, 0);
        long chase = view.GetLong(ChaseHash, 0L);
        // A chase changed by another client resets side, steering and the target's velocity
        // estimate.
        if (chase != _chase)
        {
            _chase = chase;
            _side = 0;
            _chasing = false;
            _targetAt = -1f;
        }
        _chaseName = view.GetString(ChaseNameHash, "");
        _chaseAt = PirateChase.FromMs(view.GetLong(ChaseAtHash, 0L));
        _chaseCool = PirateChase.FromMs(view.GetLong(ChaseCoolHash, 0L));
        _held = open || stuck || sink;
        _moving = _route.Count >= 2 && !_held;
        _talks = !open && !sink && !_smuggler;
        string mode = Mode(open, stuck, sink);
        if (mode != _modeText)
        {
            // The first mode is not logged here, because Init's log already includes it.
            bool first = _modeText == "";
            _modeText = mode;
            if (!first)
            {
                var pos = transform.position;
                Plugin.Log.LogInfo($"Отступники: пиратский корабль {_event} у ({pos.x:0}, "
                                   + $"{pos.y:0.#}, {pos.z:0}) — {mode}; leg {_leg} из {_route.Count} "
                                   + $"({PirateRoute.Describe(_route, _loop)}).");
            }
        }
    }

    /// <summary>
    /// Order of checks sets which state is shown: no route, held, chase, not owner, out of water,
    /// player near, then moving.
    /// </summary>
    private string Mode(bool open, bool stuck, bool sink)
    {
        if (_route.Count < 2)
        {
            return "стоит: маршрута нет";
        }
        if (open || stuck || sink)
        {
            return "стоит: " + (open ? "трюм открыт" : stuck ? "застрял (stuck = 1)" : "тонет (sink = 1)");
        }
        if (_chase != 0L)
        {
            return !_view.IsOwner()
                ? $"погоня за {_chaseName} у владельца {_view.GetZDO().GetOwner()}"
                : $"погоня за {_chaseName}: веду я";
        }
        if (!_view.IsOwner())
        {
            return $"идёт у владельца {_view.GetZDO().GetOwner()} (здесь не ведётся)";
        }
        if (ZoneSystem.instance != null && transform.position.y > ZoneSystem.instance.m_waterLevel + WaterLift)
        {
            return "стоит: вне воды";
        }
        if (_nearStop)
        {
            return $"стоит: игрок рядом ({_nearAt:0} м)";
        }
        return "идёт: веду я";
    }

    /// <summary>
    /// Removes the cache entry so Known does not keep a destroyed ship mapped to this component.
    /// </summary>
    private void OnDestroy()
    {
        if (_ship != null)
        {
            Known.Remove(_ship);
        }
    }
}
