/*
 * Builds the resident's bed-chest with Jotunn once the game's prefabs are available. It clones
 * `ashwood_bed`, strips its bed behaviour and comfort, and adds an 8×4 public container, the
 * wooden chest's window and sounds, and the `ResidentBed` marker. The build cost comes from a
 * configured "Item:Amount" list, and the default list is used whenever that yields nothing.
 * `Apply` runs again after pieces are registered and after every config sync, switches the piece
 * on or off and swaps its resources, and skips the rebuild when neither recipe nor switch has
 * changed.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Renegades.Core;
using UnityEngine;

namespace Renegades
{
    // Лежанка: ложе из ясеня, переделанное в сундук 8×4; рецепт берётся из настроек.
    internal static class ResidentBedPiece
    {
        private const string PieceName = "Elralix_ResidentBed";
        private const string BasePrefab = "ashwood_bed";
        private const string ChestPrefab = "piece_chest_wood";
        /// <summary>
        /// Used whenever the configured recipe parses or resolves to no cost at all.
        /// </summary>
        private const string DefaultRecipe = "ElralixClanToken:5,FineWood:10,LeatherScraps:10,LinenThread:5";
        internal const string DisplayName = "Лежанка отступника";

        private static GameObject _prefab;
        private static string _appliedRecipe;
        private static bool _appliedEnabled;
        private static bool _applied;

        internal static void Register()
        {
            // `Create` runs once on prefab availability; the two other events both lead to
            // `Apply(true)`.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
            PieceManager.OnPiecesRegistered += () => Apply(true);
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => Apply(true);
        }

        private static void Create()
        {
            // Unsubscribes itself, so a later raise of the event can't register the piece twice.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            try
            {
                CustomPiece piece = new CustomPiece(PieceName, BasePrefab, new PieceConfig
                {
                    Name = DisplayName,
                    Description = "Лежанка для отступника, осевшего у вас: он будет жить рядом, бродить по дому и подкладывать топливо из лежанки в огни внутри вашего оберега. Положите в лежанку дрова, смолу или уголь.",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    CraftingStation = "piece_workbench",
                    Requirements = Requirements(ResidentConfig.Recipe.Value, false),
                });
                // Null when the `ashwood_bed` base can't be cloned; nothing more is done then.
                if (piece.PiecePrefab == null)
                {
                    Plugin.Log.LogError("Отступники: основа ashwood_bed не найдена — лежанки отступника нет.");
                    return;
                }

                // Shaped before `AddPiece`, so the registered prefab already carries the container
                // and marker.
                Shape(piece.PiecePrefab);
                if (!PieceManager.Instance.AddPiece(piece))
                {
                    Plugin.Log.LogError("Отступники: Jotunn не принял постройку " + PieceName + ".");
                    return;
                }

                // Set only after successful registration; until then `Apply` returns without doing
                // anything.
                _prefab = piece.PiecePrefab;
                Plugin.Log.LogInfo("Отступники: постройка " + PieceName + " (основа ashwood_bed, сундук 8×4) зарегистрирована.");
            }
            catch (Exception error) { Plugin.Log.LogError(string.Format("Отступники: лежанка отступника ({0}) не создана: {1}", PieceName, error)); }
        }

        private static void Shape(GameObject prefab)
        {
            Bed bed = prefab.GetComponent<Bed>();
            // Without the `Bed` component and its spawnpoint child, the clone no longer works as a
            // bed.
            if (bed != null) UnityEngine.Object.DestroyImmediate(bed);

            Transform spawn = prefab.transform.Find("spawnpoint");
            if (spawn != null) UnityEngine.Object.DestroyImmediate(spawn.gameObject);

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = DisplayName;
            // Comfort values are zeroed, so the bed-chest adds nothing to rest comfort.
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;
            piece.m_comfortObject = null;

            Container container = prefab.AddComponent<Container>();
            container.m_name = DisplayName;
            container.m_width = 8;
            container.m_height = 4;
            // Open to everyone, but with `m_checkGuardStone` set, opening it still goes through
            // the ward check.
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = true;

            GameObject chest = PrefabManager.Instance.GetPrefab(ChestPrefab);
            Container source = chest != null ? chest.GetComponent<Container>() : null;
            if (source != null)
            {
                // Only the window background and the open and close effects are copied; a missing
                // wooden chest leaves them unset.
                container.m_bkg = source.m_bkg;
                container.m_openEffects = source.m_openEffects;
                container.m_closeEffects = source.m_closeEffects;
            }
            else Plugin.Log.LogWarning("Отступники: сундука piece_chest_wood нет — у лежанки нет фона окна и звуков.");

            prefab.AddComponent<ResidentBed>();
        }

        /// <summary>
        /// Called at creation with `log` false, so a bad recipe warns only later from `Apply`; each
        /// entry becomes (item, amount, 0 per level, recover).
        /// </summary>
        private static RequirementConfig[] Requirements(string recipe, bool log)
        {
            List<string> errors = new List<string>();
            List<ResidentCost> costs = ResidentRules.ParseRecipe(recipe, errors);
            if (costs.Count == 0)
            {
                errors.Add("взят рецепт по умолчанию");
                costs = ResidentRules.ParseRecipe(DefaultRecipe, null);
            }

            if (log)
                foreach (string error in errors)
                    Plugin.Log.LogWarning("Отступники: Resident.Recipe — " + error + ".");

            RequirementConfig[] result = new RequirementConfig[costs.Count];
            for (int i = 0; i < costs.Count; i++)
                result[i] = new RequirementConfig(costs[i].Item, costs[i].Amount, 0, true);
            return result;
        }

        internal static void Apply(bool log)
        {
            try
            {
                // Item prefabs can only be resolved once `ObjectDB` exists, so earlier calls do
                // nothing.
                if (_prefab == null || ObjectDB.instance == null) return;

                Piece piece = _prefab.GetComponent<Piece>();
                string recipe = ResidentConfig.Recipe.Value ?? "";
                bool enabled = Plugin.Enabled.Value && ResidentConfig.Enabled.Value;
                // Enabled needs both the global switch and the resident switch, and it is set on
                // every call, even when nothing else changes.
                piece.m_enabled = enabled;
                // Skips the parse when the recipe text and switch match the last successful apply.
                if (_applied && recipe == _appliedRecipe && enabled == _appliedEnabled) return;

                List<string> errors = new List<string>();
                // Parsed names are checked against `ObjectDB`; unknown items are dropped with an
                // error message.
                List<Piece.Requirement> resources = Resolve(ResidentRules.ParseRecipe(recipe, errors), errors);
                if (resources.Count == 0)
                {
                    errors.Add("взят рецепт по умолчанию");
                    resources = Resolve(ResidentRules.ParseRecipe(DefaultRecipe, null), errors);
                }
                // If even the default resolves to nothing, the piece keeps its previous resources.
                if (resources.Count > 0) piece.m_resources = resources.ToArray();

                // Warnings are written only when the recipe text changed, so toggling the switch
                // doesn't repeat them.
                if (log && recipe != _appliedRecipe)
                    foreach (string error in errors)
                        Plugin.Log.LogWarning("Отступники: Resident.Recipe — " + error + ".");

                _applied = true;
                _appliedRecipe = recipe;
                _appliedEnabled = enabled;
            }
            catch (Exception error) { Plugin.Log.LogError("Отступники: настройки лежанки не применены: " + error); }
        }

        /// <summary>
        /// Turns parsed costs into game requirements with recovery on; each name not found as an
        /// item prefab adds one error and no requirement.
        /// </summary>
        private static List<Piece.Requirement> Resolve(List<ResidentCost> costs, List<string> errors)
        {
            List<Piece.Requirement> result = new List<Piece.Requirement>();
            foreach (ResidentCost cost in costs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(cost.Item);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) errors.Add("предмета " + cost.Item + " нет в игре");
                else result.Add(new Piece.Requirement { m_resItem = item, m_amount = cost.Amount, m_recover = true });
            }
            return result;
        }
    }
}
