// Stand-in for the MidgardPlus main mod's own settings file (the main mod is not available here):
// midgardplus.cfg in the BepInEx config folder, where a host lists the admin ids and turns the main
// mod's Saga Book and coin wallet on.
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace MidgardPlus.Api
{
    /// <summary>
    /// The main mod's settings file. It is opened again whenever the config folder changes, so a
    /// host that points Paths.ConfigPath elsewhere reads that folder's file.
    /// </summary>
    internal static class MidgardConfig
    {
        private static ConfigFile _file;
        private static string _path;

        /// <summary>The setting under section and key, bound with its default on first use.</summary>
        internal static ConfigEntry<T> Entry<T>(string section, string key, T fallback, string about)
        {
            string path = Path.Combine(Paths.ConfigPath, "midgardplus.cfg");
            if (_file == null || _path != path)
            {
                _file = new ConfigFile(path, true);
                _path = path;
            }
            return _file.Bind(section, key, fallback, about);
        }
    }
}
