// Stand-in for the mod loader's plug-in base, its attributes and paths (BepInEx).
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// A relative path here; BepInEx gives a full path under the game folder.
        /// </summary>
        public static string ConfigPath => "BepInEx/config";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Kept as the raw string; BepInEx parses it into a System.Version.
        /// </summary>
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
            DependencyGUID = guid;
            Flags = flags;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().Name + " has no BepInPlugin attribute");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Paths.ConfigPath + "/" + info.GUID + ".cfg");
        }
    }
}
