/*
 * Holds the state of a resident's cooking, herding and culling work that the step files share:
 * the per-bed cook cache (stacks plus staged and seen counts read from the bed's ZDO), the open
 * pot with its pending chest asks, the single chest trip, the herd survey and the cull list, and
 * the specialty with the ward's other specialties. The methods that use them live in the
 * other Resident files.
 */
using System.Collections.Generic;
using Renegades.Core;
using UnityEngine;

namespace Renegades;

internal sealed partial class Resident : MonoBehaviour
{
    private const string StagedKey = "resident_cook_staged";
    private const string SeenKey = "resident_cook_seen";

    /// <summary>A bed's cook data, cached per ZDO revision and frame.</summary>
    private sealed class CookBedInfo
    {
        public uint Revision;
        public int Frame;
        public bool Cook;
        public List<CookStack> Stacks;
        public Dictionary<string, int> Staged;
        public Dictionary<string, int> Seen;
    }

    /// <summary>One chest request sent for the open pot.</summary>
    private sealed class PotAsk
    {
        public int Batch;
        public string Chest;
        public string Item;
        public int Amount;
        public float Sent;
    }

    private static readonly Dictionary<ResidentBed, CookBedInfo> s_cookBeds = new Dictionary<ResidentBed, CookBedInfo>();
    private static Dictionary<string, List<CookProducer>> s_cookGraph = new Dictionary<string, List<CookProducer>>();
    private static List<CookProducer> s_cookProducers;
    private static float s_cookGraphAt;
    private static readonly RaycastHit[] s_stationHits = new RaycastHit[32];
    private static readonly Collider[] s_herdItems = new Collider[256];
    private static readonly Dictionary<string, List<string>> s_dropsOf = new Dictionary<string, List<string>>();
    private static List<SpecialtyTool> s_toolTable;
    private static string s_toolText;

    private ResidentSpecialty _specialty;
    private readonly List<ResidentSpecialty> _wardSpecialties = new List<ResidentSpecialty>();
    private float _lastFightAt = -1000f, _lastWorkAt = -1f;
    private bool _wetByFight;

    private void EventNote(string code) => EventNote(code, "");

    private CookOrder _order;
    private CookOutcome _orderHold = CookOutcome.Started;
    private string _orderHoldDetail = "";
    private readonly List<Container> _cookChests = new List<Container>();
    private readonly List<Container> _cookWaitChests = new List<Container>();
    private readonly Dictionary<string, int> _cookPending = new Dictionary<string, int>();
    private readonly Dictionary<CraftingStation, int> _stationLevels = new Dictionary<CraftingStation, int>();
    private readonly Dictionary<string, float> _chestBusy = new Dictionary<string, float>();

    private CraftingStation _cauldron;
    private CookProducer _dish;
    private int _batchesLeft, _batchesDone;
    private float _batchDue;
    private bool _crafting;
    private readonly Dictionary<string, int> _pot = new Dictionary<string, int>();
    private readonly Dictionary<int, PotAsk> _potAsks = new Dictionary<int, PotAsk>();
    private int _potBatch;
    private bool _potOpen, _potFailed;
    private float _potDue;

    private Container _chest;
    private string _chestItem = "";
    private int _chestCount, _chestRequest;
    private float _chestDue;
    private bool _chestThenStation, _deliver;

    private readonly List<Character> _herd = new List<Character>();
    private readonly List<HerdAnimal> _herdInfos = new List<HerdAnimal>();
    private readonly HashSet<string> _herdDrops = new HashSet<string>();
    private Dictionary<string, int> _herdCounts = new Dictionary<string, int>();
    private readonly List<Character> _culls = new List<Character>();
    private readonly Dictionary<ZDOID, float> _cullSkip = new Dictionary<ZDOID, float>();
    private int _cullIndex, _culled;
    private float _cullDue, _cullUntil;
}
