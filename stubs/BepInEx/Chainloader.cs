// Stand-in for BepInEx's Chainloader (BepInEx loader, not available here): the table of loaded
// plug-ins by GUID, filled as each plug-in is made.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    /// <summary>The loader's list of plug-ins.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
