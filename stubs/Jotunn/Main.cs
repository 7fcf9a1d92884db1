// Stand-in for the mod toolkit's main plug-in id and its network compatibility attribute (Jotunn, Jotunn.Utils).
using System;

namespace Jotunn
{
    public static class Main
    {
        /// <summary>
        /// Jotunn's own GUID is com.jotunn.jotunn; this stub uses a shorter one.
        /// </summary>
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}
