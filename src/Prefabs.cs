/*
 * Builds one character prefab per renegade tier by cloning the Player prefab under a hidden
 * container. Its Character and Humanoid settings move onto a new Humanoid, the player-only
 * components are deleted, and a MonsterAI seeded from a Goblin or Draugr sample, a CharacterDrop
 * and a RenegadeTag holding the tier are added. Register adds each built prefab to ZNetScene's
 * prefab list and to its private hash-to-prefab map. The cache is kept per tier, so a later
 * Register with a new scene reuses the prefabs instead of cloning again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static Pathfinding;
using Renegades.Core;

namespace Renegades
{
    // Префабы отступника — клоны префаба игрока, в которых компоненты игрока заменены на Humanoid и MonsterAI.
    internal static class Prefabs
    {
        /// <summary>
        /// Accessor for ZNetScene's private m_namedPrefabs, the stable-hash-to-prefab map behind
        /// lookups by name; writing into it makes the clones findable.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        private const string PlayerPrefab = "Player";

        internal const string BaseName = "Отступник";

        internal const string Group = "elralix.Renegades";

        /// <summary>
        /// Created once, deactivated and kept across scene loads. Clones under an inactive parent
        /// stay inactive, so their components do not start as live characters.
        /// </summary>
        private static GameObject _container;

        private static readonly Type[] RemovedTypes =
        {
            typeof(PlayerController), typeof(Talker), typeof(Skills), typeof(Player),
        };

        // Порядок важен: первый найденный образец MonsterAI берётся за основу.
        private static readonly string[] AiSources = { "Goblin", "Draugr" };

        /// <summary>
        /// Maps tier number to built prefab; a tier is cloned again only if its entry is missing or
        /// destroyed.
        /// </summary>
        private static readonly Dictionary<int, GameObject> Built = new Dictionary<int, GameObject>();

        /// <summary>
        /// Maps the stable hash of each tier's prefab name to its tier number. ToDictionary throws
        /// during class initialisation if two tiers share a prefab name.
        /// </summary>
        internal static readonly Dictionary<int, int> TierByHash = RenegadeTiers.All
            .ToDictionary(t => t.Prefab.GetStableHashCode(), t => t.Tier);

        /// <summary>
        /// Members of the "elralix.Mercenaries" group also count as ours.
        /// </summary>
        internal static bool IsOurs(Character character)
        {
            return character != null
                && (character.m_group == Group || character.m_group == "elralix.Mercenaries");
        }

        internal static void Register(ZNetScene scene)
        {
            try
            {
                // Every tier is cloned from Player, so without that prefab or its Player component
                // nothing is built or registered.
                GameObject player = scene.GetPrefab(PlayerPrefab);
                if (player == null || player.GetComponent<Player>() == null)
                {
                    Plugin.Log.LogError("Префаб Player не найден: отступники не созданы.");
                    return;
                }

                if (_container == null)
                {
                    _container = new GameObject("Elralix_Renegades_Prefabs");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }

                // Takes the first MonsterAI in AiSources order: Goblin's, else Draugr's, else
                // null, in which case SetupAi uses its own values.
                MonsterAI aiSource = AiSources.Select(n => scene.GetPrefab(n)?.GetComponent<MonsterAI>())
                    .FirstOrDefault(a => a != null);
                if (aiSource == null)
                {
                    Plugin.Log.LogWarning("Образец MonsterAI (Goblin, Draugr) не найден: значения ИИ — собственные по умолчанию.");
                }

                Dictionary<int, GameObject> named = NamedPrefabs(scene);
                int made = 0;
                foreach (RenegadeTier tier in RenegadeTiers.All)
                {
                    // A cached prefab that Unity has destroyed compares equal to null and is
                    // rebuilt. A failed build skips the tier, which is tried again on the next
                    // Register.
                    if (!Built.TryGetValue(tier.Tier, out GameObject prefab) || prefab == null)
                    {
                        prefab = Build(tier, player, aiSource);
                        if (prefab == null)
                        {
                            continue;
                        }

                        Built[tier.Tier] = prefab;
                    }

                    int hash = prefab.name.GetStableHashCode();
                    // When a different object already holds this name hash, it is left in place
                    // and the tier is skipped, so made can end below RenegadeTiers.Count.
                    if (named.TryGetValue(hash, out GameObject other) && other != prefab)
                    {
                        Plugin.Log.LogError("Имя префаба " + prefab.name + " уже занято другим объектом — "
                            + tier.Prefab + " не зарегистрирован.");
                        continue;
                    }

                    // The Contains check keeps a repeated Register on the same scene from adding
                    // the prefab twice; the map entry is simply overwritten.
                    if (!scene.m_prefabs.Contains(prefab))
                    {
                        scene.m_prefabs.Add(prefab);
                    }

                    named[hash] = prefab;
                    made++;
                }

                Plugin.Log.LogInfo(string.Format("Отступники: зарегистрировано префабов {0} из {1}.", made, RenegadeTiers.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Отступники: ошибка при создании префабов: " + e);
            }
        }

        private static GameObject Build(RenegadeTier tier, GameObject player, MonsterAI aiSource)
        {
            // The clone is parented under the inactive container. The name set next is the one
            // Register hashes.
            GameObject go = UnityEngine.Object.Instantiate(player, _container.transform, false);
            go.name = tier.Prefab;

            try
            {
                // Humanoid получает сериализуемые поля Character и Humanoid из компонента Player клона.
                Player source = go.GetComponent<Player>();
                var h = go.AddComponent<Humanoid>();
                // Two calls are needed because CopySerialized copies only fields declared on the
                // exact type given; fields declared on Player itself go away with it.
                CopySerialized(typeof(Character), source, h);
                CopySerialized(typeof(Humanoid), source, h);

                // Each listed component is destroyed immediately and then looked up again. Any
                // survivor throws, and the catch then destroys the whole clone and returns null.
                foreach (Type t in RemovedTypes)
                {
                    Component c = go.GetComponent(t);
                    if (c != null)
                    {
                        UnityEngine.Object.DestroyImmediate(c);
                    }

                    if (go.GetComponent(t) != null)
                    {
                        throw new InvalidOperationException("компонент " + t.Name + " не удалён");
                    }
                }

                SetupHumanoid(h, tier);

                MonsterAI ai = go.AddComponent<MonsterAI>();
                SetupAi(ai, aiSource);

                go.AddComponent<CharacterDrop>();
                go.AddComponent<RenegadeTag>().m_tier = tier.Tier;

                ZNetView view = go.GetComponent<ZNetView>();
                // Persistent keeps the instance's network object saved with the world; distant
                // false leaves it to normal distance-based loading.
                view.m_persistent = true;
                view.m_distant = false;

                // Logs components and death effects only for tier 1, and only when that prefab is
                // actually built, not when it is reused from the cache.
                if (tier.Tier == 1)
                {
                    string comps = string.Join(", ", go.GetComponents<Component>().Select(c => c.GetType().Name));
                    string dies = string.Join(", ", (h.m_deathEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                        .Where(e => e?.m_prefab != null).Select(e => e.m_prefab.name));
                    Plugin.Log.LogInfo("Отступники: компоненты префаба — " + comps + "; эффекты смерти — " + dies + ".");
                }

                return go;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(tier.Prefab + " не создан: " + e);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
        }

        private static void SetupHumanoid(Humanoid h, RenegadeTier tier)
        {
            h.m_name = BaseName;
            h.m_group = Group;
            h.m_faction = Plugin.Faction.Value;
            h.m_health = tier.Health;
            h.m_boss = false;

            // An empty key means a kill sets no global key. Clearing the item arrays stops the
            // copied Player data from handing out default or random gear.
            h.m_defeatSetGlobalKey = "";

            h.m_defaultItems = Array.Empty<GameObject>();
            h.m_randomWeapon = Array.Empty<GameObject>();
            h.m_randomArmor = Array.Empty<GameObject>();
            h.m_randomShield = Array.Empty<GameObject>();
            h.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            h.m_randomItems = Array.Empty<Humanoid.RandomItem>();
        }

        private static void SetupAi(MonsterAI ai, MonsterAI source)
        {
            if (source != null)
            {
                // Reference fields such as lists and effect lists are copied as references and end
                // up shared with the sample; that is why the effect lists and m_consumeItems are
                // replaced below.
                CopySerialized(typeof(BaseAI), source, ai);
                CopySerialized(typeof(MonsterAI), source, ai);
            }
            else
            {
                ai.m_viewRange = 30f;
                ai.m_viewAngle = 90f;
                ai.m_hearRange = 20f;
                ai.m_alertRange = 20f;
                ai.m_randomMoveInterval = 10f;
                ai.m_randomMoveRange = 10f;
                ai.m_circleTargetInterval = 5f;
                ai.m_circleTargetDuration = 2f;
                ai.m_circleTargetDistance = 5f;
                ai.m_interceptTimeMax = 2f;
            }

            // Эффекты и сообщения образца не нужны.
            ai.m_alertedEffects = new EffectList();
            ai.m_idleSound = new EffectList();
            ai.m_wakeupEffects = new EffectList();
            ai.m_sleepEffects = new EffectList();
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";
            ai.m_sleeping = false;

            // Свой экземпляр списка (не разделяется между префабами).
            ai.m_consumeItems = new List<ItemDrop>();

            ai.m_enableHuntPlayer = false;

            ai.m_fleeIfLowHealth = 0f;
            ai.m_fleeIfNotAlerted = false;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidWater = true;

            ai.m_attackPlayerObjects = false;
            ai.m_canBeAlerted = true;
            ai.m_pathAgentType = AgentType.Humanoid;
        }

        // Копирует публичные сериализуемые поля, объявленные в указанном типе.
        private static void CopySerialized(Type declaring, object from, object to)
        {
            // Copies only public instance fields declared on exactly this type, so private
            // serialized fields and inherited ones are untouched. Read-only, const, non-serialized
            // and delegate fields are skipped; every other value is assigned as is.
            foreach (FieldInfo field in declaring.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.IsInitOnly && !field.IsLiteral && !field.IsNotSerialized
                    && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    field.SetValue(to, field.GetValue(from));
                }
            }
        }
    }
}
