// Stand-in for the mod toolkit's entities and configs (Jotunn.Entities, Jotunn.Configs): console commands, cloned items and pieces.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab != null ? ItemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop == null) return;
            var data = ItemDrop.m_itemData = ItemDrop.m_itemData.Clone();
            data.m_shared = data.m_shared.Clone();
            data.m_shared.m_attack = data.m_shared.m_attack?.Clone();
            data.m_shared.m_secondaryAttack = data.m_shared.m_secondaryAttack?.Clone();
            data.m_dropPrefab = ItemPrefab;
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public PieceConfig Config { get; }

        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            Config = config;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            if (Piece == null) return;
            // Only the name and description are applied here; Jotunn also uses the config's
            // category, crafting station and piece table.
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
