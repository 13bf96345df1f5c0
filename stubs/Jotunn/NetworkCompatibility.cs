// Stand-in for Jotunn's NetworkCompatibilityAttribute, CompatibilityLevel and VersionStrictness (the
// Jotunn modding library, not available here): what a plug-in asks of the peers it plays with.
using System;

namespace Jotunn.Utils
{
    /// <summary>Who must have the plug-in for two peers to play together.</summary>
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod
    }

    /// <summary>How much of the version must match between peers.</summary>
    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    /// <summary>Marks a plug-in with its network compatibility.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}
