// Stand-in for the MidgardPlus main mod's PlayerDataApi (the main mod is not available here):
// strings kept with a character, in the player's custom data that the game saves with it.
using System;

namespace MidgardPlus.Api
{
    /// <summary>Per-character strings of add-ons.</summary>
    public static class PlayerDataApi
    {
        /// <summary>Raised when the character is saved, so add-ons write their data first.</summary>
        public static event Action<Player> Saving;

        /// <summary>The string kept under the key, or null when there is none.</summary>
        public static string Get(Player player, string key)
        {
            return player != null && player.m_customData.TryGetValue(key, out string value) ? value : null;
        }

        /// <summary>Keeps the string under the key; null removes it.</summary>
        public static void Set(Player player, string key, string value)
        {
            if (player == null)
            {
                return;
            }
            if (value == null)
            {
                player.m_customData.Remove(key);
            }
            else
            {
                player.m_customData[key] = value;
            }
        }

        /// <summary>The character is being saved (the game's profile save calls this): every add-on writes its data now.</summary>
        public static void Save(Player player)
        {
            if (ReferenceEquals(player, null) || Saving == null)
            {
                return;
            }
            foreach (Action<Player> listener in Saving.GetInvocationList())
            {
                try { listener(player); }
                catch (Exception ex) { MidgardApi.Log.LogError("An add-on failed to save its data: " + ex); }
            }
        }
    }
}
