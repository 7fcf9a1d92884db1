/*
 * Runs one resident helper. Awake reads its bed id, creator and specialty from the networked
 * object's ZDO, puts the character on the player side and registers the speech RPC. Update runs
 * the main work at most every 0.25 s, and only on the machine that owns the ZDO. BecomeOwner
 * restores a carried load from the ZDO when this machine gains ownership, and losing ownership
 * drops the job, claim and hand state once. Each owned step runs the rescue, home, hands, talk,
 * door, guard, dodge and queue ticks, then Work, which pauses leg clocks during fights, fails legs
 * that are overdue or blocked, and dispatches on the current Job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    internal sealed partial class Resident : MonoBehaviour
    {
        /// <summary>
        /// Say sends on this name and OnSay receives on it, registered in Awake, so both sides must
        /// use the same string.
        /// </summary>
        internal const string RpcSay = "elralix.Renegades.ResidentSay";

        /// <summary>
        /// Update's main body runs at most once per this interval, while dodge motion still runs
        /// every frame.
        /// </summary>
        private const float StepSeconds = 0.25f;
        /// <summary>
        /// Time budget for one walking leg, set by StartLeg; Work fails the leg once Time.time
        /// passes _legUntil, and FightPause extends it while fighting.
        /// </summary>
        private const float LegSeconds = 45f;
        private const float FeedSeconds = 0.3f;
        private const float GreetRange = 6f;
        /// <summary>
        /// The creator is greeted within GreetRange at most once per this many seconds, keyed by
        /// player id in _greeted.
        /// </summary>
        private const float GreetCooldown = 300f;
        private const float ChatterRange = 15f;
        /// <summary>
        /// Ambient chatter waits between ChatterMin and ChatterMax: Talk adds a random 0–180 s to
        /// 120 s.
        /// </summary>
        private const float ChatterMin = 120f;
        private const float ChatterMax = 300f;
        private const float ChaseLimit = 25f;
        private const float TalkHeight = 2.2f;
        private const float TalkCull = 20f;
        private const float TalkSeconds = 6f;
        /// <summary>
        /// OnSay cuts received text to this many characters after stripping angle brackets.
        /// </summary>
        private const int MaxSayLength = 200;
        private const float MoveStopDistance = 1.5f;
        private const float PlantDelay = 0.6f;
        private const float TableSeconds = 60f;

        private static int s_cropMask;
        private static int s_spaceMask;
        private static int s_roofMask;
        private static CropTable s_table;

        private ZNetView _view;
        private MonsterAI _ai;
        private Character _character;
        private long _creator;
        /// <summary>
        /// True after BecomeOwner, so Update can spot the step where ownership is lost and clean up
        /// only once.
        /// </summary>
        private bool _owner;
        private Job _job;
        private Vector3 _point;
        private float _legUntil;
        private float _nextStep;
        private float _nextWork;
        private float _nextTalkCheck;
        private float _nextChatter;
        private float _nextFeed;
        private ResidentTrip _trip;
        private int _fireIndex;
        private int _toFeed;
        private int _carry;
        private int _takeCount;
        private Job _afterBed;
        private HarvestTrip _harvest;
        private int _cropIndex;
        private Vector3 _plantAt;
        private float _plantDue;
        private int _picked;
        private int _planted;
        private int _hiveIndex;
        private ResidentScan _scan;
        /// <summary>
        /// One-shot flags so each of these diagnostics is logged once rather than every step.
        /// </summary>
        private bool _diagNotOwner;
        private bool _diagNoBed;
        private bool _diagLeg;
        /// <summary>
        /// The previous step's fighting state, which lets FightPause notice the step a fight ends.
        /// </summary>
        private bool _wasFighting;

        /// <summary>
        /// False when the config entry is null or off, so diagnostics never throw before config is
        /// bound.
        /// </summary>
        private static bool Dbg => ResidentConfig.Debug is { Value: true };


        private void Diag(string text)
        {
            if (Dbg) Plugin.Log.LogInfo($"Отступники: житель [диаг] {(_character != null ? _character.m_name : "?")} ({_bed}): {text}");
        }

        private void ClaimDiag(string text)
        {
            // Logs only when the text differs from the last claim message, so a repeated state
            // does not flood the log.
            if (text != _lastClaim)
            {
                _lastClaim = text;
                Diag(text);
            }
        }


        private void DiagLeg(string text)
        {
            // Logs once per leg; SetJob clears _diagLeg so the next leg can log again.
            if (_diagLeg) return;
            _diagLeg = true;
            Diag(text);
        }


        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            var zdo = _view != null ? _view.GetZDO() : null;
            // Without a ZDO the RPC, registration and timers below are all skipped.
            if (zdo == null) return;

            // The fallback keeps _bed non-null, because Update tests its length to decide whether
            // the resident has a home.
            _bed = zdo.GetString("elralix.Renegades.resident", "") ?? "";
            _creator = zdo.GetLong("elralix.Renegades.residentCreator", 0L);
            _specialty = ResidentSpecialties.FromId(zdo.GetString("elralix.Renegades.residentSpecialty", ""));

            if (_character != null)
            {
                _character.m_faction = Character.Faction.Players;  // residents are player-side
                _character.m_group = "elralix.Mercenaries";
                Characters.Add(_character);
                _character.m_onDeath += OnResidentDeath;
            }
            if (_ai != null)
            {
                // Caps how far a fight can drag the resident from its chores.
                _ai.m_maxChaseDistance = ChaseLimit;
                // Water avoidance is toggleable by config.
                if (ResidentConfig.AvoidWater == null || ResidentConfig.AvoidWater.Value)
                    _ai.m_pathAgentType = Pathfinding.AgentType.HumanoidAvoidWater;
            }

            _view.Register<string>(RpcSay, OnSay);
            RegisterZdo();

            // Stagger first checks: a big village shouldn't spend a server frame on all residents in the same instant.
            _nextWork = Time.time + 3f + (GetInstanceID() & 255) / 64f;
            // No ambient chatter during the first 120 s after the resident loads.
            _nextChatter = Time.time + ChatterMin;
        }

        private void OnDestroy()
        {
            // Removes this resident from the shared collections so they do not keep a destroyed
            // object.
            if (_ai != null) Walking.Remove(_ai);
            if (_character != null) Characters.Remove(_character);
            LeaveDoor("житель выгружен");
            // A failure here is only logged as a warning, so the rest of the unload is not
            // interrupted.
            try { DropPot("житель выгружен"); }
            catch (Exception e) { Plugin.Log.LogWarning($"Отступники: житель — повар: полученное из сундуков не положено при выгрузке: {e.Message}"); }
        }


        private void OnSay(long sender, string text)
        {
            try
            {
                // Headless servers have no chat to draw on, and empty lines are ignored.
                if (GUIManager.IsHeadless() || Chat.instance == null || string.IsNullOrEmpty(text)) return;
                var zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                // Only lines from the current ZDO owner, the machine running the behaviour, are
                // shown.
                if (zdo == null || sender != zdo.GetOwner()) return;  // only the owner's voice

                // The game reads messages as chat markup — keep player-built strings inert.
                text = text.Replace("<", "").Replace(">", "");
                // Brackets are stripped before the cap, so the 200-character limit counts the
                // remaining text.
                if (text.Length > MaxSayLength) text = text.Substring(0, MaxSayLength);

                // On everybody's machine: every client draws its own copy of the banner, no extra world object.
                Chat.instance.SetNpcText(gameObject, Vector3.up * TalkHeight, TalkCull,
                    TalkSeconds, _character != null ? _character.GetHoverName() : "", text, false);
            }
            catch (Exception e) { Plugin.Log.LogError($"Отступники: житель — реплика: {e.Message}"); }
        }

        private void Say(string text)
        {
            // Broadcast to every peer; each receiver checks the sender in OnSay and draws its own
            // banner.
            if (!string.IsNullOrEmpty(text) && _view != null && _view.IsValid())
                _view.InvokeRPC(ZNetView.Everybody, RpcSay, text);
        }


        private void Update()
        {
            float now = Time.time;
            // Dodge motion runs every frame ahead of the step throttle; an exception clears
            // _dodging so a broken roll is not retried each frame.
            if (_dodging) { try { DodgeMotion(now); } catch (Exception e) { _dodging = false; Plugin.Log.LogError("Отступники: житель — перекат: " + e); } }
            if (now < _nextStep) return;
            _nextStep = now + StepSeconds;

            try
            {
                // With missing components or no bed id there is no work to do; the empty-bed case
                // is logged once.
                if (_view == null || !_view.IsValid() || _ai == null || _character == null || _bed.Length == 0)
                {
                    if (Dbg && !_diagNoBed && _bed.Length == 0)
                    {
                        _diagNoBed = true;
                        Diag("_bed пуст (ключ ResidentKeys.Resident не прочитан) — работа невозможна");
                    }
                    return;
                }
                if (!_view.IsOwner())
                {
                    if (Dbg && !_diagNotOwner)
                    {
                        _diagNotOwner = true;
                        Diag("не владелец ZDO, работу ведёт другой клиент");
                    }
                    // Lost ownership: stop working and hand over to whoever owns it now.
                    if (_owner)
                    {
                        // SetJob(Job.Idle) also resets the passage, stops crafting, closes the
                        // pot, releases the claim unless held and removes the AI from Walking.
                        _owner = false;
                        Diag("владение потеряно");
                        LeaveDoor("владение потеряно");
                        SetJob(Job.Idle);
                        ForgetHands();
                        EndCall("владение потеряно");
                        _claim = null;
                        _claimWritten = "";
                        ForgetUnreachable("владение потеряно");
                        _homeFails = 0;
                        ForgetDrops();
                    }
                    return;
                }
                // The first owned step after gaining ownership reloads the carried load before any
                // tick runs.
                if (!_owner) BecomeOwner();
                if (_character.IsDead()) return;

                // Read every step so a changed wander radius applies without respawning.
                _ai.m_randomMoveRange = ResidentConfig.WanderRadius.Value;

                SpawnCheck();

                RescueTick(now);

                HomeTick(now);

                UpdateHands(now);

                // Talk is throttled to once per second, separate from the 0.25 s step.
                if (now >= _nextTalkCheck) { _nextTalkCheck = now + 1f; Talk(now); }

                CheckDoor(now);
                GuardTick(now);
                DodgeTick(now);
                QueueTick(now);

                Work(now);
                StatusTick(now);
            }
            catch (Exception e)
            {
                _nextStep = now + 60f;   // a failing frame must not hammer the ZDO every step
                // After a failure the resident goes idle, so no half-run leg continues when
                // stepping resumes a minute later.
                SetJob(Job.Idle);
                Plugin.Log.LogError($"Отступники: житель — работа: {e}");
            }
        }


        /// <summary>The host or adopting client just gained the ZDO (join, cell adoption, relog): the job is in the ZDO, pick it up.</summary>
        private void BecomeOwner()
        {
            _owner = true;
            _diagNotOwner = false;
            Diag("стал владельцем; ZDO-owner=" + _view.GetZDO().GetOwner() + ", bed-id=" + _bed + ", creator=" + _creator);
            var zdo = _view.GetZDO();
            // A negative stored count is treated as nothing carried.
            _carry = Math.Max(0, zdo.GetInt("elralix.Renegades.residentCarry", 0));
            _carryItem = zdo.GetString("elralix.Renegades.residentCarryItem", "") ?? "";
            ResetHands();
            ResetClaim();
            ResetStock();
            _statusGate.Reset();
            // The delivery resumes only when both a count and an item name were stored; otherwise
            // the resident starts idle.
            if (_carry > 0 && _carryItem.Length > 0) StartLeg(Job.Returning);
            else SetJob(Job.Idle);
        }

        private void WriteCarry()
        {
            var zdo = _view.GetZDO();
            zdo.Set("elralix.Renegades.residentCarry", _carry);
            // The item name is cleared when the count is zero, so a later BecomeOwner cannot
            // restore a stale load.
            zdo.Set("elralix.Renegades.residentCarryItem", _carry > 0 ? _carryItem : "");
        }


        private void Talk(float now)
        {
            Vector3 spot = transform.position;
            bool playerNear = false;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Dead players neither count as near nor get greeted.
                if (p == null || p.IsDead()) continue;
                float d = Vector3.Distance(spot, p.transform.position);
                if (d <= ChatterRange) playerNear = true;

                long id = p.GetPlayerID();
                // Only the creator is greeted. The time is recorded even when WardQuiet blocks the
                // line, so a skipped greeting still waits out the cooldown: a greeting due at 100
                // s makes the next possible one 400 s.
                if (id == _creator && d <= GreetRange && (!_greeted.TryGetValue(id, out float whenLast) || now - whenLast >= GreetCooldown))
                {
                    _greeted[id] = now;
                    // A spoken greeting ends this check, skips remarks and chatter, and delays
                    // chatter by at least 120 s.
                    if (WardQuiet()) { Say(Pick(ResidentConfig.Greetings.Value, p.GetPlayerName())); Spoke(); _nextChatter = Math.Max(_nextChatter, now + ChatterMin); return; }
                }
            }

            if (!playerNear) return;             // no one to talk to: the exchange waits until someone comes close
            // A remark also pushes ambient chatter at least 120 s out.
            if (TryRemark(now)) { _nextChatter = Math.Max(_nextChatter, now + ChatterMin); return; }  // the reaction outranks the ambient line
            if (now >= _nextChatter)
            {
                _nextChatter = now + ChatterMin + (float)_rng.NextDouble() * 180f;  // 120-300 s, not every step
                if (WardQuiet()) { Say(Pick(ResidentConfig.Chatter.Value, "")); Spoke(); }
            }
        }

        private string Pick(string phrases, string playerName)
        {
            var list = Renegades.Core.ResidentRules.ParsePhrases(phrases);
            // No phrases gives an empty string, which Say drops, so nothing is sent.
            if (list.Count == 0) return "";
            return Renegades.Core.ResidentRules.Format(list[_rng.Next(list.Count)], playerName);
        }


        /// <summary>
        /// Work needs both the plugin's master switch and the resident switch on.
        /// </summary>
        private bool On => Plugin.Enabled.Value && ResidentConfig.Enabled.Value;

        private void SetJob(Job job)
        {
            if (_job != job) Diag("задача " + _job + " -> " + job + ", несёт " + _carry + " " + _carryItem);
            _diagLeg = false;
            _job = job;
            // The delivery flag survives only while the job stays ToBed.
            if (job != Job.ToBed) _deliver = false;
            ResetPassage();
            // Leaving the cauldron stops the crafting.
            if (_crafting && job != Job.Cauldron) SetCrafting(0);
            // A pot left open or holding what was drawn from chests is closed when the job changes.
            if (job != Job.Cauldron && (_potOpen || _pot.Count > 0)) ClosePot("задача " + job);
            // Idle, Returning and Patrol give up the claimed place unless _holdClaim keeps it.
            if (job == Job.Idle || job == Job.Returning || job == Job.Patrol) { if (!_holdClaim) ReleaseClaim(); }
            if (_ai == null) return;
            // Walking holds exactly the residents whose job is not Idle.
            if (job == Job.Idle) Walking.Remove(_ai); else Walking[_ai] = this;
        }

        private void StartLeg(Job job)
        {
            // The deadline is set before SetJob, so the new leg starts with a full 45 s.
            _legUntil = Time.time + LegSeconds;
            SetJob(job);
            // Only these two legs head for a bed, so only they pick one.
            if (job == Job.ToBed || job == Job.Returning) ChooseLegBed(job);
        }

        /// <summary>True while in a fight: a challenged resident or one answering a ward's call.</summary>
        private bool Fighting => (_ai != null && _ai.GetTargetCreature() != null) || _call != null || _dodging;

        /// <summary>A fight does not walk the resident away from the job: while one is on and the job is a walk,
        /// the leg's clocks stand still (no give-up). When the fight ends, the passage window is reset and the walk goes on.</summary>
        private void FightPause(float now)
        {
            // The time since the last Work call, clamped to 0–1 s and 0 on the first call; at 0.25
            // s steps each fighting step pushes the clocks 0.25 s, while a long stall adds at most
            // 1 s.
            float gap = _lastWorkAt >= 0f ? Mathf.Clamp(now - _lastWorkAt, 0f, 1f) : 0f;
            _lastWorkAt = now;
            bool fighting = Fighting;
            if (fighting)
            {
                _lastFightAt = now;
                if (_job != Job.Idle && gap > 0f)
                {
                    // Pushing every running clock by the same gap keeps fight time from counting
                    // toward the leg's deadline, climb, cauldron batch or cull window.
                    _legUntil += gap;
                    if (_climbSince >= 0f) _climbSince += gap;
                    if (_job == Job.Cauldron) _batchDue += gap;
                    if (_job == Job.ToCull) _cullUntil += gap;
                }
            }
            else if (_wasFighting && _job != Job.Idle)
            {
                // The fight is over and the walk goes on: the passage window is reset.
                ResetPassage();
                Diag("бой окончен — поход " + _job + " продолжается, окно прохода сброшено");
            }
            _wasFighting = fighting;
        }

        private void Work(float now)
        {
            FightPause(now);
            // An overdue leg fails and Work does nothing else this step.
            if (_job != Job.Idle && now > _legUntil) { FailLeg(now, "не дошёл за " + LegSeconds.ToString("0") +
                " с"); return; }
            // Only jobs outside this list fail here when the passage has given up.
            if (_passage.Mode == PassageMode.GaveUp && _job != Job.Idle && _job != Job.Patrol && _job != Job.ToRepair
                && _job != Job.Gather && _job != Job.ToCull && _job != Job.Culling
                && _job != Job.Cauldron && _job != Job.ChestWait)
            {
                // Jobs with their own give-up handle it themselves.
                Diag("поход " + _job + " окончен: не пройти");
                FailLeg(now, "не пройти");
                return;
            }
            switch (_job)
            {
                case Job.Idle:
                    if (now >= _nextWork)
                    {
                        // The next check is scheduled before planning, so an exception in
                        // TimedPlan still leaves a later retry time.
                        _nextWork = now + CheckSeconds();
                        // Finish an interrupted delivery so the load is never stranded.
                        if (_carry > 0 && !On) { StartLeg(Job.Returning); return; }
                        // With the feature switched off, only a pending delivery runs; no new job
                        // is planned.
                        if (On) { TimedPlan(); _nextWork = now + CheckSeconds(); }
                    }
                    break;
                case Job.ToStation: StepToStation(); break;
                case Job.ToCollect: StepToCollect(); break;
                case Job.Watching: StepWatch(now); break;
                case Job.ToBed: StepToBed(); break;
                case Job.ToFire: StepToFire(); break;
                case Job.Feeding: StepFeed(now); break;
                case Job.Returning: StepReturn(); break;
                case Job.ToCrop: StepToCrop(); break;
                case Job.Planting: StepPlant(now); break;
                case Job.ToHive: StepToHive(); break;
                case Job.ToRepair: StepToRepair(now); break;
                case Job.Gather: StepGather(now); break;
                case Job.ToCauldron: StepToCauldron(now); break;
                case Job.Cauldron: StepCauldron(now); break;
                case Job.ToCull: StepToCull(now); break;
                case Job.ToChest: StepToChest(now); break;
                case Job.ChestWait: StepChestWait(now); break;
                case Job.Culling: StepCulling(now); break;
                case Job.Patrol:
                    if (now >= _nextWork)
                    {
                        _nextWork = now + CheckSeconds();
                        if (On) { TimedPlan(); _nextWork = now + CheckSeconds(); }
                        else { SetJob(Job.Idle); break; }
                    }
                    // TimedPlan may have switched the job, so patrol steps only if the job is
                    // still Patrol.
                    if (_job == Job.Patrol) StepPatrol(now);
                    break;
            }
        }


        /// <summary>Shared.m_name of a prefab: the key the stock item counters are built on.
        /// Null when the prefab is missing or carries no ItemDrop — never crashes on unknown data.</summary>
        private static string SharedName(string prefab)
        {
            // Returns null instead of throwing when ObjectDB is not loaded or the prefab is
            // unknown.
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>Pieces of a prefab in the given inventory.</summary>
        private int InBed(Inventory inventory, string prefab)
        {
            // Items are counted by their shared name, so a prefab without an ItemDrop counts as
            // zero.
            string name = inventory == null ? null : SharedName(prefab);
            return name == null ? 0 : inventory.CountItems(name);
        }

        private void PlanReason(string reason)
        {
            // A plan reason is logged only when it changes from the last one.
            if (Dbg && reason != _lastReason)
            {
                _lastReason = reason;
                Diag("Plan: " + reason);
            }
        }

        private string WardsText(Vector3 home)
        {
            var s = new System.Text.StringBuilder();
            var wards = ResidentWards.Areas();
            s.Append("оберегов загружено=" + wards.Count + "; creator=" + _creator);
            foreach (var p in wards)
            {
                if (p == null) continue;
                float d = Utils.DistanceXZ(p.transform.position, home);
                if (d > 40f) continue;   // only the ones that matter
                var piece = p.GetComponent<Piece>();
                // For each nearby ward this shows its distance, radius, creator and whether it
                // permits the resident's creator.
                s.Append(" [d=" + d.ToString("0.0") + " r=" + p.m_radius.ToString("0.0") +
                    " создатель=" + (piece != null ? piece.GetCreator() : 0) +
                    " permits=" + ResidentWards.Permits(p, _creator) + "]");
            }
            return s.ToString();
        }

        /// <summary>One job per walk. Find a place to take up, claim it, and only then walk there.</summary>
        private void Plan()
        {
            // Cleared first, so only a claim made during this PlanJob call keeps its hold.
            _claimedNow = false;
            PlanJob();
            if (!_claimedNow) ReleaseClaim();   // nothing to do => keep nothing holding it
        }
    }
}
