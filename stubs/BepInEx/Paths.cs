// Stand-in for BepInEx's Paths (BepInEx loader, not available here): the folder that holds the .cfg
// files. The host sets it before it loads a plug-in.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>The loader's folders.</summary>
    public static class Paths
    {
        /// <summary>Where the .cfg files are read and written; BepInEx/config under the current folder unless the host says otherwise.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}
