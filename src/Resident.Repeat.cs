 * Runs one resident on the client that owns its networked object. Awake reads the bed id and
 * creator from the ZDO, puts the character on the players' side and registers the chat RPC. Update
 * then ticks every quarter second on the owner only: safety, home, talk, doors, guard, dodge and
 * claim-queue checks run first, and Work runs last. Work hands the current Job to its step method,
 * or plans again when idle or patrolling. PlanJob prefers a fuel trip from the bed storage to
 * fires that are running low. Failing that, it tries the kitchen and chore steps in a fixed order
 * until one of them starts a job.
using Pathfinding;
        /// Name of the chat RPC. Say sends it to every peer, and each peer shows the text in OnSay,
        /// which accepts it only from the ZDO owner.
        /// </summary>
        internal const string RpcSay = "elralix.Renegades.ResidentSay";

        /// <summary>
        /// Interval of the main logic tick in Update; the dodge motion runs every frame, outside
        /// this gate.
        /// </summary>
        private const float StepSeconds = 0.25f;
        /// <summary>Сколько может длиться один поход.</summary>
        private const float LegSeconds = 45f;
        private const float FeedSeconds = 0.3f;
        /// <summary>
        /// Talk greets only the creator, and only inside 6 m, at most once per 300 s for each
        /// player id recorded in _greeted.
        /// </summary>
        private const float GreetRange = 6f;
        private const float GreetCooldown = 300f;
        /// <summary>
        /// A living player within 15 m allows chatter; the next idle line is scheduled a random 120
        /// to 300 s ahead (a roll of 0.5 gives now + 210 s).
        /// </summary>
        private const float ChatterRange = 15f;
        private const float ChatterMin = 120f;
        private const float ChatterMax = 300f;

        /// <summary>
        /// Copied into MonsterAI.m_maxChaseDistance in Awake.
        /// </summary>
        private const float ChaseLimit = 25f;
        /// <summary>
        /// Vertical offset of the speech bubble above the object, used by OnSay.
        /// </summary>
        private const float TalkHeight = 2.2f;
        /// <summary>Реплика доходит до игроков в пределах этого расстояния.</summary>
        private const float TalkCull = 20f;
        /// <summary>Сколько висит реплика.</summary>
        private const float TalkSeconds = 6f;
        /// <summary>Длиннее реплику не показывают.</summary>
        private const int MaxSayLength = 200;

        /// <summary>
        private const float MoveStopDistance = 1.5f;

        private const float PlantDelay = 0.6f;
        /// <summary>
        /// After an exception in the tick, Update waits this long before the next step.
        /// </summary>
        private const float TableSeconds = 60f;

        private static int s_cropMask;
        private static int s_spaceMask;
        private static int s_roofMask;
        private static CropTable s_table;

        /// <summary>
        /// Whether this client acted as owner on the previous tick. A change from true to false
        /// clears all work state once; a change from false to true runs BecomeOwner.
        /// </summary>
        private bool _owner;

        private ZNetView _view;
        private MonsterAI _ai;
        private Character _character;
        /// <summary>
        /// Player id read from the ZDO; greetings and ward permission checks are made against this
        /// id.
        /// </summary>
        private long _creator;
        private Job _job;
        private Vector3 _point;
        /// <summary>
        /// Deadline of the current leg, set by StartLeg; Work fails the leg once Time.time passes
        /// it.
        /// </summary>
        private float _legUntil;
        private float _nextStep;
        /// <summary>
        /// Next time Idle or Patrol may plan again.
        /// </summary>
        private float _nextWork;
        private float _nextTalkCheck;
        private float _nextChatter;
        private float _nextFeed;

        private ResidentTrip _trip;
        /// <summary>
        /// Number of _carryItem the resident holds. WriteCarry stores it in the ZDO so that a new
        /// owner can take it back.
        /// </summary>
        private int _carry;
        private int _fireIndex;

        // поход к лежанке: что взять, сколько брать и что делать по дороге обратно
        private int _toFeed;
        /// <summary>
        /// How many items the bed leg should take, copied from the planned trip's Take.
        /// </summary>
        private int _takeCount;
        /// <summary>
        /// Job to start after the bed leg; a fuel trip sets it to ToFire.
        /// </summary>
        private Job _afterBed = Job.Idle;

        private int _cropIndex;
        private Vector3 _plantAt;
        private float _plantDue;
        private int _picked;
        private int _planted;

        private int _hiveIndex;

        private HarvestTrip _harvest;


        /// <summary>
        /// Result of ResidentScans.Get around the bed within WorkRadius; PlanJob picks its fire
        /// candidates from it.
        /// </summary>
        private ResidentScan _scan;

        /// <summary>
        /// One-shot diagnostic flags keep repeated conditions from flooding the log; SetJob clears
        /// _diagLeg so DiagLeg logs once per job.
        /// </summary>
        private bool _diagNotOwner;
        private bool _diagNoBed;
        private bool _diagLeg;

        /// <summary>
        /// A Debug entry that is not bound counts as off.
        /// </summary>
        private static bool Dbg
        {
            get
            {
                return ResidentConfig.Debug != null && ResidentConfig.Debug.Value;
            }
        }

        /// <summary>
        /// Work needs both the plugin switch and the resident switch to be on.
        /// </summary>
        private bool On
        {
            get
            {
                return Plugin.Enabled.Value && ResidentConfig.Enabled.Value;
            }
        }

        /// <summary>
        /// Prefixes the entry with the character name, or "?" when there is no character, and with
        /// the bed id; it logs nothing unless debugging is on.
        /// </summary>
        private void Diag(string text)
        {
            if (Dbg)
                Plugin.Log.LogInfo("Отступники: житель [диаг] " + (_character != null ? _character.m_name : "?") + " (" + _bed + "): " + text);
        }

        /// <summary>
        /// Skips a claim message equal to the previous one, so a stable claim state is logged once.
        /// </summary>
        private void ClaimDiag(string text)
        {
            if (text == _lastClaim)
                return;
            _lastClaim = text;
            Diag(text);
        }

        private void DiagLeg(string text)
        {
            if (_diagLeg)
                return;
            _diagLeg = true;
            Diag(text);
        }

        /// <summary>
        /// Caches components and reads persisted identity. Without a ZDO it stops before reading
        /// the bed, registering the RPC or joining Characters.
        /// </summary>
        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            ZDO zdo = _view != null ? _view.GetZDO() : null;
            if (zdo == null)
                return;

            // The fallback keeps _bed non-null, so Update can test _bed.Length to tell that no bed
            // is bound.
            _bed = zdo.GetString("elralix.Renegades.resident", "") ?? "";
            _creator = zdo.GetLong("elralix.Renegades.residentCreator", 0L);
            if (_character != null)
            {
                // The Players faction and this group put the resident on the players' side.
                // Characters.Add enters it in a shared set that OnDestroy leaves.
                _character.m_faction = Character.Faction.Players;
                _character.m_group = "elralix.Mercenaries";
                Characters.Add(_character);
            }
            if (_ai != null)
            {
                _ai.m_maxChaseDistance = ChaseLimit;
                // Water-avoiding pathing is the default when the config entry is absent.
                if (ResidentConfig.AvoidWater == null || ResidentConfig.AvoidWater.Value)
                    _ai.m_pathAgentType = AgentType.HumanoidAvoidWater;
            }
            _view.Register<string>(RpcSay, OnSay);
            RegisterZdo();
            // Staggers the first plan. For example, an instance id whose low byte is 128 adds
            // 128/64 = 2 s to the base 3 s, so residents loaded together do not all plan on the
            // same tick.
            _nextWork = Time.time + 3f + (GetInstanceID() & 255) / 64f;
            // No idle chatter during the first 120 s.
            _nextChatter = Time.time + ChatterMin;
        }

        private void OnDestroy()
        {
            // Leaves the shared Walking and Characters collections and lets go of any door, so no
            // stale entry stays behind after unload.
            if (_ai != null)
                Walking.Remove(_ai);
            if (_character != null)
                Characters.Remove(_character);
            LeaveDoor("житель выгружен");
        }

        private void OnSay(long sender, string text)
        {
            try
            {
                // Headless instances have no chat UI, so the text is dropped there.
                if (GUIManager.IsHeadless() || Chat.instance == null || string.IsNullOrEmpty(text))
                    return;
                ZDO zdo = _view != null && _view.IsValid() ? _view.GetZDO() : null;
                // Text sent by any peer other than the current ZDO owner is ignored.
                if (zdo == null || sender != zdo.GetOwner())
                    return;

                // Angle brackets are removed so the text cannot carry rich-text tags. It is then
                // cut to 200 characters, so a 250-character line shows its first 200.
                text = text.Replace("<", "").Replace(">", "");
                if (text.Length > MaxSayLength)
                    text = text.Substring(0, MaxSayLength);
                Chat.instance.SetNpcText(gameObject, Vector3.up * TalkHeight, TalkCull, TalkSeconds,
                    _character != null ? _character.GetHoverName() : "", text, false);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so a bad message does not escape the RPC
                // handler.
                Plugin.Log.LogError("Отступники: житель — реплика: " + ex.Message);
            }
        }

        /// <summary>
        /// Broadcasts to every peer, this one included; the text appears through OnSay, not here.
        /// </summary>
        private void Say(string text)
        {
            if (string.IsNullOrEmpty(text) || _view == null || !_view.IsValid())
                return;
            _view.InvokeRPC(ZNetView.Everybody, RpcSay, text);
        }

        private void Update()
        {
            float now = Time.time;
            // Dodge motion runs before the tick gate, so it is smooth at frame rate.
            if (_dodging)
            {
                try
                {
                    DodgeMotion(now);
                }
                catch (Exception ex)
                {
                    _dodging = false;
                    Plugin.Log.LogError("Отступники: житель — перекат: " + ex);
                }
            }

            // Everything below runs at most once per StepSeconds.
            if (now < _nextStep)
                return;
            _nextStep = now + StepSeconds;

            try
            {
                // Without a view, AI, character or bed id there is nothing to do; an empty bed id
                // is reported once.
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
                    // On the first tick after losing ownership, the job, hands, guard call, claim,
                    // unreachable list, home failures and drops are all dropped. A later
                    // BecomeOwner then starts from the ZDO alone.
                    if (Dbg && !_diagNotOwner)
                    {
                        _diagNotOwner = true;
                        Diag("не владелец ZDO, работу ведёт другой клиент");
                    }
                    if (_owner)
                    {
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

                // Becoming owner happens before the death check, so the carry restore runs even
                // for a dead resident.
                if (!_owner)
                    BecomeOwner();
                if (_character.IsDead())
                    return;

                // Reapplied every tick so that a changed wander radius takes effect without a
                // reload.
                _ai.m_randomMoveRange = ResidentConfig.WanderRadius.Value;
                SpawnCheck();
                RescueTick(now);
                HomeTick(now);
                UpdateHands(now);
                // Players are scanned for greetings and chatter once per second, not every tick.
                if (now >= _nextTalkCheck)
                {
                    _nextTalkCheck = now + 1f;
                    Talk(now);
                }
                CheckDoor(now);
                GuardTick(now);
                DodgeTick(now);
                QueueTick(now);
                Work(now);
                StatusTick(now);
            }
            catch (Exception ex)
            {
                // Any exception pauses the resident for 60 s and sends it idle, so a failing step
                // is not repeated every quarter second.
                _nextStep = now + TableSeconds;
                SetJob(Job.Idle);
                Plugin.Log.LogError("Отступники: житель — работа: " + ex);
            }
        }

        /// <summary>
        /// Restores the carried fuel from the ZDO, clamped so a stored -3 becomes 0, and resets
        /// hands, claim, stock and the status gate. A resident that holds a known item heads back
        /// to the bed first; otherwise it starts idle.
        /// </summary>
        private void BecomeOwner()
        {
            _owner = true;
            _diagNotOwner = false;
            Diag("стал владельцем; ZDO-owner=" + _view.GetZDO().GetOwner() + ", bed-id=" + _bed + ", creator=" + _creator);
            ZDO zdo = _view.GetZDO();
            _carry = Math.Max(0, zdo.GetInt("elralix.Renegades.residentCarry", 0));
            _carryItem = zdo.GetString("elralix.Renegades.residentCarryItem", "") ?? "";
            ResetHands();
            ResetClaim();
            ResetStock();
            _statusGate.Reset();
            if (_carry > 0 && _carryItem.Length > 0)
            {
                StartLeg(Job.Returning);
                return;
            }
            SetJob(Job.Idle);
        }

        /// <summary>
        /// Clears the item name when nothing is carried, so BecomeOwner never restores an item with
        /// a zero count.
        /// </summary>
        private void WriteCarry()
        {
            ZDO zdo = _view.GetZDO();
            zdo.Set("elralix.Renegades.residentCarry", _carry);
            zdo.Set("elralix.Renegades.residentCarryItem", _carry > 0 ? _carryItem : "");
        }

        /// <summary>
        /// Greets the creator first. The timestamp is recorded even when WardQuiet blocks speech,
        /// so a greeting skipped for noise still waits the full cooldown. A greeting that is spoken
        /// ends the scan and pushes chatter back at least 120 s.
        /// </summary>
        private void Talk(float now)
        {
            Vector3 pos = transform.position;
            bool near = false;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                    continue;
                float distance = Vector3.Distance(pos, player.transform.position);
                if (distance <= ChatterRange)
                    near = true;

                long id = player.GetPlayerID();
                if (id != _creator || distance > GreetRange)
                    continue;
                float last;
                if (_greeted.TryGetValue(id, out last) && now - last < GreetCooldown)
                    continue;
                _greeted[id] = now;
                if (WardQuiet())
                {
                    Say(Pick(ResidentConfig.Greetings.Value, player.GetPlayerName()));
                    Spoke();
                    _nextChatter = Math.Max(_nextChatter, now + ChatterMin);
                    return;
                }
            }

            // With nobody within 15 m there is no remark or chatter, and _nextChatter is not
            // advanced, so an overdue line can fire as soon as someone arrives.
            if (!near)
                return;
            // A pending remark takes priority over idle chatter and also delays it.
            if (TryRemark(now))
            {
                _nextChatter = Math.Max(_nextChatter, now + ChatterMin);
                return;
            }
            if (now >= _nextChatter)
            {
                // The next slot is scheduled whether or not WardQuiet lets this line through.
                _nextChatter = now + ChatterMin + (float)_rng.NextDouble() * (ChatterMax - ChatterMin);
                if (WardQuiet())
                {
                    Say(Pick(ResidentConfig.Chatter.Value, ""));
                    Spoke();
                }
            }
        }

        /// <summary>
        /// Parses the phrase list on every call. An empty list yields an empty string, which Say
        /// ignores.
        /// </summary>
        private string Pick(string phrases, string playerName)
        {
            List<string> list = ResidentRules.ParsePhrases(phrases);
            if (list.Count == 0)
                return "";
            return ResidentRules.Format(list[_rng.Next(list.Count)], playerName);
        }

        /// <summary>
        /// Logs only real changes, but resets passage state on every call, even for the same job.
        /// Idle, Returning and Patrol release the claim unless _holdClaim is set. Non-idle
        /// residents are listed in Walking by their AI.
        /// </summary>
        private void SetJob(Job job)
        {
            if (_job != job)
                Diag("задача " + _job + " -> " + job + ", несёт " + _carry + " " + _carryItem);
            _diagLeg = false;
            _job = job;
            ResetPassage();
            if ((job == Job.Idle || job == Job.Returning || job == Job.Patrol) && !_holdClaim)
                ReleaseClaim();
            if (_ai == null)
                return;
            if (job != Job.Idle)
                Walking[_ai] = this;
            else
                Walking.Remove(_ai);
        }

        /// <summary>
        /// Gives the new leg 45 s from now; bed-bound legs also choose which bed to use.
        /// </summary>
        private void StartLeg(Job job)
        {
            _legUntil = Time.time + LegSeconds;
            SetJob(job);
            if (job == Job.ToBed || job == Job.Returning)
                ChooseLegBed(job);
        }

        /// <summary>
        /// The timeout is checked first. A leg started at t = 100 that is not idle by t = 145 is
        /// failed, and its step method does not run.
        /// </summary>
        private void Work(float now)
        {
            if (_job != Job.Idle && now > _legUntil)
            {
                FailLeg(now, "не дошёл за " + LegSeconds.ToString("0") + " с");
                return;
            }
            // A passage that gave up ends the leg, except for Idle, Patrol, ToRepair and Gather,
            // which keep running.
            if (_passage.Mode == PassageMode.GaveUp && _job != Job.Idle && _job != Job.Patrol
                && _job != Job.ToRepair && _job != Job.Gather)
            {
                Diag("поход " + _job + " окончен: не пройти");
                FailLeg(now, "не пройти");
                return;
            }

            switch (_job)
            {
                case Job.Idle:
                    if (now >= _nextWork)
                    {
                        _nextWork = now + CheckSeconds();
                        // Fuel held while the feature is off is taken back to the bed instead of
                        // being kept.
                        if (_carry > 0 && !On)
                        {
                            StartLeg(Job.Returning);
                            return;
                        }
                        if (On)
                        {
                            // _nextWork is computed again after planning; when the feature is off
                            // and nothing is carried, Idle just waits for the next check.
                            TimedPlan();
                            _nextWork = now + CheckSeconds();
                            return;
                        }
                    }
                    break;
                case Job.ToStation:
                    StepToStation();
                    break;
                case Job.ToCollect:
                    StepToCollect();
                    break;
                case Job.Watching:
                    StepWatch(now);
                    break;
                case Job.ToBed:
                    StepToBed();
                    break;
                case Job.ToFire:
                    StepToFire();
                    break;
                case Job.Feeding:
                    StepFeed(now);
                    break;
                case Job.Returning:
                    StepReturn();
                    break;
                case Job.ToCrop:
                    StepToCrop();
                    break;
                case Job.Planting:
                    StepPlant(now);
                    break;
                case Job.ToHive:
                    StepToHive();
                    break;
                case Job.ToRepair:
                    StepToRepair(now);
                    break;
                case Job.Gather:
                    StepGather(now);
                    break;
                case Job.Patrol:
                    // Patrol plans again at the same interval, and takes a patrol step only if
                    // planning left the job as Patrol.
                    if (now >= _nextWork)
                    {
                        _nextWork = now + CheckSeconds();
                        if (!On)
                        {
                            SetJob(Job.Idle);
                            return;
                        }
                        TimedPlan();
                        _nextWork = now + CheckSeconds();
                    }
                    if (_job == Job.Patrol)
                        StepPatrol(now);
                    break;
            }
        }

        /// <summary>
        /// Maps a prefab name to the item's shared display name. It returns null when ObjectDB is
        /// not ready or the prefab has no ItemDrop.
        /// </summary>
        private static string SharedName(string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : null;
        }

        /// <summary>
        /// Counts items in the inventory by shared name; it returns 0 for a null inventory or an
        /// unknown prefab.
        /// </summary>
        private int InBed(Inventory inventory, string prefab)
        {
            string name = inventory == null ? null : SharedName(prefab);
            return name != null ? inventory.CountItems(name, -1, true) : 0;
        }

        /// <summary>
        /// Logs a plan reason only when debugging, and only when it differs from the previous one.
        /// </summary>
        private void PlanReason(string reason)
        {
            if (!Dbg || reason == _lastReason)
                return;
            _lastReason = reason;
            Diag("Plan: " + reason);
        }

        /// <summary>
        /// Debug summary listing only the wards within 40 m (horizontal) of the bed, with their
        /// radius, creator and whether they admit the creator.
        /// </summary>
        private string WardsText(Vector3 home)
        {
            var text = new StringBuilder();
            List<PrivateArea> areas = ResidentWards.Areas();
            text.Append("оберегов загружено=").Append(areas.Count).Append("; creator=").Append(_creator);
            foreach (PrivateArea area in areas)
            {
                if (area == null)
                    continue;
                float distance = Utils.DistanceXZ(area.transform.position, home);
                if (distance > 40f)
                    continue;
                Piece piece = area.GetComponent<Piece>();
                text.Append(" [d=").Append(distance.ToString("0.0"))
                    .Append(" r=").Append(area.m_radius.ToString("0.0"))
                    .Append(" создатель=").Append(piece != null ? piece.GetCreator() : 0L)
                    .Append(" permits=").Append(ResidentWards.Permits(area, _creator))
                    .Append(']');
            }
            return text.ToString();
        }

        /// <summary>
        /// Releases the previous claim when this round of planning claimed nothing new.
        /// </summary>
        private void Plan()
        {
            _claimedNow = false;
            PlanJob();
            if (!_claimedNow)
                ReleaseClaim();
        }

        /// <summary>
        /// _cooking is cleared at the start, and its old value tells the scan whether the resident
        /// was cooking.
        /// </summary>
        private void PlanJob()
        {
            bool wasCooking = _cooking;
            _cooking = false;
            ClearPlanNotes();
            ResidentBed bed = ResidentBed.Find(_bed);

            if (Dbg && bed == null)
            {
                var ids = new StringBuilder();
                foreach (ResidentBed other in ResidentBed.All)
                    ids.Append(other != null ? other.Id : "null").Append(' ');
                PlanReason("лежанка не найдена: ищем " + _bed + ", ResidentBed.All=" + ResidentBed.All.Count + " [" + ids + "]");
            }

            Inventory inventory = bed != null && bed.Container != null ? bed.Container.GetInventory() : null;
            // Without a bed inventory nothing is planned; the "nobed" note is left for the status
            // display.
            if (inventory == null)
            {
                PlanNote("nobed", "");
                if (bed != null)
                    PlanReason("инвентарь лежанки null (Container=" + (bed.Container != null) + ")");
                return;
            }

            Vector3 home = bed.transform.position;
            // The bed must stand inside a ward that admits the creator, or no work is planned.
            if (ResidentWards.Permitting(home, _creator) == null)
            {
                PlanNote("noward", "");
                if (Dbg)
                    PlanReason("нет оберега, пускающего создателя у лежанки; " + WardsText(home));
                return;
            }

            // The queue and the stock beds are read before the stock function below, which relies
            // on them through InStock.
            ReadQueue(home);
            CollectStockBeds(bed);
            float radius = ResidentConfig.WorkRadius.Value;
            _scan = ResidentScans.Get(home, radius, wasCooking);

            var fires = new List<Component>();
            var infos = new List<FireInfo>();
            var fireText = new StringBuilder();
            foreach (Fireplace fire in _scan.Fires)
            {
                // Only refillable, networked fires within the radius are candidates. Smelters,
                // cooking stations, fires with infinite fuel and fires claimed by another resident
                // are excluded.
                if (!ResidentScan.Within(fire, home, radius))
                    continue;

                string skip = null;
                if (fire.m_infiniteFuel)
                    skip = "infinite";
                else if (!fire.m_canRefill)
                    skip = "!canRefill";
                else if (fire.m_fuelItem == null)
                    skip = "fuelItem null";
                else if (fire.GetComponent<Smelter>() != null)
                    skip = "smelter";
                else if (fire.GetComponent<CookingStation>() != null)
                    skip = "cooking";

                ZNetView view = fire.GetComponent<ZNetView>();
                if (skip == null && (view == null || !view.IsValid()))
                    skip = "ZNetView невалиден";
                if (skip == null && Taken(fire))
                    skip = "занят другим жителем";

                if (Dbg)
                {
                    // Debug shows fuel -1 when the view is invalid.
                    float fuel = view != null && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : -1f;
                    fireText.Append(" {").Append(fire.gameObject.name)
                        .Append(" d=").Append(Utils.DistanceXZ(fire.transform.position, home).ToString("0.0"))
                        .Append(" fuel=").Append(fuel.ToString("0.0")).Append('/').Append(fire.m_maxFuel.ToString("0"))
                        .Append(" item=").Append(fire.m_fuelItem != null ? fire.m_fuelItem.gameObject.name : "null")
                        .Append(" ward=").Append(ResidentWards.Permitting(fire.transform.position, _creator) != null)
                        .Append(skip != null ? " пропуск:" + skip : "")
                        .Append('}');
                }

                if (skip == null)
                {
                    Vector3 pos = fire.transform.position;
                    // Id is the index this fire will have in fires, so trip.Fires indices map back
                    // through fires[index]; the first accepted fire gets Id 0.
                    infos.Add(new FireInfo
                    {
                        Id = fires.Count,
                        X = pos.x,
                        Z = pos.z,
                        Fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f),
                        MaxFuel = fire.m_maxFuel,
                        FuelItem = fire.m_fuelItem.gameObject.name,
                        InWard = ResidentWards.Permitting(pos, _creator) != null
                    });
                    fires.Add(fire);
                }
            }

            // Fuel available for planning is bed stock plus whatever is carried of the same item.
            // For example, 5 Wood stored and 3 Wood carried give 8, but carried Resin does not add
            // to Wood.
            Func<string, int> stock = item => InStock(item) + (item == _carryItem ? _carry : 0);

            ScanKitchen();
            // With cooking on, station fuel needs join the same lists, so one trip can serve fires
            // and stations.
            if (CookOn)
                AddFuelStations(fires, infos, stock, fireText);
            // _cooking is true when PlanWatch finds a station to watch; otherwise the watched
            // station is forgotten.
            _cooking = ResidentKitchen.PlanWatch(_cookInfos, home.x, home.z, ResidentConfig.WorkRadius.Value) >= 0;
            if (!_cooking)
                _watch = null;

            List<FireInfo> picked = ResidentRules.PickFires(infos, home.x, home.z,
                ResidentConfig.WorkRadius.Value, ResidentConfig.RefuelBelow.Value, stock);
            // Fires are picked by fuel level below RefuelBelow and available stock, then grouped
            // into one trip limited by CarryMax.
            ResidentTrip trip = ResidentRules.PlanTrip(picked, ResidentConfig.CarryMax.Value, stock);

            var reason = new StringBuilder();
            if (Dbg)
            {
                var stockText = new StringBuilder();
                var seen = new HashSet<string>();
                foreach (FireInfo info in infos)
                {
                    if (seen.Add(info.FuelItem))
                        stockText.Append(info.FuelItem).Append('=').Append(stock(info.FuelItem)).Append(' ');
                }
                reason.Append("лежанка ok, оберег ok (лежанок в запасе " + _stockBeds.Count
                    + "; " + WardsText(home)
                    + "); в радиусе " + ResidentScans.CountPieces(home, radius)
                    + " построек, огней-кандидатов:" + fireText
                    + "; топливо в лежанке/с собой: " + stockText
                    + "; подходит под подкладку=" + picked.Count
                    + "; поход=" + (trip == null ? "нет" : trip.Item + " взять " + trip.Take + " огней " + trip.Fires.Count)
                    + "; RefuelBelow=" + ResidentConfig.RefuelBelow.Value
                    + " WorkRadius=" + ResidentConfig.WorkRadius.Value
                    + "; очередь: жителей в обереге " + _workers
                    + ", занято другими " + (_taken.Count - _skippedNow)
                    + ", недостижимых (пропуск) " + _skippedNow);
            }

            // The chosen fires are claimed and the take is stored. If the resident already holds
            // enough of the right item it goes straight to the fires: with Take 4 Wood, carrying 5
            // Wood skips the bed, but carrying 5 Resin does not.
            if (trip != null)
            {
                PlanReason(reason.ToString());
                _trip = trip;
                _fires.Clear();
                foreach (int index in trip.Fires)
                    _fires.Add(fires[index]);
                _fireIndex = 0;
                ClaimTargets(KeysOf<Component>(_fires), "огни (" + _fires.Count + ")");
                _takeItem = trip.Item;
                _takeCount = trip.Take;
                _afterBed = Job.ToFire;
                if (_carry >= trip.Take && _carryItem == trip.Item)
                {
                    StartLeg(Job.ToFire);
                    return;
                }
                StartLeg(Job.ToBed);
                return;
            }

            // When no trip is possible because fuel is lacking, a status note and a remark are
            // raised; their wording depends on whether stock is shared across the ward.
            string missing = ResidentStatus.MissingFuel(infos, home.x, home.z, radius, ResidentConfig.RefuelBelow.Value, stock);
            if (missing != null)
            {
                PlanNote(StockShared ? "nofuelw" : "nofuel", missing);
                RaiseRemark(StockShared ? ResidentRemark.NoFuelWard : ResidentRemark.NoFuel, missing);
                if (Dbg)
                    reason.Append("; огню нужно ").Append(missing).Append(", в лежанке нет");
            }

            // Gathering is tried before the carried fuel is returned.
            if (PlanGather(reason))
            {
                PlanReason(reason.ToString());
                return;
            }

            // Fuel left in hand with no trip to use it goes back to the bed before any other
            // chore.
            if (_carry > 0)
            {
                PlanReason(reason.Append("; несёт ").Append(_carry).Append(' ').Append(_carryItem).Append(" — сперва назад").ToString());
                StartLeg(Job.Returning);
                return;
            }

            if (Dbg && _cooking)
                reason.Append("; на станциях готовится — урожай, ферментёры и ульи ждут");

            // Steps are tried in ResidentKitchen.Order, which depends on whether stations are
            // cooking; the first step that returns true ends the loop.
            foreach (KitchenStep step in ResidentKitchen.Order(_cooking))
            {
                bool done = false;
                switch (step)
                {
                    case KitchenStep.TakeDone:
                        done = PlanTakeOff(home, reason);
                        break;
                    case KitchenStep.Harvest:
                        done = PlanHarvest(home, reason);
                        break;
                    case KitchenStep.Cook:
                        done = PlanCook(home, reason);
                        break;
                    case KitchenStep.Brew:
                        done = PlanBrew(home, reason);
                        break;
                    case KitchenStep.Hives:
                        done = PlanHives(home, reason);
                        break;
                    case KitchenStep.Watch:
                        done = PlanWatch(home, reason);
                        break;
                    case KitchenStep.Guard:
                        done = _call != null;
                        if (done && Dbg)
                            reason.Append("; охрана: идёт вызов");
                        break;
                    case KitchenStep.Repair:
                        done = PlanRepair(home, reason);
                        break;
                    case KitchenStep.Patrol:
                        done = PlanPatrol(home, reason);
                        break;
                }
                if (done)
                    break;
            }
            // The reason built over the whole pass is logged once, whichever step ended planning.
            PlanReason(reason.ToString());
        }
