/*
 * Keeps posted renegades in place and builds the mage staves they carry. RenegadeSentry reads a
 * post position and a loose flag from the creature's ZDO when it wakes. It lists the creature in
 * Pinned and, if it has a Rigidbody, in Held, and takes it out of both when destroyed. Hold snaps
 * the body back to the post and removes horizontal velocity, but only on the ZDO owner.
 * RenegadeStaffItems waits once for Jotunn's vanilla-prefab event and clones each staff from its
 * vanilla base, with costs removed and AI tuning set. It keeps each made staff's shared data, so
 * changes to the two interval settings reach staves already built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    /// <summary>
    /// Держит отступника на его посту: возвращает тело на место и гасит
    /// горизонтальную скорость.
    /// </summary>
    internal sealed class RenegadeSentry : MonoBehaviour
    {
        /// <summary>
        /// Every live character whose ZDO carries a post. Held is the subset that also has a
        /// Rigidbody, mapped to its sentry, so every Held entry has the post and body that Hold
        /// relies on.
        /// </summary>
        internal static readonly HashSet<Character> Pinned = new HashSet<Character>();
        internal static readonly Dictionary<Character, RenegadeSentry> Held = new Dictionary<Character, RenegadeSentry>();

        /// <summary>Допуск смещения от поста по горизонтали, м.</summary>
        private const float SlackXZ = 0.05f;

        /// <summary>Допуск смещения от поста по высоте, м.</summary>
        private const float SlackY = 0.2f;

        /// <summary>Провал ниже свободного поста, после которого тело возвращается, м.</summary>
        private const float LooseDrop = 1f;

        /// <summary>Подъём над свободным постом при возврате после провала, м.</summary>
        internal const float LooseLift = 0.25f;
        private Character _character;
        private ZNetView _view;
        private Rigidbody _body;
        private Vector3 _post;
        /// <summary>
        /// _post and _hasPost are read from the ZDO only in Awake.
        /// </summary>
        private bool _hasPost;
        private bool _loose;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _view = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            ZDO zdo = _view != null ? _view.GetZDO() : null;
            // GetVec3 fills _post and reports whether the key exists. Without it the creature is
            // neither Pinned nor Held.
            _hasPost = zdo != null && zdo.GetVec3("elralix.Renegades.post", out _post);
            // Loose only counts when there is a post. Any stored value other than 1 means a fixed
            // post.
            _loose = _hasPost && zdo.GetInt("elralix.Renegades.postLoose", 0) == 1;
            if (_character != null && _hasPost)
            {
                Pinned.Add(_character);
                if (_body != null)
                {
                    Held[_character] = this;
                }
            }
        }

        private void OnDestroy()
        {
            if (_character != null)
            {
                Pinned.Remove(_character);
                Held.Remove(_character);
            }
        }

        /// <summary>Возвращает тело на пост и гасит горизонтальную скорость.</summary>
        internal void Hold()
        {
            // Only the owning instance moves the body. An invalid view or a dead character is left
            // as is.
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || _character.IsDead())
            {
                return;
            }

            if (_loose)
            {
                HoldLoose();
                return;
            }

            Vector3 p = _body.position;
            float dx = p.x - _post.x;
            float dz = p.z - _post.z;
            float dy = p.y - _post.y;
            // Snaps when the body is more than 5 cm off across or 20 cm off in height. An offset
            // of (0.04, 0.1, 0.03) stays, since 0.0016 + 0.0009 = 0.0025 equals 0.05² and is not
            // greater. A body 0.3 m below the post is moved.
            if (dx * dx + dz * dz > SlackXZ * SlackXZ || dy > SlackY || dy < -SlackY)
            {
                _body.position = _post;
                // After a snap the body is at post height, so dy is reset and any downward speed
                // is cleared below.
                dy = 0f;
            }

            // Velocity is not touched on a kinematic body; only the position snap applies.
            if (_body.isKinematic)
            {
                return;
            }

            Vector3 v = _body.linearVelocity;
            v.x = 0f;
            v.z = 0f;
            // Downward speed is kept while the body is above the post (dy > 0), so it settles back
            // down. At or below the post it is zeroed. Upward speed is always kept.
            if (dy <= 0f && v.y < 0f)
            {
                v.y = 0f;
            }

            _body.linearVelocity = v;
        }

        /// <summary>
        /// Свободный пост: высота не держится, пока тело не провалится ниже
        /// поста больше чем на LooseDrop.
        /// </summary>
        private void HoldLoose()
        {
            Vector3 p = _body.position;
            float dx = p.x - _post.x;
            float dz = p.z - _post.z;
            bool strayed = dx * dx + dz * dz > SlackXZ * SlackXZ;
            // Height is free unless the body is more than LooseDrop below the post. With the post
            // at y 10, a body at 8.9 counts as fallen and is put at 10.25.
            bool fell = p.y < _post.y - LooseDrop;
            if (strayed || fell)
            {
                // A horizontal stray alone keeps the current height; a fall lifts the body
                // LooseLift above the post.
                _body.position = new Vector3(_post.x, fell ? _post.y + LooseLift : p.y, _post.z);
            }

            if (_body.isKinematic)
            {
                return;
            }

            Vector3 velocity = _body.linearVelocity;
            velocity.x = 0f;
            velocity.z = 0f;
            // Vertical speed is cleared only after a fall, so otherwise the body keeps falling or
            // climbing.
            if (fell)
            {
                velocity.y = 0f;
            }

            _body.linearVelocity = velocity;
        }
    }

    /// <summary>
    /// Предметы-посохи магов отступников, созданные на основе ванильных
    /// посохов. Игрокам не достаются.
    /// </summary>
    internal static class RenegadeStaffItems
    {
        /// <summary>
        /// Only staves that were actually registered, each with the shared data its item uses, so
        /// ApplyIntervals can rewrite their AI attack pause later.
        /// </summary>
        private static readonly List<KeyValuePair<RenegadeStaff, ItemDrop.ItemData.SharedData>> Made =
            new List<KeyValuePair<RenegadeStaff, ItemDrop.ItemData.SharedData>>();

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            Plugin.MageInterval.SettingChanged += delegate { ApplyIntervals(); };
            // A change to either setting re-applies both intervals to every made staff. Before the
            // prefabs exist, Made is empty and this does nothing.
            Plugin.MageBubbleInterval.SettingChanged += delegate { ApplyIntervals(); };
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribes first, so the staves are made only once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            int made = 0;
            foreach (RenegadeStaff staff in RenegadeStaffs.All)
            {
                if (Make(staff))
                {
                    made++;
                }
            }

            Plugin.Log.LogInfo($"Отступники: посохи магов зарегистрированы — {made} из {RenegadeStaffs.All.Length}.");
        }

        /// <summary>Паузы атаки из конфига — уже созданным посохам.</summary>
        internal static void ApplyIntervals()
        {
            try
            {
                foreach (KeyValuePair<RenegadeStaff, ItemDrop.ItemData.SharedData> meta in Made)
                {
                    // Bubble staves take the bubble interval and all others the mage interval, the
                    // same choice Make uses.
                    meta.Value.m_aiAttackInterval = meta.Key.Bubble ? Plugin.MageBubbleInterval.Value : Plugin.MageInterval.Value;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Отступники: пауза посохов не применена: {ex}");
            }
        }

        private static string Name(RenegadeStaff staff)
        {
            return staff.School == MageSchool.Fire
                ? "Огненный посох отступника"
                : staff.School == MageSchool.Ice ? "Ледяной посох отступника" : "Посох защиты отступника";
        }

        private static bool Make(RenegadeStaff staff)
        {
            // The base must exist and be an item. Otherwise this staff is skipped, and the log
            // notes that mages of its tier will have no weapon.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(staff.Base);
            if (basePrefab == null || basePrefab.GetComponent<ItemDrop>() == null)
            {
                Plugin.Log.LogError($"Отступники: посоха {staff.Base} нет — {staff.Prefab} не создан (маги тира {staff.Tier} будут без оружия).");
                return false;
            }

            // Jotunn's CustomItem clones the base prefab under the new prefab name.
            CustomItem item = new CustomItem(staff.Prefab, staff.Base);
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogError($"Отступники: не удалось создать {staff.Prefab} из {staff.Base}.");
                return false;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            Attack attack = shared.m_attack;
            // The staff needs an attack that fires a projectile; a base without one is rejected.
            if (attack == null || attack.m_attackProjectile == null || attack.m_attackProjectile.GetComponent<IProjectile>() == null)
            {
                Plugin.Log.LogError($"Отступники: у {staff.Base} нет снаряда атаки — {staff.Prefab} не создан.");
                return false;
            }

            shared.m_name = Name(staff);
            shared.m_description = "Посох мага-отступника: колдует без эйтра. Игрокам не достаётся.";
            shared.m_value = 0;
            shared.m_useDurability = false;
            // Bubble staves target hurt friends at BubbleRange and are prioritized by the AI. All
            // others target enemies.
            shared.m_aiTargetType = staff.Bubble ? ItemDrop.ItemData.AiTarget.FriendHurt : ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiAttackRange = staff.Bubble ? RenegadeStaffs.BubbleRange : RenegadeStaffs.AiAttackRange;
            shared.m_aiAttackRangeMin = RenegadeStaffs.AiAttackRangeMin;
            shared.m_aiAttackInterval = staff.Bubble ? Plugin.MageBubbleInterval.Value : Plugin.MageInterval.Value;
            shared.m_aiAttackMaxAngle = RenegadeStaffs.AiAttackMaxAngle;
            shared.m_aiWhenWalking = true;
            shared.m_aiWhenSwiming = false;
            shared.m_aiWhenFlying = false;
            shared.m_aiPrioritized = staff.Bubble;
            // A scale of exactly 1 leaves the damages untouched.
            float damageScale = RenegadeStaffs.DamageScale(staff.Tier);
            if (damageScale != 1f)
            {
                shared.m_damages.Modify(damageScale);
            }

            // Zeroing every cost and drain below lets the AI cast with no stamina, eitr, health,
            // adrenaline or reload.
            attack.m_bowDraw = false;
            attack.m_attackStamina = 0f;
            attack.m_attackEitr = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackUseAdrenaline = 0f;
            attack.m_attackAdrenaline = 0f;
            attack.m_requiresReload = false;
            attack.m_reloadEitrDrain = 0f;
            attack.m_drawStaminaDrain = 0f;
            attack.m_drawEitrDrain = 0f;
            if (staff.School == MageSchool.Ice)
            {
                attack.m_projectileBursts = RenegadeStaffs.IceShards;
                attack.m_launchAngle = RenegadeStaffs.IceLaunchAngle;
            }

            // Only items that Jotunn accepts go into Made, so ApplyIntervals never touches a
            // rejected staff.
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogError($"Отступники: Jotunn не принял предмет {staff.Prefab}.");
                return false;
            }

            Made.Add(new KeyValuePair<RenegadeStaff, ItemDrop.ItemData.SharedData>(staff, shared));
            string effect = shared.m_attackStatusEffect != null ? shared.m_attackStatusEffect.name : "-";
            Plugin.Log.LogInfo(
                $"Отступники: посох {staff.Prefab} (основа {staff.Base}, снаряд {attack.m_attackProjectile.name}, " +
                $"анимация {attack.m_attackAnimation}, очередь {attack.m_projectileBursts}, урон {shared.m_damages.GetTotalDamage():0}, эффект {effect}, " +
                $"пауза {shared.m_aiAttackInterval:0.#} с) зарегистрирован.");
            return true;
        }
    }
}
