// Stand-in for the MidgardPlus main mod's own settings file (the main mod is not available here):
// midgardplus.cfg in the BepInEx config folder, where a host lists the admin ids and turns the main
// mod's Saga Book and coin wallet on.
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace MidgardPlus.Api
{
    /// <summary>
    /// The main mod's settings file. It is read again whenever the config folder changes or the
    /// file was written by someone else, so a host may edit it while the game runs.
    /// </summary>
    internal static class MidgardConfig
    {
        private static ConfigFile _file;
        private static string _path;
        private static DateTime _written;

        /// <summary>The setting under section and key, bound with its default on first use.</summary>
        internal static ConfigEntry<T> Entry<T>(string section, string key, T fallback, string about)
        {
            string path = Path.Combine(Paths.ConfigPath, "midgardplus.cfg");
            if (_file == null || _path != path || Written(path) != _written)
            {
                _file = new ConfigFile(path, true);
                _path = path;
            }
            ConfigEntry<T> entry = _file.Bind(section, key, fallback, about);
            // Binding a new setting writes the file; that write is ours and needs no new read.
            _written = Written(path);
            return entry;
        }

        private static DateTime Written(string path)
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
    }
}
