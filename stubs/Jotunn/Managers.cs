// Stand-in for the mod toolkit's managers (Jotunn.Managers): registries of prefabs, items, pieces and commands, and their events.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _holder;

        /// <summary>
        /// Jotunn raises this event itself once the game's prefabs are loaded; here it fires only
        /// when the host calls this method.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var own) && own != null) return own;
            var found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        // Clones sit under an inactive holder, so they neither wake nor update until the game copies them.
        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = GetPrefab(baseName);
            if (source == null) return null;
            if (_holder == null)
            {
                _holder = new GameObject("ClonedPrefabs");
                _holder.SetActive(false);
            }
            var clone = UnityEngine.Object.Instantiate(source, _holder.transform, false);
            clone.name = name;
            return clone;
        }

        internal static void Register(GameObject prefab)
        {
            Instance._prefabs[prefab.name] = prefab;
            var scene = ZNetScene.instance;
            if (scene != null && !scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public List<CustomItem> Items { get; } = new List<CustomItem>();

        public bool AddItem(CustomItem item)
        {
            if (item?.ItemDrop == null || Items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name)) return false;
            Items.Add(item);
            PrefabManager.Register(item.ItemPrefab);
            var db = ObjectDB.instance;
            if (db != null && db.GetItemPrefab(item.ItemPrefab.name) == null) db.m_items.Add(item.ItemPrefab);
            return true;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public static void RaisePiecesRegistered() => OnPiecesRegistered?.Invoke();

        /// <summary>
        /// The piece is not added to any piece table here, while Jotunn adds it to the table named
        /// in its config.
        /// </summary>
        public bool AddPiece(CustomPiece piece)
        {
            if (piece?.Piece == null || Pieces.Any(p => p.PiecePrefab.name == piece.PiecePrefab.name)) return false;
            Pieces.Add(piece);
            PrefabManager.Register(piece.PiecePrefab);
            var resources = new List<Piece.Requirement>();
            foreach (var r in piece.Config.Requirements)
            {
                var item = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>();
                if (item != null)
                    resources.Add(new Piece.Requirement { m_resItem = item, m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            if (resources.Count > 0) piece.Piece.m_resources = resources.ToArray();
            return true;
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();
        public IReadOnlyList<ConsoleCommand> CustomCommands => _commands;

        public void AddConsoleCommand(ConsoleCommand command)
        {
            // The command is only kept in this list; Jotunn also registers it with the game's
            // terminal.
            if (_commands.All(c => !string.Equals(c.Name, command.Name, StringComparison.OrdinalIgnoreCase))) _commands.Add(command);
        }

        public ConsoleCommand GetCommand(string name)
            => _commands.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }
        public ConfigurationSynchronizationEventArgs(bool initial) => InitialSynchronization = initial;
    }

    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Fires only when the host calls it; Jotunn raises it after config values arrive from the
        /// server.
        /// </summary>
        public static void RaiseConfigurationSynchronized(bool initial)
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(initial));
    }
}
