/*
 * Holds a resident's movement, door, dodge, guard, patrol, repair and status state and the
 * tuning constants the step files share, plus the MoveTo hook that ResidentPatches binds.
 * Awake, Update, Work and PlanJob run from Resident.cs and Resident.WorkCycle.cs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using static Pathfinding;
using UnityEngine;
using Renegades.Core;

namespace Renegades
{
    /// <summary>
    /// Житель: подкладывает топливо в огни у своей лежанки и ведёт хозяйство.
    /// </summary>
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Reads and writes Piece's m_creator field by name through Harmony, without a public
        /// accessor.
        /// </summary>
        private static AccessTools.FieldRef<Piece, long> s_pieceCreator =
            AccessTools.FieldRefAccess<Piece, long>("m_creator");

        private int _collectIndex;
        private CookingStation _watch;

        internal static Func<BaseAI, float, Vector3, float, bool, bool> MoveTo;

        private const float MaxStep = 1.5f;
        private const float RollMargin = 0.7f;
        private static int s_dodgeMask;

        /// <summary>
        /// While set, Update calls DodgeMotion every frame; an exception there clears it so the
        /// motion is not retried.
        /// </summary>
        private bool _dodging;
        private float _dodgeStart;
        private float _dodgeReady;
        private float _dodgeInvincibleUntil;
        private Vector3 _dodgeFrom;
        private Vector3 _dodgeTo;
        private Character _dodgeTarget;

        private RenegadeTag _tag;

        private ItemDrop _gatherTarget;
        private float _gatherUntil;
        private float _gatherAsked;
        private int _gathered;

        private static Action<MonsterAI, Character> s_setTarget;
        private static Action<BaseAI, bool> s_setAlerted;
        private static Func<BaseAI, Vector3, bool> s_havePath;
        private static bool s_guardLooked;

        /// <summary>
        /// Active guard call; while it is non-null, the Guard step counts as done and all steps
        /// after it are skipped.
        /// </summary>
        private Character _call;
        private float _nextGuard;
        private bool _leashed;

        private float _baseAlert;
        private float _setAlert;

        private Vector3 _patrolCenter;
        private float _patrolUntil;

        private static int s_floorMask;

        private float _nextHop;
        private float _patrolBedY;
        private bool _patrolRaised;

        private static Action<Humanoid> s_setupEquipment;
        private static bool s_setupLooked;

        private Humanoid _humanoid;
        private VisEquipment _vis;
        private ItemDrop.ItemData _backRight;
        private ItemDrop.ItemData _backLeft;
        private ItemDrop.ItemData _tool;

        private static Func<CookingStation, bool> s_isFireLit;
        private static bool s_isFireLitTried;

        private const float QueueCheckSeconds = 1f;
        private float _nextQueueCheck;
        private ResidentClaim _claim;
        /// <summary>
        /// Cleared at the start of Plan; if planning claims nothing, Plan releases the old claim.
        /// </summary>
        private bool _claimedNow;

        /// <summary>
        /// When set, SetJob keeps the claim even while switching to Idle, Returning or Patrol.
        /// </summary>
        private bool _holdClaim;

        /// <summary>
        /// How many taken entries were skipped as unreachable; the debug text subtracts it from
        /// _taken.Count to report the ones really held by others.
        /// </summary>
        private int _skippedNow;
        private float _nextBlockCheck;

        private const float BlockCheckSeconds = 0.25f;
        private const float BlockHoldSeconds = 0.75f;

        private const float BlockRange = 1.5f;
        private const float BlockAheadDot = 0.3f;

        private const float FailReplanSeconds = 2f;

        private int _homeFails;
        private float _nextHomeCheck;

        private bool _placeChecked;

        private float _climbPathAt;
        private bool _diagWaiting;
        private int _climbCorner;

        private int _repairIndex;
        private float _pieceUntil;
        private float _nextSwing;
        private int _repaired;

        private bool _boundsSet;
        private float _repairBest;
        private float _repairBestAt;
        private Bounds _bounds;

        private static int s_sightMask;
        private bool _diagSight;

        private const float RescueRoomRadius = 0.4f;

        private const float RescueRoomHeight = 1.8f;

        private static int s_solidMask;

        private bool _cooking;
        private KitchenTrip _kitchenTrip;

        private static int s_itemMask;

        private int _stationIndex;

        private const float ProbeSeconds = 0.2f;
        private const float KneeHeight = 0.4f;
        private const float HeadHeight = 1.8f;
        private const float ProbeAhead = 1.5f;

        private const float DoorAhead = 1f;
        private const float DoorRetrySeconds = 1f;
        private const int DoorCloseTries = 3;
        private float _nextProbe;
        private Vector3 _jumpDir;
        private Door _door;
        private float _doorSide;
        private bool _doorClosing;
        private int _doorTries;
        private float _doorAt;

        private int _diagDoor;

        private Door _via;
        private Vector3 _viaCenter;
        private Vector3 _viaNormal;
        private float _viaSide;
        private float _viaUntil;
        private float _nextViaSearch;

        private float _noteUntil;
        private bool _notePlan;
    }
}
