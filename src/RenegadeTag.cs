/*
 * Component on renegade characters that reads role, camp, leader and other flags from the object's
 * ZDO once it exists, adds extra behaviour components and tunes MonsterAI from those flags. A
 * static list of enabled instances serves two purposes: applying archer range to all live
 * renegades, and letting each non-leader find the strongest aura of a live leader from its own
 * camp every two seconds. After OnHumanoidStarted, Sync retries every two seconds until done. The
 * ZDO owner derives a look from a seed and writes look and equipped gear to the ZDO, while other
 * clients only wait until the ZDO matches what they expect.
 */
using System.Collections.Generic;
using HarmonyLib;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Отступник на твари: роль, лагерь и снаряжение берутся из ZDO,
    // облик и вещи синхронизируются по сети.
    public sealed class RenegadeTag : MonoBehaviour
    {
        /// <summary>
        /// Stored seed, passed first to ResolveSeed ahead of the game's seed and the uid hash; the
        /// owner writes it back so the look stays the same.
        /// </summary>
        internal const string SeedKey = "elralix.Renegades.seed";

        /// <summary>
        /// Set true by the owner as the last write of a successful Sync.
        /// </summary>
        internal const string DressedKey = "elralix.Renegades.dressed";

        // Slot keys and names, indexed in Humanoid's own order:
        // left, right, chest, leg, helmet, shoulder, utility, trinket.
        private static readonly int[] SlotKeys =
        {
            ZDOVars.s_leftItem, ZDOVars.s_rightItem, ZDOVars.s_chestItem,
            ZDOVars.s_legItem, ZDOVars.s_helmetItem, ZDOVars.s_shoulderItem, ZDOVars.s_utilityItem, ZDOVars.s_trinketItem,
        };

        /// <summary>
        /// Accessors for Humanoid's private equipped-item fields; Items() reads them in the same
        /// order as SlotKeys, so index i names the same slot in both.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ChestItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_chestItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LegItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_legItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HelmetItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_helmetItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> ShoulderItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_shoulderItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> TrinketItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_trinketItem");

        // Все живые отступники.
        private static readonly List<RenegadeTag> Live = new List<RenegadeTag>();

        // О недостающем предмете снаряжения журнал предупреждает один раз.
        private static readonly HashSet<string> KitWarned = new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Delay between Sync attempts while the look is not yet confirmed.
        /// </summary>
        private const float RetrySeconds = 2f;

        private const float AuraSeconds = 2f;

        public int m_tier;
        private ZNetView _view;
        private VisEquipment _vis;
        private Humanoid _humanoid;
        /// <summary>
        /// _started is set by OnHumanoidStarted and enables Update's Sync retries; _done ends them
        /// for good, including after a failure.
        /// </summary>
        private bool _started;
        private bool _done;
        private float _next;

        // Ауру вожака пересчитывают раз в две секунды.
        private float _nextAura;

        /// <summary>
        /// Until the ZDO exists these fields keep their defaults, which is why every property
        /// getter calls Load first.
        /// </summary>
        private bool _loaded;
        private RenegadeRole _role;
        private MageSchool _school;
        private bool _leader;
        private string _camp = "";
        private bool _outcast;
        private string _kit = "";
        private bool _mercenary;
        private bool _smuggler;
        private bool _resident;
        private bool _pirate;
        private bool _sentry;

        /// <summary>
        /// Archer AI and its original view and alert ranges, kept so each ApplyArcherRange starts
        /// from the base values instead of compounding earlier changes.
        /// </summary>
        private MonsterAI _archerAi;
        private float _baseView;
        private float _baseAlert;

        internal Renegades.Core.RenegadeRole Role { get { Load(); return _role; } }

        internal MageSchool School { get { Load(); return _school; } }

        internal bool IsLeader { get { Load(); return _leader; } }

        internal string Camp { get { Load(); return _camp; } }

        internal bool IsOutcast { get { Load(); return _outcast; } }

        internal bool IsMercenary { get { Load(); return _mercenary; } }

        internal bool IsSmugglerCrew { get { Load(); return _smuggler; } }

        internal bool IsResident { get { Load(); return _resident; } }

        /// <summary>
        /// Strongest leader aura factor found by UpdateAura; 1 is the neutral value and the
        /// fallback after errors.
        /// </summary>
        internal float AuraFactor { get; private set; } = 1f;

        internal string Kit { get { Load(); return _kit; } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _vis = GetComponent<VisEquipment>();
            _humanoid = GetComponent<Humanoid>();

            Character character = GetComponent<Character>();
            ZDO z = _view != null ? _view.GetZDO() : null;
            // A non-zero hirer id marks a mercenary. Mercenaries keep their faction; smuggler crew
            // is moved to players, and everyone else gets the configured faction.
            bool merc = z != null && z.GetLong("elralix.Mercs.hirer", 0L) != 0L;
            bool smuggler = z != null && !string.IsNullOrEmpty(z.GetString("elralix.Smuggler.event", ""));
            if (character != null && smuggler)
            {
                // Экипаж контрабандиста: фракция игроков и группа наёмников.
                character.m_faction = Character.Faction.Players;
                character.m_group = "elralix.Mercenaries";
            }
            else if (character != null && !merc) character.m_faction = Plugin.Faction.Value;

            // The ZDO may not exist yet; in that case the getters retry Load later.
            Load();
            // Пересчёт ауры разнесён по кадрам, чтобы живые не считали её разом.
            _nextAura = Time.time + (GetInstanceID() & 65535) / 65535f * AuraSeconds;
        }

        /// <summary>
        /// Live holds only enabled instances, so disabled ones drop out of aura searches and archer
        /// range updates.
        /// </summary>
        private void OnEnable() => Live.Add(this);

        private void OnDisable() => Live.Remove(this);

        private void OnDestroy() => NetEffectPatches.Release(this, _view);

        // Читает роль, лагерь и прочее из ZDO один раз, как только ZDO есть.
        private void Load()
        {
            if (_loaded) return;
            if (_view == null) _view = GetComponent<ZNetView>();
            ZDO z = _view != null ? _view.GetZDO() : null;
            // Nothing is marked loaded without a ZDO, so the next call tries again.
            if (z == null) return;

            _loaded = true;
            _role = RoleRules.FromInt(z.GetInt("elralix.Renegades.role", 0));
            // School is read only for mages; other roles keep the default school.
            _school = _role == RenegadeRole.Mage ? RenegadeStaffs.SchoolFromInt(z.GetInt("elralix.Renegades.school", 0)) : default(MageSchool);
            _leader = z.GetInt("elralix.Renegades.leader", 0) == 1;
            _camp = z.GetString("elralix.Renegades.camp", "") ?? "";
            _outcast = z.GetInt("elralix.Renegades.outcast", 0) == 1;
            _kit = z.GetString("elralix.Renegades.kit", "") ?? "";
            if (_role == RenegadeRole.Berserk)
            {
                Character me = GetComponent<Character>();
                // The speed multiplier runs once per instance because _loaded blocks any second
                // Load.
                if (me != null) me.m_runSpeed *= RoleRules.RunSpeedFactor(_role, Plugin.Numbers());
            }

            _pirate = !string.IsNullOrEmpty(z.GetString("elralix.Pirates.event", ""));

            _mercenary = z.GetLong("elralix.Mercs.hirer", 0L) != 0L;
            _smuggler = !string.IsNullOrEmpty(z.GetString("elralix.Smuggler.event", ""));
            // Each component is checked first so a character that already has one does not get a
            // second copy.
            if (_mercenary && GetComponent<Mercenary>() == null) gameObject.AddComponent<Mercenary>();
            _resident = !string.IsNullOrEmpty(z.GetString(ResidentKeys.Resident, ""));
            if (_resident && GetComponent<Resident>() == null) gameObject.AddComponent<Resident>();
            if (z.GetInt("elralix.Smuggler.trader", 0) == 1 && GetComponent<SmugglerTalk>() == null) gameObject.AddComponent<SmugglerTalk>();

            // Sentry status depends only on whether the post key exists; the position itself is
            // discarded here.
            _sentry = z.GetVec3("elralix.Renegades.post", out Vector3 _);
            // TuneAi must run after _pirate and _sentry are set, since it reads both.
            TuneAi();
            if (_pirate && GetComponent<PirateCrewman>() == null) gameObject.AddComponent<PirateCrewman>();
            if (_sentry && GetComponent<RenegadeSentry>() == null) gameObject.AddComponent<RenegadeSentry>();
        }

        // Настройка MonsterAI по роли: дальность лучника, обзор мага,
        // стойкость пиратов и часовых на посту.
        private void TuneAi()
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai == null) return;

            if (_role == RenegadeRole.Archer)
            {
                // Base ranges are captured before the first change.
                _baseView = ai.m_viewRange;
                _baseAlert = ai.m_alertRange;
                _archerAi = ai;
                ApplyArcherRange();
            }
            else if (_role == RenegadeRole.Mage)
            {
                // Mage ranges only grow: a view range of 40 stays 40, while 20 becomes 35.
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 35f);
                ai.m_alertRange = Mathf.Max(ai.m_alertRange, 25f);
            }

            // Пираты и часовые держат место: обзор шире, за целью не гонятся,
            // не кружат и не бегут.
            if (_pirate || _sentry)
            {
                ai.m_viewAngle = Mathf.Max(ai.m_viewAngle, 270f);
                ai.m_circleTargetInterval = 0f;
                ai.m_maxChaseDistance = 0f;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeInLava = false;
                ai.m_circulateWhileCharging = false;
                ai.m_circulateWhileChargingFlying = false;
            }
        }

        // Дальность лучника: обзор, тревога и дальность атаки его луков.
        internal bool ApplyArcherRange()
        {
            // Returns false for non-archers, so ApplyArcherRangeToLive counts only archers.
            if (_archerAi == null) return false;
            float range = RenegadeBowItems.Range;
            _archerAi.m_viewRange = RenegadeBows.ViewRange(_baseView, range);
            _archerAi.m_alertRange = RenegadeBows.AlertRange(_baseAlert, range);
            Inventory inventory = _humanoid != null ? _humanoid.GetInventory() : null;
            if (inventory != null)
            {
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                    if (RenegadeBowItems.IsBow(item)) item.m_shared.m_aiAttackRange = range;
            }
            return true;
        }

        internal static int ApplyArcherRangeToLive()
        {
            int changed = 0;
            // Iterates over a copy, so instances enabled or disabled meanwhile do not disturb the
            // loop; returns the number of archers updated.
            foreach (RenegadeTag tag in Live.ToArray())
                if (tag != null && tag.ApplyArcherRange()) changed++;
            return changed;
        }

        /// <summary>
        /// True only when the left hand holds an item of type Shield.
        /// </summary>
        internal bool HasShield() => _humanoid != null && LeftItem(_humanoid)?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;

        internal void GiveKit()
        {
            try
            {
                string kit = Kit;
                // An empty kit string means this renegade has no outcast kit.
                if (kit == "" || _humanoid == null || ObjectDB.instance == null) return;

                foreach (OutcastKitItem entry in OutcastPlanner.ParseKit(kit))
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Prefab);
                    if (prefab == null || prefab.GetComponent<ItemDrop>() == null)
                    {
                        // KitWarned is static, so each missing prefab is warned about once per
                        // session across all renegades.
                        if (KitWarned.Add(entry.Prefab))
                            Plugin.Log.LogWarning($"Отступники: предмета {entry.Prefab} из снаряжения изгоя нет в ObjectDB — пропущен.");
                        continue;
                    }

                    ItemDrop.ItemData item = _humanoid.PickupPrefab(prefab, 0, false);
                    if (item == null) continue;
                    item.m_quality = entry.Quality;
                    item.m_variant = entry.Variant;
                    // Non-weapons are equipped at once; weapons stay in the inventory for Arm's
                    // EquipBestWeapon to choose from.
                    if (!item.IsWeapon()) _humanoid.EquipItem(item, false);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError($"Отступник: снаряжение изгоя не выдано: {e}");
            }
        }

        internal void OnHumanoidStarted()
        {
            _started = true;
            Sync();
        }

        // Раз в две секунды пересчитывается аура, и, пока облик не записан,
        // повторяется синхронизация.
        private void Update()
        {
            float now = Time.time;
            if (now >= _nextAura)
            {
                _nextAura = now + AuraSeconds;
                UpdateAura();
            }

            // Non-owners keep retrying every RetrySeconds until the owner's data reaches their
            // ZDO.
            if (!_started || _done || now < _next) return;
            _next = now + RetrySeconds;
            Sync();
        }

        // Сильнейшая аура живого вожака своего лагеря поблизости; сам вожак её не получает.
        private void UpdateAura()
        {
            try
            {
                Load();
                // Only the owning client computes the aura; leaders, renegades without a camp and
                // non-owners get the neutral factor 1.
                if (_leader || _camp == "" || _view == null || !_view.IsValid() || !_view.IsOwner())
                {
                    AuraFactor = 1f;
                    return;
                }

                float range = Plugin.AuraRange.Value, per = Plugin.AuraDamage.Value;
                float best = 1f;
                Vector3 mine = transform.position;
                foreach (RenegadeTag tag in Live)
                {
                    if (tag == null || tag == this || !tag.IsLeader || tag.Camp != _camp) continue;
                    Character humanoid = tag._humanoid;
                    bool alive = humanoid != null && tag._view != null && tag._view.IsValid() && !humanoid.IsDead() && humanoid.GetHealth() > 0f;
                    // The first flag is passed as false because leaders have already returned
                    // above.
                    float factor = LeaderRules.AuraFactor(_camp, false, tag.Camp, alive,
                        Vector3.Distance(mine, tag.transform.position), range, per);
                    // Because best starts at 1, a factor of 1 or less never replaces it.
                    if (factor > best) best = factor;
                }
                AuraFactor = best;
            }
            catch (System.Exception e)
            {
                AuraFactor = 1f;
                // After an error the next pass waits a minute instead of two seconds, so a
                // repeating error logs at most once a minute.
                _nextAura = Time.time + 60f;
                Plugin.Log.LogError($"Отступник: аура вожака: {e}");
            }
        }

        // Владелец пишет облик и снаряжение в ZDO; остальные ждут, пока
        // они там появятся.
        private void Sync()
        {
            try
            {
                if (_done || _view == null || !_view.IsValid() || _vis == null || _humanoid == null) return;

                ZDO zdo = _view.GetZDO();
                int seed = RenegadeSync.ResolveSeed(zdo.GetInt(SeedKey, 0), zdo.GetInt(ZDOVars.s_seed, 0), zdo.m_uid.GetHashCode());
                RenegadeLook look = RenegadeLook.FromSeed(seed);

                if (!_view.IsOwner())
                {
                    // Non-owners only compare: they are done once the stored look matches the one
                    // their own seed gives and the stored gear matches what they see equipped.
                    if (LookInZdo(zdo, look) && RenegadeSync.GearInZdo(Wanted(), Current(zdo))) _done = true;
                    return;
                }

                // Order matters: seed, then look, then Arm, so that a weapon is equipped before
                // WriteGear reads the slots.
                zdo.Set(SeedKey, seed);
                WriteLook(zdo, look);
                Arm();
                WriteGear(zdo);
                zdo.Set(DressedKey, true);
                _done = true;
            }
            catch (System.Exception e)
            {
                // A failure also sets _done, so a broken character is not retried every two
                // seconds.
                _done = true;
                Plugin.Log.LogError($"Отступник: облик и снаряжение не записаны: {e}");
            }
        }

        /// <summary>
        /// Null or empty names hash to 0, the same default LookInZdo reads when no hair or beard is
        /// stored.
        /// </summary>
        private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

        private static bool LookInZdo(ZDO zdo, RenegadeLook look)
        {
            Vector3 skin = zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one);
            Vector3 hair = zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one);
            // The hover name only needs to be non-blank, not equal to look.Name, because WriteLook
            // keeps any existing name.
            return zdo.GetInt(ZDOVars.s_modelIndex, 0) == look.Model
                   && zdo.GetInt(ZDOVars.s_hairItem, 0) == Hash(look.Hair)
                   && zdo.GetInt(ZDOVars.s_beardItem, 0) == Hash(look.Beard)
                   && RenegadeSync.SameColour(skin.x, skin.y, skin.z, look.SkinR, look.SkinG, look.SkinB)
                   && RenegadeSync.SameColour(hair.x, hair.y, hair.z, look.HairR, look.HairG, look.HairB)
                   && !string.IsNullOrWhiteSpace(zdo.GetString(ZDOVars.s_overrideHoverName, ""));
        }

        private void WriteLook(ZDO zdo, RenegadeLook look)
        {
            int hair = Hash(look.Hair), beard = Hash(look.Beard);
            Vector3 skin = new Vector3(look.SkinR, look.SkinG, look.SkinB);
            Vector3 tint = new Vector3(look.HairR, look.HairG, look.HairB);

            _vis.SetModel(look.Model);
            _vis.SetHairItem(hair);
            _vis.SetBeardItem(beard);
            _vis.SetSkinColor(skin);
            _vis.SetHairColor(tint);

            zdo.Set(ZDOVars.s_modelIndex, look.Model, false);
            zdo.Set(ZDOVars.s_hairItem, hair, false);
            zdo.Set(ZDOVars.s_beardItem, beard, false);
            // No beard is flagged exactly when the beard name was empty and hashed to 0.
            zdo.Set(ZDOVars.s_noBeard, beard == 0);
            zdo.Set(ZDOVars.s_skinColor, skin);
            zdo.Set(ZDOVars.s_hairColor, tint);

            // Имя пишется, только если его ещё нет.
            if (string.IsNullOrWhiteSpace(zdo.GetString(ZDOVars.s_overrideHoverName, "")))
                zdo.Set(ZDOVars.s_overrideHoverName, look.Name);
        }

        // Без оружия в руках берёт лучшее из своего инвентаря.
        private void Arm()
        {
            ItemDrop.ItemData right = RightItem(_humanoid);
            ItemDrop.ItemData left = LeftItem(_humanoid);
            // Runs only when the right hand is empty and the left holds no weapon; a shield alone
            // still counts as unarmed.
            if (right == null && (left == null || !left.IsWeapon()))
                _humanoid.EquipBestWeapon((Character)null, (StaticTarget)null, (Character)null, (Character)null);
        }

        private void WriteGear(ZDO zdo)
        {
            ItemDrop.ItemData[] items = Items();
            int[] wanted = Wanted(items);
            // Only the slot indices GearWrites returns are written, based on wanted and current
            // hashes.
            foreach (int slot in RenegadeSync.GearWrites(wanted, Current(zdo)))
            {
                ItemDrop.ItemData item = items[slot];
                zdo.Set(SlotKeys[slot], wanted[slot], false);
                switch (slot)
                {
                    // Only left, right and shoulder have extra keys; left and shoulder store
                    // variant and quality, right stores quality only.
                    case RenegadeSync.Left: zdo.Set(ZDOVars.s_leftItemVariant, item.m_variant, false); zdo.Set(ZDOVars.s_leftItemQuality, item.m_quality, false); break;
                    case RenegadeSync.Right: zdo.Set(ZDOVars.s_rightItemQuality, item.m_quality, false); break;
                    case RenegadeSync.Shoulder: zdo.Set(ZDOVars.s_shoulderItemVariant, item.m_variant, false); zdo.Set(ZDOVars.s_shoulderItemQuality, item.m_quality, false); break;
                }
            }
        }

        /// <summary>
        /// Order must match SlotKeys and the RenegadeSync slot indices.
        /// </summary>
        private ItemDrop.ItemData[] Items() => new ItemDrop.ItemData[]
        {
            LeftItem(_humanoid), RightItem(_humanoid), ChestItem(_humanoid), LegItem(_humanoid),
            HelmetItem(_humanoid), ShoulderItem(_humanoid), UtilityItem(_humanoid), TrinketItem(_humanoid),
        };

        private int[] Wanted() => Wanted(Items());

        private static int[] Wanted(ItemDrop.ItemData[] items)
        {
            int[] wanted = new int[RenegadeSync.SlotCount];
            for (int i = 0; i < wanted.Length; i++)
            {
                GameObject prefab = items[i]?.m_dropPrefab;
                // A slot holds the stable hash of its drop prefab name, or 0 for an empty or
                // prefab-less item, the same form Current reads from the ZDO.
                wanted[i] = prefab == null ? 0 : prefab.name.GetStableHashCode();
            }
            return wanted;
        }

        private static int[] Current(ZDO zdo)
        {
            int[] current = new int[RenegadeSync.SlotCount];
            // Missing slot keys read as 0, so an empty stored slot equals an empty wanted slot.
            for (int i = 0; i < current.Length; i++) current[i] = zdo.GetInt(SlotKeys[i], 0);
            return current;
        }
    }
}
