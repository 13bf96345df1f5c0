// Stand-in for Jotunn's Main (the Jotunn modding library, not available here): its plug-in GUID,
// which other plug-ins name as their dependency, and the log its managers write to.
using BepInEx.Logging;

namespace Jotunn
{
    /// <summary>The Jotunn library itself.</summary>
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        internal static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");
    }
}
