/*
 * Runs the server side of a pirate-ship event: a VikingShip with a renegade crew that sails a
 * generated sea route, started by schedule or admin command, with its state kept in a per-world
 * ".pirates" file. Tick is called each frame on the server: it loads state, advances the
 * frame-sliced route planner in Work, then once a second runs pending placement, the live event
 * and, on slower timers, the duplicate-ship sweep and the schedule. Move decides each second
 * whether the server or a client owner drives the ship. Writes to a client-owned ship's ZDO go
 * through routed RPCs whose handlers accept only the server's requests. Per-event fields are
 * cleared together by Forget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using Elralix.Clock;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Отступники: пиратский корабль (VikingShip) — отдельный сценарий, свой файл &lt;мир&gt;.pirates в папке настроек.
    /// </summary>
    internal sealed class PirateHost : IPirateHost
    {
        /// <summary>
        /// The one shared instance. The static RPC handlers and Ready read its state, so all server
        /// work goes through this object.
        /// </summary>
        internal static readonly PirateHost Instance = new PirateHost();

        /// <summary>
        /// Routed RPC names, registered in RegisterRpc. The server sends them to the ship's owner
        /// when a client, not the server, owns the ZDO.
        /// </summary>
        internal const string OpenHoldRpc = "elralix.Renegades.PirateOpenHold";
        internal const string SinkRpc = "elralix.Renegades.PirateSink";
        /// <summary>Маршрут записывается в ZDO корабля тем, кто его ведёт: ZDO меняет только владелец.</summary>
        internal const string RouteRpc = "elralix.Renegades.PirateRoute";

        /// <summary>
        /// Seconds of Time.time after a load before Recount runs. A state loaded at Time.time 100
        /// is recounted on the first one-second tick at or after 110.
        /// </summary>
        private const float RecountDelay = 10f;
        /// <summary>
        /// Radius in metres used by BusyZones both as the sampling step along the route and as the
        /// radius of each marked area.
        /// </summary>
        private const float BusyRadius = 32f;
        /// <summary>
        /// Interval of the heavy timer that drives Schedule.
        /// </summary>
        private const float HeavySeconds = 10f;
        /// <summary>
        /// Interval between map pings that Reveal sends to nearby players.
        /// </summary>
        private const float PingSeconds = 5f;
        /// <summary>
        /// Minimum gap between state saves triggered by ship movement in Seen.
        /// </summary>
        private const float SeenSaveSeconds = 30f;
        /// <summary>
        /// LogState repeats an unchanged mode line at most once per this many seconds.
        /// </summary>
        private const float StateLogSeconds = 60f;
        /// <summary>
        /// Sink resends its request on this interval.
        /// </summary>
        private const float SinkRetrySeconds = 3f;
        /// <summary>
        /// A client owner is asked to sink the ship for this many seconds after the first request.
        /// After that the server removes the ZDO itself.
        /// </summary>
        private const float SinkFallbackSeconds = 20f;
        /// <summary>
        /// Cap on real seconds per Move step. After a long stall the ship jumps at most Speed × 10
        /// metres instead of the whole gap.
        /// </summary>
        private const double MaxMoveSeconds = 10.0;

        /// <summary>
        /// Start-point search budget: 30 random candidates per tick, 300 per pending placement in
        /// total.
        /// </summary>
        private const int StartTriesPerTick = 30;
        private const int MaxStartTries = 300;
        /// <summary>
        /// A pending placement fails after route builds from this many different start points have
        /// all failed.
        /// </summary>
        private const int MaxStarts = 8;
        /// <summary>
        /// Work feeds the planner 200 samples at a time until 4 ms of the frame are used. One chunk
        /// can overrun the limit.
        /// </summary>
        private const double RouteFrameMs = 4.0;
        private const int RouteChunk = 200;
        /// <summary>
        /// Retry interval for asking a client owner to write a finished route into the ship's ZDO.
        /// </summary>
        private const float RouteWriteRetrySeconds = 3f;
        /// <summary>
        /// Forbidden rejects points within 400 m of the world origin or beyond 9500 m from it.
        /// </summary>
        private const float CenterKeepOff = 400f;
        private const float EdgeLimit = 9500f;

        /// <summary>
        /// Interval of Sweep, which removes duplicate and orphaned pirate ships.
        /// </summary>
        private const float SweepSeconds = 2f;

        /// <summary>
        /// Time.time of the first sink attempt of the current event. -1 means not yet; Forget
        /// resets it.
        /// </summary>
        private float _sinkAskedAt = -1f;

        /// <summary>Прошлая строка о том, что сервер берёт корабль: тот же текст повторяется не чаще раза в минуту.</summary>
        private string _lastTake = null;
        /// <summary>
        /// Time.time after which an identical "server takes the ship" line may be logged again, and
        /// how many repeats were suppressed since the last one.
        /// </summary>
        private float _nextTakeLog = 0f;
        private int _takeRepeats = 0;

        /// <summary>Занятые зоны вдоль маршрута события _busyId, посчитанные один раз.</summary>
        private string _busyId = null;
        /// <summary>
        /// Cached zone list for the route of event _busyId. ApplyRoute clears _busyId so a new
        /// route rebuilds it.
        /// </summary>
        private List<CampZone> _busy = null;

        /// <summary>
        /// Loaded state. It stays null until EnsureLoaded succeeds, which is what Ready reports.
        /// </summary>
        private PirateState _state;
        private string _world;
        private string _path;
        /// <summary>
        /// Real-clock time when the world state was loaded. ShouldStart uses it for the first-start
        /// delay, and TickRoute as one of the bases for the route retry.
        /// </summary>
        private double _serverStartedAt;
        /// <summary>
        /// Time.time at load, measured against RecountDelay.
        /// </summary>
        private float _loadedAt;

        /// <summary>
        /// Time.time gates for the one-second tick, the schedule check, the ping and the movement
        /// save.
        /// </summary>
        private float _nextTick;
        private float _nextHeavy;
        private float _nextPing;
        private float _nextSeenSave;

        /// <summary>
        /// Set once per load when Recount has run.
        /// </summary>
        private bool _recounted;

        /// <summary>
        /// ZDO ids of the crew. Track or Spawn fill it; Watch and OnDestroyed remove members as
        /// they are killed or removed.
        /// </summary>
        private readonly List<ZDOID> _crew = new List<ZDOID>();
        /// <summary>
        /// ZDO of the event's ship. None when it is unknown or after Forget.
        /// </summary>
        private ZDOID _ship = ZDOID.None;
        /// <summary>
        /// Ship id for which the missing-armor warning was already logged. Cleared when armor is
        /// written, so a later loss warns again.
        /// </summary>
        private ZDOID _armorTold = ZDOID.None;
        /// <summary>
        /// Whether Track has run for the current event. TickEvent calls Track when this is false.
        /// </summary>
        private bool _tracked;
        /// <summary>Корабль события уничтожен, копии с меткой события нет.</summary>
        private bool _shipDestroyed;
        /// <summary>По игроку — сказанное ему «тебя заметил пират» (сброс со сменой события).</summary>
        private readonly HashSet<long> _told = new HashSet<long>();

        /// <summary>
        /// Time.time gates for OpenHold and Sink retries, and the real-clock time of the last Move,
        /// used to derive dt.
        /// </summary>
        private float _nextHold;
        private float _nextSink;
        private double _lastMove;
        /// <summary>
        /// One generator for start points, planner and crew seeds, ore amounts and the reward pick.
        /// </summary>
        private readonly System.Random _rng = new System.Random();
        /// <summary>
        /// Ensures the extension is announced and ExtendedUntil is fixed only once per event.
        /// </summary>
        private bool _extendLogged;
        /// <summary>
        /// Keys already reported by LogOnce. Cleared on world load, so every distinct failure is
        /// logged once per world.
        /// </summary>
        private readonly HashSet<string> _logged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Time.time of the next Sweep.
        /// </summary>
        private float _nextSweep;

        /// <summary>
        /// Time.time of the next forced state line, and the mode last logged, used to detect
        /// changes.
        /// </summary>
        private float _nextStateLog;
        private string _loggedMode;
        /// <summary>Погоня, уже записанная в журнал.</summary>
        private long _chaseSeen = 0;

        /// <summary>
        /// Static, so the ship-prefab numbers are logged once per process, not once per world.
        /// </summary>
        private static bool _shipNumbersLogged;

        /// <summary>
        /// Crew watchdog. It decides, from elapsed time and ownership, when to hand a straggling
        /// member to the client driving the ship or to remove it.
        /// </summary>
        private readonly PirateCrewWatch _watch = new PirateCrewWatch();

        /// <summary>Готовый маршрут, ещё не записанный в ZDO корабля.</summary>
        private string _routeWrite;
        /// <summary>
        /// Route leg sent along with _routeWrite.
        /// </summary>
        private int _routeWriteLeg;
        /// <summary>
        /// WriteRoute's retry gate, the number of RPC requests sent, and when the write started,
        /// used for its final log line.
        /// </summary>
        private float _nextRouteWrite;
        private int _routeWriteAsks;
        private float _routeWriteSince;

        /// <summary>Повторная постройка маршрута для корабля без маршрута — одна за событие.</summary>
        private bool _routeRetried;
        /// <summary>
        /// Real-clock time of the last applied or failed rebuild. It delays the automatic route
        /// retry.
        /// </summary>
        private double _lastRouteAt;

        /// <summary>
        /// Confirms Sweep plans before any ship is destroyed. Only the verdicts it returns are
        /// acted on.
        /// </summary>
        private readonly PirateShipConfirm _sweep = new PirateShipConfirm();
        /// <summary>
        /// Text of what moves the ship, set by Move and shown in LogState and Status.
        /// </summary>
        private string _mode = "";

        /// <summary>С какого момента зона корабля не загружена ни сервером, ни клиентом. -1 — загружена.</summary>
        private float _unloadedSince = -1f;
        /// <summary>
        /// Last reason the schedule gave for not starting, shown by Status.
        /// </summary>
        private string _lastWait = "";

        /// <summary>
        /// A placement in progress: start search, then route build. It is null when none is
        /// running; Guard nulls it if TickPending throws.
        /// </summary>
        private Pending _pending;
        /// <summary>Перестройка маршрута идущего события.</summary>
        private RouteJob _job;

        // Поля неуязвимости корпуса; пишет их владелец ZDO.
        internal static void WriteArmor(ZDO ship)
        {
            // Sets both marker flags and both health fields to -1. Armored reads the same four
            // values back; CreateShip and Armor call this only on a ZDO the server may write.
            ship.Set("HasFields", true);
            ship.Set("HasFieldsWearNTear", true);
            ship.Set("WearNTear.m_health", -1f);
            ship.Set(ZDOVars.s_health, -1f);
        }

        /// <summary>
        /// Reads the four armor fields with defaults false, false, 1 and -1, so a missing field is
        /// judged as absent, and lets PirateArmor.IsArmored decide.
        /// </summary>
        private static bool Armored(ZDO ship) =>
            PirateArmor.IsArmored(ship.GetBool("HasFields", false),
                ship.GetBool("HasFieldsWearNTear", false),
                ship.GetFloat("WearNTear.m_health", 1f), ship.GetFloat(ZDOVars.s_health, -1f));

        /// <summary>
        /// Неуязвимость задана при создании; если поля пропали — сервер дописывает их, когда ZDO его, иначе ждёт.
        /// </summary>
        private void Armor(PirateEvent e, ZDO ship)
        {
            // PirateArmor.Step chooses from whether the ship is armored and whether the server
            // owns its ZDO. Write restores the fields at once; Wait leaves them until ownership
            // comes back; any other result does nothing.
            switch (PirateArmor.Step(Armored(ship), ship.IsOwner()))
            {
                case PirateArmorStep.Write:
                    WriteArmor(ship);
                    // Clearing the told id lets a later loss on the same ship warn again.
                    _armorTold = ZDOID.None;
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — у корабля {ship.m_uid} не было полей неуязвимости корпуса, сервер дозаписал их " +
                        $"(HasFieldsWearNTear, WearNTear.m_health {-1f:0}, health {-1f:0}).");
                    break;
                case PirateArmorStep.Wait:
                    // Warns once per ship id, so a client-owned ship without armor does not log
                    // every second.
                    if (_armorTold != ship.m_uid)
                    {
                        _armorTold = ship.m_uid;
                        Plugin.Log.LogWarning($"Отступники: пираты {e.Id} — у корабля {ship.m_uid} нет полей неуязвимости корпуса, а ZDO у клиента " +
                            $"({OwnerText(ship)}): сервер запишет их, когда корабль станет его; пока корпус уязвим.");
                    }
                    break;
            }
        }

        private void ChaseSeen(PirateEvent e, ZDO ship)
        {
            // Only the owner may write the ZDO, so a tier mismatch on a client-owned ship stays
            // until the server owns it.
            if (ship.GetInt("elralix.Pirates.tier", 0) != e.Tier && ship.IsOwner()) ship.Set("elralix.Pirates.tier", e.Tier);
            // The chase value is non-zero while a chase runs and 0 when none is active. Logging
            // happens only when it differs from the value seen last.
            long seen = ship.GetLong("elralix.Pirates.chase", 0L);
            if (seen == _chaseSeen) return;
            Vector3 p = ship.GetPosition();
            // Non-zero means a new chase or a new target. Zero means the chase ended; the log then
            // shows the reason and the cooldown left, converted from milliseconds with
            // PirateChase.FromMs.
            if (seen != 0)
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — погоня у ({p.x:0}, {p.z:0}): цель {ship.GetString("elralix.Pirates.chaseName", "?")} ({seen}), {OwnerText(ship)}.");
            else
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — погоня окончена у ({p.x:0}, {p.z:0}): {ship.GetString("elralix.Pirates.chaseWhy", "?")}; " +
                    $"новая не раньше чем через {Math.Max(0, PirateChase.FromMs(ship.GetLong("elralix.Pirates.chaseCool", 0L)) - ZNet.instance.GetTimeSeconds()):0} с.");
            // Remembering the value makes each chase start and end appear once in the log.
            _chaseSeen = seen;
        }

        /// <summary>
        /// Погоню корабля, который переставляет сервер, сервер заканчивает сам и возвращает корабль к доступной точке маршрута.
        /// </summary>
        private static void EndChaseByServer(PirateEvent e, ZDO ship, PirateNumbers n)
        {
            // No running chase means nothing to end. The caller takes ownership first, so these
            // ZDO writes belong to the server.
            long chase = ship.GetLong("elralix.Pirates.chase", 0L);
            if (chase == 0) return;
            ship.Set("elralix.Pirates.chase", 0L);
            // Cooldown end is stored in milliseconds: now plus PursuitCooldown seconds, passed
            // through PirateChase.ToMs.
            ship.Set("elralix.Pirates.chaseCool", PirateChase.ToMs(ZNet.instance.GetTimeSeconds() + PirateConfig.PursuitCooldown.Value));
            ship.Set("elralix.Pirates.chaseWhy", "цель далеко, корабль переставляет сервер");
            Vector3 p = ship.GetPosition();
            int checks = 0;
            PirateSea sea = Sea(n);
            float waterDepth = PirateConfig.PursuitDepth.Value;
            // ReturnLeg searches the route for a leg the ship can reach from where it stands,
            // testing water with sea.Check at PursuitDepth. checks counts the probes, and a
            // negative result leaves the leg unchanged.
            int leg = PirateChase.ReturnLeg(e.Route, e.RouteLoop, p.x, p.z,
                (x, z) => sea.Check(x, z, waterDepth), ref checks);
            if (leg >= 0)
            {
                // Writes the leg both to the ZDO and to the event, so Move's next Advance heads
                // for it.
                ship.Set("elralix.Pirates.leg", leg);
                e.RouteIndex = leg;
            }
            Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — сервер берёт корабль во время погони за {ship.GetString("elralix.Pirates.chaseName", "?")} ({chase}): " +
                $"погоня окончена, к точке маршрута {leg} (проверок {checks}).");
        }

        /// <summary>
        /// Одна строка за жизнь сервера: числа из префабов кораблей игры — для сравнения с Pirates.PursuitSpeed.
        /// </summary>
        private static void LogShipNumbers()
        {
            // Skipped while ZNetScene is missing, without setting the flag, so a later load tries
            // again.
            if (_shipNumbersLogged || ZNetScene.instance == null) return;
            _shipNumbersLogged = true;
            var shown = new List<string>();
            // Each game ship prefab yields either its physics numbers or a "missing" entry when it
            // has no Ship component.
            foreach (string name in new[] { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" })
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
                if (ship == null)
                {
                    shown.Add(name + " — нет");
                    continue;
                }
                Rigidbody body = prefab.GetComponent<Rigidbody>();
                // Invariant culture keeps decimal points stable in the log regardless of server
                // locale. -1 stands for a missing Rigidbody.
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                shown.Add(string.Format(ci,
                    "{0}: backwardForce {1}, sailForceFactor {2}, dampingForward {3}, dampingSideway {4}, damping {5}, force {6}, forceDistance {7}, " +
                    "waterLevelOffset {8}, stearForce {9}, stearVelForceFactor {10}, angularDamping {11}, mass {12}, linearDamping {13}, angularDampingRb {14}",
                    name, ship.m_backwardForce, ship.m_sailForceFactor, ship.m_dampingForward, ship.m_dampingSideway, ship.m_damping, ship.m_force, ship.m_forceDistance,
                    ship.m_waterLevelOffset, ship.m_stearForce, ship.m_stearVelForceFactor, ship.m_angularDamping,
                    body != null ? body.mass : -1f, body != null ? body.linearDamping : -1f, body != null ? body.angularDamping : -1f));
            }
            Plugin.Log.LogInfo("Отступники: корабли игры (для Pirates.PursuitSpeed): " + string.Join("; ", shown) +
                string.Format(System.Globalization.CultureInfo.InvariantCulture, "; fixedDeltaTime {0}, gravity {1}.", Time.fixedDeltaTime, Physics.gravity.y));
        }

        internal static void RegisterRpc()
        {
            // The null-conditional means nothing is registered while ZRoutedRpc does not exist
            // yet.
            ZRoutedRpc.instance?.Register<ZDOID>(OpenHoldRpc, OnOpenHold);
            ZRoutedRpc.instance?.Register<ZDOID>(SinkRpc, OnSink);
            ZRoutedRpc.instance?.Register<ZDOID, string, int>(RouteRpc, OnRoute);
        }

        /// <summary>
        /// True once a world's pirate state has been loaded.
        /// </summary>
        internal static bool Ready => Instance._state != null;

        private static void OnRoute(long sender, ZDOID id, string route, int leg)
        {
            try
            {
                if (ZNet.instance == null || ZDOMan.instance == null) return;
                ZDO ship = ZDOMan.instance.GetZDO(id);
                // The handler runs on the ZDO owner and accepts only requests from the server,
                // only for a ZDO this peer owns, and only for a ship carrying a pirate event tag.
                if (sender != ServerId() || ship == null || !ship.IsOwner() || string.IsNullOrEmpty(ship.GetString("elralix.Pirates.event", ""))) return;
                // Writes only when the route differs. WriteRoute repeats the request every 3 s
                // until it sees the new string, and repeats must not reset leg and stuck.
                if (ship.GetString("elralix.Pirates.route", "") != (route ?? ""))
                {
                    ship.Set("elralix.Pirates.route", route ?? "");
                    ship.Set("elralix.Pirates.leg", leg);
                    ship.Set("elralix.Pirates.stuck", 0);
                    var points = PirateRoute.Parse(route, out int loopFrom);
                    Plugin.Log.LogInfo($"Отступники: маршрут пиратского корабля {id} записан по просьбе сервера: {PirateRoute.Describe(points, loopFrom)}, leg {leg}.");
                }
                // Runs on every accepted request, including ones whose route was already present.
                PirateShip.Refresh(id);
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: маршрут пиратского корабля: " + e); }
        }

        private static long ServerId()
        {
            // On a client this is the server peer's uid, or 0 without one. On the server it is its
            // own session id, so a request the server routes to itself still passes the sender
            // check.
            if (!ZNet.instance.IsServer()) return ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            return ZDOMan.GetSessionID();
        }

        private static void OnOpenHold(long sender, ZDOID id)
        {
            try
            {
                if (ZNet.instance == null || ZDOMan.instance == null) return;
                ZDO ship = ZDOMan.instance.GetZDO(id);
                // The same acceptance checks as OnRoute: sender is the server, this peer owns the
                // ship and it is a pirate ship.
                if (sender != ServerId() || ship == null || !ship.IsOwner() || string.IsNullOrEmpty(ship.GetString("elralix.Pirates.event", ""))) return;
                // Sets the flag only once, so repeated requests from OpenHold's retries log
                // nothing more.
                if (ship.GetInt("elralix.Pirates.hold", 0) != 1)
                {
                    ship.Set("elralix.Pirates.hold", 1);
                    Plugin.Log.LogInfo("Отступники: трюм пиратского корабля открыт (по просьбе сервера).");
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: открытие трюма: " + e); }
        }

        private static void OnSink(long sender, ZDOID id)
        {
            try
            {
                if (ZNet.instance == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
                ZDO ship = ZDOMan.instance.GetZDO(id);
                if (sender != ServerId() || ship == null || !ship.IsOwner() || string.IsNullOrEmpty(ship.GetString("elralix.Pirates.event", ""))) return;
                // Marks sink before removal, so the server's OnDestroyed can log the ship as sunk
                // on schedule.
                ship.Set("elralix.Pirates.sink", 1);
                GameObject shipObject = ZNetScene.instance.FindInstance(id);
                // Without a loaded instance the ZDO is destroyed directly and its cargo goes with
                // it.
                if (shipObject == null)
                {
                    ZDOMan.instance.DestroyZDO(ship);
                    Plugin.Log.LogInfo("Отступники: пиратский корабль убран без экземпляра (по просьбе сервера: на дно).");
                    return;
                }
                var hold = shipObject.GetComponentInChildren<Container>();
                var inventory = hold != null ? hold.GetInventory() : null;
                // Counts the hold's stacks for the log, then empties the inventory before the ship
                // is removed.
                int stacks = inventory != null ? inventory.NrOfItems() : 0;
                if (inventory != null) inventory.RemoveAll();
                var wear = shipObject.GetComponent<WearNTear>();
                // Removes through WearNTear when the ship has one, otherwise destroys the instance
                // through ZNetScene.
                if (wear != null) wear.Remove(true);
                else ZNetScene.instance.Destroy(shipObject);
                Plugin.Log.LogInfo($"Отступники: пиратский корабль пошёл ко дну по просьбе сервера — невывезенного груза {stacks} стопок.");
            }
            catch (Exception e) { Plugin.Log.LogError("Отступники: потопление пиратского корабля: " + e); }
        }

        // ---------- тик сервера ----------

        internal void Tick()
        {
            // Runs only on the server once networking, zones, world generator and routed RPC all
            // exist.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                ZNetScene.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null ||
                ZRoutedRpc.instance == null) return;

            try
            {
                // EnsureLoaded returns false while the world name is empty. Work runs every frame;
                // everything below runs once a second.
                if (!EnsureLoaded()) return;
                Work();
                if (Time.time < _nextTick) return;
            }
            catch (Exception e) { LogOnce("load", e); return; }
            // Fixes the one-second cadence of all the stages below.
            _nextTick = Time.time + 1f;

            if (!_recounted)
            {
                // Recount waits RecountDelay seconds after load and then runs exactly once.
                if (Time.time - _loadedAt < RecountDelay) return;
                _recounted = true;
                Guard("recount", () => Recount());
            }

            // One real-clock value is shared by pending, event and schedule in this tick. Each
            // stage runs under Guard, so one failure does not stop the others.
            double now = RealClock.Now;
            Guard("pending", () => TickPending(now));
            Guard("ship", () => TickEvent(now));
            // Sweep runs every SweepSeconds and Schedule every HeavySeconds, each on its own
            // Time.time gate.
            if (Time.time >= _nextSweep)
            {
                _nextSweep = Time.time + SweepSeconds;
                Guard("sweep", () => Sweep());
            }
            if (Time.time >= _nextHeavy)
            {
                _nextHeavy = Time.time + HeavySeconds;
                Guard("schedule", () => Schedule(now));
            }
        }

        /// <summary>Маршрут строится по кадрам — не больше RouteFrameMs мс работы за кадр Update.</summary>
        private void Work()
        {
            // Only one planner runs per frame. A rebuild for the running event (_job) takes
            // precedence over the pending placement's builder.
            Renegades.Core.PirateRoutePlanner job = _job != null ? _job.Planner : _pending?.Builder;
            if (job == null || job.State != PirateBuild.Busy) return;
            try
            {
                var sea = Sea(PirateConfig.Numbers());
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (job.State == PirateBuild.Busy && clock.Elapsed.TotalMilliseconds < RouteFrameMs) job.Run(sea, RouteChunk);
                double ms = clock.Elapsed.TotalMilliseconds;
                // Time is credited to whichever owner still holds this planner: the rebuild job
                // adds time and a frame, the placement only time.
                if (_job != null && ReferenceEquals(_job.Planner, job)) { _job.Ms += ms; _job.Frames++; }
                else if (_pending != null) _pending.Ms += ms;
            }
            catch (Exception e)
            {
                LogOnce("route", e);
                // Упавший маршрут обнуляется: задача не останется висеть навсегда.
                if (_job != null && ReferenceEquals(_job.Planner, job)) _job = null;
                else if (_pending != null) _pending.Builder = null;
            }
        }

        private void Guard(string where, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                // A failing stage is logged once per distinct message, and the next tick calls it
                // again.
                LogOnce(where, e);
                // Упавшая постановка сбрасывается, иначе она висела бы до перезапуска сервера.
                if (where == "pending") _pending = null;
            }
        }

        private void LogOnce(string where, Exception e)
        {
            // Key is stage, exception type and message. An exception thrown every second gives a
            // single log line until the next world load clears the set.
            if (_logged.Add(where + "|" + e.GetType().Name + "|" + e.Message))
                Plugin.Log.LogError($"Отступники: пираты ({where}): {e}");
        }

        // ---------- загрузка ----------

        private bool EnsureLoaded()
        {
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return false;
            // State is reloaded only when the world name changes.
            if (_state != null && _world == world) return true;

            _world = world;
            string dir = Path.Combine(Paths.ConfigPath, "elralix.Renegades");
            Directory.CreateDirectory(dir);
            // File name comes from CampWorld.WorldFileName plus ".pirates", in the plugin's folder
            // under the config path.
            _path = Path.Combine(dir, CampWorld.WorldFileName() + ".pirates");
            // A missing file yields a fresh state.
            var loaded = File.Exists(_path) ? PirateState.Parse(File.ReadAllText(_path)) : new PirateState();
            double now = RealClock.Now;
            // PiratePlanner.InitialNext adjusts the saved next-start time against the current time
            // and config before it is used.
            loaded.NextAt = PiratePlanner.InitialNext(loaded.NextAt, now, PirateConfig.Numbers());
            _state = loaded;
            _serverStartedAt = now;
            _loadedAt = Time.time;
            _recounted = false;
            // Clears per-event tracking, so an event read from the file is re-tracked by TickEvent
            // through Track. The pending placement and wait text are also dropped.
            Forget();
            _pending = null;
            _lastWait = "";
            _logged.Clear();

            RenegadeHost.ListenDestroyed();

            // Saved at once, which persists the adjusted NextAt. The ship numbers are logged here
            // because ZNetScene is available at this point.
            Save();
            LogShipNumbers();

            var e = _state.Event;
            Plugin.Log.LogInfo("Отступники: пираты — " + (e == null ? "корабля в файле нет" :
                $"в файле корабль {e.Id} (тир {e.Tier}{(e.Opened ? ", трюм открыт" : "")}, маршрут {e.Route.Count} точек)") +
                $"; расписание {(PirateConfig.Enabled.Value ? "включено" : "выключено")}, раз в {PirateConfig.IntervalHours.Value:0.##} ч, " +
                $"первый не раньше чем через {PirateConfig.FirstDelayMinutes.Value:0.#} мин.");
            return true;
        }

        private void Forget()
        {
            // Resets everything tied to one event. EnsureLoaded, End and Spawn call it. It leaves
            // _state, _pending and the tick timers untouched.
            _tracked = false;
            _shipDestroyed = false;
            _ship = ZDOID.None;
            _armorTold = ZDOID.None;
            _crew.Clear();
            _told.Clear();
            _sinkAskedAt = -1f; _lastMove = 0; _extendLogged = false;
            _mode = ""; _loggedMode = null; _nextStateLog = 0;
            _unloadedSince = -1f;
            _busyId = null;
            _busy = null;
            _job = null;
            _routeWrite = null; _routeWriteAsks = 0;
            _routeRetried = false; _lastRouteAt = 0;
            _lastTake = null;
            _chaseSeen = 0;
            _watch.Clear();
            _sweep.Clear();
        }

        private void Save()
        {
            // A write failure is logged once, and the in-memory state stays as it is.
            try { File.WriteAllText(_path, _state.Serialize()); }
            catch (Exception e) { LogOnce("save", e); }
        }

        // ---------- счёт ----------

        private void Recount()
        {
            // After a restart, reports whether the event's ship is found and how many crew remain
            // against the expected count.
            var e = _state.Event;
            if (e == null) return;
            Track(e);
            ZDO ship = Alive(_ship);
            Plugin.Log.LogInfo("Отступники: пираты " + e.Id + " после запуска — корабль " +
                (ship == null ? "не найден" : "на месте, точка маршрута " + ship.GetInt("elralix.Pirates.leg", 0) + " из " + e.Route.Count) +
                ", " + $"команды {_crew.Count} из {e.Expected} (всего {e.Crew}, погибло {e.Killed}, пропало {e.Lost}); " + TimeText(e, RealClock.Now) + ".");
        }

        private void Track(PirateEvent e)
        {
            // Re-resolves the ship by event tag and the crew by camp label, discarding any
            // previously held ids.
            _tracked = true;
            _ship = ZDOID.None;
            _crew.Clear();

            var ship = FindShip(e.Id);
            if (ship != null) _ship = ship.m_uid;
            _crew.AddRange(RenegadeHost.Instance.CampMembers(e.Label).Select(z => z.m_uid));
        }

        private static List<ZDO> Ships()
        {
            var all = new List<ZDO>();
            int cursor = 0;
            // The iterative query returns false until it has walked all ZDOs, so the loop finishes
            // when it returns true.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("VikingShip", all, ref cursor)) { }
            // ZDOs this host itself destroyed are excluded, so they are never picked again.
            var ships = all.Where(z => !RenegadeHost.OwnDestroyed.Contains(z.m_uid)).ToList();
            // Sorting by PirateShipSweep.CompareKeys makes FindShip and Sweep choose among copies
            // in a fixed order.
            ships.Sort((a, b) => PirateShipSweep.CompareKeys(a.m_uid.ToString(), b.m_uid.ToString()));
            return ships;
        }

        private static ZDO FindShip(string id, ZDOID except = default) =>
            Ships().FirstOrDefault(z => z.m_uid != except && z.GetString("elralix.Pirates.event", "") == id);

        /// <summary>
        /// Убирает лишние копии корабля события и корабли с меткой несуществующего события; решение подтверждает <see cref="PirateShipConfirm"/>.
        /// </summary>
        private void Sweep()
        {
            // Collects every ship with a pirate event tag, noting which also carry a smuggler tag,
            // for PirateShipSweep.Plan.
            var infos = new List<PirateShipInfo>();
            var byKey = new Dictionary<string, ZDO>(StringComparer.Ordinal);
            foreach (ZDO z in Ships())
            {
                string eventId = z.GetString("elralix.Pirates.event", "");
                if (eventId.Length == 0) continue;
                string key = z.m_uid.ToString();
                byKey[key] = z;
                infos.Add(new PirateShipInfo { Key = key, Event = eventId, Smuggler = !string.IsNullOrEmpty(z.GetString("elralix.Smuggler.event", "")) });
            }

            PirateEvent e = _state.Event;
            // The ship the event tracks is the kept one. With no event, every tagged ship is a
            // candidate orphan.
            string keptKey = e != null && !_ship.IsNone() ? _ship.ToString() : null;
            PirateShipPlan plan = PirateShipSweep.Plan(infos, e != null ? e.Id : null, keptKey);
            // Only verdicts that the confirmer returns are acted on. Ships that have vanished in
            // the meantime are skipped.
            foreach (PirateShipVerdict v in _sweep.Confirm(plan))
            {
                if (!byKey.TryGetValue(v.Key, out ZDO ship) || !ship.IsValid()) continue;
                // Position and owner are read before the destroy, for the log line.
                Vector3 pos = ship.GetPosition();
                string owner = OwnerText(ship);
                CampWorld.Destroy(ship);
                if (v.Fate == PirateShipFate.Copy)
                    Plugin.Log.LogInfo($"Отступники: пираты {v.Event} — убрана лишняя копия корабля {ship.m_uid} у ({pos.x:0}, {pos.z:0}), {owner}: " +
                        $"объект размножен другим модом (ServersideQoL пересоздал корабль несколько раз); событие следит за {plan.Kept}.");
                else
                    Plugin.Log.LogInfo($"Отступники: пираты — убран корабль-сирота {ship.m_uid} с меткой события {v.Event} у ({pos.x:0}, {pos.z:0}), {owner}: " +
                        $"такого события нет" + (e != null ? $" (идёт {e.Id})" : "") + ".");
            }
        }

        private static ZDO Alive(ZDOID uid) =>
            uid.IsNone() || RenegadeHost.OwnDestroyed.Contains(uid) ? null : ZDOMan.instance.GetZDO(uid);

        private static List<CampWorld.PlayerInfo> Surface(List<CampWorld.PlayerInfo> all) =>
            all.Where(p => p.PlayerId != 0 && CampWorld.OnSurface(p.Pos)).ToList();

        // ---------- событие ----------

        private void TickEvent(double now)
        {
            var e = _state.Event;
            if (e == null) return;
            // After a load or Forget, Track rebuilds the ship and crew ids.
            if (!_tracked) Track(e);

            // Once the ship is known to be destroyed with no tagged copy, no lookup is made and
            // ship stays null.
            ZDO ship = _shipDestroyed ? null : Alive(_ship);
            // The tracked id has no ZDO, so the ship is searched by tag. This logs every second
            // until a ship is found.
            if (ship == null && !_shipDestroyed)
            {
                ship = FindShip(e.Id);
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — корабля {_ship} нет, поиск по метке события: " +
                    (ship == null ? "не найден." : $"найден {ship.m_uid}, событие следит за ним."));
                if (ship != null) _ship = ship.m_uid;
            }

            // Keeps crew that still exist and still carry the event's camp label.
            var crew = _crew.Select(Alive).Where(z => z != null && z.GetString("elralix.Renegades.camp", "") == e.Label).ToList();
            if (crew.Count < e.Expected)
            {
                // Any shortfall against Expected is counted as lost outside combat. Expected 6
                // with 4 found adds 2 to Lost.
                int gone = e.Expected - crew.Count;
                e.Lost += gone;
                Save();
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — членов команды убрано не в бою: {gone} (renegade clear?).");
            }

            // Attackers are recorded before Step, so boarding credit is complete when the hold
            // opens.
            Marks(e, crew);
            var players = Surface(CampWorld.Players());
            // Without a ship, the last saved position is used for distance checks and messages.
            Vector3 pos = ship != null ? ship.GetPosition() : new Vector3(e.LastX, e.LastY, e.LastZ);
            if (ship != null)
            {
                Seen(e, ship, pos);
                Armor(e, ship);
                ChaseSeen(e, ship);
            }

            var n = PirateConfig.Numbers();
            bool shipPresent = ship != null;
            // playersNear needs a ship and a surface player within ExtendDistance on the XZ plane.
            bool playersNear = shipPresent && players.Any(p => Utils.DistanceXZ(p.Pos, pos) <= n.ExtendDistance);
            bool stuck = ship != null && ship.GetInt("elralix.Pirates.stuck", 0) == 1;
            // PiratePlanner.Step chooses one outcome per tick from time, crew count, ship, nearby
            // players and the stuck flag.
            switch (PiratePlanner.Step(e, now, crew.Count, shipPresent, playersNear, stuck, n.MaxExtendSeconds))
            {
                case PirateStep.Open:
                    // Boarding sets the sink deadline SinkSeconds from now. Zeroing _nextHold lets
                    // OpenHold below try at once.
                    e.Opened = true; e.OpenedAt = now; e.SinkAt = now + n.SinkSeconds;
                    Save();
                    CampWorld.MessageAll(PirateTexts.Boarded(e.Players.Select(p => p.Name), n.SinkSeconds));
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} перебиты ({e.Killed} из {e.Crew}) — трюм открывается, корабль пойдёт ко дну через " + CampPlanner.Minutes(n.SinkSeconds) +
                        "; ударившие: " + (e.Players.Count == 0 ? "никто" : string.Join(", ", e.Players.Select(p => $"{p.Name} ({p.Id})"))) + ".");
                    _nextHold = 0;
                    break;

                case PirateStep.Abandon:
                    End(e, "команда пропала не в бою — корабль убран без груза", removeShip: true);
                    return;

                case PirateStep.Sunk:
                    e.Sunk = true;
                    CampWorld.MessageAll("Пиратский корабль пошёл ко дну до абордажа — груз пропал.");
                    End(e, "корабль потоплен до абордажа — груз пропал", removeShip: true);
                    return;

                case PirateStep.ShipGone:
                    // The ship vanished after boarding. It counts as sunk on time only if SinkAt
                    // was set and has passed; nearby players are told only then.
                    bool sunkOnTime = e.SinkAt > 0 && now >= e.SinkAt;
                    if (sunkOnTime) Tell(players, pos, n.RevealDistance, "Пиратский корабль пошёл ко дну — невывезенный груз утонул вместе с ним.");
                    End(e, sunkOnTime
                        ? "корабль затонул по сроку после абордажа, невывезенный груз утонул"
                        : "корабля больше нет (трюм был открыт)", removeShip: true);
                    return;

                case PirateStep.Leave:
                    CampWorld.MessageAll("Пираты ушли в туман.");
                    // The reason text picks stuck first, then an extension that ran out with
                    // players near, then a plain timeout.
                    End(e, stuck ? "корабль застрял, рядом никого — ушёл в туман"
                        : playersNear ? "предел продления вышел — ушёл в туман при игроках рядом"
                        : "вышел срок, рядом никого — ушёл в туман", removeShip: true);
                    return;

                case PirateStep.Extend:
                    // The first Extend fixes ExtendedUntil as ExpiresAt plus MaxExtendSeconds.
                    // ExpiresAt 1000 and a limit of 600 give 1600. The flag keeps it fixed and
                    // announced once per event.
                    if (!_extendLogged)
                    {
                        _extendLogged = true;
                        e.ExtendedUntil = e.ExpiresAt + n.MaxExtendSeconds;
                        Save();
                        Tell(players, pos, n.RevealDistance, PirateTexts.Extended(e.ExtendedUntil - now));
                        Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — срок вышел, но рядом игроки: корабль остаётся, пока они ближе {n.ExtendDistance:0} м, " +
                            $"не дольше " + CampPlanner.Minutes(e.ExtendedUntil - now) + ".");
                    }
                    break;

                case PirateStep.Leak:
                {
                    // A leak warning for bit 2 also sets bit 1: Warned 0 becomes 3. Bit 1 alone
                    // only sets bit 1.
                    int bit = PiratePlanner.LeakBit(e, now);
                    e.Warned = e.Warned | (bit == 2 ? 3 : bit);
                    Save();
                    // Minutes left until SinkAt, as computed by PiratePlanner.MinutesLeft, go into
                    // the message and the log.
                    int left = PiratePlanner.MinutesLeft(e.SinkAt - now);
                    Tell(players, pos, n.RevealDistance, PirateTexts.Leak(left));
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — течь, на дно через {left} мин.");
                    break;
                }

                case PirateStep.Sink:
                    Sink(e, ship);
                    break;
            }

            // Once boarded, the hold opening is retried each tick until OpenHold sees hold = 1 and
            // sets HoldSet.
            if (e.Opened && !e.HoldSet && ship != null) OpenHold(e, ship);
            if (ship == null) return;

            // Order matters: reveal uses the current position, the route is applied before Move
            // advances along it, and Watch and the state log see the mode Move set.
            Reveal(e, ship, pos, players, n, now);
            TickRoute(e, ship, n, now);
            Move(e, ship, crew, CampWorld.Players(), n, now);
            Watch(e, ship, crew);
            LogState(e, ship, crew);
        }

        private void LogState(PirateEvent e, ZDO ship, IList<ZDO> crew)
        {
            // Logs when Move's mode changes, otherwise once per StateLogSeconds.
            if (_mode == _loggedMode && Time.time < _nextStateLog) return;
            _loggedMode = _mode;
            _nextStateLog = Time.time + StateLogSeconds;
            Vector3 p = ship.GetPosition();
            Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — у ({p.x:0}, {p.y:0.#}, {p.z:0}), {(_mode == "" ? "?" : _mode)}; {ShipZdoText(ship)}; {CrewOwners(crew)}; {_watch.Describe(PirateConfig.Watch())}.");
        }

        private static void Tell(List<CampWorld.PlayerInfo> players, Vector3 pos, float distance, string text)
        {
            // Only players within distance on the XZ plane receive the message.
            foreach (var p in players.Where(p => Utils.DistanceXZ(p.Pos, pos) <= distance)) CampWorld.Message(p.Peer, text);
        }

        private void Seen(PirateEvent e, ZDO ship, Vector3 pos)
        {
            // Movement is the sum of the X and Z differences, so a 3 m and 3 m shift gives 6 > 5
            // and counts.
            bool moved = Math.Abs(pos.x - e.LastX) + Math.Abs(pos.z - e.LastZ) > 5f;
            e.LastX = pos.x; e.LastY = pos.y; e.LastZ = pos.z;
            // The route index follows the ZDO leg, wrapped to the route length. With fewer than
            // two points it is left alone.
            if (e.Route.Count >= 2) e.RouteIndex = PirateRoute.Wrap(ship.GetInt("elralix.Pirates.leg", e.RouteIndex), e.Route.Count);
            // Saves at most once per SeenSaveSeconds, and only when the ship has moved.
            if (moved && Time.time >= _nextSeenSave) { _nextSeenSave = Time.time + SeenSaveSeconds; Save(); }
        }

        private void Reveal(PirateEvent e, ZDO ship, Vector3 pos, List<CampWorld.PlayerInfo> players, PirateNumbers n, double now)
        {
            // Players within RevealDistance get the sighting message and pings. No one near means
            // nothing is sent.
            var near = players.Where(p => Utils.DistanceXZ(p.Pos, pos) <= n.RevealDistance).ToList();
            if (near.Count == 0) return;

            if (!e.Opened)
            {
                // HashSet.Add is true only the first time, so each player is told once per event,
                // and only before boarding.
                foreach (var p in near.Where(p => _told.Add(p.PlayerId)))
                {
                    CampWorld.Message(p.Peer, PirateTexts.Near(e.Tier, e.Leader, e.Archers, e.Mages));
                    Plugin.Log.LogInfo($"Отступники: игрок {p.Name} ({p.PlayerId}) заметил пиратский корабль {e.Id} в {Utils.DistanceXZ(p.Pos, pos):0} м.");
                }
            }

            // Every PingSeconds each nearby player gets a map ping on a channel keyed by event id,
            // with the sink or expiry detail.
            if (Time.time >= _nextPing)
            {
                _nextPing = Time.time + PingSeconds;
                string detail = PirateTexts.PingDetail(e.Opened, e.SinkAt, e.ExpiresAt, now);
                foreach (var p in near)
                    CampWorld.Ping(CampWorld.PingChannel("pirates", e.Id), p.Peer, pos, "Пираты", detail);
            }
        }

        private static bool ClientDriven(ZDO ship)
        {
            long owner = ship.GetOwner();
            // A client drives the ship when the owner is set, is not the server, and is a
            // connected peer.
            return owner != 0 && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null;
        }

        private static string OwnerText(ZDO ship)
        {
            long owner = ship.GetOwner();
            // A readable description of the ship's owner for log lines.
            if (owner == 0) return "владельца нет";
            if (owner == ZDOMan.GetSessionID()) return "владелец сервер";
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            return peer == null ? $"владелец {owner} (не подключён)" : "владелец клиент " + peer.m_playerName;
        }

        private static string ShipZdoText(ZDO ship)
        {
            // Summarises the route string stored in the ship's ZDO alongside leg, hold, stuck,
            // sink, armor, chase and owner.
            string route = ship.GetString("elralix.Pirates.route", "");
            var points = PirateRoute.Parse(route, out int loop);
            return $"ZDO {ship.m_uid}: маршрут в ZDO {points.Count} точек ({PirateRoute.Describe(points, loop)}; {route.Length} символов), leg {ship.GetInt("elralix.Pirates.leg", 0)}, " +
                $"hold {ship.GetInt("elralix.Pirates.hold", 0)}, stuck {ship.GetInt("elralix.Pirates.stuck", 0)}, sink {ship.GetInt("elralix.Pirates.sink", 0)}, " +
                $"{PirateArmor.Describe(Armored(ship))}, {ChaseText(ship)}, {OwnerText(ship)}";
        }

        /// <summary>Состояние и давность погони в строке лога.</summary>
        private static string ChaseText(ZDO ship)
        {
            long chase = ship.GetLong("elralix.Pirates.chase", 0L);
            double now = ZNet.instance.GetTimeSeconds();
            // An active chase shows its target and seconds since the chase started. Otherwise the
            // line shows the last end reason, the remaining cooldown and the tier stored in the
            // ZDO.
            if (chase != 0)
                return $"погоня за {ship.GetString("elralix.Pirates.chaseName", "?")} ({chase}) {Math.Max(0, now - PirateChase.FromMs(ship.GetLong("elralix.Pirates.chaseAt", 0L))):0} с";
            string why = ship.GetString("elralix.Pirates.chaseWhy", "");
            double until = PirateChase.FromMs(ship.GetLong("elralix.Pirates.chaseCool", 0L)) - now;
            return "погони нет" + (why != "" ? " (последняя: " + why + ")" : "") + (until > 0 ? $", пауза ещё {until:0} с" : "") + $", тир в ZDO {ship.GetInt("elralix.Pirates.tier", 0)}";
        }

        /// <summary>
        /// Загружена ли зона корабля: игрок или его опорная точка в пределах зон загрузки либо ближе HoldDistance,
        /// или рядом опорная точка самого сервера. В who — текст для лога вызывающего.
        /// </summary>
        private static bool Loaded(Vector3 pos, bool distant, List<CampWorld.PlayerInfo> all, PirateNumbers n, out string who)
        {
            var sim = ZNet.instance.GetSyncedSimulationDistance();
            // PirateOwnership.LoadZones turns the synced simulation distances and the ship's
            // distant flag into a zone radius.
            int unload = PirateOwnership.LoadZones(sim.NearSimulationDistance, sim.TotalSimulationDistance, distant);
            Vector2s shipZone = ZoneSystem.GetZone(pos);
            string nearWho = null;
            float nearDistance = float.MaxValue;
            int nearZones = int.MaxValue;
            bool held = false;
            foreach (var p in all)
            {
                // Each player counts by zone distance from both their position and their peer's
                // reference point. Either being within the radius, or an XZ distance under
                // HoldDistance, holds the zone.
                int zones = PirateOwnership.ZoneDistance(shipZone.x, shipZone.y, ZoneSystem.GetZone(p.Pos).x, ZoneSystem.GetZone(p.Pos).y);
                int refZones = PirateOwnership.ZoneDistance(shipZone.x, shipZone.y, ZoneSystem.GetZone(p.Peer.GetRefPos()).x, ZoneSystem.GetZone(p.Peer.GetRefPos()).y);
                float m = Utils.DistanceXZ(p.Pos, pos);
                // The nearest player by XZ distance is kept only for the log text.
                if (m < nearDistance) { nearDistance = m; nearZones = Math.Min(zones, refZones); nearWho = p.Name; }
                if (zones <= unload || refZones <= unload || m < n.HoldDistance) held = true;
            }

            who = nearWho == null ? "игроков нет" :
                $"ближайший игрок {nearWho} в {nearDistance:0} м (зон {nearZones}; предел загрузки {unload} зон или {n.HoldDistance:0} м)";

            Vector2s mineReference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
            // The server's own reference point within the radius also counts as loaded.
            if (PirateOwnership.ZoneDistance(shipZone.x, shipZone.y, mineReference.x, mineReference.y) <= unload)
            {
                held = true;
                who += "; рядом опорная точка самого сервера";
            }
            return held;
        }

        /// <summary>Есть ли член команды, которым владеет подключённый клиент.</summary>
        private static bool CrewClientOwned(List<ZDO> crew)
        {
            long me = ZDOMan.GetSessionID();
            foreach (ZDO z in crew)
            {
                long owner = z.GetOwner();
                // True as soon as one crew member is owned by a connected client other than the
                // server.
                if (owner != 0 && owner != me && ZNet.instance.GetPeer(owner) != null) return true;
            }
            return false;
        }

        /// <summary>Члены команды с владельцем не сервером — для строки лога.</summary>
        private static string ForeignOwners(IList<ZDO> crew, long me)
        {
            var parts = new List<string>();
            foreach (ZDO z in crew)
            {
                long owner = z.GetOwner();
                // Skips unowned members and those the server owns.
                if (owner == 0 || owner == me) continue;
                ZNetPeer peer = ZNet.instance.GetPeer(owner);
                parts.Add($"{z.m_uid} «{z.GetString(ZDOVars.s_overrideHoverName, "?")}» — владелец {owner} ({(peer != null ? peer.m_playerName : "не подключён")})");
            }
            return parts.Count == 0 ? "" : " [" + string.Join("; ", parts) + "]";
        }

        private static string CrewOwners(IList<ZDO> crew, bool kept = true)
        {
            long me = ZDOMan.GetSessionID();
            int clients = 0, server = 0, unowned = 0, offline = 0;
            foreach (ZDO z in crew)
            {
                long owner = z.GetOwner();
                // OwnerKind sorts each member: 2 is a connected client, 1 the server, 0 nobody,
                // anything else an owner that is not connected.
                switch (PirateOwnership.OwnerKind(owner, me, owner != 0 && owner != me && ZNet.instance.GetPeer(owner) != null))
                {
                    case 2: clients++; break;
                    case 1: server++; break;
                    case 0: unowned++; break;
                    default: offline++; break;
                }
            }
            return $"команда {crew.Count}: у клиента {clients}, у сервера {server}, ничьих {unowned}" +
                (offline > 0 ? $", у неподключённого {offline}" : "") +
                (kept && PiratePatches.OwnerKept > 0 ? $" (владелец возвращён после Expand World Prefabs: {PiratePatches.OwnerKept} раз)" : "");
        }

        /// <summary>Переставляет либо сервер, либо клиент-владелец — одной стороне, чтобы корабль не дёргался.</summary>
        private void Move(PirateEvent e, ZDO ship, List<ZDO> crew, List<CampWorld.PlayerInfo> all, PirateNumbers n, double now)
        {
            // dt is real time since the previous call, clamped to 0–10 s. Ticks at 100 and 101.2
            // give 1.2. The first call gives 0 and does not move.
            double dt = _lastMove > 0 ? Math.Min(MaxMoveSeconds, Math.Max(0, now - _lastMove)) : 0;
            _lastMove = now;

            // Fewer than two route points, a boarded ship or a stuck ship stand still and are
            // never driven by the server.
            if (e.Route.Count < 2) { _mode = "стоит (маршрута нет)"; return; }
            if (e.Opened) { _mode = "стоит (абордаж)"; return; }
            if (ship.GetInt("elralix.Pirates.stuck", 0) == 1) { _mode = "стоит (застрял)"; return; }

            Vector3 at = ship.GetPosition();
            // A client counts as holding the ship when it owns the ship or any crew member.
            bool held = ClientDriven(ship) || CrewClientOwned(crew);
            bool loaded = Loaded(at, ship.Distant, all, n, out string who);
            // _unloadedSince marks the start of the current stretch with nobody holding or loading
            // the zone. Any holder resets it.
            if (held || loaded) _unloadedSince = -1f;
            else if (_unloadedSince < 0) _unloadedSince = Time.time;
            float lost = _unloadedSince < 0 ? 0f : Time.time - _unloadedSince;

            // PirateOwnership.Decide picks client, wait or server from held, loaded and seconds
            // unloaded against the grace period. Only the server case falls through.
            switch (PirateOwnership.Decide(held, loaded, lost, PirateOwnership.UnloadGraceSeconds))
            {
                case PirateServerMove.Client:
                    ZNetPeer driver = ClientDriven(ship) ? ZNet.instance.GetPeer(ship.GetOwner()) : null;
                    _mode = driver != null ? "ведёт клиент " + driver.m_playerName : "ждёт: команда у клиента, корабль не у клиента";
                    if (ship.GetLong("elralix.Pirates.chase", 0L) != 0) _mode += ", погоня за " + ship.GetString("elralix.Pirates.chaseName", "?");
                    return;
                case PirateServerMove.Wait:
                    _mode = loaded ? "ждёт: корабль может быть загружен у игрока" : "ждёт: рядом никого меньше 10 с";
                    return;
            }
            _mode = "переставляет сервер";
            // The crew watch stops while the server moves the ship itself.
            _watch.Reset("сервер переставляет корабль");
            long mine = ZDOMan.GetSessionID();
            if (ship.GetOwner() != mine || crew.Any(c => c.GetOwner() != mine))
            {
                string took = OwnerText(ship) + ", " + CrewOwners(crew, kept: false) + ForeignOwners(crew, mine);
                // The take line is logged when its text changes or once per 60 s. Suppressed
                // repeats are counted and reported on the next line.
                if (took != _lastTake || Time.time >= _nextTakeLog)
                {
                    string again = took == _lastTake && _takeRepeats > 0 ? $"; так же ещё {_takeRepeats} раз с прошлой такой строки" : "";
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — сервер берёт корабль и команду для перестановки (было: {took}): " +
                        $"никого в зоне загрузки {lost:0} с; {who}{again}.");
                    _lastTake = took;
                    _nextTakeLog = Time.time + 60f;
                    _takeRepeats = 0;
                }
                else _takeRepeats++;
            }
            if (ship.GetLong("elralix.Pirates.chase", 0L) != 0)
            {
                // Ownership is taken before ending the chase, because only the owner may write the
                // ZDO.
                if (ship.GetOwner() != mine) ship.SetOwner(mine);
                EndChaseByServer(e, ship, n);
            }
            // Zero elapsed time (the first call) stops here, after ownership and the chase have
            // been handled.
            if (dt <= 0) return;

            int leg = ship.GetInt("elralix.Pirates.leg", e.RouteIndex);
            float x = at.x, z = at.z;
            // Advance walks the route by Speed × dt metres and updates leg, position and heading.
            // At 5 m/s with dt 1.2 the ship moves 6 m.
            PirateRoute.Advance(e.Route, e.RouteLoop, ref leg, ref x, ref z, (float)(n.Speed * dt), out float yaw);

            // Height is fixed at water level plus ShipLift, independent of terrain.
            Vector3 next = new Vector3(x, CampWorld.WaterLevel + PiratePlanner.ShipLift, z);
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);

            // Each ZDO is taken over before its position is set, for the ship and for each crew
            // member.
            if (ship.GetOwner() != mine) ship.SetOwner(mine);
            ship.SetPosition(next);
            ship.SetRotation(rotation);
            if (ship.GetInt("elralix.Pirates.leg", 0) != leg) ship.Set("elralix.Pirates.leg", leg);
            e.RouteIndex = leg;

            // Crew members are moved with the ship to their deck seats and given its heading.
            foreach (ZDO member in crew)
            {
                if (member.GetOwner() != mine) member.SetOwner(mine);
                member.SetPosition(Seat(next, rotation, member));
                member.SetRotation(rotation);
            }
        }

        private static Vector3 Seat(Vector3 shipPos, Quaternion shipRotation, ZDO member)
        {
            Vector3 off = member.GetVec3("elralix.Pirates.off", Vector3.zero);
            // The member's stored deck offset is rotated by the ship's heading and placed 0.7 m
            // above the ship's position. At yaw 90 an offset of (1, 0, 0) becomes (0, 0, −1).
            return shipPos + shipRotation * new Vector3(off.x, 0.3f + 0.4f, off.z);
        }

        /// <summary>Сторож команды: корабль ведёт клиент — отставших членов команды сервер ставит на палубу и передаёт ему или убирает.</summary>
        private void Watch(PirateEvent e, ZDO ship, List<ZDO> crew)
        {
            PirateWatchSettings settings = PirateConfig.Watch();
            // The watch is off while boarded, with no crew, or when both handover and loss times
            // are zero or less. Each case resets it with the reason.
            if (e.Opened || crew.Count == 0 || (settings.HandoverSeconds <= 0 && settings.LostSeconds <= 0))
            {
                _watch.Reset(e.Opened ? "трюм открыт" : crew.Count == 0 ? "команды нет" : "сторож выключен");
                return;
            }

            long mine = ZDOMan.GetSessionID();
            long holder = ship.GetOwner();
            bool client = ClientDriven(ship);
            ZNetPeer holderPeer = client ? ZNet.instance.GetPeer(holder) : null;
            Vector3 pos = ship.GetPosition();
            Quaternion rotation = ship.GetRotation();

            var members = new List<PirateWatchMember>(crew.Count);
            var byKey = new Dictionary<string, ZDO>(StringComparer.Ordinal);
            foreach (ZDO z in crew)
            {
                // Crew ids are deduplicated by key, so a member listed twice is judged once.
                string key = z.m_uid.ToString();
                if (byKey.ContainsKey(key)) continue;
                byKey[key] = z;
                long owner = z.GetOwner();
                members.Add(new PirateWatchMember
                {
                    Key = key,
                    OwnerKind = PirateOwnership.OwnerKind(owner, mine, owner != 0 && owner != mine && ZNet.instance.GetPeer(owner) != null),
                    Distance = Utils.DistanceXZ(z.GetPosition(), pos),
                    SeatInArea = holderPeer == null || ZNetScene.InActiveArea(Seat(pos, rotation, z), holderPeer.GetRefPos())
                });
            }

            // The watch returns actions from time, holder and member state. They are applied only
            // while a connected client drives the ship.
            List<PirateWatchAction> actions = _watch.Tick(Time.time, ship.m_uid.ToString(), holder, client, members, settings);
            if (actions.Count == 0 || holderPeer == null) return;

            bool lost = false;
            foreach (PirateWatchAction act in actions)
            {
                if (!byKey.TryGetValue(act.Key, out ZDO member)) continue;
                string who = PiratePlanner.MemberName(member.GetInt("elralix.Renegades.leader", 0) == 1,
                    RoleRules.FromInt(member.GetInt("elralix.Renegades.role", 0)), RenegadeStaffs.SchoolFromInt(member.GetInt("elralix.Renegades.school", 0)));
                if (act.Kind == PirateWatchKind.Handover)
                {
                    // Handover takes the member to the server if needed, seats it on deck, then
                    // gives it to the ship's holder. The log reports whether ownership stuck.
                    long was = member.GetOwner();
                    Vector3 wasAt = member.GetPosition();
                    if (was != mine) member.SetOwner(mine);
                    member.SetPosition(Seat(pos, rotation, member));
                    member.SetRotation(rotation);
                    member.SetOwner(holder);
                    long newOwner = member.GetOwner();
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — сторож: {who} {member.m_uid} {act.Why} ({was}) {act.Waited:0} с, а корабль {ship.m_uid} " +
                        $"без перерыва ведёт клиент {holderPeer.m_playerName} — поставлен на место на палубе (был в {Utils.DistanceXZ(wasAt, pos):0} м " +
                        $"от корабля) и передан ему (передача {act.Handovers}); владелец теперь {(newOwner == holder ? "этот клиент" : newOwner.ToString())}.");
                }
                else
                {
                    // A lost member is destroyed, counted as killed and dropped from the crew. The
                    // state is saved once after all actions.
                    CampWorld.Destroy(member);
                    e.Killed++;
                    _crew.Remove(member.m_uid);
                    lost = true;
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — выбыл {who} ({e.Killed} из {e.Crew}) — убран сервером: потерян " +
                        $"({act.Why}; передач {act.Handovers}); корабль ведёт клиент {holderPeer.m_playerName}.");
                }
            }
            if (lost) Save();
        }

        private void OpenHold(PirateEvent e, ZDO ship)
        {
            // hold = 1 in the ZDO means done: HoldSet is saved and stops the caller from retrying.
            if (ship.GetInt("elralix.Pirates.hold", 0) == 1) { e.HoldSet = true; Save(); Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — трюм открыт (hold = 1 на сервере)."); return; }
            if (Time.time < _nextHold) return;
            // Retries are spaced by PiratePlanner.HoldRetrySeconds.
            _nextHold = Time.time + PiratePlanner.HoldRetrySeconds;

            // A connected client owner is asked by RPC. The next retry checks whether it complied.
            if (ClientDriven(ship))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ship.GetOwner(), OpenHoldRpc, ship.m_uid);
                return;
            }
            long mine = ZDOMan.GetSessionID();
            if (ship.GetOwner() != mine)
            {
                // With no connected owner, the server takes the ship only when nobody has its zone
                // loaded. Otherwise it waits for the next retry.
                if (Loaded(ship.GetPosition(), ship.Distant, CampWorld.Players(), PirateConfig.Numbers(), out string who)) return;
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — сервер берёт корабль, чтобы открыть трюм (было: {OwnerText(ship)}; {who}).");
                ship.SetOwner(mine);
            }
            ship.Set("elralix.Pirates.hold", 1);
        }

        private void Sink(PirateEvent e, ZDO ship)
        {
            // The first call stamps the start of the sink phase that SinkFallbackSeconds is
            // counted from.
            if (_sinkAskedAt < 0)
            {
                _sinkAskedAt = Time.time; _nextSink = 0;
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — время после абордажа вышло, корабль идёт ко дну с невывезенным грузом.");
            }
            // Attempts every SinkRetrySeconds. With the first at 0, the client is asked at 0, 3 …
            // 18, and at 21 the server destroys the ZDO.
            if (Time.time < _nextSink) return;
            _nextSink = Time.time + SinkRetrySeconds;

            // клиента-владельца сначала просят потопить корабль; не потопил за 20 с — сервер убирает ZDO сам
            if (ClientDriven(ship) && Time.time - _sinkAskedAt < SinkFallbackSeconds) ZRoutedRpc.instance.InvokeRoutedRPC(ship.GetOwner(), SinkRpc, ship.m_uid);
            else { CampWorld.Destroy(ship); Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — корабль убран сервером (DestroyZDO, без груза): {(ClientDriven(ship) ? $"владелец не потопил его за {SinkFallbackSeconds:0} с." : "владельца-клиента нет.")}"); }
        }

        // ---------- метки ----------

        /// <summary>Игроки, ранившие члена команды, — по меткам атакующих в ZDO команды.</summary>
        private void Marks(PirateEvent e, IList<ZDO> crew)
        {
            if (crew.Count == 0) return;
            bool added = false;
            foreach (CampWorld.PlayerInfo p in CampWorld.Players())
            {
                // Attackers are marked on crew ZDOs by player name, so nameless or id-less players
                // are skipped.
                if (p.PlayerId == 0 || p.Name == "") continue;
                string key = ZDOVars.s_attackers + p.Name;
                if (!crew.Any(z => z.GetBool(key, false))) continue;
                // AddPlayer returns false for a player already recorded. The state is saved once
                // if anyone was added.
                if (!e.AddPlayer(p.PlayerId, p.Name)) continue;
                added = true;
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — игрок {p.PlayerId} ({p.Name}) ранил члена команды.");
            }
            if (added) Save();
        }

        // ---------- убит (не наш ZDO, сервер) ----------

        internal void OnDestroyed(ZDO zdo, bool own)
        {
            try
            {
                PirateEvent e = _state?.Event;
                // Reacts only to ZDOs that this host did not destroy itself and that carry the
                // current event's tag.
                if (e == null || own || zdo.GetString("elralix.Pirates.event", "") != e.Id) return;
                // For the ship prefab, a tagged copy other than the destroyed ZDO becomes the
                // tracked ship. Only with no copy is the ship marked destroyed.
                if (zdo.GetPrefab() == "VikingShip".GetStableHashCode())
                {
                    // на месте могла остаться копия корабля с той же меткой — тогда событие следит за ней
                    Vector3 at = zdo.GetPosition();
                    ZDO remaining = FindShip(e.Id, zdo.m_uid);
                    if (remaining != null)
                    {
                        _ship = remaining.m_uid;
                        _shipDestroyed = false;
                        Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — корабль {zdo.m_uid} убран, но на месте его копия {remaining.m_uid} с меткой события " +
                            "(объект пересоздан другим модом, например ServersideQoL ContainerSizes) — событие следит за копией.");
                        return;
                    }
                    _shipDestroyed = true;
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — корабль {zdo.m_uid} разрушен у ({at.x:0}, {at.y:0}, {at.z:0}), " +
                        $"владелец {zdo.GetOwner()}, здоровье {zdo.GetFloat(ZDOVars.s_health, -1f):0}, копии с меткой нет" +
                        (e.Opened ? (zdo.GetInt("elralix.Pirates.sink", 0) == 1 ? ", потоплен по сроку" : ", трюм был открыт") : ", трюм был закрыт") + ".");
                    return;
                }

                // A crew death counts only for members carrying the event label, and only before
                // boarding.
                if (zdo.GetString("elralix.Renegades.camp", "") != e.Label || e.Opened) return;

                // Records attackers from the dying member first, so the final blow still credits
                // its players.
                Marks(e, new List<ZDO> { zdo });
                e.Killed++;
                _crew.Remove(zdo.m_uid);
                Save();
                string name = PiratePlanner.MemberName(zdo.GetInt("elralix.Renegades.leader", 0) == 1,
                    RoleRules.FromInt(zdo.GetInt("elralix.Renegades.role", 0)), RenegadeStaffs.SchoolFromInt(zdo.GetInt("elralix.Renegades.school", 0)));
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — погиб {name} ({e.Killed} из {e.Crew}, ударивших игроков {zdo.GetInt(ZDOVars.s_attackers, 0)}).");
            }
            catch (Exception e) { LogOnce("destroyed", e); }
        }

        // ---------- конец ----------

        private void End(PirateEvent e, string why, bool removeShip)
        {
            // Removes the camp's crew, then every ship tagged with the event and the tracked ship
            // if it still exists.
            int removed = RenegadeHost.Instance.ClearCamp(e.Label);
            int ships = 0;
            if (removeShip)
            {
                // все корабли с меткой события, включая лишние копии
                foreach (var z in Ships().Where(z => z.GetString("elralix.Pirates.event", "") == e.Id))
                {
                    CampWorld.Destroy(z);
                    ships++;
                }

                ZDO ship = Alive(_ship);
                if (ship != null)
                {
                    CampWorld.Destroy(ship);
                    ships++;
                }
            }
            e.EndedAt = RealClock.Now;
            // The event is cleared and per-event tracking reset before saving, so the file no
            // longer holds the event.
            _state.Event = null;
            Forget();
            Save();
            Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — конец ({why}); убрано команды {removed}" +
                (ships == 1 ? ", корабль убран" : ships > 1 ? $", убрано кораблей {ships} (лишние копии с меткой события)" : "") +
                "; шёл " + CampPlanner.Minutes(e.EndedAt - e.StartedAt) + ".");
        }

        // ---------- расписание и постановка ----------

        private void Schedule(double now)
        {
            // Only one event or placement at a time.
            if (_state.Event != null || _pending != null) return;
            var players = Surface(CampWorld.Players());
            string wait;
            // ShouldStart also returns why it refused, which Status shows.
            if (!PiratePlanner.ShouldStart(now, _state, PirateConfig.Numbers(), Plugin.Enabled.Value, _serverStartedAt, players.Count, out wait))
            {
                _lastWait = wait;
                return;
            }
            _lastWait = "";

            // The tier is the highest opened by the world's global keys. TickPending does the
            // search.
            int tier = CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            _pending = new Pending { Tier = tier, Scheduled = true };
            Plugin.Log.LogInfo($"Отступники: пираты — по расписанию ищется место в море и маршрут ({RenegadeAdmin.TierName(tier)}).");
        }

        private static string SeaCheck(float x, float z, float minDepth)
        {
            // Rejects forbidden areas first, then land (depth ≤ 0), then water shallower than
            // minDepth.
            string forbidden = Forbidden(x, z);
            if (forbidden != null) return forbidden;
            float depth = CampWorld.WaterLevel - CampWorld.Height(x, z);
            if (depth <= 0f) return "суша";
            return depth < minDepth ? "мелко" : null;
        }

        private static PirateSea Sea(PirateNumbers n) =>
            new PirateSea((x, z) => CampWorld.WaterLevel - CampWorld.Height(x, z), Forbidden);

        internal static string Forbidden(float x, float z)
        {
            // Compares squared radii, avoiding a square root. At (6000, 8000), r² = 1e8 exceeds
            // 9500² = 90,250,000 and the point is at the world edge.
            float r2 = x * x + z * z;
            if (r2 > EdgeLimit * EdgeLimit) return "край мира";
            if (r2 < CenterKeepOff * CenterKeepOff) return "центр мира";
            // Ashlands and water where the Ashlands ocean gradient exceeds −1 are both refused.
            if (WorldGenerator.IsAshlands(x, z) || WorldGenerator.GetAshlandsOceanGradient(x, z) > -1f) return "пепельные воды";
            if (WorldGenerator.IsDeepnorth(x, z)) return "Дальний Север";
            return null;
        }

        /// <summary>Точка старта: запретная зона, суша, мелко или игроки рядом — не берём.</summary>
        private static string StartCheck(float x, float z, List<CampWorld.PlayerInfo> players, PirateNumbers n)
        {
            string forbidden = SeaCheck(x, z, n.MinDepth);
            if (forbidden != null) return forbidden;
            // The hull is probed along headings 0 and 90. Either failing rejects the point.
            if (PiratePlanner.WaterCheck(CampWorld.Height, x, z, 0, CampWorld.WaterLevel, n.MinDepth) != null ||
                PiratePlanner.WaterCheck(CampWorld.Height, x, z, 90, CampWorld.WaterLevel, n.MinDepth) != null) return "мелко под корпусом";
            // The distance check uses every player passed in, not only those on the surface.
            if (players.Any(p => Utils.DistanceXZ(p.Pos, new Vector3(x, 0f, z)) < n.PlayerDistance)) return "игроки рядом";
            return null;
        }

        // ---------- постановка: точка старта и маршрут ----------

        private void TickPending(double now)
        {
            Pending p = _pending;
            if (p == null) return;
            // An event appearing from elsewhere drops the placement.
            if (_state.Event != null) { _pending = null; return; }
            var n = PirateConfig.Numbers();

            // Phase one searches a start point; once a builder exists, phase two waits for Work to
            // finish it.
            if (p.Builder == null)
            {
                var players = CampWorld.Players();
                var surface = Surface(players);
                if (surface.Count == 0) { Fail(p, now, "нет игроков на поверхности мира"); return; }

                float gapMin = n.MinDistance;
                // The ring is at least 50 m wide. MinDistance 300 with MaxDistance 200 gives
                // 300–350.
                float gapMax = Math.Max(gapMin + 50f, n.MaxDistance);

                // Up to 30 candidates this tick, 300 over the whole placement. Each one is a
                // random point in the ring around a random surface player.
                for (int k = 0; k < StartTriesPerTick && p.Tries < MaxStartTries; k++)
                {
                    p.Tries++;
                    var player = surface[_rng.Next(surface.Count)];
                    CampPlanner.RingPoint(_rng, player.Pos.x, player.Pos.z, gapMin, gapMax, out double sx, out double sz);
                    float x = (float)sx, z = (float)sz;

                    string reason = StartCheck(x, z, players, n);
                    if (reason != null)
                    {
                        // Rejection reasons are tallied and shown in the failure message, most
                        // frequent first.
                        p.Reasons[reason] = p.Reasons.TryGetValue(reason, out int c) ? c + 1 : 1;
                        continue;
                    }
                    p.Start = new Vector3(x, CampWorld.WaterLevel + PiratePlanner.ShipLift, z);
                    p.Where = $"в {Utils.DistanceXZ(player.Pos, p.Start):0} м от {player.Name}";
                    // A successful start creates a seeded route planner, and Starts counts the
                    // routes attempted.
                    p.Builder = new PirateRoutePlanner(x, z, n.Route(), _rng.Next(1, int.MaxValue));
                    p.Ms = 0;
                    p.Starts++;
                    break;
                }
                if (p.Builder == null && p.Tries >= MaxStartTries)
                    Fail(p, now, $"места в море не нашлось за {p.Tries} попыток (" +
                        string.Join(", ", p.Reasons.OrderByDescending(r => r.Value).Select(r => $"{r.Key} {r.Value}")) + ")");
                return;
            }

            PirateRoutePlanner build = p.Builder;
            // Busy means Work is still building.
            if (build.State == PirateBuild.Busy) return;
            if (build.State == PirateBuild.Failed)
            {
                p.RouteFails = build.Diagnosis;
                Plugin.Log.LogInfo($"Отступники: пираты — маршрут от ({p.Start.x:0}, {p.Start.z:0}) не построен: {build.Details}; {TimeText(p.Ms, build.Samples)}.");
                // After a failed build the next tick searches a new start, until MaxStarts builds
                // or MaxStartTries candidates have been used.
                p.Builder = null;
                if (p.Starts >= MaxStarts || p.Tries >= MaxStartTries)
                    Fail(p, now, $"маршрут не построен ни от одной из {p.Starts} точек старта (последняя: {p.RouteFails})");
                return;
            }

            var points = build.Points;
            int loopFrom = build.LoopFrom;

            // The placement is cleared before Spawn, so a throwing spawn cannot repeat.
            _pending = null;
            // The initial heading is taken from the route's first leg.
            float yaw = PirateRoute.Yaw(points[1].X - points[0].X, points[1].Z - points[0].Z);
            string where = p.Where + "; маршрут: " + build.Summary + " (подробно: " + build.Details + "; " + TimeText(p.Ms, build.Samples) + ")";
            string reply = Spawn(p.Start, yaw, p.Tier, n, points, loopFrom, build.Summary, null, where, p.ForceMage, out string text);
            if (reply != null) { Fail(p, now, reply); return; }
            // A scheduled success sets the next start IntervalSeconds ahead. Admin starts leave
            // the schedule alone.
            if (p.Scheduled) { _state.NextAt = now + n.IntervalSeconds; Save(); }
            TellAdmin(p.Admin, text + "; маршрут: " + build.Summary);
        }

        /// <summary>
        /// Time per sample in microseconds: 12 ms over 3000 samples gives 4 µs.
        /// </summary>
        private static string TimeText(double ms, int samples) => $"{ms:0.#} мс на {samples} проверок" +
            (samples > 0 ? $" (~{ms * 1000 / samples:0.#} мкс на проверку)" : "");

        /// <summary>Начинает перестройку маршрута идущего события от заданной точки; строится по кадрам в Work.</summary>
        private void BeginRoute(PirateEvent e, Vector3 from, long admin, string why)
        {
            // Replaces any running rebuild. Admin 0 means nobody gets the result message.
            _job = new RouteJob
            {
                EventId = e.Id, Admin = admin, Why = why,
                Planner = new PirateRoutePlanner(from.x, from.z, PirateConfig.Numbers().Route(), _rng.Next(1, int.MaxValue))
            };
            Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — строится маршрут ({why}) от ({from.x:0}, {from.z:0}): глубина там {CampWorld.WaterLevel - CampWorld.Height(from.x, from.z):0.#} м " +
                $"по генератору; нынешний маршрут: {PirateRoute.Describe(e.Route, e.RouteLoop)}.");
        }

        /// <summary>Готовый маршрут принимается событием; корабль без маршрута получает одну повторную попытку.</summary>
        private void TickRoute(PirateEvent e, ZDO ship, PirateNumbers n, double now)
        {
            // A rebuild for an earlier event is dropped.
            if (_job != null && _job.EventId != e.Id) _job = null;
            // Any finished state, done or failed, is applied once, and the job is cleared first.
            if (_job != null && _job.Planner.State != PirateBuild.Busy)
            {
                RouteJob job = _job;
                _job = null;
                ApplyRoute(e, job);
            }
            // One automatic rebuild per event for a ship still without a route and not boarded.
            if (_job == null && !_routeRetried && e.Route.Count < 2 && !e.Opened)
            {
                // Waits RouteRetrySeconds after the latest of event start, server start and last
                // rebuild. Start 1000, server 1200, retry 300 gives 1500.
                double since = Math.Max(e.StartedAt, Math.Max(_serverStartedAt, _lastRouteAt));
                if (now - since >= n.RouteRetrySeconds)
                {
                    _routeRetried = true;
                    BeginRoute(e, ship.GetPosition(), 0L, "повторная попытка: маршрута нет " + CampPlanner.Minutes(now - since));
                }
            }
            if (_routeWrite != null) WriteRoute(e, ship);
        }

        private void ApplyRoute(PirateEvent e, RouteJob job)
        {
            Renegades.Core.PirateRoutePlanner build = job.Planner;
            _lastRouteAt = RealClock.Now;
            string text = TimeText(job.Ms, build.Samples) + $", кадров {job.Frames}";
            // A failed rebuild keeps any existing route and records the diagnosis as the route
            // note.
            if (build.State != PirateBuild.Done)
            {
                e.RouteNote = "не построен: " + build.Diagnosis;
                Save();
                string holding = e.Route.Count >= 2 ? "корабль идёт прежним маршрутом" : "корабль стоит";
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — МАРШРУТ НЕ ПОСТРОЕН ({job.Why}) от ({build.StartX:0}, {build.StartZ:0}) — {holding}: {build.Details}; {text}.");
                TellAdmin(job.Admin, $"пираты {e.Id}: маршрут НЕ построен — {holding}; {build.Diagnosis} (подробно — журнал сервера); pirates route — ещё раз");
                return;
            }

            // The new route replaces the old one. The ship heads for point 1, the busy-zone cache
            // is invalidated, and the string is queued for WriteRoute.
            e.Route.Clear();
            e.Route.AddRange(build.Points);
            e.RouteLoop = build.LoopFrom;
            e.RouteIndex = 1;
            e.RouteNote = build.Summary;
            _busyId = null;
            Save();
            _routeWrite = PirateRoute.Format(e.Route, e.RouteLoop);
            _routeWriteLeg = 1;
            _nextRouteWrite = 0;
            _routeWriteAsks = 0;
            _routeWriteSince = Time.time;
            Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — маршрут построен ({job.Why}) от ({build.StartX:0}, {build.StartZ:0}): {build.Summary}; подробно: {build.Details}; {text}.");
            TellAdmin(job.Admin, $"пираты {e.Id}: маршрут построен — " + build.Summary);
        }

        /// <summary>Готовый маршрут пишет в ZDO владелец: сервер — сам, клиента он просит через RPC раз в 3 с, пока маршрут не появится в ZDO.</summary>
        private void WriteRoute(PirateEvent e, ZDO ship)
        {
            // The write is finished once the ZDO holds exactly the queued string.
            if (ship.GetString("elralix.Pirates.route", "") == _routeWrite)
            {
                Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — маршрут в ZDO корабля ({_routeWriteAsks} просьб владельцу, {Time.time - _routeWriteSince:0} с): " + ShipZdoText(ship) + ".");
                _routeWrite = null; return;
            }
            if (Time.time < _nextRouteWrite) return;
            _nextRouteWrite = Time.time + RouteWriteRetrySeconds;
            // A connected client owner gets the route by RPC. Its handler writes it; the log
            // covers the first request and every twentieth.
            if (ClientDriven(ship))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ship.GetOwner(), RouteRpc, ship.m_uid, _routeWrite, _routeWriteLeg);
                _routeWriteAsks++;
                if (_routeWriteAsks == 1 || _routeWriteAsks % 20 == 0)
                    Plugin.Log.LogInfo($"Отступники: пираты {e.Id} — сервер просит владельца ({OwnerText(ship)}) записать маршрут в ZDO {ship.m_uid} " +
                        $"(просьба {_routeWriteAsks}{(_routeWriteAsks > 1 ? "; не записан — у клиента старая Renegades.dll?" : "")}).");
                return;
            }
            // Otherwise the server writes route, leg and clears stuck itself, and the next tick
            // sees the match and finishes.
            ship.Set("elralix.Pirates.route", _routeWrite);
            ship.Set("elralix.Pirates.leg", _routeWriteLeg);
            ship.Set("elralix.Pirates.stuck", 0);
        }

        /// <summary>Строит маршрут заново от нынешнего положения корабля (например, если он застрял).</summary>
        public string Route(string adminId)
        {
            var e = _state.Event;
            if (e == null) return "пиратского корабля нет";
            if (e.Opened) return "корабль " + e.Id + " взят на абордаж — маршрут ему больше не нужен";
            ZDO ship = _shipDestroyed ? null : Alive(_ship);
            if (ship == null) return "корабль " + e.Id + " не найден на сервере";
            // Only one rebuild at a time; its progress is reported instead.
            if (_job != null) return "маршрут уже строится (" + _job.Why + "): " + _job.Planner.Summary;

            // The admin is matched by socket host name. With no matching peer the admin id is 0
            // and no result message is sent.
            CampWorld.PlayerInfo admin = CampWorld.Players().FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket?.GetHostName() == adminId);
            Vector3 from = ship.GetPosition();
            BeginRoute(e, from, admin.Peer?.m_uid ?? 0L, "pirates route");
            return $"маршрут корабля {e.Id} строится заново от ({from.x:0}, {from.z:0}) (сейчас: {PirateRoute.Describe(e.Route, e.RouteLoop)}); итог — сообщением через несколько секунд";
        }

        private void Fail(Pending p, double now, string why)
        {
            // Scheduled failures retry in 300 s, and that wait is shown by Status. Admin starts
            // only report.
            _pending = null;
            if (p.Scheduled)
            {
                _state.NextAt = now + 300;
                Save();
                _lastWait = why + "; снова через " + CampPlanner.Minutes(300);
            }
            Plugin.Log.LogInfo("Отступники: пираты не поставлены — " + why + (p.Scheduled ? "; снова через " + CampPlanner.Minutes(300) : "") + ".");
            TellAdmin(p.Admin, "пиратский корабль не поставлен: " + why);
        }

        private static void TellAdmin(long admin, string text)
        {
            // Admin 0, a disconnected peer or empty text sends nothing.
            var peer = admin == 0 ? null : ZNet.instance.GetPeer(admin);
            if (peer != null && !string.IsNullOrEmpty(text)) CampWorld.Message(peer, text);
        }

        // ---------- занятые зоны ----------

        internal List<CampZone> BusyZones()
        {
            var zones = new List<CampZone>();
            PirateEvent e = _state?.Event;
            if (e == null) return zones;

            // The route's zones are computed once per event id, or again after ApplyRoute clears
            // _busyId.
            if (_busyId != e.Id || _busy == null)
            {
                var all = new HashSet<CampZone>();
                foreach (PiratePoint p in PirateRoute.Along(e.Route, BusyRadius, e.RouteLoop))
                    foreach (CampZone zone in CampPlanner.BusyZones(p.X, p.Z, BusyRadius)) all.Add(zone);
                _busy = all.ToList();
                _busyId = e.Id;
            }
            zones.AddRange(_busy);
            // Start and last-known positions are added each call. Duplicates between the three
            // parts are not removed.
            zones.AddRange(CampPlanner.BusyZones(e.X, e.Z, BusyRadius));
            zones.AddRange(CampPlanner.BusyZones(e.LastX, e.LastZ, BusyRadius));
            return zones;
        }

        internal string Brief()
        {
            PirateEvent e = _state?.Event;
            if (e == null) return _pending != null ? "ищется место" : "нет";
            return $"корабль {e.Id}" + (e.Opened ? ", трюм открыт" : "");
        }

        // ---------- команды ----------

        private static string TimeText(PirateEvent e, double now)
        {
            // Describes time left: the sink deadline once boarded, otherwise expiry, then the
            // extension limit.
            if (e.Opened)
                return e.SinkAt > 0 ? "пойдёт ко дну через " + CampPlanner.Minutes(e.SinkAt - now)
                    : "трюм открыт, срока потопления нет (файл этапа 1)";
            if (e.ExpiresAt <= 0) return "без срока (файл этапа 1)";
            if (now < e.ExpiresAt) return "уйдёт через " + CampPlanner.Minutes(e.ExpiresAt - now);
            if (e.ExtendedUntil > 0) return "срок вышел, продлён, пока игроки рядом (не дольше " + CampPlanner.Minutes(e.ExtendedUntil - now) + ")";
            return "срок вышел, уйдёт при ближайшей проверке";
        }

        public string Status()
        {
            double now = RealClock.Now;
            var e = _state.Event;
            string text;
            if (e == null)
            {
                var players = Surface(CampWorld.Players());
                // Called only for its wait text. Its start decision is ignored here.
                PiratePlanner.ShouldStart(now, _state, PirateConfig.Numbers(), Plugin.Enabled.Value, _serverStartedAt, players.Count, out string wait);
                string start = _pending == null ? null
                    : $"ищется место ({RenegadeAdmin.TierName(_pending.Tier)}{(_pending.Scheduled ? ", по расписанию" : ", по команде")}): точек проверено {_pending.Tries}, " +
                      $"маршрутов {_pending.Starts}" +
                      (_pending.Builder != null ? $", строится от ({_pending.Start.x:0}, {_pending.Start.z:0}), проверок {_pending.Builder.Samples}" : "");
                text = "пиратского корабля нет; " + (start ?? "расписание: " + (wait ?? (_lastWait != "" ? _lastWait : "следующий — при ближайшей проверке")));
            }
            else
            {
                ZDO ship = _shipDestroyed ? null : Alive(_ship);
                var crew = _crew.Select(Alive).Where(z => z != null).ToList();
                int alive = crew.Count;
                Vector3 pos = ship != null ? ship.GetPosition() : new Vector3(e.LastX, e.LastY, e.LastZ);
                string hold = e.Opened ? (e.HoldSet ? "трюм открыт" : "трюм открывается (ждёт владельца корабля)") : "трюм закрыт";
                string route = (e.Route.Count < 2 ? "маршрута нет — стоит"
                    : $"маршрут: {PirateRoute.Describe(e.Route, e.RouteLoop)}, идёт к точке {(ship != null ? PirateRoute.Wrap(ship.GetInt("elralix.Pirates.leg", e.RouteIndex), e.Route.Count) : e.RouteIndex)} из {e.Route.Count}" +
                    (e.RouteLoop > 0 ? $" (подход — точки 0–{e.RouteLoop - 1})" : "") +
                    (ship != null && ship.GetInt("elralix.Pirates.stuck", 0) == 1 ? ", застрял" : "")) +
                    (e.RouteNote != "" ? " [построение: " + e.RouteNote + "]" : "") +
                    (_job != null ? "; строится новый (" + _job.Why + "): " + _job.Planner.Summary : "") +
                    (_routeWrite != null ? $"; ждёт записи в ZDO (просьб владельцу {_routeWriteAsks})" : "") +
                    "; " + (_mode == "" ? "?" : _mode);
                text = $"корабль {e.Id}: {RenegadeAdmin.TierName(e.Tier)}, {(ship != null ? "на воде" : "не найден")} " +
                    $"у {Math.Round(pos.x)} {Math.Round(pos.z)}; {route}; " +
                    $"{TimeText(e, now)}; вождь {(e.Leader == "" ? "?" : e.Leader)}; команда живых {alive} из {e.Crew} (погибло {e.Killed}, пропало {e.Lost}); " +
                    PirateTexts.Crew(e.Leader == "" ? "?" : e.Leader, e.Archers, e.Mages) + (e.Mages.Any ? $" — {e.Mages.Describe("вождь")}, живых магов {crew.Count(z => z.GetInt("elralix.Renegades.role", 0) == 4)}" : "") +
                    $"; {hold}; " +
                    $"груз: FlametalOreNew {e.OreA}, GoldOre {e.OreB}, награда {(e.Reward == "" ? "нет" : e.Reward)}; " +
                    "ударившие: " + (e.Players.Count == 0 ? "никто" : string.Join(", ", e.Players.Select(p => p.Name))) +
                    $"; в море {CampPlanner.Minutes(now - e.StartedAt)}; " + (ship != null ? ShipZdoText(ship) : "ZDO корабля нет") +
                    "; по данным сервера " + CrewOwners(crew) + "; " + _watch.Describe(PirateConfig.Watch());
            }
            // While an event runs, the next schedule time is the later of NextAt and server start
            // plus the first delay.
            string next = _state.Event == null ? "" : "; следующий по расписанию — не раньше чем через " + CampPlanner.Minutes(
                Math.Max(_state.NextAt, _serverStartedAt + PirateConfig.FirstDelayMinutes.Value * 60) - now);

            return text + next + ".\n" + string.Join(", ", PirateConfig.Lines());
        }

        public string Start(PirateStartRequest request, string adminId)
        {
            // One event or placement at a time; a running one must be stopped first.
            if (_state.Event != null) return "пиратский корабль уже есть: " + _state.Event.Id + "; pirates stop — убрать";
            if (_pending != null) return "уже ищется место для корабля (pirates status); pirates stop — отменить";

            var players = CampWorld.Players();
            CampWorld.PlayerInfo admin = players.FirstOrDefault(p => !string.IsNullOrEmpty(adminId) && p.Peer.m_socket?.GetHostName() == adminId);
            // тир — из запроса или по открытым ключам мира
            int tier = request.Tier > 0 ? request.Tier : CampPlanner.OpenTier(new HashSet<string>(ZoneSystem.instance.GetGlobalKeys()));
            // Mages are refused on tiers without them before anything is spawned.
            if (request.Mage && !RenegadeStaffs.TierHasMages(tier)) return "не поставлен: маги — только на тирах 6–8 (Туманные земли, Пепельные земли и Дальний Север); тир корабля — " + RenegadeAdmin.TierName(tier) + " (последний открытый): укажите тир 6, 7 или 8";

            // Without "here", a placement is queued and TickPending and Work handle it in later
            // ticks.
            if (!request.Here)
            {
                if (!Plugin.Enabled.Value) return "отступники выключены (General.Enabled = false)";
                if (Surface(players).Count == 0) return "нет игроков на поверхности мира: место ищется вокруг них";
                _pending = new Pending { Tier = tier, Admin = admin.Peer?.m_uid ?? 0, ForceMage = request.Mage };
                Plugin.Log.LogInfo($"Отступники: пираты — по команде ищется место в море и маршрут ({RenegadeAdmin.TierName(tier)}).");
                return "ищется место в море и маршрут (" + RenegadeAdmin.TierName(tier) + "): обычно несколько секунд; о постановке — сообщение и журнал, ход поиска — pirates status";
            }
            if (admin.Peer == null) return "вашего персонажа нет в мире (команда из файла?): here ставит корабль перед администратором";
            if (!CampWorld.OnSurface(admin.Pos)) return "вы не на поверхности мира";

            // The admin's facing comes from the character ZDO's rotation, flattened to the XZ
            // plane. A near-zero vector falls back to forward.
            Vector3 look = ZDOMan.instance.GetZDO(admin.Peer.m_characterID).GetRotation() * Vector3.forward;
            look.y = 0f;
            look = look.sqrMagnitude < 1e-6f ? Vector3.forward : look.normalized;
            Vector3 sea = admin.Pos + look * PiratePlanner.HereDistance;
            string biome = CampWorld.BiomeAt(sea.x, sea.z);
            if (biome == Heightmap.Biome.AshLands.ToString() || biome == Heightmap.Biome.DeepNorth.ToString())
                return $"перед вами ({sea.x:0}, {sea.z:0}) — {biome}: пиратов там не бывает";

            float yaw = Quaternion.LookRotation(look).eulerAngles.y + 90f;  // курс — перпендикулярно взгляду
            var n = PirateConfig.Numbers();
            // The probe uses the shallower of approach and minimum depth, so "here" accepts water
            // that a scheduled start would refuse.
            float probe = Math.Min(n.ApproachDepth, n.MinDepth);
            string refuse = PiratePlanner.WaterCheck(CampWorld.Height, sea.x, sea.z, yaw, CampWorld.WaterLevel, probe);
            if (refuse != null)
                return $"не поставлен: в ({sea.x:0}, {sea.z:0}) {refuse} — повернитесь к открытой воде";
            float depth = CampWorld.WaterLevel - CampWorld.Height(sea.x, sea.z);

            string where = $"в 60 м перед {admin.Name}; глубина в точке {depth:0.#} м; маршрут строится";
            // Spawns with an empty route and the admin's position as lookAt, so the crew face the
            // admin. BeginRoute then builds the route from that point.
            string result = Spawn(new Vector3(sea.x, CampWorld.WaterLevel + PiratePlanner.ShipLift, sea.z), yaw, tier, n, new List<PiratePoint>(), 0, "", admin.Pos, where, request.Mage, out string text);
            if (result != null) return "не поставлен: " + result;

            BeginRoute(_state.Event, sea, admin.Peer.m_uid, "pirates start here");
            return text + "; маршрут строится (несколько секунд) — итог сообщением, ход — pirates status";
        }

        private string Spawn(Vector3 pos, float yaw, int tier, PirateNumbers n, List<PiratePoint> route, int loopFrom, string note, Vector3? lookAt, string where, bool forceMage, out string reply)
        {
            reply = null;
            GameObject prefab = ZNetScene.instance.GetPrefab("VikingShip");
            ZNetView view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            // трюм может быть дочерним объектом корабля
            Container hold = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // Needs VikingShip with a ZNetView, a Ship component and a container, possibly on a
            // child.
            if (view == null || hold == null || prefab.GetComponent<Ship>() == null) return "префаба VikingShip с трюмом нет в игре";
            // UniqueStart returns a start time distinct from the last one, and the id is derived
            // from it.
            double started = CampPlanner.UniqueStart(RealClock.Now, _state.LastStart);
            string id = CampPlanner.IdOf(started);
            var e = new PirateEvent
            {
                Id = id, StartedAt = started, ExpiresAt = started + n.LifetimeSeconds,
                Tier = tier,
                X = pos.x, Y = pos.y, Z = pos.z, Yaw = yaw, LastX = pos.x, LastY = pos.y, LastZ = pos.z,
                RouteIndex = route.Count >= 2 ? 1 : 0
            };
            e.Route.AddRange(route);
            e.RouteLoop = PirateRoute.LoopFrom(loopFrom, route.Count);
            e.RouteNote = note ?? "";
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);

            ZDO ship = CreateShip(prefab, view, pos, rotation, id, e);
            string holdText = FillHold(ship, hold, e, n);

            // The new event becomes current. Forget clears old tracking before the new ship id is
            // stored.
            _state.LastStart = started;
            _state.Event = e;
            Forget();
            _ship = ship.m_uid;
            _tracked = true;

            // The crew plan uses its own generator seeded from _rng.
            var plan = PiratePlanner.Crew(n, tier, new System.Random(_rng.Next(1, int.MaxValue)), forceMage);
            foreach (PirateCrewSlot slot in plan)
            {
                Vector3 off = new Vector3(slot.Point.X, 0f, slot.Point.Z);
                // Members appear 2.1 m above the ship at their rotated deck offset. The unrotated
                // offset is saved on each member for Seat.
                Vector3 at = pos + rotation * new Vector3(off.x, 2.1f, off.z);
                Quaternion look = rotation;
                if (lookAt.HasValue)
                {
                    Vector3 toPlayer = lookAt.Value - at;
                    toPlayer.y = 0f;
                    if (toPlayer.sqrMagnitude > 1e-6f) look = Quaternion.LookRotation(toPlayer);
                }
                ZDO member = RenegadeHost.Instance.SpawnAt(at, look, tier, slot.Level, slot.Role, slot.Leader, e.Label, null, null, null, false, slot.School, out string createError);
                // A member that fails to spawn is logged and skipped, and the crew count reflects
                // only created members.
                if (member == null)
                {
                    Plugin.Log.LogWarning($"Отступники: пираты {id} — член команды не создан: {createError}.");
                    continue;
                }
                member.Set("elralix.Pirates.event", id);
                member.Set("elralix.Pirates.off", off);
                _crew.Add(member.m_uid);
                e.Mages.Add(slot.Leader, slot.Role, slot.School);
                if (slot.Leader) e.Leader = member.GetString(ZDOVars.s_overrideHoverName, "");
            }

            e.Crew = _crew.Count;
            Save();
            // With nobody created the event ends at once and the ship is removed.
            if (e.Crew == 0)
            {
                End(e, "команда не создана (см. журнал)", removeShip: true);
                return "команда не создана (см. журнал)";
            }

            int archers = e.Archers;
            string mage = e.Mages.Any ? ", " + e.Mages.Describe("вождь") : forceMage ? ", магов нет (тир без магов)" : "";
            CampWorld.MessageAll(PirateTexts.Sighted(tier, n.LifetimeSeconds));
            Vector2s zone = ZoneSystem.GetZone(pos);
            Plugin.Log.LogInfo($"Отступники: пираты {id} — корабль {"VikingShip"} {ship.m_uid} (зона {zone.x},{zone.y}) у ({pos.x:0}, {pos.y:0.#}, {pos.z:0}), курс {yaw:0}°, " +
                where + "; " + RenegadeAdmin.TierName(tier) + "; вождь " + e.Leader + " " + $"({RenegadeAdmin.Stars(Mathf.Clamp(n.LeaderStars, 0, PiratePlanner.MaxStars) + 1)}), лучников {archers}{mage}; трюм {hold.m_width}×{hold.m_height}: {holdText}; " +
                "срок " + CampPlanner.Minutes(n.LifetimeSeconds) + ", скорость " + $"{n.Speed:0.#} м/с; {ShipZdoText(ship)}.");
            Plugin.Log.LogInfo($"Отступники: пираты {id} — поля неуязвимости корпуса записаны в ZDO {ship.m_uid} при создании " +
                $"(HasFieldsWearNTear, WearNTear.m_health {ship.GetFloat("WearNTear.m_health", 1f):0}, " +
                $"health {ship.GetFloat(ZDOVars.s_health, 1f):0}): {PirateArmor.Describe(Armored(ship))} до конца события.");
            reply = $"корабль {id} поставлен у ({pos.x:0}, {pos.z:0}), {RenegadeAdmin.TierName(tier)}: вождь {e.Leader}, " +
                $"лучников {archers}{mage}; трюм закрыт: {holdText}; " +
                "срок " + CampPlanner.Minutes(n.LifetimeSeconds);
            return null;
        }

        private static ZDO CreateShip(GameObject prefab, ZNetView view, Vector3 pos, Quaternion rotation, string id, PirateEvent e)
        {
            int prefabHash = prefab.name.GetStableHashCode();

            // The raw ZDO takes persistence, type and distant flag from the prefab's ZNetView,
            // then gets the event tag, closed hold, route, leg, tier and armor before any instance
            // exists.
            ZDO ship = CampWorld.CreateRaw(pos, prefabHash);
            ship.Persistent = view.m_persistent;
            ship.Type = view.m_type;
            ship.Distant = view.m_distant;
            ship.SetPrefab(prefabHash);
            ship.SetRotation(rotation);
            ship.Set("elralix.Pirates.event", id);
            ship.Set("elralix.Pirates.hold", 0);
            ship.Set("elralix.Pirates.route", PirateRoute.Format(e.Route, e.RouteLoop));
            ship.Set("elralix.Pirates.leg", e.RouteIndex);
            ship.Set("elralix.Pirates.tier", e.Tier);
            WriteArmor(ship);
            return ship;
        }

        /// <summary>Руда двух видов и наградная вещь по тиру — в трюм корабля.</summary>
        private string FillHold(ZDO ship, Container hold, PirateEvent e, PirateNumbers n)
        {
            // Builds an inventory of the hold's size and stores it as the ship's items. The
            // added-default-items flag is set so the container's defaults are not added on top.
            var inventory = new Inventory("pirates", null, hold.m_width, hold.m_height);
            var parts = new List<string>();

            e.OreA = AddOre(inventory, "FlametalOreNew", PiratePlanner.OreAmount(_rng, n.OreMin, n.OreMax), parts);
            e.OreB = AddOre(inventory, "GoldOre", PiratePlanner.OreAmount(_rng, n.OreMin, n.OreMax), parts);
            e.Reward = AddReward(inventory, e.Tier, parts);

            var package = new ZPackage();
            inventory.Save(package);
            ship.Set(ZDOVars.s_items, package.GetArray());
            ship.Set(ZDOVars.s_addedDefaultItems, true);

            return string.Join(", ", parts);
        }

        private static int AddOre(Inventory inventory, string name, int amount, List<string> parts)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                parts.Add(name + " — нет в ObjectDB");
                Plugin.Log.LogWarning($"Отступники: предмета {name} нет в ObjectDB — в трюм не положен.");
                return 0;
            }
            // PiratePlanner.Piles splits the amount by the item's max stack. Filling stops at the
            // first pile that does not fit, and the amount actually placed is returned.
            int stack = drop.m_itemData.m_shared.m_maxStackSize;
            int put = 0;
            foreach (int pile in PiratePlanner.Piles(amount, stack))
            {
                if (!inventory.AddItem(prefab, pile)) { Plugin.Log.LogWarning($"Отступники: трюм полон — {name} ×{amount - put} не поместились."); break; }
                put += pile;
            }
            parts.Add($"{name} {put}");
            return put;
        }

        /// <summary>Награда из пула тира корабля; если он пуст — из пула, который выбирает CampPlanner.RewardPoolTier.</summary>
        private string AddReward(Inventory inventory, int shipTier, List<string> parts)
        {
            // RewardPoolTier is given a pool-size counter and returns the ship's tier or, when
            // that pool is empty, another tier to use.
            int tier = CampPlanner.RewardPoolTier(shipTier, t => CampPlanner.Pool(CampConfig.RewardPool[t].Value).Length);
            if (tier != shipTier)
            {
                parts.Add($"пул Tier{shipTier} пуст — взят Tier{tier}");
                Plugin.Log.LogInfo($"Отступники: пираты — Tier{shipTier}.RewardPool пуст, наградная вещь трюма — из Tier{tier}.RewardPool.");
            }
            string[] items = CampPlanner.Pool(CampConfig.RewardPool[tier].Value);
            if (items.Length == 0) { parts.Add("награды нет (пул пуст)"); Plugin.Log.LogInfo($"Отступники: пираты — Tier{tier}.RewardPool пуст, наградной вещи в трюме нет."); return ""; }

            var skipped = new List<string>();
            // ItemRewards keeps entries usable as hold items and lists the rest in skipped.
            List<string> rewards = OutcastRewards.ItemRewards(items, skipped);
            if (skipped.Count > 0) Plugin.Log.LogInfo($"Отступники: пираты — Tier{tier}.RewardPool, не годятся для трюма: {string.Join("; ", skipped)}.");
            if (rewards.Count == 0) { parts.Add("награды нет (в пуле нет вещей)"); return ""; }

            string name = rewards[_rng.Next(rewards.Count)];
            ItemDrop.ItemData item;
            string itemError;
            // Creation errors, including thrown ones, leave the hold without a reward and are
            // logged.
            try { item = OutcastRewards.CreateItem(name, out itemError); }
            catch (Exception e) { item = null; itemError = (e.InnerException ?? e).Message; }
            if (item == null) { parts.Add("награда " + name + " не создана"); Plugin.Log.LogError($"Отступники: пираты — награда {name} не создана: {itemError}."); return ""; }
            if (!inventory.AddItem(item)) { parts.Add("награда " + name + " не поместилась"); Plugin.Log.LogError($"Отступники: пираты — трюм полон, награда {name} не положена."); return ""; }

            parts.Add("награда " + name);
            return name;
        }

        public string Stop()
        {
            var e = _state.Event;
            if (e == null)
            {
                // Without an event, stop cancels a pending placement if there is one.
                if (_pending != null) { _pending = null; return "поиск места для пиратского корабля отменён"; }
                return "пиратского корабля нет";
            }
            End(e, "по команде", true);
            return "корабль " + e.Id + " убран с командой, без добычи (груз трюма — вместе с кораблём)";
        }

        private sealed class Pending
        {
            public int Tier;
            public bool Scheduled;
            public long Admin;
            public bool ForceMage;
            public int Tries;
            public int Starts;
            public Vector3 Start;
            public PirateRoutePlanner Builder;
            public double Ms;
            public string Where = "";
            public readonly Dictionary<string, int> Reasons = new Dictionary<string, int>(StringComparer.Ordinal);
            public string RouteFails = "";
        }

        private sealed class RouteJob
        {
            public string EventId;
            public long Admin;
            public string Why;
            public PirateRoutePlanner Planner;
            public double Ms;
            public int Frames;
        }
    }
}
