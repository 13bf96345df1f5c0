// Stand-in for the MidgardPlus main mod's SettingsApi (the main mod is not available here): binds
// an add-on's settings in its own config file, keeps the words and groups its settings panel shows,
// and answers who is an admin from the ids listed in midgardplus.cfg.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace MidgardPlus.Api
{
    /// <summary>Settings of add-ons, their panel words, and the admins.</summary>
    public static class SettingsApi
    {
        /// <summary>Words of a setting in one language: its shown name and its description.</summary>
        public static readonly Dictionary<string, Dictionary<string, KeyValuePair<string, string>>> Words =
            new Dictionary<string, Dictionary<string, KeyValuePair<string, string>>>();

        /// <summary>Panel groups by id: their heading token and the "Section/Key" paths they hold.</summary>
        public static readonly Dictionary<string, KeyValuePair<string, List<string>>> Groups =
            new Dictionary<string, KeyValuePair<string, List<string>>>();

        private static readonly HashSet<ConfigEntryBase> Watched = new HashSet<ConfigEntryBase>();

        /// <summary>Raised after any setting bound through this API changed its value.</summary>
        public static event Action Changed;

        /// <summary>A setting the server decides for everyone.</summary>
        public static Synced<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
        {
            return new Synced<T>(Watch(config.Bind(section, key, value, description)));
        }

        /// <summary>A server setting held between min and max.</summary>
        public static Synced<T> Range<T>(ConfigFile config, string section, string key, T value, T min, T max, string description)
            where T : IComparable
        {
            return new Synced<T>(Watch(config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueRange<T>(min, max)))));
        }

        /// <summary>A server setting that is one of the given choices.</summary>
        public static Synced<string> Choice(ConfigFile config, string section, string key, string value, string[] choices, string description)
        {
            return new Synced<string>(Watch(config.Bind(section, key, value,
                new ConfigDescription(description, new AcceptableValueList<string>(choices)))));
        }

        /// <summary>A setting each player chooses for themself.</summary>
        public static PlayerOption<T> Option<T>(ConfigFile config, string section, string key, T value, string description)
        {
            return new PlayerOption<T>(Watch(config.Bind(section, key, value, description)));
        }

        /// <summary>Keeps a setting's name and description in a language, under its "Section/Key" path.</summary>
        public static void AddSettingWords(string language, string path, string name, string description)
        {
            if (!Words.TryGetValue(language, out Dictionary<string, KeyValuePair<string, string>> words))
            {
                Words[language] = words = new Dictionary<string, KeyValuePair<string, string>>();
            }
            words[path] = new KeyValuePair<string, string>(name, description);
        }

        /// <summary>Keeps a group of the settings panel: its heading and the settings in it, in order.</summary>
        public static void AddPanelGroup(string id, string heading, IEnumerable<string> paths)
        {
            Groups[id] = new KeyValuePair<string, List<string>>(heading, paths.ToList());
        }

        /// <summary>The admin ids: player ids or network peer ids, comma-separated in midgardplus.cfg.</summary>
        public static ConfigEntry<string> AdminIds
        {
            get { return MidgardConfig.Entry("Admins", "Admin ids", "", "Player ids or peer ids (comma-separated) that may use admin commands."); }
        }

        /// <summary>Whether the local player, or this machine's peer, is listed as an admin.</summary>
        public static bool LocalIsAdmin
        {
            get
            {
                return Listed(ZNet.GetUID()) || (Player.m_localPlayer != null && Listed(Player.m_localPlayer.GetPlayerID()));
            }
        }

        /// <summary>Whether the sender of a call (a peer id) is an admin, by its own id or by its character's player id.</summary>
        public static bool IsAdmin(long sender)
        {
            if (Listed(sender))
            {
                return true;
            }
            if (sender == ZNet.GetUID())
            {
                return LocalIsAdmin;
            }
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            ZDO zdo = peer != null && ZDOMan.instance != null && !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return zdo != null && Listed(zdo.GetLong(ZDOVars.s_playerID, 0L));
        }

        private static bool Listed(long id)
        {
            if (id == 0L)
            {
                return false;
            }
            foreach (string part in AdminIds.Value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(part, out long listed) && listed == id)
                {
                    return true;
                }
            }
            return false;
        }

        private static ConfigEntry<T> Watch<T>(ConfigEntry<T> entry)
        {
            // An entry bound twice is still announced once per change.
            if (Watched.Add(entry))
            {
                entry.SettingChanged += (sender, args) => Changed?.Invoke();
            }
            return entry;
        }
    }
}
