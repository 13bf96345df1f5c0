// Stand-in for the MidgardPlus main mod's Synced<T> and PlayerOption<T> (the main mod is not
// available here): the settings SettingsApi hands out, each over its entry in the config file.
using BepInEx.Configuration;

namespace MidgardPlus
{
    /// <summary>A setting the server decides: Value reads its entry in the config file.</summary>
    public sealed class Synced<T>
    {
        public ConfigEntry<T> Entry { get; }

        public Synced(ConfigEntry<T> entry)
        {
            Entry = entry;
        }

        public T Value
        {
            get { return Entry.Value; }
            set { Entry.Value = value; }
        }
    }

    /// <summary>A setting each player keeps for themself: Value reads its entry in the config file.</summary>
    public sealed class PlayerOption<T>
    {
        public ConfigEntry<T> Entry { get; }

        public PlayerOption(ConfigEntry<T> entry)
        {
            Entry = entry;
        }

        public T Value
        {
            get { return Entry.Value; }
            set { Entry.Value = value; }
        }
    }
}
