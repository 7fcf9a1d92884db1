/*
 * Tracks which bed-chest a resident is walking to, and which other bed-chests count as busy. The
 * static `Walking` map lets the idle-movement hook find a resident from its `BaseAI`. Each
 * resident keeps `_bed` (its own bed-chest id) and `_legBed` (a temporary other one). `Retarget`
 * switches `_legBed` when a bed is busy, `FailOtherBed` marks an unreached one busy and picks the
 * next job, `LegBed` resolves the current target, and `ResetStock` clears it all. `ResidentBed`
 * components put themselves in `All` while enabled and get a random id in their ZDO from the owner
 * only; `Find` looks a bed up by that id.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Житель-отступник: осел в оберег — ходит по дому сам, носит топливо в огни.
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Looked up by the `IdleMovement` prefix for each `BaseAI`; an AI missing from this map
        /// keeps the game's own idle movement.
        /// </summary>
        internal static readonly Dictionary<BaseAI, Resident> Walking = new Dictionary<BaseAI, Resident>();
        internal static readonly HashSet<Character> Characters = new HashSet<Character>();

        /// <summary>
        /// Static, so this one buffer is shared by every resident instead of each allocating its
        /// own.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[16384];

        private string _bed = "";
        private readonly List<Component> _fires = new List<Component>();
        private string _carryItem = "";
        private string _takeItem = "";
        private readonly List<Pickable> _crops = new List<Pickable>();
        private readonly List<Component> _hives = new List<Component>();
        private readonly Dictionary<long, float> _greeted = new Dictionary<long, float>();
        private readonly System.Random _rng = new System.Random();
        private string _lastReason = "";
        private string _lastClaim = "";
        private readonly ResidentGatherSpots _spots = new ResidentGatherSpots();
        private readonly Dictionary<ZDOID, float> _gatherSkip = new Dictionary<ZDOID, float>();
        private string _gatherItem = "";
        private string _gatherLeftLogged = "";
        private readonly GuardChase _chase = new GuardChase();
        private readonly Dictionary<ZDOID, float> _ignore = new Dictionary<ZDOID, float>();
        private readonly List<Character> _foes = new List<Character>();
        private readonly List<PatrolWard> _wards = new List<PatrolWard>();
        private readonly List<float> _floorYs = new List<float>();
        private readonly List<Vector3> _floorPoints = new List<Vector3>();
        private readonly ResidentHands _hands = new ResidentHands();
        private readonly List<CookingStation> _cookStations = new List<CookingStation>();
        private readonly List<CookStationInfo> _cookInfos = new List<CookStationInfo>();
        private readonly List<Fermenter> _fermenters = new List<Fermenter>();
        private readonly List<FermenterInfo> _fermInfos = new List<FermenterInfo>();
        private readonly List<Component> _stations = new List<Component>();
        private readonly List<Component> _collect = new List<Component>();
        private readonly ResidentPassage _passage = new ResidentPassage();
        private Vector3 _passagePoint = new Vector3(float.MaxValue, 0f, 0f);
        private float _doorWaitSince = -1f;
        private readonly Dictionary<int, float> _doorUse = new Dictionary<int, float>();
        private readonly HashSet<int> _viaSkip = new HashSet<int>();
        private string _claimWritten = "";
        private HashSet<string> _taken = new HashSet<string>(StringComparer.Ordinal);
        private int _workers = 1;
        private readonly ResidentUnreachable _unreachable = new ResidentUnreachable();
        private float _climbSince = -1f;
        private readonly List<Vector3> _climbPath = new List<Vector3>();
        private float _blockedUntil = -1f;
        private readonly List<WearNTear> _repairs = new List<WearNTear>();
        private readonly Dictionary<ZDOID, float> _repairSkip = new Dictionary<ZDOID, float>();
        private float _wetSince = -1f;
        private readonly ResidentStatusGate _statusGate = new ResidentStatusGate();
        private string _note = "";
        private string _noteDetail = "";
        private string _noSeeds = "";
        private readonly Dictionary<ResidentRemark, float> _remarkRaised = new Dictionary<ResidentRemark, float>();
        private readonly Dictionary<ResidentRemark, float> _remarkSaid = new Dictionary<ResidentRemark, float>();
        private readonly Dictionary<ResidentRemark, string> _remarkItem = new Dictionary<ResidentRemark, string>();
        private readonly List<ResidentBed> _stockBeds = new List<ResidentBed>();
        /// <summary>
        /// Maps bed id to the time until which that bed-chest counts as busy; the keys use ordinal
        /// comparison.
        /// </summary>
        private readonly Dictionary<string, float> _bedBusy = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _bedAsked = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Id of a foreign bed-chest the resident is walking to; "" means its own.
        /// </summary>
        private string _legBed = "";

        private static readonly Collider[] s_space = new Collider[32];
        private static float s_tableAt = -1000f;
        private static int s_tableLogged = -1;
        private static readonly Collider[] s_items = new Collider[256];
        /// <summary>
        /// `AccessTools` field refs read and write these non-public `MonsterAI` and `Humanoid`
        /// fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> AiStatic = AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        private static readonly RaycastHit[] s_floorHits = new RaycastHit[32];
        private static int s_terrainLayer = -1;
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HandRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HandLeft = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly Dictionary<string, GameObject> s_tools = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly HashSet<string> ToolWarned = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Collider[] s_doorHits = new Collider[64];
        private static readonly Collider[] s_viaHits = new Collider[512];
        private static readonly List<Door> s_viaDoors = new List<Door>();
        private static readonly HashSet<ZDOID> s_residentZdos = new HashSet<ZDOID>();
        private static readonly RaycastHit[] s_sightHits = new RaycastHit[32];

        /// <summary>
        /// In `Retarget`, `ToBed` selects `NextTakeBed`; every other value selects `NextPutBed`.
        /// </summary>
        private enum Job
        {
            Idle,
            ToBed,
            ToFire,
            Feeding,
            Returning,
            ToCrop,
            Planting,
            ToHive,
            ToStation,
            ToCollect,
            Watching,
            ToRepair,
            Patrol,
            Gather,
            ToCauldron,
            Cauldron,
            ToChest,
            ChestWait,
            ToCull,
            Culling,
        }
    }

    // Лежанка — отметка для поиска. Id в ZDO пишет только хозяин сущности.
    internal sealed class ResidentBed : MonoBehaviour
    {
        /// <summary>
        /// Filled and emptied by `OnEnable`/`OnDisable`, so it holds only enabled bed-chests;
        /// `Find` scans it in order.
        /// </summary>
        internal static readonly List<ResidentBed> All = new List<ResidentBed>();

        private ZNetView _view;
        private Container _container;
        private Piece _piece;
        private string _id = "";

        internal ZNetView View => _view;
        internal Container Container => _container;

        internal string Id
        {
            get
            {
                // The id is cached only once it is non-empty, so a bed read before its owner
                // writes an id keeps reading the ZDO on later calls.
                if (_id.Length == 0 && _view != null && _view.IsValid())
                    _id = _view.GetZDO().GetString("elralix.Renegades.residentBed", "") ?? "";
                return _id;
            }
        }

        /// <summary>
        /// Is 0 when the object has no `Piece` component.
        /// </summary>
        internal long Creator => _piece != null ? _piece.GetCreator() : 0;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            _piece = GetComponent<Piece>();
        }

        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void Start()
        {
            try
            {
                // Only the ZDO owner writes, so two clients never give the same bed-chest
                // different ids.
                if (_view == null || !_view.IsValid() || !_view.IsOwner()) return; // чужой не пишет

                ZDO zdo = _view.GetZDO();
                // Written only when the id is empty, so an id saved earlier survives reloads; it
                // is the first 12 of the 32 hex digits of a new GUID.
                if (string.IsNullOrEmpty(zdo.GetString("elralix.Renegades.residentBed", "")))
                    zdo.Set("elralix.Renegades.residentBed", Guid.NewGuid().ToString("N").Substring(0, 12));
            }
            catch (Exception error) { Plugin.Log.LogError("Отступники: лежанка — id не записан: " + error); }
        }

        /// <summary>
        /// Returns the first enabled bed with a valid view whose id matches; null or empty ids
        /// always return null.
        /// </summary>
        internal static ResidentBed Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (ResidentBed bed in All)
                if (bed != null && bed.View != null && bed.View.IsValid() && bed.Id == id) return bed;

            return null;
        }
    }
}
